/*
 * Runs the desktop's phone features end to end inside the test process. Each test builds the real
 * PhoneHub, FlashManager, SerialBridge, WanSerial or SerialCrypto and plays the other side itself:
 * a local HttpListener acts as the server, a raw TCP WebSocket as the phone, callbacks as the
 * upload runner and the user, and ScriptLink as the serial port. Desk must be constructed before
 * Ws, because Ws connects to the static PhoneHub.WsPortOverride that Desk sets. Replies are
 * awaited with five-second timeouts, so a missing message fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace BelneLix.Tests
{
    // The phone side of the desktop: PhoneHub's sign-in rules and sealed sessions, uploads through
    // FlashManager, ports shared by SerialBridge, and WanSerial's relay, each played by the test.
    public class PhoneTests
    {
        /// <summary>
        /// The raised MaxJsonLength lets large base64 payloads round-trip. D parses a reply into a
        /// dictionary, and S reads a key as a string or null, so a JSON true comes back as "True"
        /// and the number 2 as "2"; that is why assertions compare against those texts.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        static Dictionary<string, object> D(string text) { return Json.Deserialize<Dictionary<string, object>>(text); }
        static string S(Dictionary<string, object> m, string k) { object v; return m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null; }
        /// <summary>
        /// Returns the SHA-256 of the bytes as 64 lowercase hex digits, the form FlashMsg puts in
        /// sha256 and Answer sends back for a challenge.
        /// </summary>
        static string Sha(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Binding to port 0 makes the system pick a free port; the listener is stopped again and
        /// only the number is kept, for the hub to bind later.
        /// </summary>
        internal static int FreeTcp() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
        internal static int FreeUdp() { using (var u = new UdpClient(0)) return ((IPEndPoint)u.Client.LocalEndPoint).Port; }

        // ---- a hub with a server played by an HttpListener on 127.0.0.1 ----

        sealed class Desk : IDisposable
        {
            readonly HttpListener http = new HttpListener();
            public readonly Settings Settings;
            public readonly ServerLink Server;
            public readonly PhoneHub Hub;

            /// <summary>
            /// Order matters here. The listener must run before ServerLink can check in,
            /// DirOverride must be set before Settings.Load so each Desk gets its own empty
            /// settings folder, and the three port overrides must be set before PhoneHub is built
            /// and started.
            /// </summary>
            public Desk()
            {
                string url = "http://127.0.0.1:" + FreeTcp() + "/";
                http.Prefixes.Add(url);
                http.Start();
                // Serves one request at a time until Dispose closes the listener, which makes
                // GetContext throw and ends the thread. Every path gets a JSON echo of itself
                // unless one of the three cases below replaces the body.
                new Thread(() =>
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        try { c = http.GetContext(); } catch (Exception) { return; }
                        string path = c.Request.Url.AbsolutePath;
                        string body = "{\"ok\":true,\"path\":\"" + path + "\"}";
                        // register.php answers 201 with a key, ai.php streams two
                        // newline-separated JSON lines (the apiLine messages the sealed test
                        // expects), and session.php reports the builds and ai features.
                        if (path.EndsWith("/register.php")) { c.Response.StatusCode = 201; body = "{\"key\":\"k1\"}"; }
                        else if (path.EndsWith("/ai.php")) { c.Response.ContentType = "application/x-ndjson"; body = "{\"n\":1}\n{\"n\":2}\n"; }
                        else if (path.EndsWith("/session.php")) body = "{\"features\":{\"builds\":true,\"ai\":true},\"device\":{\"name\":\"pc\"},\"user\":null}";
                        var b = Encoding.UTF8.GetBytes(body);
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }) { IsBackground = true }.Start();
                Settings.DirOverride = Path.Combine(Path.GetTempPath(), "selletec-phones-" + Guid.NewGuid().ToString("N"));
                Settings = Settings.Load();
                Settings.ServerUrl = url;
                Server = new ServerLink(Settings);
                PhoneHub.WsPortOverride = FreeTcp();
                PhoneHub.DiscoveryPortOverride = FreeUdp();
                PhoneHub.ServerDiscoveryPortOverride = FreeUdp();
                Hub = new PhoneHub(Settings, Server);
                Hub.Start();
            }

            /// <summary>
            /// Asserts that the check-in succeeds; until then the hub refuses phones with a
            /// retryable "can't reach" reason, as the locked-desktop test shows.
            /// </summary>
            public Desk Online() { Assert.True(Server.CheckInNow()); return this; }

            public void Dispose() { Hub.Dispose(); http.Close(); }
        }

        // A phone's WebSocket, just enough of it: masked text frames out, the desktop's frames in.
        sealed class Ws : IDisposable
        {
            readonly TcpClient tcp = new TcpClient();
            readonly Stream s;

            /// <summary>
            /// Performs the HTTP upgrade by hand and reads the response headers one byte at a time
            /// up to the blank line, so no frame bytes after them are consumed.
            /// </summary>
            public Ws()
            {
                tcp.Connect(IPAddress.Loopback, PhoneHub.WsPortOverride);
                tcp.ReceiveTimeout = 5000;
                s = tcp.GetStream();
                var req = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: pc\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
                s.Write(req, 0, req.Length);
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)s.ReadByte());
            }

            public void Send(Dictionary<string, object> m)
            {
                var p = Encoding.UTF8.GetBytes(Json.Serialize(m));
                var f = new MemoryStream();
                // 0x81 opens a final text frame; a client frame carries the mask bit 0x80 and four
                // mask bytes before its payload.
                f.WriteByte(0x81);
                // Payloads under 126 bytes put the length in the second byte; longer ones write
                // 126 and then a two-byte big-endian length, e.g. 300 bytes gives 0xFE, 0x01,
                // 0x2C.
                if (p.Length < 126) f.WriteByte((byte)(0x80 | p.Length)); else { f.WriteByte(0x80 | 126); f.WriteByte((byte)(p.Length >> 8)); f.WriteByte((byte)p.Length); }
                f.Write(new byte[4], 0, 4);
                f.Write(p, 0, p.Length);
                s.Write(f.ToArray(), 0, (int)f.Length);
            }

            // The next text message; pushes about the PC and its boards are skipped.
            public Dictionary<string, object> Next()
            {
                while (true)
                {
                    var h = Read(2);
                    int len = h[1] & 0x7F;
                    // Length 126 means a 16-bit length follows, and 127 a 64-bit one of which only
                    // the low four bytes are read; the desktop's frames are unmasked, so the
                    // payload follows directly.
                    if (len == 126) { var e = Read(2); len = (e[0] << 8) | e[1]; }
                    else if (len == 127) { var e = Read(8); len = (e[4] << 24) | (e[5] << 16) | (e[6] << 8) | e[7]; }
                    var m = D(Encoding.UTF8.GetString(Read(len)));
                    // Every frame is parsed, but only text frames (opcode 1) whose t is not pc,
                    // boards or server are returned; those three are unprompted pushes that would
                    // otherwise interleave with the answers a test waits for.
                    if ((h[0] & 0x0F) == 1 && !new[] { "pc", "boards", "server" }.Contains(S(m, "t"))) return m;
                }
            }

            /// <summary>
            /// Stream.Read may return fewer bytes than asked, so this loops until n bytes arrive; a
            /// closed connection ends it with EndOfStreamException.
            /// </summary>
            byte[] Read(int n) { var b = new byte[n]; for (int got = 0; got < n;) { int r = s.Read(b, got, n - got); if (r <= 0) throw new EndOfStreamException(); got += r; } return b; }

            public void Dispose() { tcp.Close(); }
        }

        /// <summary>
        /// Builds the phone's opening message. proto defaults to 2 because proto 1 is refused as
        /// too old, and pairToken is only included when pairing.
        /// </summary>
        static Dictionary<string, object> Hello(string phoneId, int proto = 2, string token = null, bool seal = false)
        {
            var m = new Dictionary<string, object> { { "t", "hello" }, { "phoneId", phoneId }, { "name", "Pixel" }, { "proto", proto }, { "sealed", seal } };
            if (token != null) m["pairToken"] = token;
            return m;
        }

        /// <summary>
        /// The challenge answer: the SHA-256 of the UTF-8 secret, followed by the UTF-8 nonce n,
        /// hashed again and written as lowercase hex.
        /// </summary>
        static string Answer(string secret, string n)
        {
            using (var sha = SHA256.Create())
                return Sha(sha.ComputeHash(Encoding.UTF8.GetBytes(secret)).Concat(Encoding.UTF8.GetBytes(n)).ToArray());
        }

        // One signed-in exchange: hello, then the answer to the challenge with the given secret.
        static Dictionary<string, object> SignIn(Ws ws, string phoneId, string secret, bool seal = false)
        {
            // The hub must reply to hello with a challenge carrying nonce n before auth is sent;
            // the message after auth is either the welcome or a refusal.
            ws.Send(Hello(phoneId, seal: seal));
            var c = ws.Next();
            Assert.Equal("challenge", S(c, "t"));
            ws.Send(new Dictionary<string, object> { { "t", "auth" }, { "p", Answer(secret, S(c, "n")) } });
            return ws.Next();
        }

        [Fact]
        public void DiscoveryAnswersAPhoneOnThisNetwork()
        {
            using (var desk = new Desk())
            using (var udp = new UdpClient(0))
            {
                // The reply is a fixed prefix, a space and JSON; the prefix with its space is 25
                // characters long, hence Substring(25).
                var ask = Encoding.ASCII.GetBytes("SELLETEC_DESKTOP_DISCOVER_V1");
                udp.Send(ask, ask.Length, new IPEndPoint(IPAddress.Loopback, PhoneHub.DiscoveryPortOverride));
                udp.Client.ReceiveTimeout = 5000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                var text = Encoding.UTF8.GetString(udp.Receive(ref from));
                Assert.StartsWith("SELLETEC_DESKTOP_HERE_V1 ", text);
                var j = D(text.Substring(25));
                Assert.Equal(desk.Settings.DesktopId, S(j, "desktopId"));
                Assert.Equal(PhoneHub.WsPortOverride.ToString(), S(j, "port"));
            }
        }

        [Fact]
        public void PairingTokenWorksOnceThenTheSecretAnswersTheChallenge()
        {
            using (var desk = new Desk().Online())
            {
                // NewPairingLink needs a private IPv4 address, which a test machine may not have:
                // the token it would hand out is set directly.
                typeof(PhoneHub).GetField("pairToken", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(desk.Hub, "tok");
                // The expiry is set five minutes ahead so the token stays valid for the whole
                // test.
                typeof(PhoneHub).GetField("pairExpires", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(desk.Hub, DateTime.UtcNow.AddMinutes(5));
                string secret;
                using (var ws = new Ws())
                {
                    ws.Send(Hello("p1", token: "tok"));
                    var w = ws.Next();
                    Assert.Equal("welcome", S(w, "t"));
                    secret = S(w, "secret");
                    Assert.NotNull(secret);
                    // Only a hash of the secret is stored, and it equals Settings.Hash of the
                    // secret the phone was sent.
                    Assert.Equal(Settings.Hash(secret), desk.Settings.Phones.Single(p => p.Id == "p1").SecretHash);
                }
                using (var ws = new Ws())
                {
                    // A second phone using the same token is refused as unpaired, so a token is
                    // used up after one pairing.
                    ws.Send(Hello("p2", token: "tok"));
                    Assert.Contains("isn't paired", S(ws.Next(), "reason"));
                }
                using (var ws = new Ws())
                {
                    // A paired phone now signs in through challenge and answer, and its welcome
                    // carries no new secret.
                    var w = SignIn(ws, "p1", secret);
                    Assert.Equal("welcome", S(w, "t"));
                    Assert.Null(S(w, "secret"));
                }
                // A wrong answer for a known phone gives the "no longer valid" reason.
                using (var ws = new Ws())
                    Assert.Contains("no longer valid", S(SignIn(ws, "p1", "not the secret"), "reason"));
            }
        }

        [Fact]
        public void HelloRefusesALockedDesktopAnOldAppAndAGuessingAddress()
        {
            using (var desk = new Desk())
            {
                using (var ws = new Ws())
                {
                    // Before any check-in the hub refuses with a reason and retry true, so the
                    // phone can try again later.
                    ws.Send(Hello("p1"));
                    var d = ws.Next();
                    Assert.Contains("can't reach", S(d, "reason"));
                    Assert.Equal("True", S(d, "retry"));
                }
                desk.Online();
                using (var ws = new Ws())
                {
                    ws.Send(Hello("p1", proto: 1));
                    Assert.Contains("too old", S(ws.Next(), "reason"));
                }
                // Six unknown ids from loopback are each refused as unpaired; the seventh is then
                // refused for too many failed attempts instead.
                for (int i = 0; i < 6; i++)
                    using (var ws = new Ws())
                    {
                        ws.Send(Hello("guess" + i));
                        Assert.Contains("isn't paired", S(ws.Next(), "reason"));
                    }
                using (var ws = new Ws())
                {
                    ws.Send(Hello("guess6"));
                    Assert.Contains("Too many failed attempts", S(ws.Next(), "reason"));
                }
            }
        }

        [Fact]
        public void SealedSessionTakesApiAndFlashOnlyInsideTheEnvelopeAndStreamsTheReply()
        {
            using (var desk = new Desk().Online())
            using (var ws = new Ws())
            {
                // The phone is added straight to settings, and the sealing key is the bytes of the
                // same Settings.Hash value stored as its SecretHash.
                desk.Settings.Phones.Add(new PairedPhone { Id = "p1", Name = "Pixel", SecretHash = Settings.Hash("s3cret") });
                var key = Settings.HexToBytes(Settings.Hash("s3cret"));
                // A hello with sealed true makes the welcome report sealed; from then on the test
                // sends requests inside sealed envelopes.
                Assert.Equal("True", S(SignIn(ws, "p1", "s3cret", seal: true), "sealed"));
                // These two unsealed messages must go unanswered; if either got a reply, the first
                // message read below would not be a sealed one.
                ws.Send(new Dictionary<string, object> { { "t", "api" }, { "id", 1 }, { "path", "compile.php" }, { "body", "{}" } });
                ws.Send(new Dictionary<string, object> { { "t", "flash" }, { "id", "f1" } });
                var api = new Dictionary<string, object> { { "t", "api" }, { "id", 2 }, { "path", "ai.php" }, { "method", "POST" }, { "body", "{}" }, { "stream", true } };
                // The envelope's d is the base64 of SerialCrypto.Seal over the JSON api call,
                // sealed with the same key.
                ws.Send(new Dictionary<string, object> { { "t", "sealed" }, { "d", Convert.ToBase64String(SerialCrypto.Seal(Encoding.UTF8.GetBytes(Json.Serialize(api)), key)) } });
                // The first answers are the sealed call's, its streamed lines then the whole body:
                // the plain api and flash got none.
                var got = new List<string>();
                for (int i = 0; i < 3; i++)
                {
                    var m = ws.Next();
                    Assert.Equal("sealed", S(m, "t"));
                    // Each sealed reply is opened with the key into a JSON message for id 2.
                    var reply = D(Encoding.UTF8.GetString(SerialCrypto.Open(Convert.FromBase64String(S(m, "d")), key)));
                    Assert.Equal("2", S(reply, "id"));
                    got.Add(S(reply, "t") + " " + (S(reply, "line") ?? S(reply, "status")));
                }
                // The two apiLine entries are the lines the test server streamed for ai.php, in
                // order, and the final api message carries status 200.
                Assert.Equal(new[] { "apiLine {\"n\":1}", "apiLine {\"n\":2}", "api 200" }, got);
            }
        }

        // ---- FlashManager ----

        const string GoodHex = ":0100000000FF\n:00000001FF\n";

        /// <summary>
        /// Builds a valid upload request for the Uno: the base64 of the hex text with its matching
        /// SHA-256. Passing port null leaves the port out, so the manager must pick one.
        /// </summary>
        static Dictionary<string, object> FlashMsg(string id, string hex = GoodHex, string port = "COM5")
        {
            var b = Encoding.ASCII.GetBytes(hex);
            var m = new Dictionary<string, object> { { "id", id }, { "board", "uno" }, { "format", "hex" }, { "binary", Convert.ToBase64String(b) }, { "sha256", Sha(b) }, { "project", "blink" } };
            if (port != null) m["port"] = port;
            return m;
        }

        /// <summary>
        /// Wires a FlashManager to the test. The trust answer and the board list are fixed, every
        /// message for the phone lands in Sent, Runner reports success without touching hardware,
        /// and Tell and PortResume record their arguments.
        /// </summary>
        sealed class Uploads
        {
            public readonly BlockingCollection<Dictionary<string, object>> Sent = new BlockingCollection<Dictionary<string, object>>();
            public readonly FlashManager Fm;
            public readonly List<string> Told = new List<string>();
            public readonly List<string> Resumed = new List<string>();

            public Uploads(bool trusted, List<PcBoard> boards)
            {
                Fm = new FlashManager(_ => trusted, () => boards, (phone, m) => Sent.Add(m), (a, b, c, d, e) => { });
                Fm.Runner = (r, progress) => "ok";
                Fm.Tell = (title, text) => Told.Add(title);
                Fm.PortResume = p => Resumed.Add(p);
            }

            // Waits for Run to let go of the upload: the balloon and the port's return come after
            // the last state the phone hears.
            public void Settle() { for (int i = 0; i < 100 && Fm.Snapshot() != null; i++) Thread.Sleep(50); }

            /// <summary>
            /// Holds messages taken from Sent for other ids while Until waits on one, in arrival
            /// order, so a later Until for those ids still sees them.
            /// </summary>
            readonly List<Dictionary<string, object>> other = new List<Dictionary<string, object>>();

            // Every state the phone hears about that id up to the end; the others are kept for later.
            public List<string> Until(string id)
            {
                var seen = new List<string>();
                Dictionary<string, object> m;
                // Buffered messages for this id are used first; otherwise Sent is polled with a
                // five-second timeout, and a timeout ends the loop with whatever was seen.
                while ((m = other.FirstOrDefault(x => S(x, "id") == id)) != null ? other.Remove(m) : Sent.TryTake(out m, 5000))
                {
                    if (S(m, "id") != id) { other.Add(m); continue; }
                    // A failed state carries its message, e.g. "failed: The board stopped
                    // answering.", so assertions can check the reason text.
                    seen.Add(S(m, "status") + (S(m, "status") == "failed" ? ": " + S(m, "message") : ""));
                    // done, failed, declined and cancelled end an upload, so nothing for this id
                    // is read past them.
                    if (new[] { "done", "failed", "declined", "cancelled" }.Any(e => seen.Last().StartsWith(e))) break;
                }
                return seen;
            }
        }

        static List<PcBoard> Uno(params string[] ports) { return ports.Select(p => new PcBoard { Port = p, Name = "Arduino Uno", Kind = "serial", BoardId = "uno" }).ToList(); }

        [Fact]
        public void ValidateRefusesWhatCannotBeUploaded()
        {
            // COM5 and COM6 hold Unos and COM8 a Mega. COM6 is busy in a monitor that can't be
            // paused, since PortSuspend returns false.
            var boards = Uno("COM5", "COM6");
            boards.Add(new PcBoard { Port = "COM8", Name = "Arduino Mega", Kind = "serial", BoardId = "mega" });
            var up = new Uploads(true, boards);
            up.Fm.PortBusy = p => p == "COM6";
            up.Fm.PortSuspend = p => false;
            var cases = new List<KeyValuePair<Dictionary<string, object>, string>>();
            // Each case starts from the valid request, breaks one thing, and is paired with the
            // text its single refusal must contain.
            Action<Action<Dictionary<string, object>>, string> refuse = (change, why) => { var m = FlashMsg("x"); change(m); cases.Add(new KeyValuePair<Dictionary<string, object>, string>(m, why)); };
            refuse(m => m["board"] = "toaster", "doesn't know the board");
            refuse(m => m["format"] = "bin", "doesn't fit the Arduino Uno");
            refuse(m => m["binary"] = "%%", "didn't arrive intact. Try again.");
            refuse(m => m["sha256"] = new string('0', 64), "checksum mismatch");
            // A hex body that differs from GoodHex but carries a matching sha256 passes the
            // checksum check and is refused as damaged.
            refuse(m => { m["binary"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(":0100000000FE\n")); m["sha256"] = Sha(Encoding.ASCII.GetBytes(":0100000000FE\n")); }, "damaged");
            refuse(m => m["port"] = "LPT1", "isn't a valid port");
            refuse(m => m["port"] = "COM9", "Nothing is plugged into COM9");
            // With no port given and two Unos plugged in, the refusal lists both candidate ports.
            refuse(m => m.Remove("port"), "Several boards fit (COM5, COM6)");
            refuse(m => m["port"] = "COM8", "detected as Arduino Mega");
            refuse(m => m["port"] = "COM6", "open in a serial monitor");
            foreach (var c in cases)
            {
                up.Fm.Submit("p1", "Pixel", c.Key);
                // Each bad request yields exactly one message for its id, so validation refuses it
                // before any waiting_confirm or flashing state.
                Assert.Contains(c.Value, Assert.Single(up.Until("x")));
            }
            // An id containing a space and "!" is refused with status failed.
            up.Fm.Submit("p1", "Pixel", FlashMsg("bad id!"));
            Assert.Equal("failed", S(up.Sent.Take(), "status"));
        }

        [Fact]
        public void AnUntrustedUploadIsAskedDeclinedOrCancelledAndHoldsTheOnlySlot()
        {
            // An untrusted phone's upload must be confirmed by the user. AskUser returning false
            // declines it, which ends the upload right after waiting_confirm.
            var up = new Uploads(false, Uno("COM5", "COM6"));
            up.Fm.PortBusy = p => p == "COM6";
            up.Fm.PortSuspend = p => true;
            up.Fm.AskUser = r => false;
            up.Fm.Submit("p1", "Pixel", FlashMsg("a"));
            Assert.Equal(new[] { "waiting_confirm", "declined" }, up.Until("a"));
            up.Settle();

            var asked = new ManualResetEventSlim();
            var answer = new ManualResetEventSlim();
            // This AskUser blocks until answer is set, which keeps b waiting for the user and
            // holding the slot.
            up.Fm.AskUser = r => { asked.Set(); answer.Wait(5000); return true; };
            up.Fm.Submit("p1", "Pixel", FlashMsg("b"));
            Assert.True(asked.Wait(5000));
            // Refused while b holds the slot, and COM6's monitor, paused for it, gets its port back.
            up.Fm.Submit("p2", "Other", FlashMsg("c", port: "COM6"));
            Assert.Contains("Another upload is already running", Assert.Single(up.Until("c")));
            // p2's cancel of b comes first, then p1's; the yes is released only after both.
            up.Fm.Cancel("p2", "b");
            up.Fm.Cancel("p1", "b");
            answer.Set();
            // A cancel from the phone wins over the yes that came after it.
            Assert.Equal(new[] { "waiting_confirm", "cancelled" }, up.Until("b"));
            up.Settle();
            // Each upload gives a port back: COM5 after a, COM6 after the refused c, and COM5
            // after b, in that order.
            Assert.Equal(new[] { "COM5", "COM6", "COM5" }, up.Resumed);
        }

        [Fact]
        public void ATrustedUploadRunsUntoldAndAFailureIsReported()
        {
            var up = new Uploads(true, Uno("COM5"));
            // A trusted phone skips the question; being asked would throw and fail the upload.
            up.Fm.AskUser = r => { throw new Exception("a trusted phone is never asked"); };
            var working = new List<bool>();
            up.Fm.Working = w => working.Add(w);
            // With no port given and a single Uno plugged in, the manager picks COM5 on its own.
            up.Fm.Submit("p1", "Pixel", FlashMsg("a", port: null));
            Assert.Equal(new[] { "flashing", "done" }, up.Until("a"));
            up.Settle();
            Assert.Equal(new[] { "Uploading from Pixel", "Upload finished" }, up.Told);
            Assert.Equal(new[] { true, false }, working);

            // This Runner reports one Writing progress step, which the phone hears as a second
            // flashing state, then throws UploadException, whose message becomes the failure
            // reason.
            up.Fm.Runner = (r, progress) => { progress(new FlashProgress(FlashStage.Writing, 2, 2)); throw new UploadException("The board stopped answering."); };
            up.Fm.Submit("p1", "Pixel", FlashMsg("b"));
            Assert.Equal(new[] { "flashing", "flashing", "failed: The board stopped answering." }, up.Until("b"));
            up.Settle();
            Assert.Equal("Upload failed", up.Told.Last());
            Assert.Equal(new[] { "COM5", "COM5" }, up.Resumed);
        }

        // ---- ports: a link played by the test ----

        static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        /// <summary>
        /// Wires a SerialBridge to the test. Messages for phones go to Phone, every link opened is
        /// a recorded ScriptLink, only p1 has a shared key, and the text shown in the window
        /// arrives in Window.
        /// </summary>
        sealed class Bridge
        {
            public readonly BlockingCollection<Dictionary<string, object>> Phone = new BlockingCollection<Dictionary<string, object>>();
            public readonly BlockingCollection<string> Window = new BlockingCollection<string>();
            public readonly List<ScriptLink> Links = new List<ScriptLink>();
            public readonly SerialBridge B;

            public Bridge()
            {
                B = new SerialBridge((p, m) => Phone.Add(m), () => Uno("COM5"), p => false, null);
                B.OpenLink = (port, baud) => { var l = new ScriptLink(); Links.Add(l); return l; };
                B.SharedKey = id => id == "p1" ? Key : null;
                B.UiData += (port, data) => Window.Add(Encoding.UTF8.GetString(data));
            }

            public Dictionary<string, object> Next() { Dictionary<string, object> m; Assert.True(Phone.TryTake(out m, 5000)); return m; }
        }

        /// <summary>
        /// Builds a port message for COM5 with the given key/value pairs added in order; a "port"
        /// pair would replace COM5.
        /// </summary>
        static Dictionary<string, object> Port(params object[] kv)
        {
            var m = new Dictionary<string, object> { { "port", "COM5" } };
            for (int i = 0; i < kv.Length; i += 2) m[(string)kv[i]] = kv[i + 1];
            return m;
        }

        [Fact]
        public void APortIsSharedByAPhoneAndTheWindowAndSealedForThePhone()
        {
            var br = new Bridge();
            // p1 has a key, so asking for enc gets a reply with enc true.
            br.B.Open("p1", "Pixel", Port("baud", 115200, "enc", true));
            Assert.Equal("True", S(br.Next(), "enc"));
            br.B.UiOpen(Port("baud", 115200));
            // The window opening the port the phone already has open reuses that link rather than
            // opening a second one.
            var link = Assert.Single(br.Links);

            link.Send(Encoding.UTF8.GetBytes("hello"));
            var data = br.Next();
            // For a sealed phone, the board's bytes travel only in edata, never as plain data,
            // while the window still gets them in the clear.
            Assert.Null(S(data, "data"));
            Assert.Equal("hello", Encoding.UTF8.GetString(SerialCrypto.Open(Convert.FromBase64String(S(data, "edata")), Key)));
            string seen;
            Assert.True(br.Window.TryTake(out seen, 5000));
            Assert.Equal("hello", seen);

            br.B.Data("p1", Port("edata", Convert.ToBase64String(SerialCrypto.Seal(Encoding.UTF8.GetBytes("cmd\n"), Key))));
            // A chunk sealed with a different key can't be opened: the phone gets an error and
            // nothing is written, so only cmd reaches the link.
            br.B.Data("p1", Port("edata", Convert.ToBase64String(SerialCrypto.Seal(Encoding.UTF8.GetBytes("evil\n"), new byte[32]))));
            Assert.Equal("The sealed data couldn't be read.", S(br.Next(), "error"));
            Assert.Equal(new[] { "cmd\n" }, link.Written);

            // The port stays open while the window still uses it. Only when the last user closes
            // it is the link disposed and the port no longer watched.
            br.B.Close("p1", Port());
            Assert.False(link.Disposed);
            br.B.UiClose("COM5");
            Assert.True(link.Disposed);
            Assert.False(br.B.IsWatched("COM5"));
        }

        [Fact]
        public void AHandOverPausesTheWatchAndGivesItBack()
        {
            var br = new Bridge();
            // p2 has no shared key, so its port is plain; the open reply is read off before the
            // handover.
            br.B.Open("p2", "Other", Port());
            br.Next();
            bool studio = false;
            // serial-pause disposes the open link, and the phone's writes are refused as busy
            // until the port is resumed.
            MainForm.HandOver("serial-pause COM5", br.B, () => studio = true);
            Assert.True(br.Links[0].Disposed);
            br.B.Data("p2", Port("data", Convert.ToBase64String(Encoding.UTF8.GetBytes("x"))));
            Assert.Equal("COM5 is busy with an upload right now.", S(br.Next(), "error"));
            // serial-resume opens a new link and tells the phone the port is open again. Neither
            // command calls the studio callback; only open-studio does.
            MainForm.HandOver("serial-resume COM5", br.B, () => studio = true);
            Assert.Equal("True", S(br.Next(), "open"));
            Assert.Equal(2, br.Links.Count);
            Assert.False(studio);
            MainForm.HandOver("open-studio", br.B, () => studio = true);
            Assert.True(studio);
        }

        // ---- WanSerial, with the server's relay and the port played by the test ----

        [Fact]
        public void WanSessionMovesSealedBytesRequeuesFailuresAndEndsOn404()
        {
            var calls = new List<KeyValuePair<string, Dictionary<string, object>>>();
            var answers = new Queue<ApiResult>();
            // Plays the server. Every call is recorded, boards and serial_close always succeed,
            // and any other action takes the next queued answer, so the queue must hold one answer
            // per expected call, in order.
            Func<string, Dictionary<string, object>, ApiResult> api = (action, f) =>
            {
                calls.Add(new KeyValuePair<string, Dictionary<string, object>>(action, f));
                if (action == "boards" || action == "serial_close") return new ApiResult { Status = 200, Body = "{}" };
                return answers.Dequeue();
            };
            var link = new ScriptLink();
            var wan = new WanSerial(api, () => true, () => Uno("COM5"), p => false, id => null, (a, b, c, d, e) => { });
            wan.OpenLink = (port, baud) => link;
            wan.IoEvery = TimeSpan.Zero;
            Func<string, string> seal = t => Convert.ToBase64String(SerialCrypto.Seal(Encoding.UTF8.GetBytes(t), Key));

            // The first Step consumes three answers: the session list naming r1 on COM5, that
            // session's port, baud and key, and a first serial_io reply.
            answers.Enqueue(new ApiResult { Status = 200, Body = "{\"sessions\":[{\"reference\":\"r1\",\"port\":\"COM5\",\"from\":\"Pixel\"}]}" });
            answers.Enqueue(new ApiResult { Status = 200, Body = "{\"session\":{\"port\":\"COM5\",\"baud\":115200,\"key\":\"" + Convert.ToBase64String(Key) + "\"}}" });
            // Both chunks carry seq 0, so the second counts as already received and only hi is
            // written to the port.
            answers.Enqueue(new ApiResult { Status = 200, Body = "{\"status\":\"open\",\"baud\":9600,\"chunks\":[{\"seq\":0,\"blob\":\"" + seal("hi\n") + "\"},{\"seq\":0,\"blob\":\"" + seal("again\n") + "\"}]}" });
            wan.Step();
            Assert.True(wan.IsWatched("COM5"));
            // The baud in the serial_io reply, 9600, overrides the 115200 the session gave.
            Assert.Equal(9600, link.Baud);
            Assert.Equal(new[] { "hi\n" }, link.Written);

            link.Send(Encoding.UTF8.GetBytes("from the board"));
            // The pause gives the link's reader time to queue the board's bytes before the next
            // Step pushes them.
            Thread.Sleep(500);
            // A 502 fails this serial_io call, so the following Step must carry the same push
            // again.
            answers.Enqueue(new ApiResult { Status = 502, Body = "" });
            wan.Step();
            answers.Enqueue(new ApiResult { Status = 200, Body = "{\"status\":\"open\",\"baud\":9600,\"stored\":1}" });
            wan.Step();
            var io = calls.Where(c => c.Key == "serial_io").Select(c => c.Value).ToList();
            // io[0] is the first Step's call, io[1] the failed one and io[2] the retry; ack 0
            // tells the server that chunk seq 0 was taken.
            Assert.Equal(0, io[2]["ack"]);
            var pushed = (List<object>)io[2]["push"];
            var blob = S((Dictionary<string, object>)Assert.Single(pushed), "blob");
            Assert.Equal("from the board", Encoding.UTF8.GetString(SerialCrypto.Open(Convert.FromBase64String(blob), Key)));
            // What the failed request carried went out again, the same sealed chunk.
            Assert.Equal(blob, S((Dictionary<string, object>)((List<object>)io[1]["push"]).Single(), "blob"));

            // A 404 for serial_io ends the session: the port is dropped, its link is disposed, and
            // serial_close is the last call made.
            answers.Enqueue(new ApiResult { Status = 404, Body = "" });
            wan.Step();
            Assert.False(wan.IsWatched("COM5"));
            Assert.True(link.Disposed);
            Assert.Equal("serial_close", calls.Last().Key);
        }

        [Fact]
        public void SerialCryptoRefusesAChangedBlob()
        {
            var blob = SerialCrypto.Seal(Encoding.UTF8.GetBytes("twelve bytes"), Key);
            // Sealing twelve bytes gives a 60-byte blob: the twelve plaintext bytes plus 48 more,
            // checked here as 16 + 12 + 32.
            Assert.Equal(16 + 12 + 32, blob.Length);
            Assert.Equal("twelve bytes", Encoding.UTF8.GetString(SerialCrypto.Open(blob, Key)));
            // Flipping a single bit at the start, in the middle or in the last byte makes Open
            // return null rather than altered bytes, as does opening with a different key.
            foreach (int at in new[] { 0, 20, blob.Length - 1 })
            {
                var changed = (byte[])blob.Clone();
                changed[at] ^= 1;
                Assert.Null(SerialCrypto.Open(changed, Key));
            }
            Assert.Null(SerialCrypto.Open(blob, new byte[32]));
        }
    }
}
