using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelneLix
{
    // Carries Studio's page messages to the app and back. The page sends JSON
    // text {type, id?, ...}; each answer is posted as {type, id, ...} with the
    // same id, and pushes (env, boards, serial) carry no id. StudioForm hands in
    // every part of the app the page may reach, as the members below.
    public class StudioBridge
    {
        readonly Action<Dictionary<string, object>> post;
        readonly SerialBridge serial;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };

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

        public StudioBridge(Action<Dictionary<string, object>> post, SerialBridge serial)
        {
            this.post = post;
            this.serial = serial;
            serial.LocalData += (sink, port, data) => { if (sink == "studio") Post("serialData", null, "port", port, "data", Convert.ToBase64String(data)); };
            serial.LocalState += (sink, port, open, message) => { if (sink == "studio") Post("serialState", null, "port", port, "open", open, "message", message); };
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

        // One message from the page. Work that waits on the server or a dialog
        // runs on a pool thread, so the page's thread is never held.
        public void Handle(string text)
        {
            Dictionary<string, object> m;
            try { m = json.DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { return; }
            if (m == null) return;
            string type = Str(m, "type");
            object id;
            m.TryGetValue("id", out id);
            switch (type)
            {
                case "env": EnvChanged(); break;
                case "boards": BoardsChanged(); break;
                case "call":
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        var r = Call(Str(m, "method") ?? "POST", Str(m, "path"), Fields(m));
                        Post("call", id, "status", r.Status, "body", r.Body);
                    });
                    break;
                case "stream":
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        var r = Stream(Str(m, "path"), Fields(m), line => Post("line", id, "line", line));
                        Post("stream", id, "status", r.Status, "body", r.Body);
                    });
                    break;
                case "serialOpen": serial.LocalOpen("studio", m); break;
                case "serialSet": serial.LocalSet("studio", m); break;
                case "serialSend":
                    string trouble = serial.LocalSend("studio", Str(m, "port"), Convert.FromBase64String(Str(m, "data") ?? ""));
                    if (trouble != null) Post("serialState", null, "port", Str(m, "port"), "open", true, "message", trouble);
                    break;
                case "serialClose": serial.LocalClose("studio", Str(m, "port")); break;
            }
        }

        // Studio closed: what it held is let go.
        public void Closed()
        {
            serial.DropLocal("studio");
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
            object f;
            return m.TryGetValue("fields", out f) ? f as Dictionary<string, object> : null;
        }

        static string Str(Dictionary<string, object> m, string k)
        {
            object v;
            return m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : null;
        }
    }

    // Boards Studio reaches over the local network. A board is driven only
    // after the person trusted its host (ConfirmTrust), once per host.
    public class WifiBoards
    {
        public Func<string, bool> ConfirmTrust;
    }
}
