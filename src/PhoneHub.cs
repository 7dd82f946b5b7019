/*
 * Lets phones on a private LAN find this PC and hold an authenticated message session with it,
 * then routes what they send to the flash, ISP, serial and API-relay components that the
 * constructor wires together. Two UDP loops answer discovery broadcasts, and a TCP accept loop
 * hands each connection to Serve. Serve requires a hello, which Hello checks against the protocol
 * version, per-address failure counts, admin state and either the one-time pairing token or a
 * challenge-response on the stored secret. The sessions lock also guards the pairing token, its
 * expiry and the paired-phone list. Start must run before anything is reachable, and Dispose stops
 * the loops, timers and sockets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelneLix
{
    // Listens on the home network for Selletec phones. A phone that has once been
    // paired signs in with a shared secret and can then upload code to this PC
    // and see who is flashing. A phone that has not been paired has to scan the
    // code that is open on this computer.
    public class PhoneHub : IDisposable
    {
        public const int WsPort = 47801;
        public const int DiscoveryPort = 47802;
        public const int ServerDiscoveryPort = 47800;
        public const int Protocol = 2;

        /// <summary>
        /// When set above zero, an override replaces the matching default port; zero or a negative
        /// value keeps the default.
        /// </summary>
        internal static int WsPortOverride;
        internal static int DiscoveryPortOverride;
        internal static int ServerDiscoveryPortOverride;

        internal static int WsListenPort => WsPortOverride > 0 ? WsPortOverride : WsPort;
        internal static int DiscoveryListenPort => DiscoveryPortOverride > 0 ? DiscoveryPortOverride : DiscoveryPort;
        internal static int ServerDiscoveryListenPort => ServerDiscoveryPortOverride > 0 ? ServerDiscoveryPortOverride : ServerDiscoveryPort;

        /// <summary>
        /// Requests are matched exactly after ASCII decoding and trimming; each answer prefix ends
        /// in a space and is followed by a JSON object.
        /// </summary>
        private const string Ask = "SELLETEC_DESKTOP_DISCOVER_V1";
        private const string Answer = "SELLETEC_DESKTOP_HERE_V1 ";
        private const string ServerAsk = "SELLETEC_DISCOVER_V1";
        private const string ServerAnswer = "SELLETEC_HERE_V1 ";

        private readonly Settings settings;
        private readonly ServerLink server;
        private readonly BoardWatcher boards = new BoardWatcher();
        private readonly FlashManager flash;
        private readonly IspBurner isp;
        private readonly SerialBridge serial;
        private readonly WanSerial wan;
        /// <summary>
        /// The 32 MiB limit applies to serializing and to deserializing, so a larger incoming
        /// message fails to parse and is dropped as null.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        /// <summary>
        /// Locking this list also serializes access to pairToken, pairExpires and settings.Phones.
        /// </summary>
        private readonly List<PhoneSession> sessions = new List<PhoneSession>();
        /// <summary>
        /// Newest entry first, capped at sixty by Log.
        /// </summary>
        private readonly List<ActivityItem> activity = new List<ActivityItem>();
        private TcpListener listener;
        private UdpClient udp;
        private UdpClient udpServer;
        private Timer pinger;
        private Timer pcTimer;
        private volatile bool stopping;
        private string pairToken;
        private DateTime pairExpires;
        /// <summary>
        /// Incremented and decremented by the flash, ISP and local-work callbacks; Busy reports
        /// true while it is above zero.
        /// </summary>
        private int working;
        private volatile string localPort;

        public BoardWatcher Boards { get { return boards; } }
        public FlashManager Flash { get { return flash; } }
        public IspBurner Isp { get { return isp; } }
        public SerialBridge Serial { get { return serial; } }
        public WanSerial Wan { get { return wan; } }
        public string ListenError { get; private set; }
        public string LastPairedName { get; private set; }
        public DateTime LastPairedAt { get; private set; }
        public event Action Changed;

        public PhoneHub(Settings settings, ServerLink server)
        {
            this.settings = settings;
            this.server = server;
            flash = new FlashManager(IsTrusted, () => boards.Snapshot(), SendToPhone, Log);
            flash.Changed += Raise;
            // Each busy=true must be matched by busy=false, or the counter stays above zero and
            // board watching stays paused.
            flash.Working = busy => { Working(busy); if (busy) boards.Pause(); else boards.Resume(); };
            isp = new IspBurner(server.Action, () => boards.Snapshot(), Log);
            isp.Changed += Raise;
            isp.Working = busy => { Working(busy); if (busy) boards.Pause(); else boards.Resume(); };
            // Whenever admin settings change and this PC is no longer allowed, every connected
            // phone is disconnected.
            server.Admin.Changed += () => { if (!server.Admin.Allows("pc")) DropAll("Connecting phones to this PC was switched off by Selletec."); };
            serial = new SerialBridge((phoneId, m) => SendToPhone(phoneId, m), () => boards.Snapshot(), PortBusy, Log);
            serial.Changed += BroadcastBoards;
            serial.SharedKey = LanKey;
            wan = new WanSerial(server.Action, () => server.Unlocked, () => boards.Snapshot(),
                p => PortBusy(p) || serial.IsWatched(p), LanKey, Log);
            wan.Changed += BroadcastBoards;
            // Flash refuses a port that either serial bridge watches or that local work holds; the
            // suspend and resume hooks let it pause a LAN serial watch around its own use.
            flash.PortBusy = p => serial.IsWatched(p) || wan.IsWatched(p) || LocalHolds(p);
            flash.PortSuspend = p => serial.SuspendWatch(p);
            flash.PortResume = p => serial.ResumeWatch(p);
            Cli.PortSuspend = p => serial.SuspendWatch(p);
            Cli.PortResume = p => serial.ResumeWatch(p);
            server.Changed += BroadcastServerState;
        }

        // The shared key a phone's secret gives; none while serial traffic is set
        // to plain.
        private byte[] LanKey(string id)
        {
            // A null key makes sessions unsealable in Hello and leaves SendTo and Handle on plain
            // JSON.
            if (settings.PlainSerial) return null;
            PairedPhone p = settings.Phones.FirstOrDefault(x => x.Id == id);
            // The key is the bytes of the stored secret hash, not the secret itself, so a phone
            // holding the secret can derive the same key.
            return p != null && p.SecretHash != null ? Settings.HexToBytes(p.SecretHash) : null;
        }

        private bool PortBusy(string port)
        {
            // A port counts as busy when local work holds it, when the current flash job on it is
            // queued, waiting for confirmation or flashing, or when an ISP run on it is running;
            // port names compare case-insensitively, so "com3" matches "COM3".
            if (LocalHolds(port)) return true;
            Dictionary<string, object> f = flash.Snapshot();
            if (f != null && port.Equals(Convert.ToString(f["port"]), StringComparison.OrdinalIgnoreCase))
            {
                string st = Convert.ToString(f["status"]);
                if (st == "queued" || st == "waiting_confirm" || st == "flashing") return true;
            }
            Dictionary<string, object> b = isp.Snapshot();
            return b != null && Convert.ToString(b["status"]) == "running" &&
                port.Equals(Convert.ToString(b["port"]), StringComparison.OrdinalIgnoreCase);
        }

        private void BroadcastServerState()
        {
            Dictionary<string, object> si = ServerInfo();
            // Sent with Send rather than SendTo, so this message goes out without the sealed
            // envelope.
            foreach (PhoneSession s in Snapshot()) Send(s.Socket, new Dictionary<string, object> { { "t", "server" }, { "server", si } });
            // A pairing code handed out while signed in stops working once the
            // desktop is locked.
            if (!server.Unlocked)
                lock (sessions)
                    pairToken = null;
            Raise();
        }

        // ----- lifecycle -----

        public void Start()
        {
            // Subscribed before the watcher starts, so its first change is already broadcast.
            boards.Changed += BroadcastBoards;
            boards.Start();
            wan.Start();
            // Each listener sits in its own try so one busy port does not stop the others; their
            // errors accumulate in ListenError.
            try
            {
                listener = new TcpListener(IPAddress.Any, WsListenPort);
                listener.Start();
                new Thread(AcceptLoop) { IsBackground = true, Name = "phone-accept" }.Start();
            }
            catch (SocketException e) { ListenError = "Port " + WsListenPort + " is busy: " + e.Message; }
            try
            {
                udp = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryListenPort)) { EnableBroadcast = true };
                new Thread(DiscoveryLoop) { IsBackground = true, Name = "phone-discovery" }.Start();
            }
            catch (SocketException e) { ListenError = (ListenError ?? "") + " Discovery port " + DiscoveryListenPort + " is busy: " + e.Message; }
            try
            {
                udpServer = new UdpClient(new IPEndPoint(IPAddress.Any, ServerDiscoveryListenPort)) { EnableBroadcast = true };
                new Thread(ServerDiscoveryLoop) { IsBackground = true, Name = "server-discovery" }.Start();
            }
            catch (SocketException e) { ListenError = (ListenError ?? "") + " Server-discovery port " + ServerDiscoveryListenPort + " is busy: " + e.Message; }
            pinger = new Timer(delegate
            {
                // Every 15 seconds, starting 15 seconds after Start, a session whose ping fails is
                // dropped.
                foreach (PhoneSession s in Snapshot()) if (!s.Socket.Ping()) Drop(s);
            }, null, 15000, 15000);
            // Every connected phone learns the state of the PC and the server
            // every ten seconds.
            pcTimer = new Timer(delegate
            {
                List<PhoneSession> live = Snapshot();
                // With no sessions the PC snapshot is not even collected.
                if (live.Count == 0) return;
                // Serialized once and written raw to every session, so the envelope is not applied
                // here either.
                string text = json.Serialize(new Dictionary<string, object> { { "t", "pc" }, { "pc", PcSnapshot(live.Count) } });
                foreach (PhoneSession s in live) s.Socket.SendText(text);
            }, null, 10000, 10000);
        }

        // A link a phone can scan, naming every address this PC is reachable at.
        // Listing all of them means the phone can fail to reach one (a VPN adapter,
        // say) and try the next. The link carries a one-time token that is valid
        // for five minutes.
        // Only ever issued while signed in and with this PC allowed.
        public string NewPairingLink(out int expiresInSeconds)
        {
            // Set first so a caller sees zero whenever the method returns null.
            expiresInSeconds = 0;
            if (!server.Unlocked || !server.Admin.Allows("pc")) return null;
            List<string> hosts = LanAddresses();
            // Without any private, non-loopback IPv4 address there is nothing to dial, so no token
            // is created.
            if (hosts.Count == 0) return null;
            lock (sessions)
            {
                // A new token replaces the previous one, so an earlier link stops working as soon
                // as another is issued.
                pairToken = Settings.RandomToken(16);
                pairExpires = DateTime.UtcNow.AddMinutes(5);
            }
            expiresInSeconds = 300;
            return "selletec://desktop?h=" + String.Join(",", hosts) + "&p=" + WsListenPort +
                "&d=" + settings.DesktopId + "&t=" + pairToken;
        }

        /// <summary>
        /// Expiry is checked on read; the token is not cleared when five minutes pass, it just no
        /// longer counts.
        /// </summary>
        public bool PairingOpen { get { lock (sessions) return pairToken != null && DateTime.UtcNow < pairExpires; } }

        private bool IsTrusted(string phoneId)
        {
            // Read under the sessions lock because Hello and Forget change settings.Phones under
            // it.
            lock (sessions)
            {
                PairedPhone p = settings.Phones.FirstOrDefault(x => x.Id == phoneId);
                return p != null && p.TrustUploads;
            }
        }

        public void SetTrust(string phoneId, bool on)
        {
            lock (sessions)
            {
                PairedPhone p = settings.Phones.FirstOrDefault(x => x.Id == phoneId);
                // An unknown phone id changes nothing and notifies no one.
                if (p == null) return;
                p.TrustUploads = on;
                settings.Save();
            }
            // Tells the phone's most recent session its new flash mode right away.
            SendToPhone(phoneId, new Dictionary<string, object> { { "t", "flashMode" }, { "mode", on ? "trusted" : "ask" } });
            Raise();
        }

        private void SendToPhone(string phoneId, Dictionary<string, object> m)
        {
            PhoneSession s;
            // LastOrDefault picks the newest session for the id; Hello normally leaves only one.
            lock (sessions) s = sessions.LastOrDefault(x => x.Id == phoneId);
            if (s != null) SendTo(s, m);
        }

        public void Forget(string phoneId)
        {
            lock (sessions)
            {
                settings.Phones.RemoveAll(p => p.Id == phoneId);
                settings.Save();
                // Disposing the socket ends that session's receive loop; Serve's finally then
                // calls Drop, which finds the session already removed and logs nothing.
                foreach (PhoneSession s in sessions.Where(x => x.Id == phoneId).ToList()) { s.Socket.Dispose(); sessions.Remove(s); }
            }
            Raise();
        }

        // ----- connections -----

        private void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient c;
                // Accept errors are ignored unless the hub is stopping; Dispose sets stopping
                // before stopping the listener, so the resulting exception ends the loop.
                try { c = listener.AcceptTcpClient(); } catch { if (stopping) break; continue; }
                // Each connection occupies a pool thread for as long as its session lasts, because
                // Serve blocks on Receive.
                ThreadPool.QueueUserWorkItem(_ => Serve(c));
            }
        }

        private void Serve(TcpClient client)
        {
            WebSocketConn ws;
            try { ws = WebSocketConn.Accept(client); } catch { client.Close(); return; }
            // A null connection from Accept ends serving with no session created.
            if (ws == null) return;
            PhoneSession self = null;
            try
            {
                // The hello, and the challenge reply read inside Hello, must arrive under this
                // 15-second read timeout; it is changed only after the handshake succeeds.
                ws.SetReadTimeout(15000);
                string first = ws.Receive();
                self = first == null ? null : Hello(ws, first);
                if (self == null) { ws.Dispose(); return; }
                ws.SetReadTimeout(0);
                string text;
                while ((text = ws.Receive()) != null) Handle(self, text);
            }
            catch (Exception) { }
            finally { if (self != null) Drop(self); ws.Dispose(); }
        }

        // A source address that is guessing passwords gets locked out rather than
        // consulted. Six tries in five minutes is plenty for a person and useless
        // for brute forcing thirty-two random bytes.
        private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(5);
        private const int MaxFailures = 6;
        private readonly Dictionary<string, List<DateTime>> failedByAddress =
            new Dictionary<string, List<DateTime>>();

        /// <summary>
        /// Stale timestamps are pruned on every check; six failures inside five minutes block the
        /// address until the oldest ages out, so failures at minutes 0 through 4 block it until
        /// just after minute 5.
        /// </summary>
        private bool Throttled(string address)
        {
            lock (failedByAddress)
            {
                List<DateTime> f;
                // A null address shares the "" bucket with every other null address.
                if (!failedByAddress.TryGetValue(address ?? "", out f)) return false;
                f.RemoveAll(t => DateTime.UtcNow - t > FailureWindow);
                return f.Count >= MaxFailures;
            }
        }

        private void NoteFailure(string address)
        {
            lock (failedByAddress)
            {
                List<DateTime> f;
                if (!failedByAddress.TryGetValue(address ?? "", out f)) failedByAddress[address ?? ""] = f = new List<DateTime>();
                f.Add(DateTime.UtcNow);
                // Past 200 tracked addresses, entries whose failures are all stale are removed;
                // the current address always survives because it has just been given a fresh
                // timestamp.
                if (failedByAddress.Count > 200)
                    foreach (string k in failedByAddress.Where(p => p.Value.All(t => DateTime.UtcNow - t > FailureWindow)).Select(p => p.Key).ToList())
                        failedByAddress.Remove(k);
            }
        }

        private PhoneSession Hello(WebSocketConn ws, string text)
        {
            // Checks run in a fixed order: message shape, protocol, throttling, admin state, then
            // the pairing token or the stored secret.
            Dictionary<string, object> m = Parse(text);
            if (m == null || Str(m, "t") != "hello") return null;
            string phoneId = Str(m, "phoneId");
            // Control characters are stripped and the name is cut to 60 characters; a missing name
            // becomes "Phone".
            string name = Clip(Str(m, "name") ?? "Phone", 60);
            // The phone id must be 1 to 64 characters.
            if (String.IsNullOrEmpty(phoneId) || phoneId.Length > 64) return null;
            int proto;
            // proto is read through its string form, so 2 or "3" passes while a missing,
            // non-numeric or lower value is refused without counting as a failure.
            if (!Int32.TryParse(Str(m, "proto"), out proto) || proto < Protocol)
            {
                Deny(ws, "This phone's Selletec app is too old for this desktop. Update the app on the phone, then connect again.");
                Log(name, "Refused: phone app needs updating", false, 0, null);
                return null;
            }
            // Measured before anything authenticates, keyed on the address rather
            // than the phone id: the point is to slow down someone who is guessing,
            // and a guesser knows nothing to present.
            if (Throttled(ws.RemoteAddress))
            {
                Deny(ws, "Too many failed attempts from this address. Wait a few minutes, then try again.", retry: true);
                Log(name, "Refused: too many failed attempts", false, 0, null);
                return null;
            }
            // A desktop that needs updating, is not allowed, or is not signed in
            // turns every phone away.
            if (server.Admin.UpdateRequired)
            { Deny(ws, "Selletec on this PC must be updated before phones can connect. Open it on the PC and press Update now.", retry: true); return null; }
            if (!server.Admin.Allows("pc"))
            { Deny(ws, "Connecting phones to this PC is switched off right now by Selletec.", retry: true); return null; }
            if (!server.Unlocked)
            { Deny(ws, "The desktop can't reach the Obdavik right now.", retry: true); return null; }

            string fresh = null;
            PairedPhone phone = null;
            lock (sessions)
            {
                // The existing record is fetched first; the token branch replaces it if pairing
                // succeeds.
                phone = settings.Phones.FirstOrDefault(p => p.Id == phoneId);
                string token = Str(m, "pairToken");
                // A phone that presents the current pairing token is paired anew
                // and gets a fresh secret in the welcome message.
                if (token != null && pairToken != null && Settings.Hash(token) == Settings.Hash(pairToken) && DateTime.UtcNow < pairExpires)
                {
                    // Cleared on use, so one token pairs one phone.
                    pairToken = null;
                    LastPairedName = name; LastPairedAt = DateTime.Now;
                    fresh = Settings.RandomToken(32);
                    // Any earlier record for the id is removed, so re-pairing replaces the secret
                    // and the old one stops working.
                    settings.Phones.RemoveAll(p => p.Id == phoneId);
                    // Only the hash of the secret is stored; the secret itself leaves this PC
                    // once, in the welcome message.
                    phone = new PairedPhone { Id = phoneId, Name = name, SecretHash = Settings.Hash(fresh), PairedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
                    settings.Phones.Add(phone);
                    settings.Save();
                }
            }

            // Without a valid token, a paired phone must prove it holds the secret; presenting a
            // wrong token does not fail a paired phone by itself.
            if (fresh == null)
            {
                // An unknown phone id counts as a failed attempt against the sender's address.
                if (phone == null)
                {
                    NoteFailure(ws.RemoteAddress);
                    Deny(ws, "This phone isn't paired with this desktop. Scan the QR code on the desktop.");
                    return null;
                }
                string challenge = Settings.RandomToken(16);
                Send(ws, new Dictionary<string, object> { { "t", "challenge" }, { "n", challenge } });
                Dictionary<string, object> reply = Parse(ws.Receive());
                // The expected proof is the hash of the stored secret-hash bytes followed by the
                // UTF-8 challenge, so each connection needs a different answer.
                string expect = Settings.HashBytes(Concat(Settings.HexToBytes(phone.SecretHash), Encoding.UTF8.GetBytes(challenge)));
                // A closed socket, malformed JSON, a wrong type or a missing proof all fail; a
                // missing proof is compared as "".
                if (reply == null || Str(reply, "t") != "auth" || !FixedEquals(expect, Str(reply, "p") ?? ""))
                {
                    NoteFailure(ws.RemoteAddress);
                    Deny(ws, "This phone's pairing is no longer valid. Scan the QR code on the desktop again.");
                    return null;
                }
            }

            PhoneSession session;
            lock (sessions)
            {
                // A reconnecting phone's new name is saved; a freshly paired record already
                // carries it.
                if (fresh == null && phone.Name != name) { phone.Name = name; settings.Save(); }
                // Older sessions for the same id are closed; their Serve threads then find them
                // gone from the list and stay quiet.
                foreach (PhoneSession old in sessions.Where(s => s.Id == phoneId).ToList()) { old.Socket.Dispose(); sessions.Remove(old); }
                // The deserializer turns a JSON true into a bool, which Convert.ToString makes
                // "True"; sealing also needs a key, so PlainSerial keeps sessions plain.
                bool isSealed = Str(m, "sealed") == "True" && LanKey(phoneId) != null;
                session = new PhoneSession { Id = phoneId, Name = name, Address = ws.RemoteAddress, ConnectedAt = DateTime.Now, Socket = ws, Sealed = isSealed };
                sessions.Add(session);
                // Adding the session and sending the welcome under one lock keeps the session out
                // of broadcasts and SendToPhone until the welcome has been written.
                Dictionary<string, object> welcome = new Dictionary<string, object>
                {
                    { "t", "welcome" },
                    { "proto", Protocol },
                    { "desktopId", settings.DesktopId },
                    { "desktopName", Environment.MachineName },
                    { "server", ServerInfo() },
                    { "pc", PcSnapshot(sessions.Count) },
                    { "caps", new List<object> { "boards", "flash", "serial", "sealed" } },
                    { "sealed", isSealed },
                    { "boards", BoardList() },
                    { "flashMode", IsTrusted(phoneId) ? "trusted" : "ask" }
                };
                if (fresh != null) welcome["secret"] = fresh;
                Send(ws, welcome);
                // Runs after the session is in the list, so anything the flash manager sends
                // through SendToPhone can reach it.
                flash.Resume(phoneId);
                Log(name, fresh != null ? "Paired" : "Connected", true, 0, null);
                Raise();
            }
            return session;
        }

        // A sealed session wraps every message in an envelope sealed with the
        // phone's shared key.
        private void SendTo(PhoneSession s, Dictionary<string, object> m)
        {
            // The key is looked up on every send; if it is gone, say after Forget or with
            // PlainSerial on, the message goes out plain.
            byte[] key = s.Sealed ? LanKey(s.Id) : null;
            if (key == null) { Send(s.Socket, m); return; }
            // The envelope is {"t":"sealed","d":base64 of the sealed UTF-8 JSON}.
            byte[] box = SerialCrypto.Seal(Encoding.UTF8.GetBytes(json.Serialize(m)), key);
            Send(s.Socket, new Dictionary<string, object> { { "t", "sealed" }, { "d", Convert.ToBase64String(box) } });
        }

        private void Handle(PhoneSession s, string text)
        {
            Dictionary<string, object> m = Parse(text);
            if (m == null) return;
            bool wasSealed = false;
            // Any failure in unwrapping, such as no key, bad base64, Open returning null or bad
            // inner JSON, drops the message without reply.
            if (Str(m, "t") == "sealed")
            {
                byte[] key = s.Sealed ? LanKey(s.Id) : null;
                string d = Str(m, "d");
                byte[] raw = null;
                try { raw = d == null ? null : Convert.FromBase64String(d); } catch (FormatException) { }
                byte[] opened = key == null || raw == null ? null : SerialCrypto.Open(raw, key);
                if (opened == null) return;
                m = Parse(Encoding.UTF8.GetString(opened));
                if (m == null) return;
                wasSealed = true;
            }
            string t = Str(m, "t");
            // On a sealed session, api, flash and flashCancel are accepted only inside an
            // envelope; status and serial messages are accepted either way.
            if (s.Sealed && !wasSealed && (t == "api" || t == "flash" || t == "flashCancel")) return;
            switch (t)
            {
                // The status replaces the previous one, with its "t" field removed.
                case "status": m.Remove("t"); s.Status = m; Raise(); break;
                case "api":
                    // Off the socket thread: a slow build must not stall the flash.
                    ThreadPool.QueueUserWorkItem(_ => Relay(s, m)); break;
                case "flash":
                    flash.Submit(s.Id, s.Name, m); break;
                case "flashCancel":
                    flash.Cancel(s.Id, Str(m, "id")); break;
                case "serialOpen":
                    serial.Open(s.Id, s.Name, m); break;
                case "serialData":
                    serial.Data(s.Id, m); break;
                case "serialSet":
                    serial.Set(s.Id, m); break;
                case "serialClose":
                    serial.Close(s.Id, m); break;
            }
        }

        private void Relay(PhoneSession s, Dictionary<string, object> m)
        {
            string path = Str(m, "path");
            DateTime start = DateTime.Now;
            // The request id is echoed back on every reply line so the phone can match responses;
            // it may be null.
            object id = m.ContainsKey("id") ? m["id"] : null;
            try
            {
                Action<string> stream = null;
                // Streaming is on only for a JSON boolean true; the string "true" does not count.
                if (m.ContainsKey("stream") && true.Equals(m["stream"]))
                    stream = line => SendTo(s, new Dictionary<string, object> { { "t", "apiLine" }, { "id", id }, { "line", line } });
                // A missing method defaults to POST.
                ApiResult r = server.Relay(Str(m, "method") ?? "POST", path, Str(m, "key"), Str(m, "body"), stream);
                int ms = (int)(DateTime.Now - start).TotalMilliseconds;
                SendTo(s, new Dictionary<string, object> { { "t", "api" }, { "id", id }, { "status", r.Status }, { "body", r.Body } });
                // Only these three paths reach the activity log; a run counts as ok when the
                // status is 200 and the body does not contain "success":false.
                if (path == "compile.php" || path == "ai.php" || path == "simulate.php")
                {
                    bool ok = r.Status == 200 && !r.Body.Contains("\"success\":false");
                    Log(s.Name, path == "ai.php" ? "AI" : path == "simulate.php" ? "Simulate" : "Build", ok, ms,
                        r.Status == 200 ? null : "error " + r.Status);
                }
            }
            catch (Exception)
            {
                // Any failure still answers the request id with status 500; the inner catch covers
                // a socket that has already closed.
                try { SendTo(s, new Dictionary<string, object> { { "t", "api" }, { "id", id }, { "status", 500 }, { "body", "{\"ok\":false,\"error\":\"The desktop could not complete that request.\"}" } }); } catch { }
            }
        }

        private void Working(bool busy) { if (busy) Interlocked.Increment(ref working); else Interlocked.Decrement(ref working); }
        public bool Busy { get { return Volatile.Read(ref working) > 0; } }

        // A build, upload or ISP run started on this PC itself. While it holds a
        // port, no phone may take that port.
        public void LocalWork(bool busy, string port) { localPort = busy ? port : null; Working(busy); if (busy) boards.Pause(); else boards.Resume(); }
        private bool LocalHolds(string port) { string p = localPort; return p != null && p.Equals(port, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Wider than PortBusy because it also counts ports that either serial bridge is watching.
        /// </summary>
        public bool PortInUse(string port) { return PortBusy(port) || wan.IsWatched(port) || serial.IsWatched(port); }

        private void DropAll(string why)
        {
            List<PhoneSession> all;
            // Copied under the lock and dropped outside it, because Drop takes the same lock and
            // calls into the serial bridge.
            lock (sessions) all = sessions.ToList();
            if (all.Count == 0) return;
            foreach (PhoneSession s in all) Drop(s);
            Log("All phones", why, false, 0, null);
        }

        private void Drop(PhoneSession s)
        {
            bool removed;
            // Removal happens once, but the serial release and socket disposal run on every call;
            // only the call that removed the session logs and raises Changed.
            lock (sessions) removed = sessions.Remove(s);
            serial.DropPhone(s.Id);
            s.Socket.Dispose();
            if (removed) { Log(s.Name, "Disconnected", true, 0, null); Raise(); }
        }

        // ----- boards -----

        private List<Dictionary<string, object>> BoardList()
        {
            // Each board's JSON gets a watched flag that is true if either serial bridge watches
            // its port.
            return boards.Snapshot().Select(b => { Dictionary<string, object> d = b.ToJson(); d["watched"] = serial.IsWatched(b.Port) || wan.IsWatched(b.Port); return d; }).ToList();
        }

        private void BroadcastBoards()
        {
            // Serialized once and written raw to every session.
            string text = json.Serialize(new Dictionary<string, object> { { "t", "boards" }, { "boards", BoardList() } });
            foreach (PhoneSession s in Snapshot()) s.Socket.SendText(text);
            Raise();
        }

        private Dictionary<string, object> PcSnapshot(int phonesConnected)
        {
            Dictionary<string, object> m = PcInfo.Collect();
            // Latency is null while locked; the object cast lets both branches of the conditional
            // share a type.
            m["serverLatencyMs"] = server.Unlocked ? (object)server.LatencyMs : null;
            m["serverOnline"] = server.Unlocked;
            m["phonesConnected"] = phonesConnected;
            return m;
        }

        private Dictionary<string, object> ServerInfo()
        {
            return new Dictionary<string, object>
            {
                { "online", server.Unlocked }, { "latencyMs", server.LatencyMs },
                { "builds", server.Builds }, { "ai", server.Ai }, { "message", server.Message },
                { "serverId", server.ServerId ?? "" },
                { "signedIn", server.SignedIn }
            };
        }

        // ----- discovery (how a phone finds this PC) -----

        // A phone asks "is a Selletec desktop here?" by broadcasting one datagram.
        // Everything it needs to then dial in comes on the answer, including all
        // of this PC's LAN addresses.
        private void DiscoveryLoop()
        {
            while (!stopping)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udp.Receive(ref from);
                    // Anything other than the exact request text is ignored without reply.
                    if (Encoding.ASCII.GetString(data).Trim() != Ask) continue;
                    // Only answer askers on a private network.
                    if (!IsPrivate(from.Address)) continue;
                    string answer = Answer + json.Serialize(new Dictionary<string, object> {
                        { "desktopId", settings.DesktopId }, { "name", Environment.MachineName },
                        { "port", WsListenPort }, { "hosts", LanAddresses() } });
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    // The reply is unicast back to the asking endpoint, not broadcast.
                    udp.Send(bytes, bytes.Length, from);
                }
                catch (SocketException) { if (stopping) break; }
                catch (ObjectDisposedException) { break; }
            }
        }

        // Tells a phone where the server lives, as the configured server address
        // on each of this PC's LAN addresses.
        private void ServerDiscoveryLoop()
        {
            while (!stopping)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udpServer.Receive(ref from);
                    if (Encoding.ASCII.GetString(data).Trim() != ServerAsk) continue;
                    if (!IsPrivate(from.Address)) continue;
                    List<string> answer = new List<string>();
                    try
                    {
                        Uri u = new Uri(settings.ServerUrl);
                        string port = u.IsDefaultPort ? "" : ":" + u.Port;
                        foreach (string h in LanAddresses()) answer.Add(u.Scheme + "://" + h + port + u.AbsolutePath);
                    }
                    catch (Exception) { }
                    // An unparsable URL or no LAN address means no reply at all.
                    if (answer.Count == 0) continue;
                    string text = ServerAnswer + json.Serialize(new Dictionary<string, object> { { "servers", answer } });
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    udpServer.Send(bytes, bytes.Length, from);
                }
                catch (SocketException) { if (stopping) break; }
                catch (ObjectDisposedException) { break; }
            }
        }

        // Private and loopback IPv4.
        private static bool IsPrivate(IPAddress a)
        {
            byte[] b = a.GetAddressBytes();
            // Any address that is not four bytes, such as IPv6, is rejected.
            if (b.Length != 4) return false;
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || b[0] == 127;
        }

        public static List<string> LanAddresses()
        {
            List<string> a = new List<string>();
            foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                if (ip.AddressFamily == AddressFamily.InterNetwork && IsPrivate(ip) && !IPAddress.IsLoopback(ip)) a.Add(ip.ToString());
            return a;
        }

        // ----- state -----

        public List<PhoneSession> Snapshot() { lock (sessions) return sessions.ToList(); }
        /// <summary>
        /// Returns a copy, so callers can enumerate it while Log keeps inserting.
        /// </summary>
        public List<ActivityItem> Activity() { lock (activity) return activity.ToList(); }

        private void Log(string phone, string what, bool ok, int ms, string result)
        {
            lock (activity)
            {
                activity.Insert(0, new ActivityItem { Time = DateTime.Now, Phone = phone, What = what, Ok = ok, Ms = ms, Result = result });
                // Inserting at index 0 keeps newest first; the 61st entry removes the oldest.
                if (activity.Count > 60) activity.RemoveAt(activity.Count - 1);
            }
        }

        /// <summary>
        /// Copying the delegate first keeps a handler removed between the check and the call from
        /// causing a null call.
        /// </summary>
        private void Raise() { Action a = Changed; if (a != null) a(); }
        private void Send(WebSocketConn ws, Dictionary<string, object> m) { ws.SendText(json.Serialize(m)); }
        private void Deny(WebSocketConn ws, string reason) { Deny(ws, reason, false); }
        /// <summary>
        /// The denial carries the protocol number, and retry tells the phone whether trying again
        /// later can succeed.
        /// </summary>
        private void Deny(WebSocketConn ws, string reason, bool retry) { Send(ws, new Dictionary<string, object> { { "t", "denied" }, { "proto", Protocol }, { "reason", reason }, { "retry", retry } }); }

        /// <summary>
        /// Malformed JSON and null input, as from a closed socket, both come back as null.
        /// </summary>
        private Dictionary<string, object> Parse(string text) { try { return json.Deserialize<Dictionary<string, object>>(text); } catch { return null; } }
        /// <summary>
        /// Any value becomes its string form, so numbers give their digits and booleans give "True"
        /// or "False".
        /// </summary>
        private static string Str(Dictionary<string, object> m, string k) { object v; return m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null; }

        private static string Clip(string s, int max)
        {
            // Control characters are stripped before trimming and cutting, so a 70-character name
            // keeps its first 60 characters.
            s = new String(s.Where(c => !Char.IsControl(c)).ToArray()).Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        private static byte[] Concat(byte[] a, byte[] b) { byte[] r = new byte[a.Length + b.Length]; Buffer.BlockCopy(a, 0, r, 0, a.Length); Buffer.BlockCopy(b, 0, r, a.Length, b.Length); return r; }

        // Constant-time: a short-circuiting comparison would end at the first
        // differing character.
        private static bool FixedEquals(string a, string b)
        {
            // Starting from the XOR of the lengths makes strings of different lengths unequal even
            // when one is a prefix of the other.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        public void Dispose()
        {
            // stopping is set first so the accept and discovery loops treat the exceptions from
            // closed sockets as a signal to exit.
            stopping = true; boards.Dispose();
            // The ping and PC-state timers would otherwise go on firing and hold the hub.
            if (pinger != null) pinger.Dispose();
            if (pcTimer != null) pcTimer.Dispose();
            serial.Dispose();
            wan.Dispose();
            try { if (listener != null) listener.Stop(); } catch { }
            try { if (udp != null) udp.Close(); } catch { }
            try { if (udpServer != null) udpServer.Close(); } catch { }
            // Disposing each socket ends its Serve loop, whose finally then drops the session.
            foreach (PhoneSession s in Snapshot()) s.Socket.Dispose();
        }
    }
}
