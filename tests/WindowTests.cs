/*
 * Runs Setup.exe in dry-run mode: the test feed must give exit code 0 and a snapshot, while a
 * missing feed path gives exit code 1 and a logged message.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class WindowTests
{
    static int RunSetup(string feed, string snap)
    {
        string exe = Path.Combine(Path.GetDirectoryName(typeof(BelriZo.Feed).Assembly.Location), "Setup.exe");
        using (var p = Process.Start(new ProcessStartInfo(exe, "--dry-run --feed=" + feed + " \"--snap=" + snap + "\"")
            { UseShellExecute = false }))
        {
            // Fails the test after two minutes, so a hung run never reaches ExitCode.
            Assert.True(p.WaitForExit(120000));
            return p.ExitCode;
        }
    }

    [Fact]
    public void DryRunReachesReadyAndSnapsTheWindow()
    {
        string snap = Path.Combine(EngineTests.FeedDir, "ready.png");
        // Removing the old snapshot first means the length check proves this run wrote it.
        File.Delete(snap);
        Assert.Equal(0, RunSetup(EngineTests.FeedUrl, snap));
        Assert.True(new FileInfo(snap).Length > 0);
        // So the 404 wording below can only come from this run.
        File.Delete(BelriZo.Engine.LogPath);
        Assert.Equal(1, RunSetup(EngineTests.FeedUrl + "missing/", Path.Combine(EngineTests.FeedDir, "failed.png")));
        Assert.Contains("The TalteTo download isn't available right now.", File.ReadAllText(BelriZo.Engine.LogPath));
    }
}
