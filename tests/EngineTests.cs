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

    static readonly Feed Published = Feed.Parse(File.ReadAllText(Path.Combine(FeedDir, "latest.yml")));
    static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "TalteTo-Setup", Published.Version);

    // Runs the engine to its end and returns what it wrote to the log meanwhile.
    static string Run(Engine engine)
    {
        long from = File.Exists(Engine.LogPath) ? new FileInfo(Engine.LogPath).Length : 0;
        engine.Start();
        for (int i = 0; i < 1200 && engine.Phase != Phase.Ready && engine.Phase != Phase.Failed; i++) Thread.Sleep(100);
        using (var f = new FileStream(Engine.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            f.Position = from;
            return new StreamReader(f).ReadToEnd();
        }
    }

    [Fact]
    public void InstallsTheAppThroughTheDownloadedInstaller()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TalteTo");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        var engine = new Engine { FeedUrl = FeedUrl };
        string log = Run(engine);
        Assert.Equal(Phase.Ready, engine.Phase);
        Assert.Equal(Path.Combine(dir, "TalteTo.exe"), engine.AppExe);
        Assert.Contains("installer exit code 0", log);
        Assert.False(Directory.Exists(WorkDir));
    }

    [Fact]
    public void ResumesAPartLeftByAnInterruptedDownload()
    {
        if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, true);
        Directory.CreateDirectory(WorkDir);
        byte[] package = File.ReadAllBytes(Path.Combine(FeedDir, Published.PackageName));
        using (var part = File.Create(Path.Combine(WorkDir, Published.PackageName + ".part")))
            part.Write(package, 0, 1000);
        var engine = new Engine { FeedUrl = FeedUrl, DryRun = true };
        string log = Run(engine);
        Assert.Equal(Phase.Ready, engine.Phase);
        Assert.Contains("resuming " + Published.PackageName + " at 1000 bytes", log);
        Assert.Contains("verified " + Published.PackageName, log);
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
