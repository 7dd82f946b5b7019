using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BelneLix
{
    // Boards Studio reaches over the local network by their address (with an
    // optional port). A board is driven only after the person trusted its host
    // (ConfirmTrust), asked once per host until the page disconnects it or
    // Studio closes; then the page's requests are passed to it over HTTP.
    public class WifiBoards
    {
        public Func<string, bool> ConfirmTrust;

        // The answer given for each host, yes or no, kept until it is disconnected.
        readonly Dictionary<string, bool> answers = new Dictionary<string, bool>();

        // Null once the page may drive the board at host; otherwise why not.
        public string Connect(string host)
        {
            bool yes;
            lock (answers)
                if (answers.TryGetValue(host, out yes)) return yes ? null : Refused(host);
            // The dialog is asked without the lock held: it runs on the window's
            // thread, which may need the lock meanwhile (Clear on close).
            yes = ConfirmTrust != null && ConfirmTrust(host);
            lock (answers) answers[host] = yes;
            return yes ? null : Refused(host);
        }

        public void Disconnect(string host)
        {
            lock (answers) answers.Remove(host ?? "");
        }

        public void Clear()
        {
            lock (answers) answers.Clear();
        }

        // One request to a trusted board; its status and body come back as they are.
        public ApiResult Request(string host, string method, string path, string body)
        {
            bool yes;
            lock (answers) answers.TryGetValue(host ?? "", out yes);
            if (!yes) return Answer(403, "Connect to the board at " + host + " first.");
            Uri u;
            // The path can't name another host (no "//x", no "@").
            if ((method != "GET" && method != "POST") || path == null || !path.StartsWith("/") || path.StartsWith("//")
                || !Uri.TryCreate("http://" + host + path, UriKind.Absolute, out u) || u.Authority != new Uri("http://" + host).Authority)
                return Answer(400, "That isn't a request Studio can pass to a board.");
            var req = (HttpWebRequest)WebRequest.Create(u);
            req.Method = method;
            req.Proxy = null;                 // a board on the LAN is reached directly
            req.AllowAutoRedirect = false;    // and never sends Studio anywhere else
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            try
            {
                if (method == "POST")
                {
                    var bytes = Encoding.UTF8.GetBytes(body ?? "");
                    req.ContentType = "application/json";
                    using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                }
                using (var r = (HttpWebResponse)req.GetResponse()) return Read(r);
            }
            catch (WebException e)
            {
                var r = e.Response as HttpWebResponse;
                if (r == null) return Answer(0, "The board at " + host + " didn't answer.");
                using (r) return Read(r);
            }
        }

        static ApiResult Read(HttpWebResponse r)
        {
            using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return new ApiResult { Status = (int)r.StatusCode, Body = s.ReadToEnd() };
        }

        static ApiResult Answer(int status, string error)
        {
            var body = new Dictionary<string, object> { { "ok", false }, { "error", error } };
            return new ApiResult { Status = status, Body = new JavaScriptSerializer().Serialize(body) };
        }

        static string Refused(string host) { return "You didn't let Studio control the board at " + host + "."; }
    }
}
