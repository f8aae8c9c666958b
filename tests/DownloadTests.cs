using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using BelriZo;
using Xunit;

// A feed server on 127.0.0.1 that serves the feed stand-in's files, except that each request for
// the package goes first to the test's handler, which answers it when it returns true.
sealed class ScriptedFeed : IDisposable
{
    public readonly string Url;
    public readonly byte[] Package = File.ReadAllBytes(Path.Combine(EngineTests.FeedDir, EngineTests.Published.PackageName));
    public int FeedReads, PackageRequests;
    HttpListener listener;
    readonly Func<HttpListenerContext, bool> onPackage;

    public ScriptedFeed(Func<HttpListenerContext, bool> onPackage)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        this.onPackage = onPackage;
        Start();
    }

    public void Start()
    {
        listener = new HttpListener();
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start(listener);
    }

    public void Stop() { listener.Close(); }

    void Serve(object state)
    {
        var l = (HttpListener)state;
        while (true)
        {
            HttpListenerContext c;
            try { c = l.GetContext(); } catch { return; }
            string name = c.Request.Url.AbsolutePath.TrimStart('/');
            if (name == "latest.yml") FeedReads++;
            if (name == EngineTests.Published.PackageName) { PackageRequests++; if (onPackage(c)) continue; }
            Send(c, File.ReadAllBytes(Path.Combine(EngineTests.FeedDir, name)), 0, true);
        }
    }

    // Answers with data from byte 'from' on (206 when from > 0), whole or only its first half.
    public static void Send(HttpListenerContext c, byte[] data, int from, bool whole)
    {
        if (from > 0)
        {
            c.Response.StatusCode = 206;
            c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
        }
        c.Response.ContentLength64 = data.Length - from;
        c.Response.OutputStream.Write(data, from, whole ? data.Length - from : (data.Length - from) / 2);
        if (whole) c.Response.Close(); else c.Response.OutputStream.Flush();
    }

    public static int RangeStart(HttpListenerContext c)
    {
        string range = c.Request.Headers["Range"];
        return range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
    }

    public void Dispose() { try { listener.Close(); } catch { } }
}

public class DownloadTests
{
    static readonly string WorkDir = EngineTests.WorkDir;
    static readonly string Part = Path.Combine(WorkDir, EngineTests.Published.PackageName + ".part");

