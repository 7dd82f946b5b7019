using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace BelneLix
{
    // The server's board list (boards.php), kept in a cache file so the names,
    // USB ids and upload details are there before the server answers, or
    // without it. The body is {"boards":[{id, name, protocol, uploadBaud,
    // signature, output, mcu, usb:[{vid, pid}]}]}, ids being FQBNs for
    // catalogue boards and the built-in ids for the built-ins' USB ids.
    public static class BoardCatalog
    {
        static readonly object gate = new object();
        static List<BoardSpec> boards = new List<BoardSpec>();
        static Dictionary<string, List<Dictionary<string, object>>> usb = new Dictionary<string, List<Dictionary<string, object>>>();

        static string CachePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Selletec", "boards.json");
            }
        }

        // The last list saved. A missing or damaged file leaves the list empty.
        public static void LoadCached()
        {
            try
            {
                if (File.Exists(CachePath)) Load(File.ReadAllText(CachePath), false);
            }
            catch (Exception) { }
        }

        // The number of boards taken from body; 0 leaves the list as it was.
        public static int Load(string body, bool save)
        {
            var list = new List<BoardSpec>();
            var ids = new Dictionary<string, List<Dictionary<string, object>>>();
            try
            {
                var doc = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.DeserializeObject(body) as Dictionary<string, object>;
                object rows;
                if (doc == null || !doc.TryGetValue("boards", out rows) || !(rows is object[])) return 0;
                foreach (var row in (object[])rows)
                {
                    var d = row as Dictionary<string, object>;
                    string id = d == null ? null : Text(d, "id");
                    if (string.IsNullOrEmpty(id) || ids.ContainsKey(id)) continue;
                    int baud = 0;
                    object b;
                    if (d.TryGetValue("uploadBaud", out b) && b != null) int.TryParse(b.ToString(), out baud);
                    var spec = new BoardSpec(id, Text(d, "name") ?? id, Text(d, "protocol"), baud,
                        Upper(Text(d, "signature")), Text(d, "output") ?? "hex");
                    spec.Mcu = Text(d, "mcu");
                    var pairs = new List<Dictionary<string, object>>();
                    object u;
                    if (d.TryGetValue("usb", out u) && u is object[])
                        foreach (var p in (object[])u)
                        {
                            var pd = p as Dictionary<string, object>;
                            string vid = pd == null ? null : Upper(Text(pd, "vid")), pid = pd == null ? null : Upper(Text(pd, "pid"));
                            if (vid != null && pid != null)
                                pairs.Add(new Dictionary<string, object> { { "vid", vid }, { "pid", pid } });
                        }
                    list.Add(spec);
                    ids[id] = pairs;
                }
            }
            catch (Exception) { return 0; }
            if (list.Count == 0) return 0;
            lock (gate)
            {
                boards = list;
                usb = ids;
                if (save)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                        File.WriteAllText(CachePath, body);
                    }
                    catch (Exception) { }
                }
            }
            return list.Count;
        }

        public static BoardSpec Get(string id)
        {
            if (id == null) return null;
            lock (gate) return boards.Find(b => b.Id == id);
        }

        public static IEnumerable<BoardSpec> All()
        {
            lock (gate) return new List<BoardSpec>(boards);
        }

        // The USB ids published for a board (upper-case hex), never null.
        public static List<Dictionary<string, object>> UsbFor(string id)
        {
            List<Dictionary<string, object>> pairs;
            lock (gate)
                if (id != null && usb.TryGetValue(id, out pairs)) return new List<Dictionary<string, object>>(pairs);
            return new List<Dictionary<string, object>>();
        }

        // The board whose published USB ids include vid/pid, or null.
        internal static string IdForUsb(string vid, string pid)
        {
            lock (gate)
                foreach (var b in boards)
                    foreach (var p in usb[b.Id])
                        if ((string)p["vid"] == vid && (string)p["pid"] == pid) return b.Id;
            return null;
        }

        static string Text(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }

        static string Upper(string s) { return s == null ? null : s.ToUpperInvariant(); }
    }
}
