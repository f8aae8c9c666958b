// Stand-in for the app's own installer, which can't be had here. Run as
// `TalteTo-Setup-VERSION.exe /S "--package-file=PATH.7z"`, it unpacks the package with Debian's 7z
// into a new ns*.tmp\7z-out folder in the temp folder, copies TalteTo.exe to
// %LOCALAPPDATA%\Programs\TalteTo, writes the per-user uninstall entry and InstallLocation, and
// exits 0. It exits 1 without a --package-file and 2 when the package can't be unpacked.
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

static class Installer
{
    const string Key = "TalteTo";

    static int Main(string[] args)
    {
        string package = null;
        foreach (string a in args)
            if (a.StartsWith("--package-file=")) package = a.Substring(15);
        if (package == null) return 1;

        string temp = Path.Combine(Path.GetTempPath(), "ns" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
        string unpacked = Path.Combine(temp, "7z-out");
        Directory.CreateDirectory(unpacked);
        try
        {
            var psi = new ProcessStartInfo("7z", "x -y \"-o" + unpacked + "\" \"" + package + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 || !File.Exists(Path.Combine(unpacked, "TalteTo.exe"))) return 2;
            }

            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Path.Combine("Programs", "TalteTo"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "TalteTo.exe");
            File.Copy(Path.Combine(unpacked, "TalteTo.exe"), exe, true);

            using (var u = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Key))
            {
                u.SetValue("DisplayName", "TalteTo " + FileVersionInfo.GetVersionInfo(exe).ProductVersion);
                u.SetValue("UninstallString", "\"" + exe + "\"");
            }
            using (var s = Registry.CurrentUser.CreateSubKey(@"Software\" + Key))
                s.SetValue("InstallLocation", dir);
            return 0;
        }
        finally { try { Directory.Delete(temp, true); } catch { } }
    }
}