    static Engine NewEngine(string url)
    {
        if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, true);
        return new Engine { FeedUrl = url, DryRun = true };
    }

    static void WaitFor(Func<bool> done)
    {
        for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
        Assert.True(done());
    }

    [Fact]
    public void CancelDuringADownloadRemovesThePartButDuringInstallingIsRefused()
    {
        ScriptedFeed feed = null;
        // The handler sends half the package and then leaves the download hanging.
        using (feed = new ScriptedFeed(c => { ScriptedFeed.Send(c, feed.Package, 0, false); return true; }))
        {
            var engine = NewEngine(feed.Url);
            string log = EngineTests.Run(engine, () =>
            {
                WaitFor(() => File.Exists(Part) && Interlocked.Read(ref engine.Done) > EngineTests.Published.StubSize);
                Assert.True(engine.Cancel());
            });
            Assert.Equal(Phase.Cancelled, engine.Phase);
            Assert.False(Directory.Exists(WorkDir));
            Assert.Contains("cancelled by the user; partial files removed", log);
        }
        // Cancel while the finished package is being verified: the log lock holds the setup
        // thread just after the package is checked, until Cancel has set its flag.
        var logLock = typeof(Engine).GetField("logLock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var go = new ManualResetEvent(false);
        using (feed = new ScriptedFeed(c => { go.WaitOne(); return false; }))
        {
            var verifying = NewEngine(feed.Url);
            string log = EngineTests.Run(verifying, () =>
            {
                WaitFor(() => feed.PackageRequests == 1);
                lock (logLock)
                {
                    go.Set();
                    WaitFor(() => File.Exists(Path.Combine(WorkDir, EngineTests.Published.PackageName)));
                    new Thread(() => verifying.Cancel()).Start();
                    WaitFor(() => (bool)typeof(Engine).GetField("cancel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(verifying));
                }
            });
            Assert.DoesNotContain("dry run: would run", log);
            Assert.False(Directory.Exists(WorkDir));
        }
        var installing = NewEngine(EngineTests.FeedUrl);
        EngineTests.Run(installing, () =>
        {
            WaitFor(() => installing.Phase == Phase.Installing);
            Assert.False(installing.Cancel());
        });
        Assert.Equal(Phase.Ready, installing.Phase);
    }

    [Fact]
    public void AServerThatStopsMidDownloadIsRetriedWithACountdownAndResumed()
    {
        ScriptedFeed feed = null;
        using (feed = new ScriptedFeed(c =>
        {
            int from = ScriptedFeed.RangeStart(c);
            if (from > 0) { ScriptedFeed.Send(c, feed.Package, from, true); return true; }
            ScriptedFeed.Send(c, feed.Package, 0, false);
            c.Response.Abort();
            feed.Stop();
            return true;
        }))
        {
            var engine = NewEngine(feed.Url);
            string log = EngineTests.Run(engine, () =>
            {
                WaitFor(() => engine.Phase == Phase.Retrying && engine.RetryIn > 0);
                feed.Start();
            });
            Assert.Equal(Phase.Ready, engine.Phase);
            Assert.Contains("network error #1", log);
            Assert.Contains("resuming " + EngineTests.Published.PackageName + " at " + feed.Package.Length / 2 + " bytes", log);
        }
    }

    [Fact]
    public void TheServersAnswersToThePackageDecideWhatFollows()
    {
        // 403 can't be fixed by trying again.
        using (var feed = new ScriptedFeed(c => { c.Response.StatusCode = 403; c.Response.Close(); return true; }))
        {
            var engine = NewEngine(feed.Url);
            EngineTests.Run(engine);
            Assert.Equal("The download server refused the request (error 403).", engine.Message);
        }
        // 404 reads the feed again, three times in all.
        using (var feed = new ScriptedFeed(c => { c.Response.StatusCode = 404; c.Response.Close(); return true; }))
        {
            var engine = NewEngine(feed.Url);
            EngineTests.Run(engine);
            Assert.Equal("The download link changed while downloading.", engine.Message);
            Assert.Equal(3, feed.FeedReads);
            Assert.Equal(3, feed.PackageRequests);
        }
        // 416 to a range request starts the file again from zero.
        using (var feed = new ScriptedFeed(c =>
        {
            if (ScriptedFeed.RangeStart(c) == 0) return false;
            c.Response.StatusCode = 416; c.Response.Close(); return true;
        }))
        {
            var engine = NewEngine(feed.Url);
            Directory.CreateDirectory(WorkDir);
            File.WriteAllBytes(Part, new byte[10]);
            string log = EngineTests.Run(engine);
            Assert.Equal(Phase.Ready, engine.Phase);
            Assert.Contains("range not satisfiable, restarting " + EngineTests.Published.PackageName, log);
            Assert.Equal(2, feed.PackageRequests);
        }
    }

    [Fact]
    public void APartLongerThanThePackageIsDropped()
    {
        var engine = NewEngine(EngineTests.FeedUrl);
        Directory.CreateDirectory(WorkDir);
        File.WriteAllBytes(Part, new byte[EngineTests.Published.PackageSize + 10]);
        string log = EngineTests.Run(engine);
        Assert.Equal(Phase.Ready, engine.Phase);
        // Dropped before it is checked, so no sha512 mismatch comes of it.
        Assert.DoesNotContain("sha512 mismatch", log);
    }

    [Fact]
    public void WaitGivesUpOnlyAfterEightFailuresInARow()
    {
        var engine = new Engine();
        MethodInfo wait = typeof(Engine).GetMethod("Wait", BindingFlags.NonPublic | BindingFlags.Instance);
        // Cancelled first, so the eighth failure's countdown ends at its first step.
        engine.Cancel();
        var eighth = Assert.Throws<TargetInvocationException>(() => wait.Invoke(engine, new object[] { 8, new IOException("x") }));
        Assert.IsType<CancelledException>(eighth.InnerException);
        var ninth = Assert.Throws<TargetInvocationException>(() => wait.Invoke(engine, new object[] { 9, new IOException("x") }));
        Assert.StartsWith("Check the internet", Assert.IsType<SetupException>(ninth.InnerException).Detail);
    }
}
