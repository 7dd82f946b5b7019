// Stand-in for the Selletec phone app: a serial session on a desktop over the internet, through
// the server's relay.php phone actions (stubs/server/Relay.cs): phone_desktops, phone_serial_open,
// phone_serial_io, phone_serial_close. The phone picks a random 32-byte session key and hands it to
// the server plain (base64) or, with --sealed-key, sealed under its LAN key so only the desktop it
// paired with can read it; every chunk both ways is sealed under the session key.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SelletecPhone
{
    static class Wan
    {
        public static int Run(string port)
        {
            string url = Phone.O("--server") ?? Phone.St("serverUrl"), key = Phone.St("serverKey");
            if (url == null || key == null) return Phone.Fail("no server key: run register first");
            Func<string, Dictionary<string, object>, Dictionary<string, object>> call = (action, f) =>
            {
                f["action"] = action;
                var r = Phone.Http(url, "relay.php", key, Phone.Ser(f));
                var j = Phone.Parse(r.Item2) ?? new Dictionary<string, object>();
                j["httpStatus"] = r.Item1;
                return j;
            };
            Console.WriteLine("< desktops " + Phone.Show(call("phone_desktops", new Dictionary<string, object>())["desktops"]));

            var session = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(session);
            bool sealedKey = Phone.Has("--sealed-key");
            if (sealedKey && Phone.LanKey() == null) return Phone.Fail("--sealed-key needs a paired phone");
            var open = new Dictionary<string, object> { { "port", port }, { "baud", Phone.N("--baud", 115200) }, { "dtr", true }, { "rts", true },
                { "phoneId", Phone.St("phoneId") }, { "keyMode", sealedKey ? "sealed" : "plain" },
                { "key", Convert.ToBase64String(sealedKey ? Envelope.Seal(session, Phone.LanKey()) : session) } };
            if (Phone.O("--desktop") != null) open["desktop"] = Phone.O("--desktop");
            var o = call("phone_serial_open", open);
            var reference = Phone.S(o, "reference");
            Console.WriteLine("< open " + Phone.Show(o));
            if (reference == null) return 1;

            var up = new List<KeyValuePair<int, string>>();
            int upSeq = 0, downAck = -1, written = -1;
            string status = null;
            bool closing = false;
            var sends = new Queue<string>(Phone.All("--send"));
            DateTime end = DateTime.MaxValue, giveUp = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                if (status == "open" && sends.Count > 0 && written >= upSeq - 1)
                {
                    // One line at a time, each once the one before has reached the board.
                    var line = sends.Dequeue();
                    up.Add(new KeyValuePair<int, string>(upSeq++, Convert.ToBase64String(Envelope.Seal(Encoding.UTF8.GetBytes(line + "\n"), session))));
                    Console.WriteLine("> " + line);
                }
                var io = new Dictionary<string, object> { { "reference", reference }, { "ack", downAck },
                    { "push", up.Select(p => (object)new Dictionary<string, object> { { "seq", p.Key }, { "blob", p.Value } }).ToList() } };
                // A new speed only once every line has reached the board at the old one.
                if (status == "open" && sends.Count == 0 && written >= upSeq - 1 && Phone.O("--set-baud") != null) io["baud"] = Phone.N("--set-baud", 115200);
                var r = call(closing ? "phone_serial_close" : "phone_serial_io", io);
                if (closing) { Console.WriteLine("> closed the session"); closing = false; end = DateTime.MinValue; continue; }
                if (Phone.S(r, "httpStatus") != "200") { Console.WriteLine("< " + Phone.Show(r)); return 1; }
                int stored; int.TryParse(Phone.S(r, "stored"), out stored);
                up.RemoveRange(0, Math.Min(stored, up.Count));
                int w; if (int.TryParse(Phone.S(r, "written"), out w) && w != written) { written = w; Console.WriteLine("< the board has line(s) up to seq " + w); }
                foreach (Dictionary<string, object> c in (r.ContainsKey("chunks") ? (IEnumerable)r["chunks"] : new object[0]))
                {
                    int seq = int.Parse(Phone.S(c, "seq"));
                    if (seq <= downAck) continue;
                    var data = Envelope.Open(Convert.FromBase64String(Phone.S(c, "blob")), session);
                    Console.WriteLine("< board: " + (data == null ? "(a chunk that doesn't open)" : Phone.Ser(Encoding.UTF8.GetString(data))));
                    downAck = seq;
                }
                if (Phone.S(r, "status") != status)
                {
                    status = Phone.S(r, "status");
                    Console.WriteLine("< session " + status + (Phone.S(r, "message") == null ? "" : ": " + Phone.S(r, "message")));
                    if (status == "closed") return end == DateTime.MinValue ? 0 : 1;
                }
                // --seconds counts from when the last line reached the board.
                if (status == "open" && end == DateTime.MaxValue && sends.Count == 0 && written >= upSeq - 1) end = DateTime.UtcNow.AddSeconds(Phone.N("--seconds", 20));
                if (status == "pending" && DateTime.UtcNow > giveUp) return Phone.Fail("no desktop claimed the session");
                if (DateTime.UtcNow > end && end != DateTime.MinValue) closing = true;
                Thread.Sleep(1000);
            }
        }
    }
}
