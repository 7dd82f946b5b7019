/*
 * Decides whether one external tool can be used and caches the decision. Locate is the entry
 * point: it serves a cached ToolInfo or calls Find. Find picks the candidate executables, and
 * Probe checks each one and runs it through ToolRunner to read its version. Result builds every
 * ToolInfo returned. ConfiguredPath, Arduino15Root and CacheMs are public and replaceable, and
 * Find and Locate read them on every uncached call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BelneLix
{
    // This class works out where one external tool (avrdude, esptool, picotool) comes from:
    //
    //  1. a configured path: the SELLETEC_TOOL_<NAME> environment variable, else the tool paths in
    //     the settings. It has to be a full path naming exactly this tool;
    //  2. the Arduino IDE install at %LOCALAPPDATA%\Arduino15\packages\<packager>\tools\<name>\,
    //     with the preferred versions first and then the rest, highest folder name first.
    //
    // Each build found is checked against an exact SHA-256, where one is recorded (see
    // AcceptedSha256). It is then asked for its version, with a bound on how long that may take,
    // and the answer has to be one this app has been checked against (AcceptedVersions).
    //
    // What it decides is kept for CacheMs. A caller about to use the result asks with fresh, and
    // Forget drops everything kept.
    public static class VendorTools
    {
        /// <summary>
        /// Returning null or an empty string means nothing is configured. Find swallows any
        /// exception thrown here and treats it the same way.
        /// </summary>
        public static Func<string, string> ConfiguredPath = DefaultConfiguredPath;
        public static Func<string> Arduino15Root = () =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Arduino15");
        /// <summary>
        /// Entries older than this count as misses. They are not removed; the next Locate
        /// overwrites them.
        /// </summary>
        public static int CacheMs = 30000;

        /// <summary>
        /// Keyed by the ToolSpec instance. ToolSpec doesn't override Equals, so two specs with
        /// equal fields get separate entries.
        /// </summary>
        static readonly Dictionary<ToolSpec, KeyValuePair<DateTime, ToolInfo>> Cache =
            new Dictionary<ToolSpec, KeyValuePair<DateTime, ToolInfo>>();

        public static void Forget()
        {
            lock (Cache) Cache.Clear();
        }

        static string DefaultConfiguredPath(string tool)
        {
            // The environment wins over the settings. For example, "pico-tool" reads
            // SELLETEC_TOOL_PICO_TOOL.
            var fromEnv = Environment.GetEnvironmentVariable("SELLETEC_TOOL_" + tool.ToUpperInvariant().Replace('-', '_'));
            // An empty variable counts as unset, so the settings are consulted.
            if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
            try
            {
                // Any failure while loading settings is swallowed and returns null, so a broken
                // settings file reads as "not configured".
                var settings = Settings.Load();
                string path;
                if (settings.ToolPaths != null && settings.ToolPaths.TryGetValue(tool, out path) && !string.IsNullOrEmpty(path))
                    return path;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// fresh skips the cache lookup but still stores the new result.
        /// </summary>
        public static ToolInfo Locate(ToolSpec spec, bool fresh)
        {
            if (!fresh)
            {
                lock (Cache)
                {
                    KeyValuePair<DateTime, ToolInfo> hit;
                    // With CacheMs 30000, an entry stored 29 s ago is returned; one stored 31 s
                    // ago is probed again.
                    if (Cache.TryGetValue(spec, out hit) && (DateTime.UtcNow - hit.Key).TotalMilliseconds < CacheMs)
                        return hit.Value;
                }
            }

            ToolInfo info;
            // Even this failure result is cached, so it is served for CacheMs unless a caller asks
            // with fresh.
            try { info = Find(spec); }
            catch (Exception ex)
            { info = Result(spec, "unusable", "tool_unusable", "Couldn't check " + spec.Name + ": " + ex.Message, null, null, null); }

            // The lock isn't held while Find runs, so concurrent callers may probe the same tool
            // twice; the last store wins.
            lock (Cache) Cache[spec] = new KeyValuePair<DateTime, ToolInfo>(DateTime.UtcNow, info);
            return info;
        }

        static ToolInfo Find(ToolSpec spec)
        {
            string configured = null;
            try { configured = ConfiguredPath(spec.Name); } catch (Exception) { }
            if (!string.IsNullOrEmpty(configured))
            {
                // Spaces are trimmed before quotes, so "  \"C:\\x\\avrdude.exe\" " becomes
                // C:\x\avrdude.exe.
                configured = configured.Trim().Trim('"');
                if (!Path.IsPathRooted(configured))
                    return Result(spec, "misconfigured", "tool_misconfigured", "The path set for " + spec.Name + " (\"" + configured
                        + "\") isn't a full path. Set the full path to " + spec.Exe + ".", configured, "configured", null);
                if (!string.Equals(Path.GetFileName(configured), spec.Exe, StringComparison.OrdinalIgnoreCase))
                    return Result(spec, "misconfigured", "tool_misconfigured", "The path set for " + spec.Name + " doesn't point at "
                        + spec.Exe + " (\"" + configured + "\").", configured, "configured", null);
                if (!File.Exists(configured))
                    return Result(spec, "misconfigured", "tool_misconfigured", "The path set for " + spec.Name + " doesn't exist: \""
                        + configured + "\".", configured, "configured", null);
                // Once a path is configured it decides the outcome alone: a misconfigured or
                // failing path never falls back to the Arduino15 search.
                return Probe(spec, configured, "configured");
            }

            string root = null;
            try { root = Arduino15Root(); } catch (Exception) { }
            string toolDir = root == null ? null : Path.Combine(root, "packages", spec.Packager, "tools", spec.Name);

            var order = new List<string>();
            if (toolDir != null && Directory.Exists(toolDir))
            {
                var versions = Directory.GetDirectories(toolDir).Select(d => Path.GetFileName(d)).ToList();
                foreach (var v in spec.PreferredVersions)
                    if (versions.Contains(v)) order.Add(v);
                // The order is ordinal, not numeric: "9.0" comes before "10.0" because '9' sorts
                // above '1'.
                foreach (var v in versions.OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                    if (!order.Contains(v)) order.Add(v);
            }

            // the first build that passes wins; otherwise the first failure says why
            ToolInfo firstFailure = null;
            foreach (var version in order)
            {
                var exe = Path.Combine(toolDir, version, spec.Exe);
                // A version folder without the executable is skipped and doesn't count as a
                // failure.
                if (!File.Exists(exe)) continue;
                var info = Probe(spec, exe, "arduino15");
                if (info.Ok) return info;
                if (firstFailure == null) firstFailure = info;
            }
            if (firstFailure != null) return firstFailure;

            // Also reached when Arduino15Root threw or returned null.
            return Result(spec, "missing", "tool_missing", spec.Name + " isn't installed on this computer. Install the board's package "
                + "in the Arduino IDE (Boards Manager), or set the path to " + spec.Exe + ".", null, null, null);
        }

        static ToolInfo Probe(ToolSpec spec, string exe, string source)
        {
            // An empty AcceptedSha256 skips the hash check entirely.
            if (spec.AcceptedSha256.Length > 0)
            {
                string hash;
                try { hash = Sha256Of(exe); }
                catch (Exception ex)
                { return Result(spec, "unusable", "tool_unusable", "Couldn't read " + exe + ": " + ex.Message, exe, source, null); }
                if (!spec.AcceptedSha256.Any(h => string.Equals(h, hash, StringComparison.OrdinalIgnoreCase)))
                    return Result(spec, "incompatible", "tool_incompatible", spec.Name + " at \"" + exe + "\" isn't the build this app has checked (SHA-256 "
                        + hash.Substring(0, 16) + "...). Install it from the Arduino IDE's Boards Manager.", exe, source, null);
            }

            ToolRun run;
            // The exit code is never checked; only the output and a timeout decide the result.
            try { run = ToolRunner.Run(exe, spec.VersionArgs, spec.ProbeTimeoutMs, Path.GetTempPath(), null); }
            catch (ToolLaunchException ex)
            { return Result(spec, "unusable", "tool_unusable", ex.Message, exe, source, null); }

            if (run.TimedOut)
                return Result(spec, "unusable", "tool_unusable", spec.Name + " didn't answer a version check within "
                    + spec.ProbeTimeoutMs / 1000 + " s (" + exe + ").", exe, source, null);

            string version = null;
            if (!string.IsNullOrEmpty(spec.VersionPattern))
            {
                // Both streams are searched and the first capture group is used; Multiline lets ^
                // and $ match at each line.
                var m = Regex.Match(run.StdOut + "\n" + run.StdErr, spec.VersionPattern, RegexOptions.Multiline);
                if (m.Success && m.Groups.Count > 1) version = m.Groups[1].Value.Trim();
            }
            // A spec with no VersionPattern always ends here as unusable.
            if (version == null)
                return Result(spec, "unusable", "tool_unusable", spec.Name + " at \"" + exe
                    + "\" didn't report a version this app recognises, so it isn't used.", exe, source, null);

            // An empty AcceptedVersions accepts any version; otherwise the match is exact and
            // case-sensitive.
            if (spec.AcceptedVersions.Length > 0 && !spec.AcceptedVersions.Contains(version))
                return Result(spec, "incompatible", "tool_incompatible", spec.Name + " " + version + " (\"" + exe
                    + "\") isn't a version this app has checked. Supported: " + string.Join(", ", spec.AcceptedVersions) + ".",
                    exe, source, version);

            return Result(spec, "ok", "ready", spec.Name + " " + version + " ("
                + (source == "configured" ? "configured path" : "Arduino IDE install") + ")", exe, source, version);
        }

        public static string Sha256Of(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        static ToolInfo Result(ToolSpec spec, string status, string code, string message, string path, string source, string version)
        {
            return new ToolInfo { Name = spec.Name, Status = status, Code = code, Message = message,
                Path = path, Source = source, Version = version };
        }
    }
}
