using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

public class WindowTests
{
    // Serves the files in dir on 127.0.0.1 until disposed; answers 404 for anything else.
    sealed class LocalFeed : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public LocalFeed(string dir)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = listener.GetContext();
                        string file = Path.Combine(dir, Path.GetFileName(c.Request.Url.AbsolutePath));
                        if (File.Exists(file)) { var b = File.ReadAllBytes(file); c.Response.OutputStream.Write(b, 0, b.Length); }
                        else c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
        public void Dispose() { listener.Close(); }
    }

    static string Sha(byte[] b) { using (var s = SHA512.Create()) return Convert.ToBase64String(s.ComputeHash(b)); }

    static int RunSetup(string feed, string snap)
    {
        string exe = Path.Combine(Path.GetDirectoryName(typeof(BelriZo.Feed).Assembly.Location), "Setup.exe");
        using (var p = Process.Start(new ProcessStartInfo(exe, "--dry-run --feed=" + feed + " \"--snap=" + snap + "\"")
            { UseShellExecute = false }))
        {
            Assert.True(p.WaitForExit(120000));
            return p.ExitCode;
        }
    }

    [Fact]
    public void DryRunReachesReadyAndSnapsTheWindow()
    {
        string dir = Path.Combine(Path.GetTempPath(), "feed-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var stub = new byte[3000]; var pkg = new byte[70000];
        new Random(1).NextBytes(stub); new Random(2).NextBytes(pkg);
        File.WriteAllBytes(Path.Combine(dir, "TalteTo-Setup-9.8.7.exe"), stub);
        File.WriteAllBytes(Path.Combine(dir, "talteto-9.8.7-x64.7z"), pkg);
        File.WriteAllText(Path.Combine(dir, "latest.yml"), "version: 9.8.7\nfiles:\n  - url: TalteTo-Setup-9.8.7.exe\n    sha512: " + Sha(stub)
            + "\n    size: 3000\npackages:\n  x64:\n    file: talteto-9.8.7-x64.7z\n    sha512: " + Sha(pkg) + "\n    size: 70000\n");
        string snap = Path.Combine(dir, "ready.png");
        using (var feed = new LocalFeed(dir))
        {
            Assert.Equal(0, RunSetup(feed.Url, snap));
            Assert.True(new FileInfo(snap).Length > 0);
            File.Delete(Path.Combine(dir, "latest.yml"));
            Assert.Equal(1, RunSetup(feed.Url, Path.Combine(dir, "failed.png")));
        }
        Assert.Contains("The TalteTo download isn't available right now.", File.ReadAllText(BelriZo.Engine.LogPath));
    }
}
