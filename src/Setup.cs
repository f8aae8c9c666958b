// TalteTo Setup: one small no-admin .exe that downloads the TalteTo
// package, checks its sha512 against feed/latest.yml, and installs it silently
// for the current user.
//
// It resumes partial downloads across a dropped connection. Everything is
// written to %TEMP%\TalteTo-Setup\setup.log.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelriZo
{
    // ======================== update feed ========================

    sealed class SetupException : Exception
    {
        /// <summary>
        /// Second line of user-facing text, kept apart from the exception message; Run copies both
        /// into Message and Detail before setting Phase to Failed.
        /// </summary>
        public readonly string Detail;
        public SetupException(string message, string detail) : base(message) { this.Detail = detail; }
    }

    /// <summary>
    /// Thrown only by ThrowIfCancelled. Run catches it and does nothing, so the Phase that Cancel
    /// sets stays as it is and no failure is shown.
    /// </summary>
    sealed class CancelledException : Exception { }

    // feed/latest.yml, read with plain string handling. Unknown keys and keys
    // in other sections are ignored.
    sealed class Feed
    {
        /// <summary>
        /// Filled in by Parse. The stub is the .exe installer and the package is the .7z it
        /// installs from. Sizes stay 0 when the feed omits them; Validate demands a positive
        /// PackageSize but lets StubSize be 0, and Download then learns that size from
        /// Content-Length.
        /// </summary>
        public string Version;
        public string StubName, StubSha512;
        public long StubSize;
        public string PackageName, PackageSha512;
        public long PackageSize;

        // sha512 in feed/latest.yml is base64 of the raw SHA-512.
        static readonly Regex SafeName = new Regex("^[A-Za-z0-9][A-Za-z0-9._-]{0,120}$");
        /// <summary>
        /// Three dot-separated numbers, then an optional tail of letters, digits, '.', '+' or '-'.
        /// For example "2.10.3-rc.1" passes but "2.10" and "v2.10.3" fail. The version also names
        /// the work folder, so this keeps it free of path separators.
        /// </summary>
        static readonly Regex SafeVersion = new Regex(@"^[0-9]+\.[0-9]+\.[0-9]+[0-9A-Za-z.+-]*$");

        /// <summary>
        /// Reads the feed one line at a time. A top-level key opens a section, and later indented
        /// lines are read according to that section. Only the first entry under "files" and the
        /// "x64" block under "packages" are used. Missing keys leave fields null or 0 for Validate
        /// to reject.
        /// </summary>
        public static Feed Parse(string yml)
        {
            var f = new Feed();
            string section = "", packagesArch = "";
            bool listed = false, gotStub = false;
            // Stripping '\r' first lets CRLF and LF feeds parse the same way.
            foreach (var raw in yml.Replace("\r", "").Split('\n'))
            {
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                // Only "indent == 0" matters below, so the exact width of indentation, spaces or
                // tabs, makes no difference beyond being zero or not.
                int indent = raw.Length - raw.TrimStart().Length;
                string line = raw.Trim();
                // A leading "- " marks a new list item. The marker is removed so the item's first
                // key is read like any other.
                bool dash = line.StartsWith("- ");
                if (dash) line = line.Substring(2).Trim();
                int colon = line.IndexOf(':');
                // Skips lines with no colon, or with a colon in first position, since they have no
                // key.
                if (colon < 1) continue;
                string key = line.Substring(0, colon).Trim();
                // For example "  sha512: 'abc='" gives key "sha512" and val "abc=".
                string val = Unquote(line.Substring(colon + 1).Trim());
                // Any top-level key starts a new section and drops the current packages arch. That
                // way, keys indented under a later section never reach the x64 fields.
                if (indent == 0 && !dash)
                {
                    section = key; packagesArch = "";
                    if (key == "version") f.Version = val;
                    else if (key == "path" && f.StubName == null) f.StubName = val;
                    else if (key == "sha512" && f.StubSha512 == null) f.StubSha512 = val;
                }
                else if (section == "files")
                {
                    // The first dash under "files" sets gotStub true; every later dash sets it
                    // false. Non-dash lines keep the current value, so only keys of the first list
                    // item reach the stub fields.
                    if (dash) { gotStub = !listed; listed = true; }
                    if (gotStub)
                    {
                        if (key == "url") f.StubName = val;
                        else if (key == "sha512") f.StubSha512 = val;
                        else if (key == "size") long.TryParse(val, out f.StubSize);
                    }
                }
                else if (section == "packages")
                {
                    // A key with an empty value, such as "x64:", opens an arch sub-block. Keys
                    // count only while that block is "x64". "file" always sets PackageName, while
                    // "path" sets it only if nothing did before.
                    if (val.Length == 0) packagesArch = key;
                    else if (packagesArch == "x64" && (key == "file" || (key == "path" && f.PackageName == null)))
                        f.PackageName = val;
                    else if (packagesArch == "x64" && key == "sha512") f.PackageSha512 = val;
                    else if (packagesArch == "x64" && key == "size") long.TryParse(val, out f.PackageSize);
                }
            }
            return f;
        }

        static string Unquote(string v)
        {
            // Removes one pair of matching outer quotes and does no escape processing. For example
            // "'a.7z'" gives "a.7z", while "'a.7z\"" is left unchanged.
            if (v.Length >= 2 && (v[0] == '\'' || v[0] == '"') && v[v.Length - 1] == v[0])
                return v.Substring(1, v.Length - 2);
            return v;
        }

        // Everything that reaches the file system or the command line is checked
        // here, not at the call site.
        public void Validate()
        {
            // SafeName requires a letter or digit first, then at most 120 more of letters, digits,
            // '.', '_' or '-'. That rules out slashes, spaces and quotes, so names can be joined
            // onto paths and put inside the quoted installer argument.
            if (Version == null || !SafeVersion.IsMatch(Version)
                || StubName == null || !SafeName.IsMatch(StubName) || !StubName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || PackageName == null || !SafeName.IsMatch(PackageName) || !PackageName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(StubSha512) || string.IsNullOrEmpty(PackageSha512) || PackageSize <= 0)
                throw new SetupException("The download information looks wrong.",
                    "Please try again in a few minutes, or download TalteTo again from talteto.example.");
        }
    }

    // ======================== engine ========================

    sealed class Engine
    {
        /// <summary>
        /// Names are appended straight onto the feed URL, so it must end in '/'. Main adds the
        /// slash to any --feed value.
        /// </summary>
        public const string DefaultFeed = "https://downloads.talteto.example/windows/";

        /// <summary>
        /// Written by the setup thread and read by the window thread. Volatile keeps each read
        /// current.
        /// </summary>
        public volatile Phase Phase;
        public volatile string Message = "", Detail = "";
        /// <summary>
        /// Byte counters that span both files, written with Interlocked.Exchange so a 64-bit value
        /// is never seen half-written.
        /// </summary>
        public long Done, Total;
        public volatile int RetryIn;
        public volatile bool Offline;
        public volatile string Version = "", AppExe;
        public volatile bool ClosingApp;
        public bool DryRun;
        // Install progress in thousandths, estimated from the unpacked size.
        public volatile int InstallPermille;

        public string FeedUrl = DefaultFeed;
        /// <summary>
        /// Shared temp root. DownloadAll adds a folder per version under it, and Log writes beside
        /// that.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "TalteTo-Setup");
        volatile bool cancel;
        readonly object installLock = new object();
        /// <summary>
        /// The request now in flight, so Cancel can abort it from the window thread.
        /// </summary>
        volatile HttpWebRequest current;
        Thread thread;
        string workDir;

        public static string LogPath = Path.Combine(Path.Combine(Path.GetTempPath(), "TalteTo-Setup"), "setup.log");
        static readonly object logLock = new object();

        /// <summary>
        /// Can be called again after a failure. It clears the cancel flag and texts and then starts
        /// a fresh background Run. Finished files and .part files from earlier runs of the same
        /// version stay on disk, so Download reuses or resumes them.
        /// </summary>
        public void Start()
        {
            cancel = false;
            Phase = Phase.Starting; Message = ""; Detail = "";
            thread = new Thread(Run) { IsBackground = true, Name = "setup" };
            thread.Start();
        }

        // False once the package is already on the computer: closing now leaves
        // TalteTo half registered, so the window decides what that means.
        public bool Cancel()
        {
            // Once Install has started the installer process, cancelling is refused. The caller
            // gets false and nothing is stopped.
            // The lock pairs with Install, so the installer can't start between this check and the flag.
            lock (installLock) { if (Phase == Phase.Installing) return false; cancel = true; }
            var r = current;
            // Aborting makes a blocked GetResponse or Read throw at once. The setup thread then
            // reaches ThrowIfCancelled instead of waiting out the 30 s timeout.
            if (r != null) { try { r.Abort(); } catch { } }
            // Waits up to 5 s for the thread to stop before deleting files it may still hold open.
            // If it has not stopped, Cleanup may fail, and that failure is only logged.
            if (thread != null) thread.Join(5000);
            Cleanup();
            // Set after the join, so a late Phase write from the setup thread can't replace it.
            // Run itself leaves Phase alone once cancel is set.
            Phase = Phase.Cancelled;
            Log("cancelled by the user; partial files removed");
            return true;
        }

        // The downloaded files. Nothing after the install needs them.
        public void Cleanup()
        {
            // Deletes the whole version folder, including .part files, so a later Start downloads
            // from zero.
            try { if (workDir != null && Directory.Exists(workDir)) Directory.Delete(workDir, true); }
            catch (Exception e) { Log("cleanup: " + e.Message); }
        }

        // ---------------------------------------------------------------

        void Run()
        {
            try
            {
                Log("TalteTo Setup " + typeof(Engine).Assembly.GetName().Version + " on " + Environment.OSVersion
                    + (DryRun ? " [dry run]" : "") + ", feed " + FeedUrl);
                Feed feed = null;
                int attempt = 0;
                // Each pass reads the feed again, then downloads what it names. Only a
                // WebException, the package 404 rethrown by Download, loops back. Other exceptions
                // leave the loop.
                while (true)
                {
                    feed = ReadFeed();
                    try { DownloadAll(feed); break; }
                    // The feed replaced the installer between reading it and
                    // downloading it: read it again.
                    catch (WebException e)
                    {
                        // Trace: the first and second 404s bring attempt to 1 and then 2, and the
                        // third throws. So there are three tries in all.
                        if (attempt >= 2) throw new SetupException("The download link changed while downloading.", "Please press Try again.");
                        Log("package moved (" + e.Message + "), reading the feed again");
                    }
                    attempt++;
                }
                // Reached only after both files are downloaded and match their sha512.
                Install(feed);
            }
            catch (CancelledException) { }
            catch (SetupException e)
            {
                // Once cancel is set, errors from the aborted request are ignored, so the
                // Cancelled phase is not turned into Failed.
                if (cancel) return;
                Log("failed: " + e.Message + " / " + e.Detail);
                Message = e.Message; Detail = e.Detail;
                Phase = Phase.Failed;
            }
            catch (Exception e)
            {
                if (cancel) return;
                Log("failed: " + e);
                Message = "Something went wrong while installing.";
                // Unexpected exceptions still produce user text. The type and message are shown so
                // a report can be matched to the log.
                Detail = "Please press Try again. (" + e.GetType().Name + ": " + e.Message + ")";
                Phase = Phase.Failed;
            }
        }

        Feed ReadFeed()
        {
            Phase = Phase.Starting;
            // The tick count makes each feed URL unique. Together with the NoCacheNoStore policy
            // in NewRequest, this keeps caches from returning an older feed.
            string url = FeedUrl + "latest.yml?t=" + DateTime.UtcNow.Ticks;
            // Transient errors and 408/429 are retried with a countdown; other 4xx statuses end
            // Setup through Refused.
            string ymlText = WithRetries("feed", () =>
            {
                var req = NewRequest(url);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            });
            var feed = Feed.Parse(ymlText);
            feed.Validate();
            // Published for the window before any download starts.
            Version = feed.Version;
            Log("feed: version " + feed.Version + ", core " + feed.StubName + ", package " + feed.PackageName
                + " (" + feed.PackageSize + " bytes)");
            return feed;
        }

        void DownloadAll(Feed feed)
        {
            // One folder per version. A rerun for the same version finds its finished files or
            // .part files again, while a new version starts in an empty folder.
            workDir = Path.Combine(root, feed.Version);
            Directory.CreateDirectory(workDir);
            // Runs before any byte is fetched, so a full disk is reported at once rather than
            // partway through.
            CheckDiskSpace(feed.PackageSize);

            // When the feed gives no stub size, 900 KiB is counted for it, so the first progress
            // total is still the sum of both files.
            long stubSize = feed.StubSize > 0 ? feed.StubSize : 900L * 1024;
            Interlocked.Exchange(ref Total, stubSize + feed.PackageSize);

            Phase = Phase.Downloading;
            long stubDone = Download(FeedUrl + feed.StubName, Path.Combine(workDir, feed.StubName),
                feed.StubSha512, feed.StubSize, 0, true);
            // After the stub, Total uses its real size. Done then continues from stubDone, because
            // that is passed as the offset for the package.
            Interlocked.Exchange(ref Total, stubDone + feed.PackageSize);
            Download(FeedUrl + feed.PackageName, Path.Combine(workDir, feed.PackageName),
                feed.PackageSha512, feed.PackageSize, stubDone, false);
        }

        // Downloads url to dest in .part, resuming across drops, checks the size
        // and sha512, and renames on success. Returns the finished file's size.
        long Download(string url, string dest, string sha512, long size, long offset, bool isStub)
        {
            // A finished file from an earlier run is reused only if its hash matches. Otherwise it
            // is deleted and downloaded again.
            if (File.Exists(dest))
            {
                if (Sha512(dest) == sha512)
                {
                    long haveSize = new FileInfo(dest).Length;
                    Interlocked.Exchange(ref Done, offset + haveSize);
                    return haveSize;
                }
                File.Delete(dest);
            }

            string part = dest + ".part";
            bool shaRetried = false;
            int failures = 0;
            long have;
            while (true)
            {
                ThrowIfCancelled();
                // The .part length is the resume point. It is re-read every pass because a failed
                // pass may have appended some bytes or deleted the file.
                have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A .part longer than the expected size can't be right, so it is dropped and the
                // download starts over.
                if (size > 0 && have > size) { File.Delete(part); have = 0; }
                Interlocked.Exchange(ref Done, offset + have);

                try
                {
                    // When the .part already holds the full size, no request is made and the loop
                    // goes straight to verifying it.
                    if (size <= 0 || have < size)
                    {
                        var req = NewRequest(url);
                        // Asks only for the bytes after the ones already on disk.
                        if (have > 0) req.AddRange(have);
                        current = req;
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        {
                            // A 200 reply carries the whole file. Resetting have here makes the
                            // FileStream below open with Create instead of Append, so the old
                            // bytes are overwritten rather than doubled.
                            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                            {
                                Log("server ignored the range request, starting " + Path.GetFileName(dest) + " again");
                                have = 0;
                            }
                            // When the feed has no size, it is learned from the reply. For
                            // example, have 0 and Content-Length 1,200,000 give size 1,200,000.
                            if (size <= 0 && resp.ContentLength > 0)
                            {
                                size = have + resp.ContentLength;
                                // Removes the 900 KiB counted in DownloadAll and adds the real
                                // size. For example, Total 921,600 + P becomes 1,200,000 + P.
                                if (isStub) Interlocked.Exchange(ref Total,
                                    Interlocked.Read(ref Total) - 900L * 1024 + size);
                            }
                            if (have > 0) Log("resuming " + Path.GetFileName(dest) + " at " + have + " bytes");
                            using (var body = resp.GetResponseStream())
                            using (var file = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                                FileAccess.Write, FileShare.None, 64 * 1024))
                            {
                                byte[] buf = new byte[64 * 1024];
                                int n;
                                while ((n = body.Read(buf, 0, buf.Length)) > 0)
                                {
                                    ThrowIfCancelled();
                                    // Write errors become SetupExceptions, with a full disk named
                                    // as such, and stop the download. Read errors fall to the
                                    // generic catch and are retried.
                                    try { file.Write(buf, 0, n); }
                                    catch (IOException e) { throw DiskError(e); }
                                    have += n;
                                    Interlocked.Exchange(ref Done, offset + have);
                                    // As soon as bytes arrive, the failure count and the Retrying
                                    // state are reset. Only failures in a row, with no progress
                                    // between them, count toward the limit in Wait.
                                    if (failures > 0 || Phase != Phase.Downloading)
                                    { failures = 0; Offline = false; Phase = Phase.Downloading; }
                                }
                            }
                        }
                        current = null;
                        // A body shorter than expected is raised as an IOException. It goes down
                        // the retry path with the .part kept, so the next pass resumes from there.
                        if (size > 0 && have < size) throw new IOException("connection closed early");
                    }

                    Phase = Phase.Verifying;
                    string got = Sha512(part);
                    if (got == sha512)
                    {
                        // Any stale dest is removed first because File.Move fails when the target
                        // exists.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(part, dest);
                        Log("verified " + Path.GetFileName(dest) + " (" + have + " bytes, sha512 ok)");
                        Phase = Phase.Downloading;
                        return have;
                    }
                    // On a mismatch the .part is deleted and the file is fetched once more from
                    // zero. A second mismatch is fatal.
                    File.Delete(part);
                    Log("sha512 mismatch for " + Path.GetFileName(dest) + ": expected " + sha512 + ", got " + got);
                    if (shaRetried)
                        throw new SetupException("The download was damaged on the way.",
                            "Please press Try again. If it keeps happening, another program may be changing downloads.");
                    shaRetried = true;
                    Phase = Phase.Downloading;
                }
                catch (CancelledException) { throw; }
                catch (SetupException) { throw; }
                catch (Exception e)
                {
                    current = null;
                    ThrowIfCancelled();
                    // 0 means the error was not an HTTP status, such as a timeout, a dropped
                    // connection or a DNS failure. Those are retried.
                    int http = HttpStatus(e);
                    // The server can't serve the requested range: start this
                    // file again from zero.
                    if (http == 416) { Log("range not satisfiable, restarting " + Path.GetFileName(dest)); try { File.Delete(part); } catch { } continue; }
                    // The package was replaced between reading the feed and
                    // downloading it: read the feed again.
                    if (http == 404 && !isStub) throw (WebException)e;
                    // Other client errors can't be fixed by retrying. 408 and 429, 5xx and
                    // non-HTTP errors fall through to Wait.
                    if (http >= 400 && http < 500 && http != 408 && http != 429) throw Refused(http);
                    failures++;
                    Wait(failures, e);
                }
            }
        }

        // Retries f until it succeeds, the server refuses, or the user cancels.
        T WithRetries<T>(string what, Func<T> f)
        {
            // Local to each call, so every feed read starts with a fresh count.
            int failures = 0;
            while (true)
            {
                ThrowIfCancelled();
                // current is cleared on both paths so Cancel doesn't abort a request that has
                // already finished.
                try { T r = f(); current = null; return r; }
                catch (Exception e)
                {
                    current = null;
                    ThrowIfCancelled();
                    int http = HttpStatus(e);
                    if (http >= 400 && http < 500 && http != 408 && http != 429) throw Refused(http);
                    failures++;
                    Wait(failures, e);
                }
            }
        }

        // Waits before the next attempt, shown as a countdown. After more than
        // eight failures it gives up; the partial file stays for the next try.
        void Wait(int failures, Exception ex)
        {
            var web = ex as WebException;
            // The machine counts as offline when no network interface is up or DNS lookup failed.
            // That chooses the wording shown and in the final error.
            bool offline = !NetworkUp() || (web != null && web.Status == WebExceptionStatus.NameResolutionFailure);
            Log("network error #" + failures + (offline ? " (offline)" : "") + ": " + ex.Message);
            // failures is incremented before each call, so the ninth failure in a row throws.
            if (failures > 8)
                throw new SetupException(offline ? "No internet connection." : "Can't reach the TalteTo download server.",
                    "Check the internet, then press Try again. The download continues where it stopped.");
            Offline = offline;
            Phase = Phase.Retrying;
            // Seconds to wait: failure 1 gives 2, 2 gives 4, 3 gives 8, and 4 or more gives 16
            // capped to 15.
            int wait = Math.Min(15, 1 << Math.Min(failures, 4));
            for (int s = wait; s > 0; s--)
            {
                RetryIn = s;
                // Sleeps in 100 ms steps so a cancel takes effect within a tenth of a second.
                for (int i = 0; i < 10; i++) { ThrowIfCancelled(); Thread.Sleep(100); }
            }
            RetryIn = 0;
        }

        // ---------------------------------------------------------------
        // Running the already-downloaded installer.

        // Runs the freshly downloaded core: silent, per user, pointing at this
        // package so there is no second download.
        void Install(Feed feed)
        {
            string stubPath = Path.Combine(workDir, feed.StubName);
            string pkgPath = Path.Combine(workDir, feed.PackageName);
            // A Cancel accepted while verifying stops here, before anything is installed.
            lock (installLock) { ThrowIfCancelled(); Phase = Phase.Installing; }
            // Records whether a process with the app's name is running, so the window can say it
            // will be closed. The installer itself is not told.
            ClosingApp = Process.GetProcessesByName("TalteTo").Length > 0;

            if (DryRun)
            {
                Log("dry run: would run \"" + stubPath + "\" /S --package-file=\"" + pkgPath + "\"");
                // Dry run spends 5 s rising 20 permille every 100 ms, then behaves like a
                // successful install without running anything.
                for (int i = 1; i <= 50; i++) { Thread.Sleep(100); InstallPermille = i * 20; }
                Cleanup();
                AppExe = FindInstalledApp();
                Phase = Phase.Ready;
                return;
            }

            Log("installing " + feed.Version + " (per user, silent)");
            // /S makes the installer silent. --package-file points it at the .7z already verified
            // here, and the whole option is quoted because workDir may contain spaces.
            var psi = new ProcessStartInfo(stubPath, "/S \"--package-file=" + pkgPath + "\"")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workDir };
            InstallPermille = 0;
            // Backdated by 2 s so an unpack folder created right at launch still passes the
            // creation-time check in FindUnpackDir.
            DateTime started = DateTime.Now.AddSeconds(-2);
            // Expected unpacked size used as the divisor for progress. For example, a 100 MB
            // package gives pkgBytes of 298 MB.
            long pkgBytes = (long)(feed.PackageSize * 2.98);
            string unpackDir = null;
            int exit;
            using (Process p = Process.Start(psi))
            {
                DateTime deadline = DateTime.Now.AddMinutes(15);
                // Polls every 400 ms until the installer exits or 15 minutes pass.
                while (!p.WaitForExit(400))
                {
                    if (DateTime.Now > deadline)
                        throw new SetupException("Installing is taking too long.", "Please restart the computer and try again.");
                    // Keeps searching until a folder turns up, then sticks with it for the rest of
                    // the install.
                    if (unpackDir == null) unpackDir = FindUnpackDir(started);
                    if (unpackDir != null)
                        InstallPermille = (int)Math.Min(985, DirSize(unpackDir) * 1000 / Math.Max(1, pkgBytes));
                }
                exit = p.ExitCode;
            }
            InstallPermille = 1000;
            Log("installer exit code " + exit + " after " + (int)(DateTime.Now - started).TotalSeconds + " s");
            // Runs before the exit code is checked, so downloads are removed even after a failed
            // install and Try again downloads them afresh.
            Cleanup();
            if (exit != 0)
                throw new SetupException("TalteTo couldn't be installed (code " + exit + ").",
                    "Close TalteTo if it is open, then press Try again.");
            AppExe = FindInstalledApp();
            Log("installed: " + (AppExe ?? "(TalteTo.exe not found)"));
            if (AppExe == null)
                throw new SetupException("TalteTo was installed, but Setup can't find it.",
                    "Open TalteTo from the Start menu.");
            Phase = Phase.Ready;
        }

        // The installer unpacks into a "7z-out" folder inside an ns*.tmp folder
        // in the temp directory; the first one created after Setup launched it
        // is taken as this install's.
        static string FindUnpackDir(DateTime since)
        {
            try
            {
                // Returns the first match in enumeration order whose ns*.tmp folder was created at
                // or after since. Any error reads as "not found yet", and the next poll tries
                // again.
                foreach (string d in Directory.GetDirectories(Path.GetTempPath(), "ns*.tmp"))
                {
                    string o = Path.Combine(d, "7z-out");
                    if (Directory.Exists(o) && Directory.GetCreationTime(d) >= since)
                        return o;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Sums file lengths below dir. Any error, such as a file vanishing mid-scan, stops the sum
        /// and returns what was counted so far.
        /// </summary>
        static long DirSize(string dir)
        {
            long n = 0;
            try { foreach (var f in new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories)) n += f.Length; }
            catch { }
            return n;
        }

        // The uninstall registry entry gives the real folder;
        // %LOCALAPPDATA%\Programs\TalteTo is the fallback.
        public static string FindInstalledApp()
        {
            try
            {
                // Only per-user uninstall entries are read. The first one whose DisplayName starts
                // with the app name and leads to an existing exe wins.
                using (var uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                if (uninstall != null)
                    foreach (string key in uninstall.GetSubKeyNames())
                    using (var sub = uninstall.OpenSubKey(key))
                    {
                        string name = sub == null ? null : sub.GetValue("DisplayName") as string;
                        if (name == null || !name.StartsWith("TalteTo", StringComparison.OrdinalIgnoreCase)) continue;
                        string dir = null;
                        // InstallLocation is read from HKCU\Software\ plus the same subkey name as
                        // the uninstall entry.
                        using (var app = Registry.CurrentUser.OpenSubKey(@"Software\" + key))
                            if (app != null) dir = app.GetValue("InstallLocation") as string;
                        if (dir == null)
                        {
                            string u = sub.GetValue("UninstallString") as string;
                            // Takes the quoted exe path at the start of UninstallString and uses
                            // its folder. An unquoted string gives no match.
                            var m = u == null ? null : Regex.Match(u, @"^""([^""]+)""");
                            if (m != null && m.Success) dir = Path.GetDirectoryName(m.Groups[1].Value);
                        }
                        if (dir != null && File.Exists(Path.Combine(dir, "TalteTo.exe")))
                            return Path.Combine(dir, "TalteTo.exe");
                    }
            }
            catch (Exception e) { Log("registry: " + e.Message); }
            // Used when the registry gives no folder holding the exe. Null if that file is also
            // missing.
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Programs\TalteTo\TalteTo.exe");
            return File.Exists(fallback) ? fallback : null;
        }

        // ---------------------------------------------------------------
        // Networking and disk.

        HttpWebRequest NewRequest(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "TalteTo-Setup/" + typeof(Engine).Assembly.GetName().Version + " (Windows)";
            req.Timeout = 30000; req.ReadWriteTimeout = 30000;
            req.AllowAutoRedirect = true; req.KeepAlive = true;
            // Uses the system proxy with the logged-on user's credentials, so proxies that need
            // sign-in still work.
            req.Proxy = WebRequest.GetSystemWebProxy();
            req.Proxy.Credentials = CredentialCache.DefaultCredentials;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // Stored here too so Cancel can abort feed reads, not just downloads.
            current = req;
            return req;
        }

        /// <summary>
        /// Returns the HTTP status only when the server actually answered with an error status, and
        /// 0 for every other failure. The error response is closed, so its connection is freed.
        /// </summary>
        static int HttpStatus(Exception ex)
        {
            var web = ex as WebException;
            if (web != null && web.Status == WebExceptionStatus.ProtocolError && web.Response is HttpWebResponse r)
                using (r) return (int)r.StatusCode;
            return 0;
        }

        /// <summary>
        /// Logs the status and builds the user text: 404 gets its own wording, and any other status
        /// is quoted.
        /// </summary>
        static SetupException Refused(int http)
        {
            Log("http " + http);
            return http == 404
                ? new SetupException("The TalteTo download isn't available right now.",
                    "Please try again in a few minutes, or download TalteTo again from talteto.example.")
                : new SetupException("The download server refused the request (error " + http + ").",
                    "Please try again later, or download TalteTo again from talteto.example.");
        }

        /// <summary>
        /// If the check itself throws, the network is assumed up, so a failed check never shows an
        /// offline message.
        /// </summary>
        static bool NetworkUp()
        {
            try { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
            catch { return true; }
        }

        void CheckDiskSpace(long packageSize)
        {
            // Room for the package, what it unpacks to, and headroom.
            long need = packageSize * 4;
            foreach (string path in new[] { Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
            {
                try
                {
                    // Only the low-space result stops Setup. Errors reading the drive are logged
                    // and the check is skipped.
                    var drive = new DriveInfo(Path.GetPathRoot(path));
                    if (drive.AvailableFreeSpace < need)
                        throw new SetupException("Not enough free space on drive " + drive.Name.TrimEnd('\\') + ".",
                            "TalteTo needs about " + (need / (1024 * 1024)) + " MB. Free some space, then press Try again.");
                }
                catch (SetupException) { throw; }
                catch (Exception e) { Log("disk check: " + e.Message); }
            }
        }

        static Exception DiskError(IOException ex)
        {
            // The low 16 bits of the HRESULT hold the Win32 error code compared below.
            int hr = Marshal.GetHRForException(ex) & 0xFFFF;
            if (hr == 112 /* ERROR_DISK_FULL */ || hr == 39 /* ERROR_HANDLE_DISK_FULL */)
                return new SetupException("The disk is full.", "Free some space on the drive, then press Try again.");
            return new SetupException("Setup couldn't save the download.", ex.Message);
        }

        void ThrowIfCancelled() { if (cancel) throw new CancelledException(); }

        // ---------------------------------------------------------------

        static string Sha512(string file)
        {
            // Base64 of the raw hash, the form the feed uses, so the string compares directly.
            // FileShare.Read lets other readers open the file meanwhile.
            using (var sha = SHA512.Create())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                return Convert.ToBase64String(sha.ComputeHash(fs));
        }

        /// <summary>
        /// Called from both threads; the lock keeps lines from interleaving. Logging never throws.
        /// </summary>
        public static void Log(string line)
        {
            lock (logLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    var info = new FileInfo(LogPath);
                    // Once the log passes 512 KiB it is deleted and started again, so it stays
                    // small.
                    if (info.Exists && info.Length > 512 * 1024) info.Delete();
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
                }
                catch { }
            }
        }
    }

    // Entry point: reads the command line and runs one Setup window at a time.
    static class Program
    {
        /// <summary>
        /// Finds a running Setup by its window title, so a second launch can bring it forward.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

        [STAThread]
        static int Main(string[] args)
        {
            // Unknown arguments are ignored. A --scale value that fails to parse leaves scale at
            // 0.
            var engine = new Engine();
            string snap = null;
            float scale = 0;
            foreach (string a in args)
            {
                if (a == "--dry-run") engine.DryRun = true;
                else if (a.StartsWith("--feed=")) engine.FeedUrl = a.Substring(7).TrimEnd('/') + "/";
                else if (a.StartsWith("--snap=")) snap = a.Substring(7);
                else if (a.StartsWith("--scale=")) float.TryParse(a.Substring(8),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale);
            }
            // Feeds other than https, or plain http to this machine, are replaced by the default
            // feed.
            if (!engine.FeedUrl.StartsWith("https://") && !engine.FeedUrl.StartsWith("http://localhost")
                && !engine.FeedUrl.StartsWith("http://127.0.0.1"))
                engine.FeedUrl = Engine.DefaultFeed;

            try
            {
                // Adds TLS 1.2 to older protocol defaults unless the OS chooses protocols itself.
                if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }
            // Limits each host to 4 connections at once.
            ServicePointManager.DefaultConnectionLimit = 4;

            bool created;
            // Session-local mutex, so only one Setup runs per logged-on user session.
            using (var mutex = new Mutex(true, @"Local\BelriZo", out created))
            {
                if (!created)
                {
                    // Already running: bring it forward and give this launch up.
                    var hwnd = FindWindow(null, "TalteTo Setup");
                    if (hwnd != IntPtr.Zero) { ShowWindow(hwnd, 9 /*SW_RESTORE*/); SetForegroundWindow(hwnd); }
                    // Exit code 2 tells the caller that another Setup was already running.
                    return 2;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // UI and fatal errors only reach the log. These handlers don't show anything to
                // the user.
                Application.ThreadException += (s, e) => Engine.Log("ui error: " + e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Engine.Log("fatal: " + e.ExceptionObject);
                var form = new SetupWindow(engine, snap, scale);
                Application.Run(form);
                Engine.Log("exit " + form.ExitCode);
                // The process exit code is whatever the window set.
                return form.ExitCode;
            }
        }
    }

    /// <summary>
    /// Plain read-only text holder: all four strings are set once in the constructor.
    /// </summary>
    sealed class Slide
    {
        public readonly string Eyebrow, Title, Body, Hindi;
        public Slide(string eyebrow, string title, string body, string hindi)
        { Eyebrow = eyebrow; Title = title; Body = body; Hindi = hindi; }
    }

    /// <summary>
    /// Plain mutable holder for a button's id, text, bounds, kind and enabled flag; nothing here
    /// draws or handles input.
    /// </summary>
    sealed class Btn
    {
        public string Id, Text;
        public RectangleF R;
        public int Kind;
        public bool Enabled = true;
        public Btn(string id, string text, float x, float y, float w, float h, int kind)
        { Id = id; Text = text; R = new RectangleF(x, y, w, h); Kind = kind; }
    }
}
