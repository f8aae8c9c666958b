using System;
using System.IO;
using System.Threading;
using BelriZo;
using Xunit;

// The engine's work folder, the log and the installed app are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EngineTests
{
    // Set by tests/run, which serves the feed stand-in (stubs/feed) there.
    public static readonly string FeedDir = Environment.GetEnvironmentVariable("FEED_DIR");
    public static readonly string FeedUrl = Environment.GetEnvironmentVariable("FEED_URL");

    internal static readonly Feed Published = Feed.Parse(File.ReadAllText(Path.Combine(FeedDir, "latest.yml")));
    internal static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "TalteTo-Setup", Published.Version);

    // Runs the engine to its end, doing 'meanwhile' once it has started, and returns what it wrote
    // to the log meanwhile.
    internal static string Run(Engine engine, Action meanwhile = null)
    {
        long from = File.Exists(Engine.LogPath) ? new FileInfo(Engine.LogPath).Length : 0;
        engine.Start();
        meanwhile?.Invoke();
        for (int i = 0; i < 1200 && engine.Phase < Phase.Ready; i++) Thread.Sleep(100);
        using (var f = new FileStream(Engine.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            f.Position = from;
            return new StreamReader(f).ReadToEnd();
        }
    }

    [Fact]
    public void InstallsTheAppThroughTheDownloadedInstallerAndLogsEachStep()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TalteTo");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var engine = new Engine { FeedUrl = FeedUrl };
        string log = Run(engine);
        Assert.Equal(Phase.Ready, engine.Phase);
        Assert.Equal(Path.Combine(dir, "TalteTo.exe"), engine.AppExe);
        int at = 0;
        foreach (string step in new[] { "TalteTo Setup ", "feed: version " + Published.Version, "verified " + Published.StubName,
            "verified " + Published.PackageName, "installing " + Published.Version, "installer exit code 0", "installed: " + engine.AppExe })
            Assert.True((at = log.IndexOf(step, at)) >= 0, "not logged in order: " + step);
        Assert.False(Directory.Exists(WorkDir));
    }

    [Fact]
    public void APackageThatFailsItsSha512EndsOnFailed()
    {
        string bad = Path.Combine(FeedDir, "bad");
        Directory.CreateDirectory(bad);
        foreach (string name in new[] { Published.StubName, Published.PackageName })
            File.Copy(Path.Combine(FeedDir, name), Path.Combine(bad, name), true);
        File.WriteAllText(Path.Combine(bad, "latest.yml"),
            File.ReadAllText(Path.Combine(FeedDir, "latest.yml")).Replace(Published.PackageSha512, Published.StubSha512));
        var engine = new Engine { FeedUrl = FeedUrl + "bad/", DryRun = true };
        string log = Run(engine);
        Assert.Equal(Phase.Failed, engine.Phase);
        Assert.Equal("The download was damaged on the way.", engine.Message);
        Assert.Contains("sha512 mismatch for " + Published.PackageName, log);
    }
}
