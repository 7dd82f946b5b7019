using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace BelneLix
{
    // Signs the user in with their Google account, with no client secret in
    // the app: open the system browser, and catch Google's answer on a
    // loopback address this PC controls. A PKCE challenge protects the code.
    public static class GoogleLogin
    {
        // Google's OAuth 2.0 authorization endpoint (the standard URL). A
        // client secret is NOT needed: we send a PKCE challenge instead, which
        // is why nothing secret is compiled into the app.
        public const string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        // How long to wait for the browser before giving up. There is no way
        // to close the browser from out here, so this bounds the listener's
        // lifetime; it is freed (and the slot released) whatever the outcome.
        public const int TimeoutMs = 5 * 60 * 1000;
        /// <summary>
        /// 0 when idle, 1 while a sign-in holds the slot; CompareExchange lets only one SignIn
        /// through at a time, and the finally block puts it back to 0.
        /// </summary>
        static int running;
        static readonly Regex ClientIdRx = new Regex(@"^[0-9]+-[a-z0-9]+\.apps\.googleusercontent\.com$");
        // The current sign-in link -- readable from another thread, hence
        // the lock.
        static readonly object linkGate = new object();
        static string link;

        // Hands the sign-in link to whatever opens it; by default the
        // system's browser.
        public static System.Action<string> OpenBrowser = OpenInDefaultBrowser;
        // A trace of the flow (what the browser actually did).
        public static System.Action<string> Note = _ => { };

        /// <summary>
        /// A throwing Note hook is swallowed here so tracing can never end a sign-in.
        /// </summary>
        static void Noted(string line) { try { Note(line); } catch (Exception) { } }

        // Opens the link: through the shell first, then explorer.exe, then
        // rundll32. If none of them starts, the first failure is reported.
        public static void OpenInDefaultBrowser(string url)
        {
            Exception shellError = OnSta(() => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
            if (shellError == null) return;
            if (OnSta(() => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = false })) == null) return;
            if (OnSta(() => Process.Start(new ProcessStartInfo("rundll32.exe", "url.dll,FileProtocolHandler " + url) { UseShellExecute = false })) == null) return;
            throw shellError; // report the first (UseShellExecute) try -- its reason is the informative one
        }

        // Runs the start on an STA thread with a bounded wait, so a shell
        // call that hangs can't keep the caller stuck behind it.
        static Exception OnSta(Action work)
        {
            Exception failure = null;
            Thread t = new Thread(delegate () { try { work(); } catch (Exception x) { failure = x; } });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            if (!t.Join(15000)) return null; // still running: treated as started
            return failure;
        }

        // Readable from another thread, which may offer the link straight
        // away instead of waiting out the timeout.
        public static string CurrentLink { get { lock (linkGate) { return link; } } }

        /// <summary>
        /// Base64url of that many random bytes, no padding: 64 bytes give 86 characters, 32 give
        /// 43.
        /// </summary>
        public static string Random(int bytes)
        {
            byte[] b = new byte[bytes];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return B64Url(b);
        }
        public static string B64Url(byte[] b)
        {
            // Only letters, digits, '-' and '_' remain, which is why state, nonce and the
            // challenge go into the URL without escaping.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        public static string Challenge(string verifier)
        {
            // S256: base64url of SHA-256 over the verifier. The verifier is all ASCII, so the
            // ASCII encoding loses nothing.
            using (var sha = SHA256.Create()) return B64Url(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(verifier)));
        }

        // `ready` is invoked on this thread once the sign-in link exists, with
        // the error from opening the browser if that failed, so the caller can
        // offer the link itself before blocking here.
        // timeoutMs bounds the wait.
        public static GoogleCode SignIn(string clientId, Func<bool> stop, int timeoutMs = TimeoutMs, Action<string, Exception> ready = null)
        {
            // Checked before the slot is taken, so a bad id never leaves running set to 1.
            if (clientId == null || !ClientIdRx.IsMatch(clientId))
                throw new GoogleSignInException("Google sign-in isn't set up for the desktop app yet. Please use your email instead.", false);
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
                throw new GoogleSignInException("A Google sign-in is already open in your browser.", false);

            // Port 0 lets Windows pick a free port; the real one is read back after Start.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                try { listener.Start(); }
                catch (SocketException) { throw new GoogleSignInException("Selletec couldn't listen for Google's answer on this PC. A firewall or security program may be blocking it - allow Selletec, then try again.", false); }
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The caller gets this exact string back in GoogleCode, because the later token
                // exchange must send the same redirect.
                string redirect = "http://127.0.0.1:" + port + "/callback";
                // Only the challenge leaves the app; the verifier is handed back with the code,
                // and state is checked in Answer.
                string verifier = Random(64), state = Random(32), nonce = Random(32);
                string url = AuthUrl + "?client_id=" + Uri.EscapeDataString(clientId)
                    + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                    + "&response_type=code&scope=" + Uri.EscapeDataString("openid email profile")
                    + "&code_challenge=" + Challenge(verifier) + "&code_challenge_method=S256"
                    + "&state=" + state + "&nonce=" + nonce
                    + "&prompt=select_account";

                // Open the browser before telling the caller the link is
                // ready; without a ready callback a failed launch ends here.
                Exception openError = null;
                try { OpenBrowser(url); } catch (Exception x) { openError = x; }
                if (ready == null && openError != null)
                    throw new GoogleSignInException("Your web browser couldn't be opened for Google sign-in. Check that Windows has a default browser, then try again.", openError);

                // Published only after the launch attempt, and cleared again in the finally block.
                lock (linkGate) link = url;
                Noted("waiting for Google's answer on 127.0.0.1:" + port + (openError == null ? " (browser asked to open)" : " (browser didn't open - link offered)"));
                if (ready != null) ready(url, openError);
                // Started after ready returns, so time spent inside ready isn't counted against
                // timeoutMs.
                var waited = System.Diagnostics.Stopwatch.StartNew();
                while (true)
                {
                    if (waited.ElapsedMilliseconds > timeoutMs)
                    {
                        Noted("ended: no answer from the browser in " + (timeoutMs / 1000) + " s");
                        throw new GoogleSignInException("The Google sign-in wasn't finished in time. Try again.", true);
                    }
                    // A stop callback that throws counts as "not stopped".
                    bool stopped = false; try { stopped = stop != null && stop(); } catch (Exception) { }
                    if (stopped) { Noted("ended: stopped in Studio (Cancel, or Studio closing)"); throw new GoogleSignInException("The Google sign-in was stopped.", true); }
                    // Polling instead of a blocking accept keeps stop and timeout checked about
                    // every 100 ms while no one connects.
                    if (!listener.Pending()) { Thread.Sleep(100); continue; }
                    try
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            string answer = Answer(client, state);
                            // A null answer keeps the loop going; a GoogleSignInException from
                            // Answer isn't caught below and ends the sign-in.
                            if (answer != null) return new GoogleCode { Code = answer, Verifier = verifier, RedirectUri = redirect, Nonce = nonce };
                        }
                    }
                    catch (IOException) { /* browser connected and went away quietly: keep waiting */ }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }
            }
            finally
            {
                // The slot is freed last, so a new sign-in can't start while this listener still
                // exists.
                lock (linkGate) link = null;
                try { listener.Stop(); } catch (Exception) { }
                Interlocked.Exchange(ref running, 0);
            }
        }

        // Returns the answer once Google has sent the browser back here with
        // what this flow asked for (state) and a code; null means the
        // browser sent something unrelated and the wait continues. Throws
        // on Google's own refusal and on anything that doesn't belong to
        // this sign-in.
        static string Answer(TcpClient client, string state)
        {
            // A connection that sends nothing fails after 5 s with an IOException, which SignIn
            // catches before it keeps waiting.
            client.ReceiveTimeout = 5000; client.SendTimeout = 5000;
            NetworkStream stream = client.GetStream();
            // The first byte is read on its own so a TLS handshake can be told apart from an HTTP
            // request line.
            int first = stream.ReadByte();
            if (first < 0) return null;
            // 0x16 is a TLS record, which cannot begin an HTTP/1.1 request
            // line: drop the connection and keep waiting.
            if (first == 0x16)
            {
                Noted("browser connected over https - closed so it retries over http");
                return null;
            }
            // Only the request line is read; the headers are never read.
            string firstLine = (char)first + ReadLine(stream);
            string request = null;
            string[] parts = firstLine.Split(' ');
            if (parts.Length >= 2 && parts[0] == "GET") request = parts[1];
            string what = request == null ? "(not a GET)" : request.Split('?')[0];
            // Only the path reaches the trace, at most 60 characters, so code and state never
            // appear in it.
            Noted("browser connected: " + (what.Length > 60 ? what.Substring(0, 60) : what));
            if (request == null || !request.StartsWith("/callback?", StringComparison.Ordinal))
            {
                Respond(stream, 404, "Not found.");
                return null;
            }
            Dictionary<string, string> q = ParseQuery(request.Substring("/callback?".Length));
            string returned;
            // State is checked before error and code, so a foreign answer fails even if it carries
            // a code.
            if (!q.TryGetValue("state", out returned) || returned != state)
            {
                Respond(stream, 400, "This sign-in link doesn't belong to Selletec Studio. Close this tab and start again from Studio.");
                throw new GoogleSignInException("The answer from the browser didn't match this sign-in. Try again.", false);
            }
            // An error parameter wins even if a code came with it.
            if (q.ContainsKey("error"))
            {
                Noted("ended: Google answered '" + Shorten(q["error"], 40) + "' (cancelled or not allowed on Google's page)");
                Respond(stream, 200, "Sign-in cancelled. You can close this tab and go back to Selletec Studio.");
                throw new GoogleSignInException("Google sign-in was cancelled.", true);
            }
            string code;
            if (!q.TryGetValue("code", out code) || code.Length == 0 || code.Length > 512)
            {
                Respond(stream, 400, "Google didn't send a sign-in code. Close this tab and try again from Studio.");
                throw new GoogleSignInException("Google didn't send a sign-in code. Try again.", false);
            }
            Noted("Google's answer arrived - finishing with the Obdavik");
            // Answer the browser straight away; the rest of the sign-in
            // happens after this returns.
            try { Respond(stream, 200, "You're signed in to Selletec Studio. You can close this tab."); } catch (IOException) { } catch (SocketException) { } catch (ObjectDisposedException) { }
            return code;
        }

        /// <summary>
        /// Each byte becomes one char. CR is dropped, and reading stops at LF, at end of stream or
        /// after 4096 chars, so "GET /x\r\n" gives "GET /x".
        /// </summary>
        static string ReadLine(Stream s)
        {
            var sb = new System.Text.StringBuilder();
            int c;
            while (sb.Length < 4096 && (c = s.ReadByte()) >= 0)
            {
                if (c == '\n') break;
                if (c != '\r') sb.Append((char)c);
            }
            return sb.ToString();
        }
        static string Shorten(string s, int max)
        {
            // letters, digits and simple punctuation only -- this goes to the trace
            s = Regex.Replace(s ?? "", @"[^\w .:-]", "");
            // For example, Shorten("access<denied>", 40) gives "accessdenied".
            return s.Length <= max ? s : s.Substring(0, max);
        }
        /// <summary>
        /// '+' turns into a space before unescaping, so an escaped %2B stays '+'. A duplicate key
        /// keeps its first value, and a key without '=' maps to "". For example,
        /// "a=1&amp;a=2&amp;b" gives a="1" and b="".
        /// </summary>
        public static Dictionary<string, string> ParseQuery(string query)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in query.Split('&'))
            {
                if (pair.Length == 0) continue;
                int e = pair.IndexOf('=');
                string k = Uri.UnescapeDataString((e < 0 ? pair : pair.Substring(0, e)).Replace('+', ' '));
                string v = e < 0 ? "" : Uri.UnescapeDataString(pair.Substring(e + 1).Replace('+', ' '));
                if (!d.ContainsKey(k)) d[k] = v;
            }
            return d;
        }
        static void Respond(Stream s, int status, string message)
        {
            string html = "<!doctype html><meta charset=\"utf-8\"><title>Selletec Studio</title><body style=\"font-family:Segoe UI,sans-serif;background:#0b0e13;color:#e8eaed;display:grid;place-items:center;height:100vh;margin:0\"><p style=\"font-size:18px\">" + WebUtility.HtmlEncode(message) + "</p></body>";
            byte[] body = System.Text.Encoding.UTF8.GetBytes(html);
            // Content-Length counts the UTF-8 bytes, not characters. Connection: close matches one
            // request per connection, and no-referrer keeps the callback URL out of any Referer
            // header.
            string head = "HTTP/1.1 " + status + (status == 200 ? " OK" : status == 404 ? " Not Found" : " Bad Request")
                + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length
                + "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
            try
            {
                byte[] h = System.Text.Encoding.ASCII.GetBytes(head);
                // Write failures are swallowed; the browser just shows nothing.
                s.Write(h, 0, h.Length); s.Write(body, 0, body.Length); s.Flush();
            }
            catch (Exception) { }
        }
    }

    public class HexFormatException : Exception
    {
        public HexFormatException(string message) : base(message) { }
    }

    // A board build turned into bytes to write to flash. Size is the end of
    // the highest byte the build writes.
    public class FlashImage
    {
        public byte[] Bytes;
        /// <summary>
        /// One past the highest byte any data record wrote; Bytes itself is always maxSize long.
        /// </summary>
        public int Size;

        public FlashImage(byte[] bytes, int size)
        {
            Bytes = bytes;
            Size = size;
        }
    }

    // Intel HEX: plain data records, extended segment and linear address
    // records, and an end-of-file record; start address records are skipped.
    // Byte counts and the per-record checksum are checked, so a corrupted file
    // fails here rather than flashing garbage.
    public static class IntelHex
    {
        /// <summary>
        /// The default maxSize is 262144 bytes.
        /// </summary>
        public static FlashImage Parse(string text, int maxSize = 256 * 1024)
        {
            byte[] image = new byte[maxSize];
            // Addresses no record writes stay 0xFF.
            for (int i = 0; i < image.Length; i++) image[i] = 0xFF;
            int baseAddress = 0, size = 0, lineNo = 0;
            bool ended = false;
            // Splitting on '\n' and trimming handles both LF and CRLF files.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // Only non-blank lines are counted, so error messages number records, not raw file
                // lines.
                lineNo++;
                // Lines after the end-of-file record are ignored, but must not be blank to be
                // counted.
                if (ended) continue;
                // 11 is the shortest record: colon plus count, two address bytes, type and
                // checksum, as 10 hex digits.
                if (!line.StartsWith(":") || line.Length < 11 || (line.Length - 1) % 2 != 0)
                    throw new HexFormatException("Line " + lineNo + " is not a valid HEX record");
                byte[] record = new byte[(line.Length - 1) / 2];
                for (int i = 0; i < record.Length; i++)
                {
                    char hi = line[1 + i * 2], lo = line[2 + i * 2];
                    if (!Uri.IsHexDigit(hi) || !Uri.IsHexDigit(lo))
                        throw new HexFormatException("Line " + lineNo + " contains non-hex characters");
                    record[i] = (byte)Convert.ToInt32(new string(new[] { hi, lo }), 16);
                }
                int count = record[0];
                // For example, count 0x10 needs 21 bytes, a 43-character line.
                if (record.Length != count + 5)
                    throw new HexFormatException("Line " + lineNo + " has the wrong length");
                int sum = 0;
                foreach (byte b in record) sum += b;
                // All bytes, the checksum included, must add up to 0 mod 256.
                if ((sum & 0xFF) != 0)
                    throw new HexFormatException("Line " + lineNo + " failed its checksum");
                // The address is big-endian: bytes 0x01 and 0x00 give 0x0100.
                int offset = record[1] << 8 | record[2];
                int type = record[3];
                switch (type)
                {
                    case 0:
                        int at = baseAddress + offset;
                        if (at + count > maxSize)
                            throw new HexFormatException("Line " + lineNo + " writes past the end of flash");
                        Array.Copy(record, 4, image, at, count);
                        // The highest end wins, not a sum; overlapping records overwrite, and the
                        // later one stays.
                        size = Math.Max(size, at + count);
                        break;
                    case 1:
                        ended = true;
                        break;
                    case 2:
                        // Segment value times 16: 0x1000 gives a base of 0x10000.
                        baseAddress = (record[4] << 8 | record[5]) << 4;
                        break;
                    case 3:
                    case 5:
                        // start address: not needed for flashing
                        break;
                    case 4:
                        // Upper 16 address bits: 0x0002 gives 0x20000, so offset 0x0100 then
                        // writes at 0x20100.
                        baseAddress = (record[4] << 8 | record[5]) << 16;
                        break;
                    default:
                        throw new HexFormatException("Line " + lineNo + " has unknown record type " + type);
                }
            }
            // A file without its end-of-file record counts as truncated, even if its data fit.
            if (!ended) throw new HexFormatException("The HEX file is incomplete (no end-of-file record)");
            if (size == 0) throw new HexFormatException("The HEX file contains no program");
            return new FlashImage(image, size);
        }
    }
    static class Program {
        static void MoveLegacyFolders() {
            Environment.SpecialFolder[] bases = new Environment.SpecialFolder[] {
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData
            };
            foreach (Environment.SpecialFolder b in bases) {
                try {
                    string oldDir = System.IO.Path.Combine(Environment.GetFolderPath(b), "Selletec");
                    string newDir = System.IO.Path.Combine(Environment.GetFolderPath(b), "Selletec");
                    if (System.IO.Directory.Exists(oldDir) && !System.IO.Directory.Exists(newDir))
                        System.IO.Directory.Move(oldDir, newDir);
                } catch (Exception) {
                }
            }
        }

        [STAThread]
        static int Main(string[] args) {
            MoveLegacyFolders();
            // Command-line mode runs before the mutex is taken, so it works while the tray copy is
            // running.
            if (Cli.IsCli(args))
                return Cli.Run(args);

            bool created;
            // The using block keeps the mutex held for as long as Application.Run lasts.
            using (new Mutex(true, "ObdaVik", out created)) {
                if (!created || LegacyCopyRunning()) {
                    // If the studio request cannot be handed over, this falls through to the
                    // message box.
                    if (args.Contains("--studio") && StudioPipe.Signal(2000))
                        return 0;
                    MessageBox.Show("Selletec is already running - look for its icon next to the clock.",
                        "Selletec");
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                CrashReporter.Install();
                Application.Run(new MainForm(args.Contains("--tray"), args.Contains("--studio")));
            }
            return 0;
        }

        static bool LegacyCopyRunning() {
            foreach (string name in new[] { "BelneLix" }) {
                try {
                    using (Mutex.OpenExisting(name)) return true;
                } catch (WaitHandleCannotBeOpenedException) {
                    // not there - try the next name
                } catch (UnauthorizedAccessException) {
                    // Access denied means the named mutex exists.
                    return true;
                } catch (Exception) {
                }
            }
            return false;
        }

    }

    // ---- serial crypto ---------------------------------------------------------
    // Encrypt-then-MAC envelope built from the SHA-256, AES and HMAC the .NET BCL
    // ships with.
    public static class SerialCrypto {
        /// <summary>
        /// SHA-256 over the ASCII label followed by the shared secret. Distinct labels give
        /// separate 32-byte encryption and MAC keys.
        /// </summary>
        static byte[] Derive(byte[] shared, string label) {
            using (SHA256 s = SHA256.Create()) {
                byte[] l = Encoding.ASCII.GetBytes(label);
                byte[] m = new byte[l.Length + shared.Length];
                Buffer.BlockCopy(l, 0, m, 0, l.Length);
                Buffer.BlockCopy(shared, 0, m, l.Length, shared.Length);
                return s.ComputeHash(m);
            }
        }

        // AES-CTR, hand-rolled on top of ECB with a 128-bit big-endian counter
        static byte[] AesCtr(byte[] data, byte[] key, byte[] iv) {
            byte[] output = new byte[data.Length];
            // The counter works on a copy because Seal still needs the unchanged nonce for the tag
            // and the output prefix.
            byte[] ctr = (byte[])iv.Clone();
            byte[] block = new byte[16];
            using (Aes aes = Aes.Create()) {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (ICryptoTransform enc = aes.CreateEncryptor(key, null)) {
                    for (int off = 0; off < data.Length; off += 16) {
                        enc.TransformBlock(ctr, 0, 16, block, 0);
                        // The last block may be partial. For 20 bytes, the second pass uses only 4
                        // bytes of keystream.
                        int n = Math.Min(16, data.Length - off);
                        for (int i = 0; i < n; i++)
                            output[off + i] = (byte)(data[off + i] ^ block[i]);
                        // Big-endian increment with carry. A last byte of 0xFF wraps to 0x00 and
                        // carries into byte 14.
                        for (int i = 15; i >= 0 && ++ctr[i] == 0; i--) { }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// The MAC covers the nonce as well as the ciphertext, so changing either one makes Open
        /// return null.
        /// </summary>
        static byte[] Tag(byte[] macKey, byte[] nonce, byte[] ct) {
            using (HMACSHA256 h = new HMACSHA256(macKey)) {
                byte[] m = new byte[nonce.Length + ct.Length];
                Buffer.BlockCopy(nonce, 0, m, 0, nonce.Length);
                Buffer.BlockCopy(ct, 0, m, nonce.Length, ct.Length);
                return h.ComputeHash(m);
            }
        }

        public static byte[] Seal(byte[] plain, byte[] shared) {
            byte[] nonce = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            return Seal(plain, shared, nonce);
        }

        /// <summary>
        /// The nonce must not repeat for the same shared secret, or the same keystream is reused.
        /// </summary>
        internal static byte[] Seal(byte[] plain, byte[] shared, byte[] nonce) {
            byte[] encKey = Derive(shared, "selletec-serial-enc");
            byte[] macKey = Derive(shared, "selletec-serial-mac");
            byte[] ct = AesCtr(plain, encKey, nonce);
            return nonce.Concat(ct).Concat(Tag(macKey, nonce, ct)).ToArray();
        }

        // null on a bad tag - fails closed, never decrypts to garbage
        public static byte[] Open(byte[] blob, byte[] shared) {
            // The blob is a 16-byte nonce, then the ciphertext, then a 32-byte tag, so 48 bytes is
            // the shortest valid input and holds an empty message. A 10-byte message travels as 58
            // bytes.
            if (blob == null || blob.Length < 48) return null;
            byte[] nonce = blob.Take(16).ToArray();
            byte[] gotMac = blob.Skip(blob.Length - 32).ToArray();
            byte[] ct = blob.Skip(16).Take(blob.Length - 48).ToArray();
            byte[] wantMac = Tag(Derive(shared, "selletec-serial-mac"), nonce, ct);
            // Every byte is compared with no early exit, so the time taken does not depend on
            // where the tags first differ.
            bool same = wantMac.Length == gotMac.Length;
            for (int i = 0; i < gotMac.Length && i < wantMac.Length; i++)
                same &= gotMac[i] == wantMac[i];
            // Decryption happens only after the tag matches.
            return same ? AesCtr(ct, Derive(shared, "selletec-serial-enc"), nonce) : null;
        }
    }

    // ---- Serial monitor --------------------------------------------------------
    // Owns its link and a background reader thread that hands received bytes
    // out in buffered chunks.
    public class PortMonitor : IDisposable {
        public const int ChunkMax = 4096;
        public const long ChunkFlushMs = 20;

        readonly ISerialLink link;
        readonly Thread reader;
        volatile bool stopping;

        public readonly string Name;
        public event Action<byte[]> Chunk;
        public event Action<string> Died;

        public PortMonitor(string name, ISerialLink link, int baud, bool dtr, bool rts) {
            Name = name;
            this.link = link;
            link.SetBaudRate(baud);
            link.SetDtrRts(dtr, rts);
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "serial-monitor-" + name };
            reader.Start();
        }

        void ReadLoop() {
            var buffer = new System.IO.MemoryStream();
            byte[] scratch = new byte[ChunkMax];
            long flushAt = Clock.Now;

            Action flush = () => {
                if (buffer.Length == 0) return;
                var data = buffer.ToArray();
                buffer.SetLength(0);
                flushAt = Clock.Now;
                var sink = Chunk;
                if (sink != null) sink(data);
            };

            while (!stopping) {
                int n = 0;
                // The read timeout lets the loop recheck stopping and the flush deadline even when
                // no data arrives.
                try { n = link.Read(scratch, 50); }
                catch (Exception ex) {
                    // Died is suppressed while stopping, because Dispose closing the link can make
                    // Read throw.
                    var sink = Died; if (sink != null && !stopping) sink(ex.Message);
                    break;
                }
                if (n > 0) buffer.Write(scratch, 0, n);
                // A chunk is flushed at 4096 buffered bytes or 20 after the last flush, whichever
                // comes first.
                if (buffer.Length > 0 && (buffer.Length >= ChunkMax || Clock.Now - flushAt >= ChunkFlushMs))
                    flush();
            }
        }

        public void Send(byte[] data) { link.Write(data); }

        public void Configure(int baud, bool dtr, bool rts) {
            link.SetBaudRate(baud);
            link.SetDtrRts(dtr, rts);
        }

        public void Dispose() {
            // stopping is set before the link is disposed, so the reader treats the resulting
            // failure as shutdown.
            stopping = true;
            var d = link as IDisposable;
            if (d != null) d.Dispose();
        }
    }
}
