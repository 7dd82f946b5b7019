// Stand-in for the Selletec phone app: a command-line phone that speaks the desktop's LAN protocol
// (UDP discovery on 47802 and 47800, the WebSocket on 47801: hello, pairing token, challenge,
// sealed sessions, api, flash, serial) and, over the internet, opens a serial session on a desktop
// through the server's relay.php. What it remembers (its id, the desktop, the secret it was given
// when paired, its server key) lives in a state file: --state FILE, else $SELLETEC_PHONE_STATE,
// else ~/.selletec-phone.json. Run it through phone.sh; `phone.sh help` lists the commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SelletecPhone
{
    static class Phone
    {
        const string Usage = @"phone [--state FILE] [--host H] [--id ID] [--name N] <command>
  discover [--to ADDR] [--from ADDR]       ask for desktops (UDP 47802) and servers (UDP 47800)
  pair <selletec://desktop?...>            pair with the link the desktop shows; keeps the secret
  hello [--proto N] [--wrong-answer] [--listen S]   sign in again by answering the challenge
  api <path> [<sketch-dir>] [--board B] [--stream] [--method GET|POST] [--body JSON] [--out FILE] [--wait S]
  flash <file> --board B [--port COMn] [--project P] [--cancel-after S]
  serial <COMn> [--baud N] [--dtr on|off] [--rts on|off] [--enc] [--send TEXT]... [--set-baud N] [--seconds S]
  register [--server URL]                  get this phone's key from the server
  wan <COMn> [--server URL] [--desktop ID] [--baud N] [--sealed-key] [--send TEXT]... [--set-baud N] [--seconds S]
Session commands take --sealed (ask for a sealed session) and --plain (send unsealed on it anyway).";

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        static readonly HashSet<string> Flags = new HashSet<string> { "--stream", "--sealed", "--plain", "--wrong-answer", "--enc", "--sealed-key" };
        static readonly List<string> Pos = new List<string>();
        static readonly Dictionary<string, List<string>> Opt = new Dictionary<string, List<string>>();
        static Dictionary<string, object> state;
        static string statePath;

        static int Main(string[] argv)
        {
            for (int i = 0; i < argv.Length; i++)
            {
                if (!argv[i].StartsWith("--")) { Pos.Add(argv[i]); continue; }
                List<string> l;
                if (!Opt.TryGetValue(argv[i], out l)) Opt[argv[i]] = l = new List<string>();
                if (!Flags.Contains(argv[i]) && i + 1 < argv.Length) l.Add(argv[++i]);
            }
            statePath = O("--state") ?? Environment.GetEnvironmentVariable("SELLETEC_PHONE_STATE") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".selletec-phone.json");
            state = File.Exists(statePath) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(statePath)) : new Dictionary<string, object>();
            if (O("--id") != null) state["phoneId"] = O("--id");
            if (!state.ContainsKey("phoneId")) state["phoneId"] = "phone-" + Guid.NewGuid().ToString("N").Substring(0, 10);
            if (O("--name") != null) state["name"] = O("--name");
            Save();
            try
            {
                switch (Pos.Count == 0 ? "help" : Pos[0])
                {
                    case "discover": return Discover();
                    case "pair": return Pos.Count < 2 ? Fail("pair needs the link") : Pair(Pos[1]);
                    case "hello": return Hello();
                    case "api": return Pos.Count < 2 ? Fail("api needs a path") : Api(Pos[1]);
                    case "flash": return Pos.Count < 2 ? Fail("flash needs a file") : Flash(Pos[1]);
                    case "serial": return Pos.Count < 2 ? Fail("serial needs a port") : Serial(Pos[1]);
                    case "register": return Register();
                    case "wan": return Pos.Count < 2 ? Fail("wan needs a port") : Wan.Run(Pos[1]);
                    default: Console.WriteLine(Usage); return Pos.Count == 0 || Pos[0] == "help" ? 0 : 2;
                }
            }
            catch (Exception e) { return Fail(e.Message); }
        }

        // ----- helpers shared with Wan -----

        internal static string O(string k) { List<string> l; return Opt.TryGetValue(k, out l) && l.Count > 0 ? l[l.Count - 1] : null; }
        internal static List<string> All(string k) { List<string> l; return Opt.TryGetValue(k, out l) ? l : new List<string>(); }
        internal static bool Has(string k) { return Opt.ContainsKey(k); }
        internal static int N(string k, int otherwise) { int v; return int.TryParse(O(k), out v) ? v : otherwise; }
        internal static string S(Dictionary<string, object> m, string k) { object v; return m != null && m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null; }
        internal static string St(string k) { return S(state, k); }
        internal static void Put(string k, object v) { state[k] = v; Save(); }
        static void Save() { File.WriteAllText(statePath, Json.Serialize(state)); }
        internal static int Fail(string why) { Console.WriteLine("error: " + why); return 1; }
        internal static Dictionary<string, object> Parse(string s) { try { return Json.Deserialize<Dictionary<string, object>>(s); } catch { return null; } }
        internal static string Ser(object o) { return Json.Serialize(o); }
        internal static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
        internal static byte[] Sha(byte[] b) { using (var s = SHA256.Create()) return s.ComputeHash(b); }

        // The shared key both ends derive from the pairing secret: the desktop keeps SHA-256 of
        // the secret, and that hash's bytes are the key.
        internal static byte[] LanKey() { var s = St("secret"); return s == null ? null : Sha(Encoding.UTF8.GetBytes(s)); }

        // A message as one line, long fields cut short (firmware, envelopes).
        internal static string Show(object o)
        {
            var s = o as string;
            if (s != null) return Json.Serialize(s.Length > 160 ? s.Substring(0, 100) + "...(" + s.Length + " chars)" : s).Replace("\\u0027", "'");
            var d = o as Dictionary<string, object>;
            if (d != null) return "{" + string.Join(", ", d.Select(kv => kv.Key + ": " + Show(kv.Value))) + "}";
            var l = o as System.Collections.IEnumerable;
            if (l != null) return "[" + string.Join(", ", l.Cast<object>().Select(Show)) + "]";
            return Json.Serialize(o);
        }

        // ----- discovery -----

        static int Discover()
        {
            var to = IPAddress.Parse(O("--to") ?? "255.255.255.255");
            using (var udp = new UdpClient(new IPEndPoint(O("--from") == null ? IPAddress.Any : IPAddress.Parse(O("--from")), 0)) { EnableBroadcast = true })
            {
                foreach (var q in new[] { new { Ask = "SELLETEC_DESKTOP_DISCOVER_V1", Port = 47802 }, new { Ask = "SELLETEC_DISCOVER_V1", Port = 47800 } })
                {
                    var b = Encoding.ASCII.GetBytes(q.Ask);
                    udp.Send(b, b.Length, new IPEndPoint(to, q.Port));
                    Console.WriteLine("> " + q.Ask + " to " + to + ":" + q.Port);
                }
                udp.Client.ReceiveTimeout = 2000;
                int answers = 0;
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] got;
                    try { got = udp.Receive(ref from); } catch (SocketException) { break; }
                    var text = Encoding.UTF8.GetString(got);
                    Console.WriteLine("< " + from + " " + text);
                    answers++;
                    int sp = text.IndexOf(' ');
                    var j = sp < 0 ? null : Parse(text.Substring(sp + 1));
                    if (text.StartsWith("SELLETEC_DESKTOP_HERE_V1 ") && j != null) { Put("desktopId", S(j, "desktopId")); Put("hosts", j["hosts"]); Put("port", j["port"]); }
                    if (text.StartsWith("SELLETEC_HERE_V1 ") && j != null && St("serverUrl") == null)
                        Put("serverUrl", ((System.Collections.ArrayList)j["servers"]).Cast<object>().First());
                }
                Console.WriteLine(answers + " answer(s)");
                return answers > 0 ? 0 : 1;
            }
        }

        // ----- the session -----

        static int Pair(string link)
        {
            var u = new Uri(link);
            if (u.Scheme != "selletec" || u.Host != "desktop") return Fail("not a pairing link");
            var q = u.Query.TrimStart('?').Split('&').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
            Put("hosts", q["h"].Split(',').ToList()); Put("port", int.Parse(q["p"])); Put("desktopId", q["d"]);
            using (var s = Session.Open(q["t"])) return s == null ? 3 : 0;
        }

        static int Hello()
        {
            using (var s = Session.Open(null))
            {
                if (s == null) return 3;
                s.Pump(N("--listen", 0) * 1000);
                return 0;
            }
        }

        static int Api(string path)
        {
            string body = O("--body");
            if (body == null && Pos.Count > 2)
            {
                // A sketch folder: its main .ino travels as sketch.ino, the rest by their names.
                var dir = Pos[2];
                var files = new Dictionary<string, object>();
                var exts = new[] { ".ino", ".h", ".hpp", ".c", ".cpp" };
                var main = Directory.GetFiles(dir, "*.ino").OrderBy(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(Path.GetFullPath(dir).TrimEnd('/')) ? 0 : 1).FirstOrDefault();
                if (main == null) return Fail("no .ino in " + dir);
                foreach (var f in Directory.GetFiles(dir).Where(f => exts.Contains(Path.GetExtension(f))))
                    files[f == main ? "sketch.ino" : Path.GetFileName(f)] = File.ReadAllText(f);
                body = Ser(new Dictionary<string, object> { { "board", O("--board") ?? "uno" }, { "files", files } });
            }
            using (var s = Session.Open(null))
            {
                if (s == null) return 3;
                s.Send(new Dictionary<string, object> { { "t", "api" }, { "id", "a1" }, { "path", path }, { "method", O("--method") ?? "POST" },
                    { "key", St("serverKey") }, { "body", body }, { "stream", Has("--stream") } });
                var m = s.WaitFor(x => S(x, "t") == "api" && S(x, "id") == "a1", N("--wait", 330) * 1000);
                if (m == null) return Fail("no answer to the api call");
                var reply = Parse(S(m, "body"));
                if (reply != null) Console.WriteLine("  body " + Show(reply));
                if (O("--out") != null && reply != null && S(reply, "binary") != null)
                {
                    File.WriteAllBytes(O("--out"), Convert.FromBase64String(S(reply, "binary")));
                    Console.WriteLine("saved " + O("--out"));
                }
                return S(m, "status") == "200" ? 0 : 1;
            }
        }

        static readonly string[] Ends = { "done", "failed", "declined", "cancelled" };

        static int Flash(string file)
        {
            var bytes = File.ReadAllBytes(file);
            var id = "f" + DateTime.UtcNow.Ticks % 100000000;
            var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            var m = new Dictionary<string, object> { { "t", "flash" }, { "id", id }, { "board", O("--board") ?? "uno" },
                { "format", O("--format") ?? ext }, { "binary", Convert.ToBase64String(bytes) }, { "sha256", Hex(Sha(bytes)) },
                { "project", O("--project") ?? Path.GetFileNameWithoutExtension(file) } };
            if (O("--port") != null) m["port"] = O("--port");
            using (var s = Session.Open(null))
            {
                if (s == null) return 3;
                s.Send(m);
                var cancelAt = Has("--cancel-after") ? DateTime.UtcNow.AddSeconds(N("--cancel-after", 0)) : DateTime.MaxValue;
                var until = DateTime.UtcNow.AddSeconds(200);
                while (DateTime.UtcNow < until && !s.Ws.Closed)
                {
                    if (DateTime.UtcNow >= cancelAt)
                    {
                        s.Send(new Dictionary<string, object> { { "t", "flashCancel" }, { "id", id } });
                        cancelAt = DateTime.MaxValue;
                    }
                    var x = s.Next(250);
                    if (x != null && S(x, "t") == "flashState" && Ends.Contains(S(x, "status"))) return S(x, "status") == "done" ? 0 : 1;
                }
                return Fail("the upload didn't finish");
            }
        }

        static int Serial(string port)
        {
            using (var s = Session.Open(null))
            {
                if (s == null) return 3;
                s.Send(new Dictionary<string, object> { { "t", "serialOpen" }, { "port", port }, { "baud", N("--baud", 115200) },
                    { "dtr", O("--dtr") != "off" }, { "rts", O("--rts") != "off" }, { "enc", Has("--enc") } });
                var st = s.WaitFor(x => S(x, "t") == "serialState", 10000);
                if (st == null || S(st, "open") != "True") return 1;
                bool enc = S(st, "enc") == "True";
                foreach (var line in All("--send"))
                {
                    var data = Encoding.UTF8.GetBytes(line + "\n");
                    var m = new Dictionary<string, object> { { "t", "serialData" }, { "port", port } };
                    m[enc ? "edata" : "data"] = Convert.ToBase64String(enc ? Envelope.Seal(data, LanKey()) : data);
                    Console.WriteLine("> " + (enc ? "sealed " : "") + line);
                    s.Send(m);
                    s.Pump(1500);
                }
                if (Has("--set-baud"))
                    s.Send(new Dictionary<string, object> { { "t", "serialSet" }, { "port", port }, { "baud", N("--set-baud", 115200) } });
                s.Pump(N("--seconds", 3) * 1000);
                s.Send(new Dictionary<string, object> { { "t", "serialClose" }, { "port", port } });
                s.WaitFor(x => S(x, "t") == "serialState" && S(x, "open") == "False", 5000);
                return 0;
            }
        }

        static int Register()
        {
            var url = O("--server") ?? St("serverUrl");
            if (url == null) return Fail("no server: give --server or run discover");
            var r = Http(url, "register.php", null, Ser(new Dictionary<string, object> { { "kind", "phone" }, { "name", St("name") ?? "Test Phone" }, { "platform", "Android (stand-in)" } }));
            Console.WriteLine("< " + r.Item1 + " " + r.Item2);
            var j = Parse(r.Item2);
            if (r.Item1 != 201 || S(j, "key") == null) return 1;
            Put("serverUrl", url); Put("serverKey", S(j, "key"));
            return 0;
        }

        // One call to the server, as the phone makes it over the internet: (status, body).
        internal static Tuple<int, string> Http(string baseUrl, string path, string key, string body)
        {
            var req = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/" + path);
            req.Method = body == null ? "GET" : "POST";
            req.UserAgent = "Selletec-Phone/stand-in";
            req.Timeout = 30000;
            if (key != null) req.Headers["X-Bridge-Key"] = key;
            try
            {
                if (body != null)
                {
                    var b = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json";
                    using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                using (var r = (HttpWebResponse)req.GetResponse())
                using (var rd = new StreamReader(r.GetResponseStream())) return Tuple.Create((int)r.StatusCode, rd.ReadToEnd());
            }
            catch (WebException e)
            {
                var r = e.Response as HttpWebResponse;
                if (r == null) return Tuple.Create(0, e.Message);
                using (r) using (var rd = new StreamReader(r.GetResponseStream())) return Tuple.Create((int)r.StatusCode, rd.ReadToEnd());
            }
        }

        // A connection to the desktop, signed in: hello, then the pairing token or the answer to
        // the challenge. Every message that arrives is printed.
        class Session : IDisposable
        {
            public WsClient Ws;
            bool sealed_;

            public static Session Open(string pairToken)
            {
                var hosts = O("--host") != null ? new List<object> { O("--host") } : state.ContainsKey("hosts") ? ((System.Collections.IEnumerable)state["hosts"]).Cast<object>().ToList() : new List<object>();
                if (hosts.Count == 0) throw new Exception("no desktop known: pair first, or give --host");
                int port = O("--port-ws") != null ? N("--port-ws", 47801) : state.ContainsKey("port") ? Convert.ToInt32(state["port"]) : 47801;
                var s = new Session();
                foreach (var h in hosts)
                {
                    try { s.Ws = new WsClient(h.ToString(), port); Console.WriteLine("connected to " + h + ":" + port); break; }
                    catch (Exception e) { Console.WriteLine("can't reach " + h + ": " + e.Message); }
                }
                if (s.Ws == null) throw new Exception("no address of the desktop answered");
                var hello = new Dictionary<string, object> { { "t", "hello" }, { "phoneId", St("phoneId") }, { "name", St("name") ?? "Test Phone" },
                    { "proto", N("--proto", 2) }, { "sealed", Has("--sealed") } };
                if (pairToken != null) hello["pairToken"] = pairToken;
                s.Send(hello);
                var m = s.Next(20000);
                if (m != null && S(m, "t") == "challenge")
                {
                    var key = LanKey() ?? new byte[32];
                    var p = Hex(Sha(key.Concat(Encoding.UTF8.GetBytes(S(m, "n"))).ToArray()));
                    if (Has("--wrong-answer")) p = Hex(Sha(Encoding.UTF8.GetBytes(p)));
                    s.Send(new Dictionary<string, object> { { "t", "auth" }, { "p", p } });
                    m = s.Next(20000);
                }
                if (m == null || S(m, "t") != "welcome") { Console.WriteLine(m == null ? "no welcome: the desktop closed the connection" : "refused"); s.Dispose(); return null; }
                if (S(m, "secret") != null) { Put("secret", S(m, "secret")); Console.WriteLine("paired: secret kept in " + statePath); }
                s.sealed_ = S(m, "sealed") == "True";
                return s;
            }

            // Sends a message, in an envelope once the session is sealed (unless --plain).
            public void Send(Dictionary<string, object> m)
            {
                if (sealed_ && !Has("--plain"))
                {
                    Console.WriteLine("> sealed " + Show(m));
                    m = new Dictionary<string, object> { { "t", "sealed" }, { "d", Convert.ToBase64String(Envelope.Seal(Encoding.UTF8.GetBytes(Ser(m)), LanKey())) } };
                }
                else Console.WriteLine("> " + Show(m));
                Ws.Send(Ser(m));
            }

            // The next message (opened if sealed), printed; null if none came in time.
            public Dictionary<string, object> Next(int ms)
            {
                var text = Ws.Receive(ms);
                if (text == null) return null;
                var m = Parse(text);
                string how = "";
                if (S(m, "t") == "sealed")
                {
                    var plain = LanKey() == null ? null : Envelope.Open(Convert.FromBase64String(S(m, "d")), LanKey());
                    if (plain == null) { Console.WriteLine("< sealed message that doesn't open"); return m; }
                    m = Parse(Encoding.UTF8.GetString(plain)); how = "sealed ";
                }
                if (S(m, "t") == "serialData")
                {
                    var raw = Convert.FromBase64String(S(m, "edata") ?? S(m, "data"));
                    if (S(m, "edata") != null) { raw = Envelope.Open(raw, LanKey()); how += "sealed "; }
                    Console.WriteLine("< " + how + "serialData " + S(m, "port") + ": " + (raw == null ? "(doesn't open)" : Json.Serialize(Encoding.UTF8.GetString(raw))));
                }
                else if (S(m, "t") == "pc") Console.WriteLine("< pc (" + S(m["pc"] as Dictionary<string, object>, "phonesConnected") + " phone(s) connected)");
                else if (S(m, "t") == "welcome")
                {
                    var w = m.Where(kv => kv.Key != "pc" && kv.Key != "secret").ToDictionary(kv => kv.Key, kv => kv.Value);
                    Console.WriteLine("< " + how + Show(w) + (m.ContainsKey("secret") ? " + secret" : ""));
                }
                else Console.WriteLine("< " + how + Show(m));
                return m;
            }

            public Dictionary<string, object> WaitFor(Func<Dictionary<string, object>, bool> what, int ms)
            {
                var until = DateTime.UtcNow.AddMilliseconds(ms);
                while (DateTime.UtcNow < until && !Ws.Closed)
                {
                    var m = Next(250);
                    if (m != null && what(m)) return m;
                }
                return null;
            }

            public void Pump(int ms) { WaitFor(_ => false, ms); }

            public void Dispose() { Ws.Dispose(); }
        }
    }
}
