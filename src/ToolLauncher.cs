using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelneLix
{
    // What the app needs to know about one external tool. It uses this to find the tool, either at a
    // configured path or in the computer's Arduino IDE install, and to check it before use.
    //
    // A build that fails the check is reported as incompatible or unusable. It is never used
    // silently.
    public class ToolSpec
    {
        public string Name;                                        // "avrdude", "picotool", "esptool"
        public string Exe;                                         // "avrdude.exe"
        public string Packager = "arduino";                        // the Arduino15 vendor dir
        public string[] PreferredVersions = new string[0];         // tried first, in order
        public string[] VersionArgs = new string[0];               // how to ask it for its version
        public string VersionPattern;                              // its version, as one capture group
        public string[] AcceptedVersions = new string[0];          // what this app has been checked against
        public string[] AcceptedSha256 = new string[0];            // exact builds known not to be tampered with
        public int ProbeTimeoutMs = 10000;
    }

    // The result for one tool. Ok == "ok" is the only state the gate lets through.
    public class ToolInfo
    {
        public string Name;
        public string Status;                                      // ok | missing | misconfigured | incompatible | unusable
        public string Code;                                        // stable, for the output
        public string Message;                                     // user-facing: says what to do
        public string Path;                                        // the executable found, if any
        public string Source;                                      // configured | arduino15

        public string Version;                                     // as reported, if we could read it

        public bool Ok { get { return Status == "ok"; } }

        public Dictionary<string, object> ToDoc()
        {
            var d = new Dictionary<string, object> { { "name", Name }, { "status", Status },
                { "code", Code }, { "message", Message } };
            if (Path != null) d["path"] = Path;
            if (Source != null) d["source"] = Source;
            if (Version != null) d["version"] = Version;
            return d;
        }
    }

    // The result of one run of a tool.
    public class ToolRun
    {
        public int ExitCode = -1;
        public bool TimedOut;
        // true when the caller asked the run to stop early and the process was killed for it
        public bool Stopped;
        public string StdOut = "";
        public string StdErr = "";
        public long ElapsedMs;

        // set when a line was dropped because its stream had reached OutputCap
        public bool Truncated;
        /// <summary>
        /// Stderr comes first, then stdout, with blank lines dropped. For example, with 5 non-empty
        /// lines, Tail(3) skips 2 and returns the last 3.
        /// </summary>
        public string Tail(int lines)
        {
            var all = (StdErr + "\n" + StdOut).Split('\n')
                .Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
            return string.Join("\n", all.Skip(Math.Max(0, all.Count - lines)).ToArray());
        }
    }

    public class ToolLaunchException : Exception
    {
        public ToolLaunchException(string message, Exception inner) : base(message, inner) { }
    }

    // The one place the app runs an external tool. No shell is involved. The arguments are quoted
    // into one command line (Quote), and the child reads that line back as exactly these arguments,
    // whatever spaces, tabs, newlines or quotes they hold.
    //
    // Output is read line by line as it comes (onLine), so progress can be shown live. The whole of
    // what came out is still returned, up to OutputCap per stream, and everything that touches it
    // is under a lock. On a timeout or a stop, the process tree is killed whole through its Job.
    public static class ToolRunner
    {
        /// <summary>
        /// Counted in characters per stream, so stdout and stderr can each keep up to 64 KiB.
        /// </summary>
        public const int OutputCap = 64 * 1024;                         // past this, output stops being kept

        public static ToolRun Run(string exe, IList<string> args, int timeoutMs, string workDir,
                                  Action<string> onLine)
        { return Run(exe, args, timeoutMs, workDir, onLine, null, null, false); }

        // env replaces the child's whole environment. stop is polled while the tool runs and ends the
        // run early. Runs started through this overload get a Job in background mode.
        public static ToolRun Run(string exe, IList<string> args, int timeoutMs, string workDir,
                                  Action<string> onLine, IDictionary<string, string> env, Func<bool> stop)
        { return Run(exe, args, timeoutMs, workDir, onLine, env, stop, true); }

        static ToolRun Run(string exe, IList<string> args, int timeoutMs, string workDir,
                           Action<string> onLine, IDictionary<string, string> env, Func<bool> stop,
                           bool background)
        {
            // Only a full path is started. A bare name would be resolved by the system's search
            // rules instead of naming the file that was checked.
            if (string.IsNullOrEmpty(exe) || !Path.IsPathRooted(exe))
                throw new ToolLaunchException("The tool path must be a full path.", null);

            var start = new ProcessStartInfo(exe, CommandLine(args ?? new string[0]))
            {
                UseShellExecute = false,
                CreateNoWindow = true,             // no console window of its own
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,      // and never the app's own console

                WorkingDirectory = workDir ?? Path.GetTempPath()
            };
            if (env != null)
            {
                // With env given, the child sees only those entries and inherits nothing from this
                // process, PATH included.
                start.EnvironmentVariables.Clear();
                foreach (var kv in env) start.EnvironmentVariables[kv.Key] = kv.Value;
            }

            var result = new ToolRun();
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            var gate = new object();

            Action<StringBuilder, string> take = (sb, line) =>
            {
                // A null Data marks the end of that stream and is not a line.
                if (line == null) return;
                lock (gate)
                {
                    // The +1 is the newline appended. A line that doesn't fit is refused, but a
                    // later, shorter line can still fit.
                    if (sb.Length + line.Length + 1 <= OutputCap) sb.Append(line).Append('\n');
                    else result.Truncated = true;
                }
                // This runs on the reader threads, outside the lock, and also for lines past the
                // cap. A throwing callback can't end the reading.
                if (onLine != null) { try { onLine(line); } catch (Exception) { } }
            };

            var sw = Stopwatch.StartNew();
            // the process is added to a Job as soon as it starts, so killing the Job also takes any
            // helpers it spawned
            using (var job = new ProcessJob(background))
            using (var proc = new Process { StartInfo = start })
            {
            // The handlers are attached before Start so no early line is missed.
            proc.OutputDataReceived += (s, e) => take(stdout, e.Data);
            proc.ErrorDataReceived += (s, e) => take(stderr, e.Data);
            try { proc.Start(); }
            catch (Exception ex)
            { throw new ToolLaunchException("Couldn't start " + Path.GetFileName(exe) + ": " + ex.Message, ex); }

            job.Add(proc);
            // A tool that reads input sees end of file at once instead of waiting.
            try { proc.StandardInput.Close(); } catch (Exception) { }       // and give it no input to hang on
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // A timeout of zero or less becomes 1 ms rather than an endless wait.
            long limit = Math.Max(1, timeoutMs);
            bool exited = false;
            while (true)
            {
                // Waits are at most 200 ms, so stop is polled about five times a second. For
                // example, with a limit of 10000 and 9950 elapsed, the wait is 50 ms.
                exited = proc.WaitForExit((int)Math.Min(200, Math.Max(1, limit - sw.ElapsedMilliseconds)));
                if (exited) break;
                bool stopRequested = false;
                // A stop callback that throws counts as no stop.
                try { stopRequested = stop != null && stop(); } catch (Exception) { }
                if (stopRequested || sw.ElapsedMilliseconds >= limit)
                {
                    // If both a stop and a timeout apply, only Stopped is set.
                    if (stopRequested) result.Stopped = true; else result.TimedOut = true;
                    // the tree, not just this process; the process alone only when the Job couldn't be killed
                    if (!job.Kill()) { try { proc.Kill(); } catch (Exception) { } }
                    // A killed run keeps ExitCode -1, because exited stays false.
                    try { proc.WaitForExit(5000); } catch (Exception) { }
                    break;
                }
            }

            // the parameterless wait also waits for the reader events to be flushed
            if (exited)
            {
                proc.WaitForExit();
                result.ExitCode = proc.ExitCode;
            }
            }   // 'using (var proc) using (var job)' — both closed here, whatever path exited above

            result.ElapsedMs = sw.ElapsedMilliseconds;
            // The readers may still be appending, so the builders are read under the same lock.
            lock (gate) { result.StdOut = stdout.ToString(); result.StdErr = stderr.ToString(); }
            return result;
        }

        // the command line the child will parse back into exactly these elements
        public static string CommandLine(IList<string> args)
        { return string.Join(" ", args.Select(Quote).ToArray()); }

        // One argument, in the form the MSVC/.NET command-line parser reads back unchanged.
        public static string Quote(string arg)
        {
            if (arg == null) throw new ArgumentNullException("arg");
            // The command line is a C string, so a NUL would cut it short.
            if (arg.IndexOf('\0') >= 0) throw new ArgumentException("An argument can't contain a NUL character.");
            // An empty argument still gets quoted (""), or it would vanish from the line.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\x0b', '"' }) < 0) return arg;
            var sb = new StringBuilder("\"");
            int i = 0;
            while (true)
            {
                int backslashes = 0;
                // Backslashes are only special before a quote or at the end of the argument.
                while (i < arg.Length && arg[i] == '\\') { i++; backslashes++; }
                if (i == arg.Length)
                { sb.Append('\\', backslashes * 2); break; }            // trailing backslashes double up
                // For example, a\"b becomes "a\\\"b": the backslash is doubled and the quote
                // escaped.
                if (arg[i] == '"') { sb.Append('\\', backslashes * 2 + 1).Append('"'); }
                else { sb.Append('\\', backslashes).Append(arg[i]); }
                i++;
            }
            return sb.Append('"').ToString();
        }
    }
}
