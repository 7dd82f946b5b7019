using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BelneLix
{
    /// <summary>
    /// A phone (or other device) that's been paired over the air. So the phone doesn't have to
    /// re-pair every time it reconnects, this desktop keeps a random per-phone secret. The phone
    /// holds the secret in its own keystore; here we only keep a hash of it, so losing the file
    /// doesn't expose anyone's secret and revoking a phone is just dropping it from the list.
    /// </summary>
    public class PairedPhone
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>SHA-256 (hex) of the phone's secret. The secret itself never leaves the phone.</summary>
        public string SecretHash { get; set; }
        public string PairedAt { get; set; }          // ISO-ish timestamp, for the manage list
        public bool TrustUploads { get; set; }        // this phone may upload code straight to the board
    }

    /// <summary>
    /// What the desktop keeps between runs: where the server is and this machine's id.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Used whenever the loaded ServerUrl is missing or empty.
        /// </summary>
        public const string DefaultServer = "https://selletec.example/selletec-api";
        /// <summary>Test hook: point desktop.json at a throwaway folder instead of %APPDATA%\Selletec.</summary>
        internal static string DirOverride = null;

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static string Dir
        {
            get {
                return DirOverride ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selletec");
            }
        }
        private static string FilePath { get { return Path.Combine(Dir, "desktop.json"); } }

        // ---- persisted ----
        public string ServerUrl { get; set; }
        public string DesktopId { get; set; }
        public string KeyProtected { get; set; }     // DPAPI-encrypted door-registration key, base64
        public List<PairedPhone> Phones { get; set; } // phones that can talk to this desktop directly
        public bool PlainSerial { get; set; }               // serial traffic to phones goes unsealed (no LAN encryption)

        public Dictionary<string, string> ToolPaths { get; set; }

        // The notice this desktop has chosen not to see again.
        public string DismissedNotice { get; set; }

        // ---- memory ----
        public List<string> RecentFolders { get; set; }   // folders opened, newest first, bounded
        public bool? SendCrashReports { get; set; }          // null until asked - never sent before they say yes

        /// <summary>
        /// Reads the settings file. A missing or unreadable file is just an empty one,
        /// not a reason to stop the app starting.
        /// </summary>
        public static Settings Load()
        {
            Settings s = null;
            try
            {
                // Any read or parse error falls back to defaults rather than stopping startup.
                if (File.Exists(FilePath))
                    s = Json.Deserialize<Settings>(File.ReadAllText(FilePath));
            }
            catch { s = null; }

            s = s ?? new Settings();
            if (string.IsNullOrEmpty(s.ServerUrl)) s.ServerUrl = DefaultServer;
            // 9 random bytes (72 bits) give a 12-character id with no padding.
            if (string.IsNullOrEmpty(s.DesktopId)) s.DesktopId = RandomToken(9);
            if (s.Phones == null) s.Phones = new List<PairedPhone>();
            return s;
        }

        public void Save()
        {
            // Locks the static serializer, so saves from any thread or instance never write the
            // same .tmp file at once.
            lock (Json)
            {
                Directory.CreateDirectory(Dir);
                // Written to a temporary file first, so a crash mid-write leaves the previous file
                // whole. File.Replace needs an existing target, so the first save moves instead.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, Json.Serialize(this));
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
        }

        /// <summary>
        /// The door-registration key, protected with DPAPI under this Windows user, so the file
        /// never carries it in the clear.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string Key
        {
            get
            {
                // Empty, or not decryptable under this Windows user, reads as no key. CheckIn then
                // registers afresh.
                if (string.IsNullOrEmpty(KeyProtected)) return null;
                try
                {
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(KeyProtected), null, DataProtectionScope.CurrentUser));
                }
                catch { return null; }
            }
            set
            {
                KeyProtected = value == null ? null
                    : Convert.ToBase64String(ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
            }
        }

        /// <summary>
        /// URL-safe base64 without padding, e.g. 9 bytes give 12 characters and 16 bytes give 22.
        /// </summary>
        public static string RandomToken(int bytes)
        {
            byte[] b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// 64 lowercase hex characters, the same form as SecretHash.
        /// </summary>
        public static string Hash(string s)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }
        public static string HashBytes(byte[] b)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(b));
        }
        /// <summary>Parse a hex string (two chars per byte) into bytes.</summary>
        public static byte[] HexToBytes(string hex)
        {
            // Integer division drops an odd trailing character, e.g. 5 characters give 2 bytes. A
            // non-hex pair throws FormatException.
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
        private static string Hex(byte[] b)
        {
            // Lowercase with no separators. ByteTools.Hex gives uppercase, so the two don't match
            // as strings.
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>One completed step while a program is written out, for the progress bar.</summary>
    public class FlashProgress
    {
        public FlashStage Stage;
        public int Done;
        public int Total;
        public FlashProgress(FlashStage stage, int done, int total) { Stage = stage; Done = done; Total = total; }
    }

    public static class ByteTools
    {
        public static byte[] Slice(byte[] a, int from, int length)
        {
            var r = new byte[length];
            // Throws when from + length runs past the end of a.
            Array.Copy(a, from, r, 0, length);
            return r;
        }

        public static byte[] Concat(params byte[][] parts)
        {
            int n = 0; foreach (var p in parts) n += p.Length;
            var r = new byte[n]; int o = 0;
            foreach (var p in parts) { Array.Copy(p, 0, r, o, p.Length); o += p.Length; }
            return r;
        }

        public static string Hex(byte[] a)
        {
            var sb = new System.Text.StringBuilder();
            foreach (byte b in a) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        public static int FirstDifference(byte[] a, byte[] b)
        {
            // Also 0 when no byte differs in the shared length. Use Same to tell that apart from a
            // difference at index 0.
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) if (a[i] != b[i]) return i;
            return 0;
        }

        public static bool Same(byte[] a, byte[] b)
        {
            // Different lengths are never the same, and the loop stops at the first mismatch.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
