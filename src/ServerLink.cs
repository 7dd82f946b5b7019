using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace BelneLix
{
    /// <summary>
    /// Keeps this desktop linked to the Selletec service and talks to the server.
    ///
    /// Two things keep the app honest:
    ///   1. It only lets the interface work while the heartbeat confirms this install is linked
    ///      and no update is required. If check-in is refused, the desktop is marked revoked and
    ///      the interface stays shut.
    ///   2. Every command goes to one of a fixed set of named endpoints - it never calls
    ///      anything built from text sent over the network.
    /// </summary>
    public class ServerLink
    {
        /// <summary>
        /// Sent as appVersion in check-in and registration and carried in every User-Agent. The
        /// update check sends VersionCode instead.
        /// </summary>
        public const string Version = "1.0.10";

        /// <summary>
        /// The version number as a whole, so it can be compared against a server. Must move in
        /// the same step as Version - the two have to agree.
        /// </summary>
        public const int VersionCode = 11;

        /// <summary>
        /// Shared by check-in, registration, the health ping and the board fetch. A slow call holds
        /// the busy flag, so later beats are skipped rather than queued behind it.
        /// </summary>
        public const int HealthTimeoutMs = 15000;

        /// <summary>How many missed checks before it goes offline, so one blip doesn't lock the app.</summary>
        public const int FailuresBeforeOffline = 3;

        /// <summary>
        /// Endpoints the desktop will call.
        ///   account / wallet      identity, credits and purchases
        ///   projects / history    working code and past changes, kept across devices
        ///   models                the AI model catalogue
        ///   simulate              step a program through a chosen board without uploading it
        /// </summary>
        private static readonly HashSet<string> Allowed = new HashSet<string>(new string[] {
            "health.php", "boards.php", "compile.php", "testplan.php", "simulate.php", "ai.php",
            "agent.php", "session.php", "register.php", "account.php", "pay.php",
            "membership.php", "libraries.php", "projects.php", "history.php", "models.php",
            "wallet.php", "shop.php", "notifications.php", "seller.php", "rider.php",
            "relay.php", "crash.php", "app-version.php", "push.php", "class.php",
            "community.php", "courses.php", "course-ai.php", "ai-memory.php",
            "ai-chats.php", "memory.php", "live.php", "developer.php", "oauth.php",
            "ai-action.php", "simdata.php", "simparts.php", "console.php", "policies.php",
            "collab.php", "teams.php", "site.php", "support.php", "leaderboard.php",
            "requests.php",
        });

        private readonly Settings settings;
        /// <summary>
        /// A System.Threading.Timer, so Tick runs on pool threads, never on the UI thread.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Counts only the beats that actually ran. CheckNow resets it to 0 so the next run takes
        /// the full check-in branch.
        /// </summary>
        private int ticks;

        /// <summary>
        /// Consecutive failed checks. Any successful ping or check-in resets it to 0, and so does
        /// ChangeServer. While above 0, every beat does a full check-in instead of a ping.
        /// </summary>
        private int failures;

        public ServerState State { get; private set; }
        public string Message { get; private set; }
        public int LatencyMs { get; private set; }
        public bool Builds { get; private set; }
        public bool Ai { get; private set; }
        public string DeviceName { get; private set; }
        public string ServerId { get; private set; }
        public string UserName { get; private set; }
        public bool SignedIn { get; private set; }
        public Dictionary<string, object> Limits { get; private set; }
        public DateTime LastContact { get; private set; }

        /// <summary>The desktop only opens when it has confirmed an account. A revoked desktop stays shut.</summary>
        public bool Unlocked { get { return State == ServerState.Online && !Admin.UpdateRequired; } }

        /// <summary>
        /// Raised from timer and pool threads, so handlers that touch a form have to marshal onto
        /// the UI thread themselves.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// One serializer serves every call here. The length cap is raised to 32 MiB (33,554,432
        /// characters) so a large reply doesn't throw on length.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        public readonly AdminState Admin = new AdminState();

        /// <summary>
        /// True only for endpoints the desktop may call. Anything else gets a 403 from AppPost,
        /// so this is the rule - not a suggestion. Kept as a named check so a test can hold the
        /// line: a new endpoint has to be a conscious choice, not something that appears by accident.
        /// </summary>
        public static bool IsAllowed(string path) { return path != null && Allowed.Contains(path); }
        /// <summary>
        /// -1 means no revision seen yet, so the first reported revision is only recorded and
        /// doesn't force an update check.
        /// </summary>
        private long lastRev = -1;

        /// <summary>When we last checked for an update - throttled, because it's a website fetch on the server.</summary>
        private DateTime updateAt = DateTime.MinValue;

        /// <summary>
        /// MinValue makes the first successful check-in fetch boards at once. ChangeServer puts it
        /// back to MinValue.
        /// </summary>
        private DateTime boardsAt = DateTime.MinValue;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so a timer beat and CheckNow never run Tick at the same
        /// time. The one that loses just returns.
        /// </summary>
        private int busy;
        /// <summary>Held while a desktop with no key registers, so a CheckInNow beside a beat
        /// doesn't register a second device.</summary>
        private readonly object registering = new object();

        public ServerLink(Settings settings)
        {
            this.settings = settings;
            State = ServerState.Connecting;
            BoardCatalog.LoadCached();
            // Calls can overlap now (a chat message while a heartbeat is out), and the default
            // limit of two connections per server would make one wait behind the other.
            System.Net.ServicePointManager.DefaultConnectionLimit = 16;
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        public DateTime NextTry { get; private set; }

        public void Start()
        {
            // First beat fires at once, then every 5 seconds. While online and healthy, beat 0
            // checks in, beats 2 and 4 ping, and odd beats do nothing. That gives a check-in about
            // every 30 s and a ping at 10 s and 20 s.
            timer = new Timer(delegate { Tick(); }, null, 0, 5000);
        }

        /// <summary>
        /// Stops the heartbeat and waits out a check that is under way, so nothing is left talking
        /// to the server once the app or a command is done with it.
        /// </summary>
        public void Stop()
        {
            if (timer != null) timer.Dispose();
            while (Interlocked.CompareExchange(ref busy, 1, 0) != 0) Thread.Sleep(20);
        }

        /// <summary>The address calls go to, for the desktop's own requests.</summary>
        public string ServerUrl { get { return settings.ServerUrl; } }

        public string WebsiteUrl { get; private set; }

        /// <summary>
        /// Tries an address from the settings page and reports whether it's really a Selletec
        /// server - asked of the page, not of the person who typed it. Returns null when it is.
        /// </summary>
        public string TestServer(string url)
        {
            // Goes to the typed address rather than settings.ServerUrl and sends no key, so the
            // tested host never sees this desktop's key.
            ApiResult r = CallAt(url, "GET", "health.php", null, null, 8000, null);
            if (r.Status == 0)
                return "Can't reach that address. Check it and this PC's internet connection.";
            if (r.Status != 200)
                return "That address answered with an error (" + r.Status + ") - it doesn't look like a Obdavik.";
            try
            {
                var h = json.Deserialize<Dictionary<string, object>>(r.Body);
                // Only a JSON boolean true counts; "true" as a string or 1 does not.
                if (h != null && h.ContainsKey("ok") && true.Equals(h["ok"])) return null;
            }
            catch { }
            return "That address answered, but not like a Obdavik (health.php gave an unexpected reply).";
        }

        /// <summary>
        /// Switches the website or server. The old door key has to go too - it belonged to the
        /// other server - and the board catalogue is asked for again so the right set downloads
        /// next time.
        /// </summary>
        public void ChangeServer(string url)
        {
            settings.ServerUrl = url;
            // Clearing Key also clears KeyProtected, so the next check-in registers afresh with
            // the new server.
            settings.Key = null;
            ServerId = null;
            SignedIn = false;
            UserName = null;
            settings.Save();
            // Resetting these means the new server's first check-in fetches boards and isn't
            // counted as part of an old outage.
            boardsAt = DateTime.MinValue;
            failures = 0;
            // Connecting is not Online, so the interface stays locked until the new server
            // confirms.
            Set(ServerState.Connecting, null);
            CheckNow();
        }

        /// <summary>Runs a check straight away, so the app isn't waiting on the timer.</summary>
        public void CheckNow()
        {
            // Setting ticks to 0 forces the check-in branch. If a beat is already running, busy
            // makes this one return without checking.
            ThreadPool.QueueUserWorkItem(delegate { ticks = 0; Tick(); });
        }

        /// <summary>
        /// The same check as a heartbeat, but waited for and answered with whether the desktop
        /// is open right now.
        /// Never called on the UI thread: it can take the length of the timeout.
        /// </summary>
        public bool CheckInNow()
        {
            // Calls CheckIn directly rather than through Tick, so it neither waits on nor is
            // skipped by a running beat, and ticks doesn't move.
            CheckIn();
            // Tests Online, not Unlocked, so a required update still answers true here.
            return State == ServerState.Online;
        }

        private void Tick()
        {
            // Returns if another Tick holds the flag. The finally clears it even when a call
            // throws.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try
            {
                bool linked = State == ServerState.Online;
                // When connecting, offline or revoked, or after any failure, every beat does a
                // full check-in, so recovery is noticed within one beat (5 s).
                if (!linked || failures > 0 || ticks % 6 == 0)
                    CheckIn();                        // through session.php
                else if (ticks % 2 == 0)
                    Ping();                           // just proving the road still runs
                ticks++;
                // Assumes the next beat is 5 s away, which holds for timer beats.
                NextTry = DateTime.Now.AddSeconds(5);
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        /// <summary>
        /// The cheap path: a GET of health.php, so the revision rides along on a plain read.
        /// A full check-in only happens every few beats, or when something else has to be learned.
        /// </summary>
        private void Ping()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            ApiResult r = Call("GET", "health.php", null, null, HealthTimeoutMs, null);
            if (r.Status == 200)
            {
                failures = 0;
                LatencyMs = (int)stopwatch.ElapsedMilliseconds;
                LastContact = DateTime.Now;
                // May clear updateAt, but the update check itself only runs after a successful
                // check-in.
                ReadHealth(r.Body);
                Raise();
                return;
            }
            SetOffline(r);
        }

        private void ReadHealth(string body)
        {
            try
            {
                var h = json.Deserialize<Dictionary<string, object>>(body);
                if (h == null) return;
                Admin.ApplyHealth(h);
                object url;
                // A missing or non-string webUrl sets it to null, so an address from an earlier
                // reply doesn't linger.
                WebsiteUrl = h.TryGetValue("webUrl", out url) && url is string ? (string)url : null;

                // The server's own id, kept once it's been reported.
                object id;
                if (h.TryGetValue("serverId", out id) && id is string && ((string)id).Length > 0)
                    ServerId = (string)id;

                // The website's revision is what tells this app that something may have
                // changed. A change sends the update check straight away instead of waiting for
                // it to come round.
                long rev;
                // The revision may come as a number or a string; Convert.ToString plus TryParse
                // accepts both, e.g. 42 or "42". Anything unparsable leaves lastRev as it was.
                if (h.ContainsKey("rev") && long.TryParse(Convert.ToString(h["rev"]), out rev))
                {
                    if (lastRev >= 0 && rev != lastRev)
                        updateAt = DateTime.MinValue;
                    lastRev = rev;
                }
            }
            catch { }
        }

        /// <summary>
        /// Once every fifteen minutes, asks the server whether this build is still the newest one.
        /// A failed ask is retried a couple of minutes later.
        /// </summary>
        private void CheckUpdate()
        {
            // MinValue, the start value and what a revision change sets, lets the check run at
            // once.
            if (DateTime.UtcNow - updateAt < TimeSpan.FromMinutes(15))
                return;
            ApiResult r = Call("POST", "app-version.php", settings.Key,
                "{\"versionCode\":" + VersionCode + "}", 10000, null);
            // Backdated by 13 of the 15 minutes, so the retry comes about 2 minutes later.
            if (r.Status != 200) { updateAt = DateTime.UtcNow - TimeSpan.FromMinutes(13); return; }
            updateAt = DateTime.UtcNow;
            try
            {
                var res = json.Deserialize<Dictionary<string, object>>(r.Body);
                bool was = Admin.UpdateRequired;
                Admin.ApplyUpdate(AdminState.ParseUpdate(res != null && res.ContainsKey("update") ? res["update"] : null));
                Admin.ApplyInstaller(AdminState.ParseInstaller(res != null && res.ContainsKey("installer") ? res["installer"] : null));
                // Raised only when UpdateRequired flips, since that is the part of this reply that
                // changes Unlocked.
                if (was != Admin.UpdateRequired) Raise();
            }
            catch { }
        }

        /// <summary>
        /// Downloads a file from the server to a path on this computer, reporting progress as
        /// it goes. Returns null on success, or a message that says why it didn't work.
        /// Runs on a worker thread; the UI only hears about progress through the callback.
        /// </summary>
        public string DownloadTo(string path, string file, Action<int> progress)
        {
            if (State != ServerState.Online)
                return "The desktop can't reach the Obdavik right now.";

            try
            {
                // Trailing slashes on the server address are trimmed so "api/" plus "x" gives
                // "api/x", not "api//x".
                var req = (HttpWebRequest)WebRequest.Create(settings.ServerUrl.TrimEnd('/') + "/" + path);
                req.Method = "GET";
                req.Timeout = 60 * 1000;
                req.ReadWriteTimeout = 60 * 1000;
                req.UserAgent = "Selletec-Desktop/" + Version;
                req.Headers["X-Bridge-Key"] = settings.Key;

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream f = File.Create(file))
                {
                    // -1 when the server sends no Content-Length.
                    long total = resp.ContentLength;
                    long done = 0;
                    byte[] b = new byte[64 * 1024];
                    int n, last = -1;
                    while ((n = s.Read(b, 0, b.Length)) > 0)
                    {
                        f.Write(b, 0, n);
                        done += n;
                        // e.g. 3 MiB of 12 MiB gives 25. Without a length it reports 0 throughout.
                        int pct = total > 0 ? (int)(done * 100 / total) : 0;
                        // Called only when the whole percent changes, so at most about 101
                        // callbacks however many chunks arrive.
                        if (pct != last && progress != null) { last = pct; progress(pct); }
                    }
                }
                return null;
            }
            catch (WebException e)
            {
                var r = e.Response as HttpWebResponse;
                // A response means the server answered with an error status; without one the
                // connection itself failed.
                if (r != null) using (r) return "The server refused the download (" + (int)r.StatusCode + ").";
                return "The download stopped: " + e.Message;
            }
            catch (IOException e) { return "The update could not be saved on this PC: " + e.Message; }
        }

        /// <summary>
        /// Checks this desktop in with the service, registering it first when it has no key yet.
        /// </summary>
        private void CheckIn()
        {
            // With no key, register first. A failed registration has already set the state, so
            // check-in is skipped.
            lock (registering)
                if (settings.Key == null && !Register())
                    return;

            Stopwatch stopwatch = Stopwatch.StartNew();
            ApiResult r = Call("POST", "session.php", settings.Key,
                "{\"platform\":" + json.Serialize(Platform()) + ",\"appVersion\":\"" + Version + "\"}",
                HealthTimeoutMs, null);
            Dictionary<string, object> res = null;
            // A 200 whose body isn't a JSON object (a hotel's login page, say) counts as a failed
            // check; a missing part reads as switched off.
            try { if (r.Status == 200) res = json.Deserialize<Dictionary<string, object>>(r.Body); } catch { }
            if (res != null)
            {
                var feat = res.ContainsKey("features") ? res["features"] as Dictionary<string, object> : null;
                var dev = res.ContainsKey("device") ? res["device"] as Dictionary<string, object> : null;
                // Only a JSON boolean true switches a feature on.
                Builds = feat != null && feat.ContainsKey("builds") && true.Equals(feat["builds"]);
                Ai = feat != null && feat.ContainsKey("ai") && true.Equals(feat["ai"]);
                DeviceName = dev != null && dev.ContainsKey("name") ? Convert.ToString(dev["name"]) : null;
                // Who it belongs to - null when no one is signed in.
                var user = res.ContainsKey("user") ? res["user"] as Dictionary<string, object> : null;
                SignedIn = user != null;
                UserName = user != null && user.ContainsKey("name") ? Convert.ToString(user["name"]) : null;
                // What this person's plan includes, so the IDE can grey out whole windows
                // instead of erroring when one is switched on.
                Limits = res.ContainsKey("limits") ? res["limits"] as Dictionary<string, object> : null;
                Admin.ApplySession(feat);
                LatencyMs = (int)stopwatch.ElapsedMilliseconds;
                LastContact = DateTime.Now;
                failures = 0;
                Set(ServerState.Online, null);
                // Boards and the update check ride on a successful check-in, each throttled on its
                // own clock.
                RefreshBoards(settings.Key);
                CheckUpdate();
            }
            else if (r.Status == 401)
            {
                // Revoked is not Online, and failures isn't touched, so every later beat tries
                // check-in again with the same key.
                Set(ServerState.Revoked,
                    "This desktop was disconnected by the Selletec service. " +
                    "Contact support if you think this is a mistake.");
            }
            else
                SetOffline(r);
        }

        /// <summary>
        /// Pulls the boards from the server once an hour. The last list stays on screen if this
        /// fails - a replacement with nothing in it would be worse than a list that's a day old.
        /// </summary>
        private void RefreshBoards(string key)
        {
            const int Hour = 60 * 60;
            if (DateTime.UtcNow - boardsAt < TimeSpan.FromSeconds(Hour)) return;

            ApiResult r = Call("GET", "boards.php", key, null, HealthTimeoutMs, null);
            // A 200 that loads zero boards counts as a failed fetch.
            if (r.Status == 200 && BoardCatalog.Load(r.Body, true) > 0)
            {
                boardsAt = DateTime.UtcNow;
            }
            else
            {
                // Held off, rather than dropped, so the next pass asks again in five minutes
                // instead of on every beat.
                boardsAt = DateTime.UtcNow - TimeSpan.FromSeconds(Hour - 300);
            }
            // Raised on both paths, so the window re-reads the catalogue either way.
            Raise();
        }

        /// <summary>New install: this desktop just appears here. No login.</summary>
        private bool Register()
        {
            string body = "{\"kind\":\"desktop\",\"name\":" + json.Serialize(Environment.MachineName)
                        + ",\"platform\":" + json.Serialize(Platform())
                        + ",\"appVersion\":\"" + Version + "\"}";
            ApiResult r = Call("POST", "register.php", null, body, HealthTimeoutMs, null);
            // Only 201 counts as registered; any other success code falls through to SetOffline.
            if (r.Status == 201)
            {
                var res = json.Deserialize<Dictionary<string, object>>(r.Body);
                // Save writes only the DPAPI-protected form of this key.
                settings.Key = Convert.ToString(res["key"]);
                settings.Save();
                return true;
            }
            // Sign-ups closed is its own state, set without bumping the failure count.
            if (r.Status == 403)
                Set(ServerState.SignupsClosed, ErrorText(r) ?? "New sign-ups are paused right now.");
            else
                SetOffline(r);
            return false;
        }

        private void SetOffline(ApiResult r)
        {
            // Counted first, so while Online the third consecutive failure is the one that goes
            // Offline. A 503 goes at once, and when not Online every failure sets Offline.
            failures++;
            // One blip doesn't take the whole app away - three in a row does.
            if (State == ServerState.Online && failures < FailuresBeforeOffline && r.Status != 503)
                return;

            string message;
            // Status 0 is CallAt's value for no answer at all.
            if (r.Status == 0) message = "Can't reach the Obdavik. Check this PC's internet connection.";
            else if (r.Status == 503) message = ErrorText(r) ?? "The server is under maintenance.";
            else message = "The server answered with an error (" + r.Status + ").";
            Set(ServerState.Offline, message);
        }

        /// <summary>
        /// Raises Changed only when something actually changed. The heartbeat calls this far more
        /// often than a status ever moves, and re-rendering on every beat made the window
        /// blink. Still raised for every Online check, since the first Online check after a
        /// failure is what unlocks things.
        /// </summary>
        private void Set(ServerState s, string message)
        {
            bool changed = s != State || message != Message;
            State = s; Message = message;
            if (changed || s == ServerState.Online) Raise();
        }

        /// <summary>
        /// Copied to a local so a handler removed between the check and the call can't leave a null
        /// delegate to invoke.
        /// </summary>
        private void Raise() { Action handler = Changed; if (handler != null) handler(); }

        /// <summary>
        /// Runs one command against the server. The action name and parameters are fixed; nothing
        /// here builds a call out of strings that came in from the phone or out of the network.
        /// </summary>
        public ApiResult Action(string action, Dictionary<string, object> fields)
        {
            // A locked desktop gets a made-up 503 shaped like a server error, and no request is
            // sent.
            if (!Unlocked)
                return new ApiResult { Status = 503, Body = "{\"ok\":false,\"error\":\"The desktop app can't reach the Obdavik right now.\"}" };
            // Copied so adding "action" leaves the caller's dictionary untouched. Null fields
            // gives an empty object.
            Dictionary<string, object> call = fields == null
                ? new Dictionary<string, object>()
                : new Dictionary<string, object>(fields);
            // Set after copying, so an "action" key inside fields is overwritten by the argument.
            call["action"] = action;
            ApiResult r = Call("POST", "relay.php", settings.Key, json.Serialize(call), 30000, null);
            // Status 0 means no answer, so a check is queued to let the lock state catch up
            // without waiting for the timer.
            if (r.Status == 0) CheckNow();
            return r;
        }

        /// <summary>Account, plans, wallet and compiling, for the linked desktop IDE.</summary>
        public ApiResult AppPost(string path, Dictionary<string, object> fields, int timeoutMs)
        {
            if (!Unlocked)
                return new ApiResult { Status = 503, Body = "{\"ok\":false,\"error\":\"The desktop app can't reach the Obdavik right now.\"}" };
            if (path == null || !Allowed.Contains(path))
                return new ApiResult { Status = 403, Body = "{\"ok\":false,\"error\":\"Not allowed through the desktop.\"}" };
            return Call("POST", path, settings.Key, json.Serialize(fields), timeoutMs, null);
        }

        /// <summary>
        /// Pulls a shop image through the desktop, so the page gets the bytes themselves.
        /// Only names that could have come from shop-img.php make it through; everything else
        /// gets a 400 without a request ever being sent.
        /// </summary>
        public BinaryResult AppImage(string file, string size)
        {
            if (!Unlocked)
                return new BinaryResult { Status = 503 };
            // The name must be exactly 32 lowercase hex characters plus one of three extensions.
            // With no '/', '?', '&' or '..' allowed, nothing more can be added to the URL.
            if (file == null || !Regex.IsMatch(file, @"^[0-9a-f]{32}\.(jpg|png|webp)$")
                || (size != "" && size != "m" && size != "s"))
                return new BinaryResult { Status = 400 };

            try
            {
                string u = settings.ServerUrl.TrimEnd('/');
                var req = (HttpWebRequest)WebRequest.Create(u + "/shop-img.php?f=" + file
                    + (size != "" ? "&s=" + size : ""));
                req.Method = "GET";
                // A pane waiting on a dead connection should give way rather than hang.
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.UserAgent = "Selletec-Desktop/" + Version;
                using (var r = (HttpWebResponse)req.GetResponse())
                using (Stream s = r.GetResponseStream())
                using (var m = new MemoryStream())
                {
                    byte[] buf = new byte[81920];
                    int n;
                    // Stops reading once more than 3 MiB (3,145,728 bytes) is held. The last chunk
                    // read can add up to 81,920 bytes beyond that.
                    while ((n = s.Read(buf, 0, buf.Length)) > 0 && m.Length <= 3 * 1024 * 1024)
                        m.Write(buf, 0, n);
                    return new BinaryResult { Status = (int)r.StatusCode, Bytes = m.ToArray(), Type = r.ContentType };
                }
            }
            catch (WebException e)
            {
                // A null response is fine in a using block and gives status 0.
                using (var r = e.Response as HttpWebResponse)
                    return new BinaryResult { Status = r != null ? (int)r.StatusCode : 0 };
            }
        }

        public ApiResult AppGet(string path, int timeoutMs)
        {
            if (!Unlocked)
                return new ApiResult { Status = 503, Body = "{\"ok\":false,\"error\":\"The desktop app can't reach the Obdavik right now.\"}" };
            if (path == null || !Allowed.Contains(path))
                return new ApiResult { Status = 403, Body = "{\"ok\":false,\"error\":\"Not allowed through the desktop.\"}" };
            return Call("GET", path, settings.Key, null, timeoutMs, null);
        }

        /// <summary>
        /// Streams the assistant through the server. The server replies with ndjson - one
        /// object per line - read as it arrives so thinking and the answer show up live.
        /// </summary>
        public ApiResult AppStream(string path, Dictionary<string, object> fields, Action<string> onLine)
        {
            // The Unlocked and path checks happen in Relay, with the desktop's own key as the
            // credential.
            return Relay("POST", path, settings.Key, json.Serialize(fields), onLine);
        }

        /// <summary>
        /// The same relay as above, but with the caller's own credentials - a phone paired with
        /// the desktop, rather than the desktop's machine key. The caller names its own method
        /// and its own body, and the desktop only forwards one of its allowed paths.
        /// `onLine` makes the reply stream through as it arrives instead of arriving in one
        /// piece at the end. The timeout is longer for it, because a long answer is still a
        /// connection doing real work rather than a stalled one.
        /// </summary>
        public ApiResult Relay(string method, string path, string phoneKey, string body, Action<string> onLine = null)
        {
            if (!Unlocked)
                return new ApiResult { Status = 503, Body = "{\"ok\":false,\"error\":\"The desktop app can't reach the Obdavik right now.\"}" };
            // Only GET and POST pass; any other method is refused like an unlisted path.
            if (path == null || !Allowed.Contains(path) ||
                (method != "GET" && method != "POST"))
                return new ApiResult { Status = 403, Body = "{\"ok\":false,\"error\":\"Not allowed through the desktop.\"}" };

            // Streaming gets 11 minutes and the rest 5 (300,000 ms). The limit covers both the
            // wait for a response and each read.
            ApiResult r = Call(method, path, phoneKey, body, onLine != null ? 11 * 60 * 1000 : 300000, onLine);
            if (r.Status == 0) CheckNow();
            return r;
        }

        private ApiResult Call(string method, string path, string key, string body, int timeoutMs, Action<string> onLine = null)
        {
            return CallAt(settings.ServerUrl, method, path, key, body, timeoutMs, onLine);
        }

        private ApiResult CallAt(string baseUrl, string method, string path, string key, string body, int timeoutMs, Action<string> onLine = null)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + "/" + path);
                req.Method = method;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.KeepAlive = true;
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // Bot protection on a host may challenge any request that presents itself with
                // an identity string it doesn't recognise - including the .NET default.
                req.UserAgent = "Selletec-Desktop/" + Version;
                // No key means no header, as for registration and the settings test.
                if (key != null) req.Headers["X-Bridge-Key"] = key;
                // A body is never written for GET or HEAD, since HttpWebRequest won't send one
                // with those methods.
                if (body != null && method != "GET" && method != "HEAD")
                {
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json";
                    req.ContentLength = b.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                }

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // Streams only when a callback is given and the reply says ndjson. Otherwise
                    // the callback is never called and the body is read whole.
                    if (onLine != null && (resp.ContentType ?? "").Contains("ndjson"))
                        return new ApiResult { Status = (int)resp.StatusCode, Body = ReadLines(resp, onLine) };
                    return new ApiResult { Status = (int)resp.StatusCode, Body = ReadAll(resp) };
                }
            }
            catch (WebException e)
            {
                // HTTP error statuses arrive as a WebException carrying the response. Its body is
                // kept so ErrorText can read the server's message.
                var r = e.Response as HttpWebResponse;
                if (r != null)
                    using (r) return new ApiResult { Status = (int)r.StatusCode, Body = ReadAll(r) };
                return new ApiResult { Status = 0, Body = "{\"ok\":false,\"error\":\"Can't reach the server.\"}" };
            }
            catch (Exception) { return new ApiResult { Status = 0, Body = "{\"ok\":false,\"error\":\"Can't reach the server.\"}" }; }
        }

        /// <summary>
        /// Reads a streamed (ndjson) response line by line, calling `onLine` for every line as it
        /// arrives - and returns everything read, for whatever the caller does afterwards.
        /// </summary>
        private static string ReadLines(HttpWebResponse r, Action<string> onLine)
        {
            var sb = new StringBuilder();
            using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            {
                string l;
                while ((l = s.ReadLine()) != null)
                {
                    // Blank lines are neither passed on nor kept.
                    if (l.Length == 0) continue;
                    sb.Append(l).Append('\n');
                    // A handler that throws doesn't cut off the rest of the stream.
                    try { onLine(l); } catch { }
                }
            }
            return sb.ToString();
        }

        private static string ReadAll(HttpWebResponse r)
        {
            using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return s.ReadToEnd();
        }

        private string ErrorText(ApiResult r)
        {
            try
            {
                var reply = json.Deserialize<Dictionary<string, object>>(r.Body);
                if (reply == null || !reply.ContainsKey("error")) return null;
                string s = Convert.ToString(reply["error"]);
                // Drop any link the message carries - it's for operators.
                if (s != null && (s.Contains("http://") || s.Contains("https://")))
                    return "The server reported a problem. Please try again.";
                return s;
            }
            catch { return null; }
        }

        private static string Platform()
        {
            try
            {
                // A missing key leaves k null; the resulting exception lands in the catch and
                // gives "Windows".
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string name = Convert.ToString(k.GetValue("ProductName"));
                    // An unparsable build number stays 0.
                    int build; int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out build);
                    // ProductName still reads "Windows 10" on Windows 11, so build 22000 or later
                    // is renamed. e.g. "Windows 10 Pro" at build 22631 becomes "Windows 11 Pro
                    // (build 22631)".
                    if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    return name + " (build " + build + ")";
                }
            }
            catch { return "Windows"; }
        }
    }
}
