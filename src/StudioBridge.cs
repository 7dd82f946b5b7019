using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelneLix
{
    // Carries Studio's page messages to the app and back. The page sends JSON
    // text {type, id?, ...}; each answer is posted as {type, id, ...} with the
    // same type and id, and pushes (env, boards, serial) carry no id. StudioForm
    // hands in every part of the app the page may reach, as the members below.
    public class StudioBridge
    {
        // Cli.ReadSketch's rule for the files of a sketch folder: top-level files
        // with a name the build server accepts, 20 at most.
        static readonly Regex SketchFile = new Regex(@"^[A-Za-z0-9_\-]{1,40}\.(ino|h|hpp|c|cpp)$", RegexOptions.IgnoreCase);
        const int MaxFiles = 20, MaxRecent = 10;

        readonly Action<Dictionary<string, object>> post;
        readonly SerialBridge serial;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        readonly object gate = new object();

        public Func<bool> Unlocked;
        public Func<string> ServerMessage;
        public Func<string, bool> Allows;
        public Func<string, string, Dictionary<string, object>, ApiResult> Call;
        public Func<string, Dictionary<string, object>, Action<string>, ApiResult> Stream;
        public Func<List<PcBoard>> Boards;
        public Func<string, bool> PortInUse;
        public Action<bool, string> Working;
        public Func<List<PcBoard>, PcBoard> PickPort;
        public Func<string, string> PickFolder;
        public Func<List<string>> RecentLoad;
        public Action<List<string>> RecentSave;
        public Func<string, long, IList<string>, bool> ConfirmDownload;
        public Func<string> WebsiteUrl;
        public Func<string> ServerUrl;
        public Action<string> OpenInBrowser;
        public Func<string, string, BinaryResult> FetchStoreImage;
        public readonly WifiBoards WifiBoards = new WifiBoards();
        // Offline build packs are unpacked here, one folder each: where IspBurner's
        // BossacExe, DfuUtilExe and StLinkExe look for their tools.
        public string Toolchains = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "selletec", "toolchains");

        string folder;      // the open project folder; files are read and written only in it
        PcBoard picked;     // the board PickPort chose: Studio's uploads and serial monitor use it
        string held;        // the port an upload holds through Working
        volatile bool closed, stopSignIn;
        volatile HttpWebRequest download;

        public StudioBridge(Action<Dictionary<string, object>> post, SerialBridge serial)
        {
            this.post = post;
            this.serial = serial;
            serial.LocalData += (sink, port, data) => { if (sink == SerialBridge.Studio) Post("serialData", null, "port", port, "data", Convert.ToBase64String(data)); };
            serial.LocalState += (sink, port, open, message) => { if (sink == SerialBridge.Studio) Post("serialState", null, "port", port, "open", open, "message", message); };
        }

        // The linked state and the page switches AdminState names.
        public void EnvChanged()
        {
            var allows = new Dictionary<string, object>();
            foreach (var f in new[] { AdminState.Code, AdminState.Builds, AdminState.Ai, AdminState.Terminal, AdminState.Programmers, AdminState.Pairing })
                allows[f] = Allows == null || Allows(f);
            Post("env", null, "unlocked", Unlocked != null && Unlocked(), "message", ServerMessage == null ? null : ServerMessage(),
                "websiteUrl", WebsiteUrl == null ? null : WebsiteUrl(), "serverUrl", ServerUrl == null ? null : ServerUrl(),
                "allows", allows);
        }

        public void BoardsChanged()
        {
            var rows = new List<object>();
            if (Boards != null) foreach (var b in Boards()) rows.Add(b.ToJson());
            Post("boards", null, "boards", rows);
        }

        // One message from the page. Work that waits on the server, a board or a
        // dialog runs on a pool thread, so the page's thread is never held.
        public void Handle(string text)
        {
            Dictionary<string, object> m;
            try { m = json.DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { return; }
            if (m == null) return;
            string type = Str(m, "type");
            object id;
            m.TryGetValue("id", out id);
            // A malformed message is answered, never thrown into the window.
            try { Dispatch(type, id, m); }
            catch (Exception e) { Post(type, id, "ok", false, "message", e.Message); }
        }

        void Dispatch(string type, object id, Dictionary<string, object> m)
        {
            switch (type)
            {
                case "env": EnvChanged(); break;
                case "boards": BoardsChanged(); break;
                case "targets": Post(type, id, "targets", Cli.BoardsData()); break;
                case "recent": Post(type, id, "folders", Recent()); break;
                case "openFolder": Work(type, id, () => OpenFolder(id, Str(m, "path"))); break;
                case "save":
                    string problem = Save(Obj(m, "files") as Dictionary<string, object>);
                    Post(type, id, "ok", problem == null, "message", problem);
                    break;
                case "call":
                    Work(type, id, () =>
                    {
                        var r = Call(Str(m, "method") ?? "POST", Str(m, "path"), Fields(m));
                        Post(type, id, "status", r.Status, "body", r.Body);
                    });
                    break;
                case "stream":
                    Work(type, id, () =>
                    {
                        var r = Stream(Str(m, "path"), Fields(m), line => Post("line", id, "line", line));
                        Post(type, id, "status", r.Status, "body", r.Body);
                    });
                    break;
                case "pickPort":
                    Work(type, id, () =>
                    {
                        var b = PickPort(Boards());
                        if (b != null) picked = b;
                        Post(type, id, "ok", b != null, "board", b == null ? null : b.ToJson());
                    });
                    break;
                case "upload": Work(type, id, () => Upload(id, m)); break;
                case "serialOpen":
                    // Only the board the person chose in PickPort.
                    var p = picked;
                    if (p == null || !p.Port.Equals(Str(m, "port"), StringComparison.OrdinalIgnoreCase))
                        Post("serialState", null, "port", Str(m, "port"), "open", false, "message", "Choose that board with Connect first.");
                    else serial.LocalOpen(SerialBridge.Studio, m);
                    break;
                case "serialSet": serial.LocalSet(SerialBridge.Studio, m); break;
                case "serialSend":
                    string trouble = serial.LocalSend(SerialBridge.Studio, Str(m, "port"), Convert.FromBase64String(Str(m, "data") ?? ""));
                    if (trouble != null) Post("serialState", null, "port", Str(m, "port"), "open", true, "message", trouble);
                    break;
                case "serialClose": serial.LocalClose(SerialBridge.Studio, Str(m, "port")); break;
                case "image":
                    Work(type, id, () =>
                    {
                        var r = FetchStoreImage(Str(m, "file"), Str(m, "size") ?? "");
                        Post(type, id, "status", r.Status, "mime", r.Type, "data", r.Bytes == null ? null : Convert.ToBase64String(r.Bytes));
                    });
                    break;
                case "open":
                    // Web links only: anything else handed to the shell could start a program.
                    Uri u;
                    if (Uri.TryCreate(Str(m, "url"), UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
                        OpenInBrowser(u.AbsoluteUri);
                    break;
                case "signIn": Work(type, id, () => SignIn(id, Str(m, "clientId"))); break;
                case "signInStop": stopSignIn = true; break;
                case "wifiConnect":
                    Work(type, id, () =>
                    {
                        string why = WifiBoards.Connect(Str(m, "host"));
                        Post(type, id, "ok", why == null, "message", why);
                    });
                    break;
                case "wifi":
                    Work(type, id, () =>
                    {
                        var r = WifiBoards.Request(Str(m, "host"), Str(m, "method") ?? "GET", Str(m, "path"), Str(m, "body"));
                        Post(type, id, "status", r.Status, "body", r.Body);
                    });
                    break;
                case "wifiDisconnect": WifiBoards.Disconnect(Str(m, "host")); Post(type, id, "ok", true); break;
                case "pack": Work(type, id, () => InstallPack(id, Obj(m, "pack") as Dictionary<string, object>)); break;
            }
        }

        // Studio closed: what it held is let go and what the page waited on ends.
        public void Closed()
        {
            closed = true;
            stopSignIn = true;
            var d = download;
            if (d != null) d.Abort();
            serial.DropLocal(SerialBridge.Studio);
            WifiBoards.Clear();
            picked = null;
        }

        // ---- the project folder ----

        List<string> Recent()
        {
            var list = RecentLoad == null ? null : RecentLoad();
            return (list ?? new List<string>()).Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxRecent).ToList();
        }

        // A folder from the recent list, or one the person picks in the dialog,
        // which starts at the newest recent folder still there.
        void OpenFolder(object id, string path)
        {
            var recent = Recent();
            if (path != null && !recent.Contains(path, StringComparer.OrdinalIgnoreCase))
                throw new UploadException("Open that folder with Open folder first.");
            if (path == null) path = PickFolder(recent.FirstOrDefault(Directory.Exists));
            if (path == null) { Post("openFolder", id, "ok", false, "cancelled", true); return; }
            var files = new Dictionary<string, string>();
            foreach (var f in new DirectoryInfo(path).GetFiles())
                if (SketchFile.IsMatch(f.Name)) files[f.Name] = File.ReadAllText(f.FullName);
            if (files.Count > MaxFiles) throw new UploadException("Too many sketch files in " + path + " (" + MaxFiles + " maximum).");
            folder = path;
            recent.RemoveAll(f => f.Equals(path, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, path);
            if (recent.Count > MaxRecent) recent.RemoveRange(MaxRecent, recent.Count - MaxRecent);
            if (RecentSave != null) RecentSave(recent);
            Post("openFolder", id, "ok", true, "path", path, "name", Path.GetFileName(path), "files", files, "recent", recent);
        }

        // Writes the page's files into the open folder. A name is a bare sketch
        // file name, so nothing can land outside it.
        string Save(Dictionary<string, object> files)
        {
            var dir = folder;
            if (dir == null) return "Open a folder first.";
            if (files == null) return "There is nothing to save.";
            foreach (var name in files.Keys)
                if (!SketchFile.IsMatch(name)) return "\"" + name + "\" isn't a sketch file name (letters, digits, _ and - in .ino/.h/.hpp/.c/.cpp).";
            var names = new HashSet<string>(Directory.GetFiles(dir).Select(Path.GetFileName).Where(n => SketchFile.IsMatch(n)), StringComparer.OrdinalIgnoreCase);
            names.UnionWith(files.Keys);
            if (names.Count > MaxFiles) return "A sketch folder holds " + MaxFiles + " files at most.";
            foreach (var kv in files) File.WriteAllText(Path.Combine(dir, kv.Key), Convert.ToString(kv.Value));
            return null;
        }

        // ---- upload to the chosen board ----

        void Upload(object id, Dictionary<string, object> m)
        {
            var device = picked;
            var board = BoardSpecs.Get(Str(m, "board"));
            if (device == null) throw new UploadException("Choose the board with Connect first.");
            if (board == null) throw new UploadException("This app doesn't know the board \"" + Str(m, "board") + "\".");
            if (!FlashManager.Fits(device, board))
                throw new UploadException("The device on " + device.Port + " was detected as " + device.Name + ", which can't take a " + board.Name + " build.");
            var firmware = Convert.FromBase64String(Str(m, "binary") ?? "");
            if (firmware.Length == 0) throw new UploadException("There is no firmware to upload - build first.");
            var problem = Cli.CheckFirmware(board, firmware);
            if (problem != null) throw new UploadException(problem);
            string port = device.Port;
            lock (gate)
            {
                if (closed || held != null || PortInUse(port))
                    throw new UploadException(port + " is busy - a phone, the serial monitor or another upload is using it.");
                held = port;
                Working(true, port);
            }
            OperationResult r;
            try
            {
                // An upload goes the CLI's way: FlashAdapters picks the adapter for the board.
                // Progress goes out when the stage or the whole percent changes.
                var last = "";
                r = PortFlasher.RunResult(board, port, firmware, pr =>
                {
                    int pct = pr.Total > 1 ? (int)(100L * pr.Done / pr.Total) : 0;
                    if (pr.Stage + pct.ToString() == last) return;
                    last = pr.Stage + pct.ToString();
                    Post("progress", id, "stage", pr.Stage.ToString(), "percent", pct);
                }, null);
            }
            finally { Release(); }
            // Answered once the port is free again, so the page may reopen its monitor at once.
            Post("upload", id, "ok", r.Ok, "status", r.Status, "code", r.Code, "message", r.Message,
                "chip", r.Chip, "verified", r.Verified, "verification", r.Verification);
        }

        // Hands the held port back once the upload has ended, even when Studio closed meanwhile.
        void Release()
        {
            lock (gate)
            {
                if (held == null) return;
                Working(false, held);
                held = null;
            }
        }

        // ---- Google sign-in, finished on the server ----

        void SignIn(object id, string clientId)
        {
            stopSignIn = false;
            GoogleCode code;
            try
            {
                code = GoogleLogin.SignIn(clientId, () => stopSignIn || closed, GoogleLogin.TimeoutMs,
                    (url, failed) => Post("signInLink", id, "url", url, "opened", failed == null));
            }
            catch (GoogleSignInException e) { Post("signIn", id, "ok", false, "cancelled", e.Cancelled, "message", e.Message); return; }
            var r = Call("POST", "oauth.php", new Dictionary<string, object> {
                { "code", code.Code }, { "redirectUri", code.RedirectUri },
                { "verifier", code.Verifier }, { "nonce", code.Nonce } });
            Post("signIn", id, "status", r.Status, "body", r.Body);
        }

        // ---- offline build packs ----

        // A pack the page was offered: {name, files:[{name, url, sha256, size}]}.
        // Nothing is fetched before ConfirmDownload says yes, nothing is kept
        // unless every file matches its SHA-256, and zips are unpacked with the
        // updater's rule for entry names.
        void InstallPack(object id, Dictionary<string, object> pack)
        {
            string name = pack == null ? null : Str(pack, "name");
            var files = pack == null ? null : Obj(pack, "files") as object[];
            if (name == null || !Regex.IsMatch(name, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$") || files == null || files.Length == 0)
                throw new UploadException("That build pack can't be installed: its description is incomplete.");
            var list = files.Select(o => (Dictionary<string, object>)o).ToList();
            var urls = new List<Uri>();
            long total = 0;
            foreach (var f in list)
            {
                Uri u;
                if (!Uri.TryCreate(Str(f, "url"), UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)
                    || !Regex.IsMatch(Str(f, "sha256") ?? "", "^[0-9a-fA-F]{64}$") || UpdatePackage.SafeTarget(Toolchains, Str(f, "name")) == null
                    || Convert.ToInt64(Obj(f, "size")) <= 0)
                    throw new UploadException("That build pack can't be installed: a file in it isn't described properly.");
                urls.Add(u);
                total += Convert.ToInt64(Obj(f, "size"));
            }
            if (!ConfirmDownload(name, total, urls.Select(u => u.Host).Distinct().ToList()))
            {
                Post("pack", id, "ok", false, "cancelled", true);
                return;
            }
            // Everything is put together in a folder beside the installed packs and
            // moved into place only once all of it passed.
            var stage = Path.Combine(Toolchains, ".download-" + Guid.NewGuid().ToString("N"));
            var outDir = Path.Combine(stage, "out");
            var dest = Path.Combine(Toolchains, name);
            Directory.CreateDirectory(outDir);
            try
            {
                long done = 0;
                int shown = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    string part = Path.Combine(stage, i + ".part"), fname = Str(list[i], "name");
                    long size = Convert.ToInt64(Obj(list[i], "size"));
                    // Progress goes out when the whole percent changes.
                    Fetch(urls[i], part, size, n =>
                    {
                        int pct = (int)(100 * (done + n) / total);
                        if (pct != shown) Post("packProgress", id, "done", done + n, "total", total);
                        shown = pct;
                    });
                    done += size;
                    if (!UpdatePackage.Sha256File(part).Equals(Str(list[i], "sha256"), StringComparison.OrdinalIgnoreCase))
                        throw new UploadException(fname + " doesn't match its SHA-256 fingerprint, so the pack was not installed.");
                    if (fname.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) Unzip(part, outDir);
                    else
                    {
                        var target = UpdatePackage.SafeTarget(outDir, fname);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Move(part, target);
                    }
                }
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                Directory.Move(outDir, dest);
            }
            finally { try { Directory.Delete(stage, true); } catch (Exception) { } }
            Post("pack", id, "ok", true, "path", dest);
        }

        // Reads at most the size the offer gave; Closed aborts the request.
        void Fetch(Uri url, string path, long size, Action<long> progress)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            download = req;
            try
            {
                if (closed) throw new UploadException("Studio closed, so the download stopped.");
                using (var r = req.GetResponse())
                using (var s = r.GetResponseStream())
                using (var o = File.Create(path))
                {
                    var buf = new byte[81920];
                    long n = 0;
                    int k;
                    while ((k = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        n += k;
                        if (n > size) throw new UploadException(url.AbsolutePath + " is larger than the pack said, so it was not installed.");
                        o.Write(buf, 0, k);
                        progress(n);
                    }
                }
            }
            catch (Exception)
            {
                if (closed) throw new UploadException("Studio closed, so the download stopped.");
                throw;
            }
            finally { download = null; }
        }

        static void Unzip(string zipPath, string root)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Every entry is checked before any is written.
                if (zip.Entries.Any(e => UpdatePackage.SafeTarget(root, e.FullName) == null))
                    throw new UploadException("The build pack has a file that would land outside its folder, so it was not installed.");
                foreach (var e in zip.Entries)
                {
                    var target = UpdatePackage.SafeTarget(root, e.FullName);
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                }
            }
        }

        // ---- helpers ----

        // Runs on a pool thread; a failure is answered to the page under the same type and id.
        void Work(string type, object id, Action work)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { work(); }
                catch (Exception e) { Post(type, id, "ok", false, "message", e.Message); }
            });
        }

        void Post(string type, object id, params object[] pairs)
        {
            var m = new Dictionary<string, object> { { "type", type } };
            if (id != null) m["id"] = id;
            for (int i = 0; i + 1 < pairs.Length; i += 2) m[(string)pairs[i]] = pairs[i + 1];
            post(m);
        }

        static Dictionary<string, object> Fields(Dictionary<string, object> m)
        {
            return Obj(m, "fields") as Dictionary<string, object>;
        }

        static object Obj(Dictionary<string, object> m, string k)
        {
            object v;
            return m.TryGetValue(k, out v) ? v : null;
        }

        static string Str(Dictionary<string, object> m, string k)
        {
            object v;
            return m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null;
        }
    }
}
