// A stand-in for the Selletec server ("the Obdavik"), which can't be had here. It answers the
// contract the desktop app's callers read (GAPS.md section 3) over HTTP on 127.0.0.1, and does the
// work for real through Debian's packages (Work.cs): arduino-builder/gcc-avr/arduino-core-avr
// compile, simavr simulates, the Arduino libraries Debian installs are searched and their examples
// handed out, and arduino-core-avr's bootloaders are served for ISP burns. The AI is a plain stand-in
// that answers from what it was sent. It offers no app updates: it holds no signing key.
//
// Start: stubs/server/start.sh [--port N] [--settings FILE]; point the desktop at it with
// stubs/server/start.sh --point [--port N] (ServerUrl in desktop.json, the other fields kept).
//
// Endpoints (POST bodies are JSON; X-Bridge-Key must be a key register.php issued, else 401):
//   health.php     GET, no key: ok, serverId, rev, webUrl; maintenance, maintenanceMessage,
//                  maintenanceIn, notice, brand when the settings say so.
//   register.php   {kind, name, platform, appVersion} -> 201 {key, id}; 403 when sign-ups are closed.
//   session.php    -> features {builds, ai, off}, device {name, id, kind}, user (null until
//                  oauth.php signed this device in), limits.
//   boards.php     GET -> {boards:[{id, name, protocol, uploadBaud, signature, output, mcu, usb}]}.
//   app-version.php -> no update, no installer.
//   models.php     GET -> models, defaultId, freeId, freePaused (from the settings).
//   compile.php    {board, files} -> firmware (base64 hex, sha256, format, seconds, sizes, charged)
//                  or success:false with errors [{file, line, severity, message}].
//   simulate.php   {board, files, opId} -> built, then run 5 s in simavr: serial, seconds, charged.
//   ai.php         {mode, board, prompt, files?, model?} -> reply, files, mode, model, charged.
//   libraries.php  {action: search (q) | installed | examples (name)}.
//   account.php    {action: "me"} -> signedIn, wallet {coins, usage {session, week}, free, prices, plan}.
//   oauth.php      {code, name?} signs this device in (Google sign-in stand-in); {action:"signout"};
//                  {action:"client"} -> clientId (settings: googleClientId).
//   site.php       {action:"packs"} -> Studio's offline pack: the AVR bootloaders, zipped, served
//                  from /packs/avr-bootloaders.zip with its size and sha256.
//   crash.php      a crash report, kept as a file under <data>/crashes.
//   shop-img.php   GET, no key: ?f=<32 hex>.<jpg|png|webp>[&s=m|s] -> that file from <data>/shop-img
//                  (from its subfolder m or s when s is given) as it is; 404 when it isn't there.
//   relay.php      {action, ...} - see Relay.cs for the desktop's and the phone's actions.
// Builds and AI answers are counted per device: free use per day, then coins (402 with none; a
// device starts with none and no setting gives any, as billing is not played here), and
// session/week point meters (429 when full). With maintenance on, every call but health.php and
// crash.php gets 503.
//
// Settings (a JSON file, re-read whenever it changes, so a run can change them; all optional):
//   port, serverId, rev, webUrl, signups (false closes them), signupsMessage, revoked [device ids or
//   names], maintenance, maintenanceMessage, maintenanceIn, notice {id, text, level, platforms},
//   brand {appName, supportEmail, supportPhone, website}, features {builds, ai, off},
//   limits {freeBuilds, freeAi, sessionPoints, weekPoints, sessionHours, buildPoints, aiPoints,
//   priceBuild, priceAi}, models [...], defaultId, freeId, freePaused.
// Issued keys, usage and sign-ins are kept in <data>/state.json, so a restart doesn't revoke anyone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SelletecStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string settings = null, data = null, point = null;
            for (int i = 0; i < args.Length; i++)
            {
                string v = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--port" && int.TryParse(v, out port)) i++;
                else if (args[i] == "--settings" && v != null) { settings = Path.GetFullPath(v); i++; }
                else if (args[i] == "--data" && v != null) { data = Path.GetFullPath(v); i++; }
                else if (args[i] == "--point" && v != null) { point = v; i++; }
                else
                {
                    Console.Error.WriteLine("usage: SelletecServer.exe [--port N] [--settings FILE] [--data DIR] | --point URL");
                    return 2;
                }
            }
            if (point != null) return Point(point);
            var server = new Server(settings, data ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            // The command line wins over the settings file, which wins over 8787.
            if (port == 0) port = Server.Int(server.Config(), "port", 8787);
            return server.Run(port);
        }

        // Writes ServerUrl into the desktop's desktop.json, where the app's Settings.Load reads it
        // (%APPDATA%\Selletec; under Mono $XDG_CONFIG_HOME or ~/.config), keeping every other field.
        // A key issued by another server is dropped with the old address, as ServerLink.ChangeServer
        // does, so the app registers afresh instead of being refused as revoked.
        static int Point(string url)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selletec");
            string file = Path.Combine(dir, "desktop.json");
            var json = new JavaScriptSerializer();
            var doc = File.Exists(file) ? json.DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object> : null;
            doc = doc ?? new Dictionary<string, object>();
            object old;
            if (!(doc.TryGetValue("ServerUrl", out old) && url.Equals(old as string)) && doc.ContainsKey("KeyProtected") && doc["KeyProtected"] != null)
            {
                doc["KeyProtected"] = null;
                Console.WriteLine("Dropped the device key issued by " + (old ?? "the default server") + ".");
            }
            doc["ServerUrl"] = url;
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, json.Serialize(doc));
            Console.WriteLine("ServerUrl = " + url + " in " + file);
            return 0;
        }
    }

    // One registered device (a desktop or a phone) and what it has used.
    public class Device
    {
        public string Id, Key, Kind, Name, Platform, AppVersion, User;
        public long Registered, Seen;
        public int Coins;
        public List<Use> Uses = new List<Use>();
    }

    // One counted build or AI answer.
    public class Use
    {
        public long At;
        public string Kind;
        public int Points, Coins;
        public bool Free;
    }

    public class State { public List<Device> Devices = new List<Device>(); }

    // One request as the handlers see it.
    public class Call
    {
        public string Method, Path, Key, BaseUrl;
        public Dictionary<string, object> Body = new Dictionary<string, object>();
        public Device Device;
    }

    public class Reply
    {
        public int Status;
        public Dictionary<string, object> Body;
        public Reply(int status, Dictionary<string, object> body) { Status = status; Body = body; }
    }

    public partial class Server
    {
        static readonly string[] Known = {
            "session.php", "boards.php", "app-version.php", "models.php", "compile.php", "simulate.php",
            "ai.php", "libraries.php", "account.php", "oauth.php", "relay.php", "site.php" };

        readonly string settingsFile, dataDir;
        readonly object gate = new object();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        Dictionary<string, object> config = new Dictionary<string, object>();
        DateTime configStamp;
        State state;

        public Server(string settingsFile, string dataDir)
        {
            this.settingsFile = settingsFile;
            this.dataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            string f = Path.Combine(dataDir, "state.json");
            state = File.Exists(f) ? json.Deserialize<State>(File.ReadAllText(f)) : new State();
        }

        // The settings as the file says now; a file that doesn't parse leaves the last good ones.
        public Dictionary<string, object> Config()
        {
            lock (gate)
            {
                if (settingsFile == null || !File.Exists(settingsFile)) return config;
                DateTime stamp = File.GetLastWriteTimeUtc(settingsFile);
                if (stamp == configStamp) return config;
                configStamp = stamp;
                try { config = json.DeserializeObject(File.ReadAllText(settingsFile)) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
                catch (Exception e) { Console.WriteLine("settings: " + settingsFile + " doesn't parse, keeping the last ones: " + e.Message); }
                return config;
            }
        }

        public int Run(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try { listener.Start(); }
            catch (Exception e)
            {
                Console.Error.WriteLine("Can't listen on 127.0.0.1:" + port + ": " + e.Message);
                return 1;
            }
            Console.WriteLine("Selletec server stand-in on http://127.0.0.1:" + port + "/ (settings: " +
                (settingsFile ?? "none") + ", data: " + dataDir + ")");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                // A compile or a simulation takes seconds; heartbeats must not queue behind it.
                ThreadPool.QueueUserWorkItem(delegate { Serve(ctx); });
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            var watch = Stopwatch.StartNew();
            var c = new Call
            {
                Method = ctx.Request.HttpMethod,
                Path = ctx.Request.Url.AbsolutePath.Substring(ctx.Request.Url.AbsolutePath.LastIndexOf('/') + 1),
                Key = ctx.Request.Headers["X-Bridge-Key"],
                BaseUrl = ctx.Request.Url.GetLeftPart(UriPartial.Authority) + "/"
            };
            if (ctx.Request.Url.AbsolutePath == "/packs/" + PackName + ".zip")
            {
                byte[] zip = File.ReadAllBytes(PackFile);
                ctx.Response.ContentType = "application/zip";
                ctx.Response.ContentLength64 = zip.Length;
                ctx.Response.OutputStream.Write(zip, 0, zip.Length);
                ctx.Response.OutputStream.Close();
                return;
            }
            if (c.Path == "shop-img.php") { ShopImage(ctx); return; }
            Reply r;
            try
            {
                string text;
                using (var s = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = s.ReadToEnd();
                if (text.Trim().Length > 0)
                    c.Body = json.DeserializeObject(text) as Dictionary<string, object> ?? c.Body;
                r = Handle(c);
            }
            catch (ArgumentException e) { r = Error(400, "bad_request", "The request isn't JSON this server reads: " + e.Message); }
            catch (Exception e) { r = Error(500, "server_error", "The stand-in failed: " + e.Message); Console.WriteLine(e); }
            try
            {
                var answer = r.Body as Dictionary<string, object>;
                if (r.Status == 200 && Bool(c.Body, "stream", false) && answer != null && answer.ContainsKey("reply"))
                {
                    Stream(ctx, answer);
                    return;
                }
                byte[] b = Encoding.UTF8.GetBytes(json.Serialize(r.Body));
                ctx.Response.StatusCode = r.Status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception) { }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Method + " " + c.Path +
                (c.Body.ContainsKey("action") ? " " + c.Body["action"] : "") + " -> " + r.Status + " (" + watch.ElapsedMilliseconds + " ms)");
        }

        void ShopImage(HttpListenerContext ctx)
        {
            string f = ctx.Request.QueryString["f"] ?? "", size = ctx.Request.QueryString["s"];
            var name = System.Text.RegularExpressions.Regex.Match(f, @"^[0-9a-f]{32}\.(jpg|png|webp)$");
            string path = Path.Combine(dataDir, "shop-img", size == "m" || size == "s" ? size : "", f);
            byte[] b = name.Success && File.Exists(path) ? File.ReadAllBytes(path) : null;
            ctx.Response.StatusCode = b != null ? 200 : name.Success ? 404 : 400;
            if (b != null)
            {
                ctx.Response.ContentType = "image/" + (name.Groups[1].Value == "jpg" ? "jpeg" : name.Groups[1].Value);
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
            }
            ctx.Response.OutputStream.Close();
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " GET shop-img.php " + f + " -> " + ctx.Response.StatusCode);
        }

        // {"stream": true}: the reply as it is "written", one ndjson line a few words at a time
        // ({"t":"delta","text":...}), then the whole answer as the last line ({"t":"done",...}).
        void Stream(HttpListenerContext ctx, Dictionary<string, object> answer)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/x-ndjson; charset=utf-8";
            ctx.Response.SendChunked = true;
            var words = Convert.ToString(answer["reply"]).Split(' ');
            Action<Dictionary<string, object>> line = m =>
            {
                byte[] b = Encoding.UTF8.GetBytes(json.Serialize(m) + "\n");
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.OutputStream.Flush();
            };
            for (int i = 0; i < words.Length; i += 4)
            {
                line(new Dictionary<string, object> { { "t", "delta" }, { "text", string.Join(" ", words.Skip(i).Take(4)) + (i + 4 < words.Length ? " " : "") } });
                Thread.Sleep(40);
            }
            var done = new Dictionary<string, object>(answer);
            done["t"] = "done";
            line(done);
            ctx.Response.OutputStream.Close();
        }

        Reply Handle(Call c)
        {
            var cfg = Config();
            if (c.Path == "health.php") return Health(c, cfg);
            if (c.Path == "crash.php") return Crash(c);
            if (Bool(cfg, "maintenance", false))
                return Error(503, "maintenance", Str(cfg, "maintenanceMessage") ?? "The server is under maintenance.");
            if (c.Path == "register.php") return Register(c, cfg);
            if (!Known.Contains(c.Path)) return Error(404, "not_found", "This server has no " + c.Path + ".");
            lock (gate) c.Device = state.Devices.Find(d => c.Key != null && d.Key == c.Key);
            if (c.Device == null) return Error(401, "unknown_key", "This device key isn't one this server issued.");
            var revoked = cfg.ContainsKey("revoked") ? cfg["revoked"] as object[] : null;
            if (revoked != null && revoked.Any(x => Equals(x, c.Device.Id) || Equals(x, c.Device.Name)))
                return Error(401, "revoked", "This device was disconnected on this server.");
            lock (gate) c.Device.Seen = Now();
            switch (c.Path)
            {
                case "session.php": return Session(c, cfg);
                case "boards.php": return Ok(D("boards", Work.Catalogue().Select(b => (object)b.Json()).ToList()));
                // No offers: an offer has to carry a signature only the real server's key can make.
                case "app-version.php": return Ok(D("update", null, "installer", null));
                case "models.php":
                    return Ok(D("models", Models(cfg), "defaultId", DefaultModel(cfg), "freeId", Str(cfg, "freeId") ?? DefaultModel(cfg),
                        "freePaused", Bool(cfg, "freePaused", false)));
                case "compile.php": return Compile(c, cfg);
                case "simulate.php": return Simulate(c, cfg);
                case "ai.php": return Ai(c, cfg);
                case "libraries.php": return Libraries(c);
                case "account.php": return Account(c, cfg);
                case "oauth.php": return OAuth(c, cfg);
                case "site.php": return Site(c);
                default: return Relay(c);
            }
        }

        Reply Health(Call c, Dictionary<string, object> cfg)
        {
            var h = D("ok", true, "serverId", Str(cfg, "serverId") ?? "selletec-standin", "rev", cfg.ContainsKey("rev") ? cfg["rev"] : 1,
                "webUrl", Str(cfg, "webUrl") ?? c.BaseUrl);
            if (Bool(cfg, "maintenance", false))
            {
                h["maintenance"] = true;
                h["maintenanceMessage"] = Str(cfg, "maintenanceMessage") ?? "The server is under maintenance.";
            }
            foreach (string k in new[] { "maintenanceIn", "notice", "brand" })
                if (cfg.ContainsKey(k)) h[k] = cfg[k];
            return new Reply(200, h);
        }

        Reply Register(Call c, Dictionary<string, object> cfg)
        {
            if (!Bool(cfg, "signups", true))
                return Error(403, "signups_closed", Str(cfg, "signupsMessage") ?? "New sign-ups are closed on this server right now.");
            var d = new Device
            {
                Id = Token(6), Key = Token(32), Kind = Str(c.Body, "kind") ?? "desktop", Name = Str(c.Body, "name") ?? "unnamed",
                Platform = Str(c.Body, "platform"), AppVersion = Str(c.Body, "appVersion"), Registered = Now(), Seen = Now()
            };
            lock (gate) { state.Devices.Add(d); Save(); }
            Console.WriteLine("registered " + d.Kind + " \"" + d.Name + "\" as " + d.Id);
            return new Reply(201, D("ok", true, "key", d.Key, "id", d.Id));
        }

        Reply Session(Call c, Dictionary<string, object> cfg)
        {
            lock (gate)
            {
                c.Device.Platform = Str(c.Body, "platform") ?? c.Device.Platform;
                c.Device.AppVersion = Str(c.Body, "appVersion") ?? c.Device.AppVersion;
            }
            var given = cfg.ContainsKey("features") ? cfg["features"] as Dictionary<string, object> : null;
            var features = D("builds", true, "ai", true, "off", new Dictionary<string, object>());
            if (given != null) foreach (var kv in given) features[kv.Key] = kv.Value;
            return Ok(D("features", features,
                "device", D("name", c.Device.Name, "id", c.Device.Id, "kind", c.Device.Kind),
                "user", c.Device.User == null ? null : D("name", c.Device.User),
                "limits", Limits(cfg)));
        }

        // The Google sign-in stand-in: any code signs this device in; the name is the one sent, or
        // one made from the code.
        Reply OAuth(Call c, Dictionary<string, object> cfg)
        {
            // The id Studio starts a Google sign-in with; Google itself can't be reached from here.
            if (Str(c.Body, "action") == "client")
                return Ok(D("clientId", Str(cfg, "googleClientId") ?? "1-selletecstandin.apps.googleusercontent.com"));
            if (Str(c.Body, "action") == "signout")
            {
                lock (gate) { c.Device.User = null; Save(); }
                return Ok(D("user", null));
            }
            string code = Str(c.Body, "code");
            if (string.IsNullOrEmpty(code)) return Error(400, "bad_request", "oauth.php needs the sign-in code.");
            string name = Str(c.Body, "name") ?? "Google user " + Hash(code).Substring(0, 6);
            lock (gate) { c.Device.User = name; Save(); }
            return Ok(D("user", D("name", name)));
        }

        // Studio's offline build packs: one, the AVR bootloaders arduino-core-avr installs, zipped
        // once and served from /packs/ with its size and SHA-256.
        const string PackName = "avr-bootloaders";
        static readonly string BootloaderDir = "/usr/share/arduino/hardware/arduino/avr/bootloaders";

        string PackFile
        {
            get
            {
                string zip = Path.Combine(dataDir, "packs", PackName + ".zip");
                lock (gate)
                    if (!File.Exists(zip))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(zip));
                        System.IO.Compression.ZipFile.CreateFromDirectory(BootloaderDir, zip + ".tmp");
                        File.Move(zip + ".tmp", zip);
                    }
                return zip;
            }
        }

        Reply Site(Call c)
        {
            if (Str(c.Body, "action") != "packs") return Error(400, "bad_request", "site.php here answers {action:\"packs\"} only.");
            if (!Directory.Exists(BootloaderDir)) return Ok(D("packs", new List<object>()));
            byte[] zip = File.ReadAllBytes(PackFile);
            var file = D("name", PackName + ".zip", "url", c.BaseUrl + "packs/" + PackName + ".zip", "sha256", Sha256(zip), "size", zip.Length);
            return Ok(D("packs", new List<object> { D("name", PackName, "files", new List<object> { file }) }));
        }

        Reply Crash(Call c)
        {
            string dir = Path.Combine(dataDir, "crashes");
            Directory.CreateDirectory(dir);
            string id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Token(3);
            File.WriteAllText(Path.Combine(dir, "crash-" + id + ".json"), json.Serialize(c.Body));
            return Ok(D("id", id));
        }

        Reply Account(Call c, Dictionary<string, object> cfg)
        {
            string action = Str(c.Body, "action") ?? "me";
            if (action != "me") return Error(400, "bad_request", "account.php here answers only {\"action\":\"me\"}.");
            var l = Limits(cfg);
            Device d = c.Device;
            lock (gate)
                return Ok(D("signedIn", d.User != null, "user", d.User == null ? null : D("name", d.User),
                    "wallet", D("coins", d.Coins,
                        "usage", D("session", Meter(d, Int(l, "sessionHours", 5) * 3600L, Int(l, "sessionPoints", 40)),
                                   "week", Meter(d, 7 * 86400L, Int(l, "weekPoints", 200))),
                        "free", D("builds", D("used", FreeUsed(d, "build"), "limit", Int(l, "freeBuilds", 20)),
                                  "ai", D("used", FreeUsed(d, "ai"), "limit", Int(l, "freeAi", 5))),
                        "prices", D("build", Int(l, "priceBuild", 1), "ai", Int(l, "priceAi", 3)),
                        "plan", D("id", d.User == null ? "guest" : "free", "name", d.User == null ? "Guest device" : "Free", "active", true, "daysLeft", null))));
        }

        // ---- metering ----

        // A refusal before any work is done, or null: a full session or week meter (429), then
        // today's free use gone with too few coins left (402).
        Reply Allow(Device d, Dictionary<string, object> cfg, string kind, int price)
        {
            var l = Limits(cfg);
            int points = Int(l, kind == "ai" ? "aiPoints" : "buildPoints", kind == "ai" ? 4 : 1);
            lock (gate)
            {
                foreach (string window in new[] { "session", "week" })
                {
                    var m = window == "session" ? Meter(d, Int(l, "sessionHours", 5) * 3600L, Int(l, "sessionPoints", 40))
                                                : Meter(d, 7 * 86400L, Int(l, "weekPoints", 200));
                    if ((int)m["used"] + points > (int)m["limit"])
                        return Error(429, "limit_reached", "This desktop's " + window + " allowance is used up (" + m["used"] + " of " + m["limit"] +
                            " points)" + ((string)m["resetText"] != "" ? " - it resets in " + m["resetText"] : "") + ".");
                }
                int free = Int(l, kind == "ai" ? "freeAi" : "freeBuilds", kind == "ai" ? 5 : 20);
                if (FreeUsed(d, kind) >= free && d.Coins < price)
                    return Error(402, "no_coins", "Today's free " + (kind == "ai" ? "AI answers" : "builds") + " are used (" + free + " of " + free +
                        ") and this desktop has " + d.Coins + " coin(s); " + (kind == "ai" ? "this answer" : "a build") + " costs " + price + ".");
            }
            return null;
        }

        // Counts one build or answer that was done; returns the coins it cost.
        int Charge(Device d, Dictionary<string, object> cfg, string kind, int price)
        {
            var l = Limits(cfg);
            lock (gate)
            {
                bool free = FreeUsed(d, kind) < Int(l, kind == "ai" ? "freeAi" : "freeBuilds", kind == "ai" ? 5 : 20);
                var u = new Use { At = Now(), Kind = kind, Free = free, Coins = free ? 0 : price,
                    Points = Int(l, kind == "ai" ? "aiPoints" : "buildPoints", kind == "ai" ? 4 : 1) };
                d.Coins -= u.Coins;
                d.Uses.Add(u);
                d.Uses.RemoveAll(x => x.At < u.At - 8 * 86400L);
                Save();
                return u.Coins;
            }
        }

        static int FreeUsed(Device d, string kind)
        {
            long today = Now() / 86400 * 86400;
            return d.Uses.Count(u => u.Kind == kind && u.Free && u.At >= today);
        }

        // A window opens at the first use after the last one closed and runs for its length.
        static Dictionary<string, object> Meter(Device d, long length, int limit)
        {
            long start = -1, now = Now();
            int used = 0;
            foreach (var u in d.Uses)
            {
                if (start < 0 || u.At >= start + length) { start = u.At; used = 0; }
                used += u.Points;
            }
            bool open = start >= 0 && now < start + length;
            if (!open) used = 0;
            long left = open ? start + length - now : 0;
            return D("used", used, "limit", limit, "remaining", Math.Max(0, limit - used),
                "percent", limit > 0 ? Math.Min(100, used * 100 / limit) : 100, "full", used >= limit,
                "resetsInSeconds", open ? (object)left : null, "resetText", open ? Span(left) : "",
                "resetsAt", open ? DateTime.UtcNow.AddSeconds(left).ToString("yyyy-MM-ddTHH:mm:ssZ") : null,
                "status", !open ? "idle" : used >= limit ? "full" : "open");
        }

        static string Span(long s)
        {
            if (s >= 86400) return s / 86400 + " d " + s % 86400 / 3600 + " h";
            if (s >= 3600) return s / 3600 + " h " + s % 3600 / 60 + " min";
            return Math.Max(1, s / 60) + " min";
        }

        // ---- settings helpers ----

        static Dictionary<string, object> Limits(Dictionary<string, object> cfg)
        {
            return cfg.ContainsKey("limits") ? cfg["limits"] as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>();
        }

        static List<object> Models(Dictionary<string, object> cfg)
        {
            var given = cfg.ContainsKey("models") ? cfg["models"] as object[] : null;
            if (given != null) return given.ToList();
            return new List<object> {
                D("id", "openai:gpt-4.1-mini", "name", "GPT-4.1 mini", "providerName", "OpenAI", "free", true, "recommended", true, "coins", 1, "costLevel", 1, "locked", false, "fixedPrice", true),
                D("id", "openai:gpt-4.1", "name", "GPT-4.1", "providerName", "OpenAI", "free", false, "recommended", false, "coins", 3, "costLevel", 2, "locked", false, "fixedPrice", false),
                D("id", "google:gemini-2.5-flash", "name", "Gemini 2.5 Flash", "providerName", "Google", "free", false, "recommended", false, "coins", 2, "costLevel", 1, "locked", false, "fixedPrice", true),
                D("id", "anthropic:claude-sonnet-4", "name", "Claude Sonnet 4", "providerName", "Anthropic", "free", false, "recommended", false, "coins", 5, "costLevel", 3, "locked", true, "requiredPlan", "Pro", "minTier", 2, "fixedPrice", false)
            };
        }

        static string DefaultModel(Dictionary<string, object> cfg)
        {
            var m = Models(cfg).FirstOrDefault() as Dictionary<string, object>;
            return Str(cfg, "defaultId") ?? (m != null ? Str(m, "id") : null);
        }

        void Save()
        {
            string f = Path.Combine(dataDir, "state.json");
            File.WriteAllText(f + ".tmp", json.Serialize(state));
            if (File.Exists(f)) File.Delete(f);
            File.Move(f + ".tmp", f);
        }

        // ---- small helpers ----

        public static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static Reply Ok(Dictionary<string, object> d) { d["ok"] = true; return new Reply(200, d); }

        public static Reply Error(int status, string code, string message)
        {
            return new Reply(status, D("ok", false, "code", code, "error", message));
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        public static int Int(Dictionary<string, object> d, string key, int fallback)
        {
            int n;
            return int.TryParse(Str(d, key), out n) ? n : fallback;
        }

        public static bool Bool(Dictionary<string, object> d, string key, bool fallback)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
        }

        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        public static string Token(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string Hash(string s) { return Sha256(Encoding.UTF8.GetBytes(s)); }

        public static string Sha256(byte[] b)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }
    }
}
