using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.IO.Compression;

namespace BelneLix
{
    // ---------------------------------------------------------------------
    // Update the .exe itself
    // ---------------------------------------------------------------------
    // An update is one zip holding the app.

    public static class UpdatePackage
    {
        public const string Exe = "ObdaVik.exe";

        // Where a zip entry would land under root, or null if it would land
        // anywhere else.
        public static string SafeTarget(string root, string entryName)
        {
            // Rejects rooted names, anything with a colon or NUL, and any ".." segment. The final
            // prefix test catches whatever gets past those. For example, "bin/a.dll" maps to
            // root\bin\a.dll, while "a/../x" gives null.
            if (string.IsNullOrEmpty(entryName)) return null;
            string name = entryName.Replace('\\', '/');
            if (name.StartsWith("/") || name.Contains(":") || name.Contains("\0")) return null;
            foreach (var part in name.Split('/'))
                if (part == "..") return null;
            string full = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as "stage2" from passing as being under
            // "stage". The comparison ignores case, as Windows paths do.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        // Names the app has shipped under before. An update carrying one is still
        // accepted, and the helper starts whichever exists and removes the others.
        public static readonly string[] LegacyExes = new[] { "SelletecDesktop.exe" };

        // Everything that could leave files on disk has to pass this BEFORE being
        // extracted, not while writing them over the app.
        public static string Check(string zipPath)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    bool hasExe = false;
                    // The name rules in SafeTarget do not depend on the root, so any existing
                    // folder serves for this check before the real staging folder is used.
                    string stagingProbe = Path.GetTempPath();
                    foreach (var entry in zip.Entries)
                    {
                        if (SafeTarget(stagingProbe, entry.FullName) == null)
                            return "The update has a file that would land outside the app folder, so it was not installed.";
                        // Only a top-level entry counts: "sub/ObdaVik.exe" does not. Exe is
                        // matched ignoring case, and legacy names must match exactly.
                        if (string.Equals(entry.FullName, Exe, StringComparison.OrdinalIgnoreCase)
                            || Array.IndexOf(LegacyExes, entry.FullName) >= 0)
                            hasExe = true;
                    }
                    return hasExe ? null : "The update doesn't contain " + Exe + ", so it was not installed.";
                }
            }
            catch (InvalidDataException) { return "The downloaded update is damaged (not a zip file)."; }
            catch (IOException e) { return "The downloaded update could not be read: " + e.Message; }
        }

        public static void Extract(string zipPath, string staging)
        {
            // Clears leftovers from an earlier attempt, so nothing stale is copied over the app.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            using (var zip = ZipFile.OpenRead(zipPath))
                foreach (var entry in zip.Entries)
                {
                    string target = SafeTarget(staging, entry.FullName);
                    if (target == null) throw new IOException("unsafe entry " + entry.FullName);
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Overwrite is on, so when the zip repeats a name, the later entry wins.
                        entry.ExtractToFile(target, true);
                    }
                }
        }

        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // A running exe cannot replace itself - Windows locks it for as long as it
        // is open. So a helper script finishes the job after this process has
        // exited: it waits for the PID, copies the staged files over the app and
        // starts it again.
        public static string Script(int pid, string staging, string appDir, string failedFlag)
        {
            var sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            sb.Append("rem Selletec update - written by the app, removed after use.\r\n");
            // Tools by absolute path, so nothing is taken from PATH or the current
            // directory.
            sb.Append("set \"W=%SystemRoot%\\System32\"\r\n");
            sb.Append("set n=0\r\n");
            sb.Append(":wait\r\n");
            // tasklist filters by PID, and find looks for the PID between spaces so that 12 does
            // not match 123. Errorlevel 1 means no match, so the process has exited.
            sb.Append("\"%W%\\tasklist.exe\" /FI \"PID eq " + pid + "\" /NH 2>nul | \"%W%\\find.exe\" \" " + pid + " \" >nul\r\n");
            sb.Append("if errorlevel 1 goto copy\r\n");
            sb.Append("set /a n+=1\r\n");
            // At most 120 rounds of about one second each (ping -n 2 waits roughly a second).
            // After that the copy runs anyway.
            sb.Append("if %n% geq 120 goto copy\r\n");
            sb.Append("\"%W%\\ping.exe\" -n 2 127.0.0.1 >nul\r\n");
            sb.Append("goto wait\r\n");
            sb.Append(":copy\r\n");
            // robocopy exit codes of 8 and up mean some files were not copied.
            sb.Append("\"%W%\\robocopy.exe\" " + Q(staging) + " " + Q(appDir) + " /E /R:20 /W:1 /NFL /NDL /NJH /NJS /NP >nul\r\n");
            // "errorlevel 8" is true for 8 and above. The flag file is picked up by
            // TakeLastFailure at the next start.
            sb.Append("if errorlevel 8 (echo %date% %time% > " + Q(failedFlag) + ")\r\n");

            // Start whichever launcher exists and remove the other names.
            var launchers = new List<string> { Exe };
            launchers.AddRange(LegacyExes);
            // The names the update ships go first, so an old copy left under another name isn't
            // the one started (with the new one deleted).
            launchers = launchers.OrderBy(l => File.Exists(Path.Combine(staging, l)) ? 0 : 1).ToList();
            // Launchers are tried in order, shipped ones first, then new name first. The first one
            // found is started and the other names are deleted. If none exists, nothing is started.
            foreach (var l in launchers)
            {
                sb.Append("if exist " + Q(Path.Combine(appDir, l)) + " (\r\n");
                sb.Append("start \"\" " + Q(Path.Combine(appDir, l)) + " --updated\r\n");
                foreach (var x in launchers)
                    if (x != l) sb.Append("del " + Q(Path.Combine(appDir, x)) + " 2>nul\r\n");
                sb.Append("goto done\r\n)\r\n");
            }
            sb.Append(":done\r\n");
            sb.Append("rmdir /s /q " + Q(staging) + "\r\n");
            // The batch idiom that lets a script delete its own file as its last step.
            sb.Append("(goto) 2>nul & del \"%~f0\"\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// A trailing backslash just before a closing quote would escape the quote on the command
        /// line, so it is trimmed. BaseDirectory ends with one.
        /// </summary>
        private static string Q(string s) { return "\"" + s.TrimEnd('\\') + "\""; }

        /// <summary>
        /// Writes and deletes a probe file. Any failure, whatever the cause, gives false.
        /// </summary>
        public static bool Writable(string dir)
        {
            try
            {
                string probe = Path.Combine(dir, ".selletec-update-probe");
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }
    }

    // Downloads, checks and stages an offered update; a helper script applies it
    // once this process exits.
    public class Updater
    {
        public enum Phase { Idle, Downloading, Ready, Failed }

        private readonly ServerLink server;
        private readonly object gate = new object();

        public event Action Changed;
        public event Action ReadyToRestart;

        public Updater(ServerLink server) { this.server = server; }

        // Outside the app folder: the app folder is what gets replaced.
        private static string Root
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selletec", "updates"); }
        }

        public static string FailedFlag { get { return Path.Combine(Root, "last-update-failed.txt"); } }
        internal static string Dir { get { return Root; } }

        public Phase State { get { lock (gate) return phase; } }
        public Dictionary<string, object> Snapshot()
        {
            lock (gate)
                return new Dictionary<string, object> {
                    { "phase", phase.ToString().ToLowerInvariant() },
                    { "percent", percent },
                    { "error", error }
                };
        }

        public void Start(UpdateOffer offer)
        {
            if (offer == null) return;
            lock (gate)
            {
                // A second Start while downloading is ignored, as is a restart of a version that
                // is already staged. From Idle or Failed it always starts over.
                if (phase == Phase.Downloading) return;
                if (phase == Phase.Ready && stagedCode == offer.VersionCode) return;
                phase = Phase.Downloading; percent = 0; error = null;
            }
            // Raised outside the lock so handlers never run while holding gate. From Run, Changed
            // fires on a pool thread.
            Raise();

            ThreadPool.QueueUserWorkItem(_ => Run(offer));
        }

        private void Run(UpdateOffer offer)
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                if (!UpdatePackage.Writable(appDir))
                {
                    Fail("This copy of ObdaVik is in a folder Windows won't let it change (" +
                         appDir.TrimEnd('\\') + "). Download the new version from the Selletec download page and unzip it to a folder of your own.");
                    return;
                }
                Directory.CreateDirectory(Root);
                string zip = Path.Combine(Root, "desktop-" + offer.VersionCode + ".zip");
                string why = server.DownloadTo(offer.Url, zip,
                    p => { lock (gate) percent = p; Raise(); });
                if (why != null) { Fail(why); return; }

                // Ordinal string comparison: offer.Sha256 must be lowercase hex with no separators
                // to match. The hash is checked before the zip is opened at all.
                if (UpdatePackage.Sha256File(zip) != offer.Sha256)
                { File.Delete(zip); Fail("The downloaded update didn't match its checksum, so it was not installed. Try again."); return; }

                why = UpdatePackage.Check(zip);
                if (why != null) { File.Delete(zip); Fail(why); return; }

                string staging = Path.Combine(Root, "staging-" + offer.VersionCode);
                UpdatePackage.Extract(zip, staging);
                File.Delete(zip);

                string script = Path.Combine(Root, "apply-update.cmd");
                // The current PID is embedded so the script waits for this very process to exit
                // before copying. cmd.exe reads a batch file in the OEM code page, so the folders
                // are written in it: in ASCII an accented user name would turn into question marks.
                File.WriteAllText(script, UpdatePackage.Script(Process.GetCurrentProcess().Id, staging, appDir, FailedFlag),
                                  Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

                // The state becomes Ready before ReadyToRestart fires, so a handler can call
                // LaunchScript straight away.
                lock (gate) { phase = Phase.Ready; percent = 100; stagedCode = offer.VersionCode; scriptPath = script; }
                Raise();
                var h = ReadyToRestart; if (h != null) h();
            }
            catch (Exception e) { Fail("The update could not be prepared: " + e.Message); }
        }

        private int stagedCode;
        private string scriptPath;

        public bool LaunchScript()
        {
            string script;
            lock (gate) script = phase == Phase.Ready ? scriptPath : null;
            // Launches only once Ready and only if the script is still on disk. Otherwise it
            // returns false without changing state.
            if (script == null || !File.Exists(script)) return false;
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
                { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                return true;
            }
            catch (Exception e) { Fail("The update could not be started: " + e.Message); return false; }
        }

        // One line of useful information, once.
        public static string TakeLastFailure()
        {
            try
            {
                if (!File.Exists(FailedFlag)) return null;
                // Deleting the flag makes the message show once. Any error reading or deleting it
                // gives null.
                File.Delete(FailedFlag);
                return "The last update could not replace every file (one was in use). " +
                       "This is still the old version; it will offer the update again.";
            }
            catch { return null; }
        }

        private Phase phase;
        private string error;
        private int percent;

        private void Fail(string why) { lock (gate) { phase = Phase.Failed; error = why; } Raise(); }
        private void Raise() { var h = Changed; if (h != null) h(); }
    }
}
