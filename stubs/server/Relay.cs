// A stand-in for the Selletec server: relay.php, the actions a desktop and a phone post with their
// own key (X-Bridge-Key) as {"action": ..., fields}.
//
// Desktop (GAPS.md 3.2, as ObdaVik.cs WanSerial and IspBurner read them):
//   bootloaders                      -> {boards:[{id, name, chipName, chip, hint, file, size, start, end, fuses, available}]}
//   bootloader_data {board}          -> {name, installer:"isp", chip, chipName, hex, sha256, start, end, fuses, board};
//                                       404 unknown, 422 when the image doesn't fit the chip
//   boards {boards:[{port, name, boardId}]}      the desktop's plugged-in boards, kept for phones
//   serial_sessions                  -> {sessions:[{reference, port, from}]} the phones' requests not yet claimed
//   serial_claim {reference}         -> {session:{port, baud, dtr, rts, key, keyMode, phoneId}}; 404 unknown
//   serial_io {reference, ack, push:[{seq, blob}]}
//                                    -> {status:"open"|"closed", message, stored, baud, dtr, rts, chunks:[{seq, blob}]}
//                                       chunks are the phone's, seq > ack; 404 unknown
//   serial_close {reference, message?}
//
// Phone (for an internet serial session on a desktop; blobs are opaque sealed chunks, base64):
//   phone_desktops                   -> {desktops:[{id, name, boards:[{port, name, boardId}], seen}]} desktops that
//                                       reported boards in the last 2 minutes
//   phone_serial_open {desktop?, port, baud?, dtr?, rts?, key, keyMode?, phoneId?}
//                                    -> {reference}. desktop is an id from phone_desktops; without it, the one
//                                       desktop that reported the port. key is base64 of 32 bytes, or with
//                                       keyMode "sealed" a SerialCrypto blob under the phone's LAN key.
//   phone_serial_io {reference, ack, push:[{seq, blob}], baud?, dtr?, rts?}
//                                    -> {status:"pending"|"open"|"closed", message, stored, written, chunks:[{seq, blob}]}
//                                       chunks are the board's (from the desktop), seq > ack; written is the
//                                       last phone seq the desktop wrote to the board; baud/dtr/rts change the port.
//   phone_serial_close {reference, message?}
// Each side's queue holds at most 256 chunks; "stored" says how many of a push were kept.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelletecStandIn
{
    public class SerialSession
    {
        public string Reference, DesktopId, PhoneId, PhoneName, Port, Key, KeyMode, PhoneKeyId, Status = "pending", Message;
        public int Baud = 115200;
        public bool Dtr, Rts;
        public int DesktopAck = -1;                      // last phone seq the desktop wrote to the board
        public int PhoneAck = -1;                        // last board seq the phone has
        public long Touched = Server.Now();
        public List<KeyValuePair<int, string>> Up = new List<KeyValuePair<int, string>>();    // phone -> board
        public List<KeyValuePair<int, string>> Down = new List<KeyValuePair<int, string>>();  // board -> phone
    }

    public partial class Server
    {
        const int QueueMax = 256;
        readonly Dictionary<string, SerialSession> sessions = new Dictionary<string, SerialSession>();
        readonly Dictionary<string, KeyValuePair<long, object>> reported = new Dictionary<string, KeyValuePair<long, object>>();

        Reply Relay(Call c)
        {
            string action = Str(c.Body, "action");
            lock (gate)
            {
                // Sessions closed or left alone for 10 minutes are forgotten.
                foreach (var old in sessions.Values.Where(s => Now() - s.Touched > 600).ToList()) sessions.Remove(old.Reference);
            }
            switch (action)
            {
                case "bootloaders":
                    // The built-in ids only: IspBurner takes no FQBN as a board id.
                    return Ok(D("boards", Work.Catalogue().Where(b => !b.Id.Contains(":")).Select(b => Work.Bootloader(b, false))
                        .Where(b => b != null).Cast<object>().ToList()));
                case "bootloader_data":
                    var row = Work.Find(Str(c.Body, "board"));
                    var data = row == null ? null : Work.Bootloader(row, true);
                    if (data == null) return Error(404, "unknown_board", "This server has no bootloader image for \"" + Str(c.Body, "board") + "\".");
                    if (!true.Equals(data["available"])) return Error(422, "unusable_bootloader", "The " + row.Name + " bootloader here can't be burned: " + data["hint"] + ".");
                    return Ok(data);
                case "boards":
                    lock (gate) reported[c.Device.Id] = new KeyValuePair<long, object>(Now(), c.Body.ContainsKey("boards") ? c.Body["boards"] : new object[0]);
                    return Ok(D());
                case "serial_sessions":
                    lock (gate)
                        return Ok(D("sessions", sessions.Values.Where(s => s.DesktopId == c.Device.Id && s.Status == "pending")
                            .Select(s => (object)D("reference", s.Reference, "port", s.Port, "from", s.PhoneName)).ToList()));
                case "serial_claim":
                case "serial_io":
                case "serial_close":
                    return Desktop(c, action);
                case "phone_desktops":
                    lock (gate)
                        return Ok(D("desktops", reported.Where(r => Now() - r.Value.Key < 120)
                            .Select(r => (object)D("id", r.Key, "name", state.Devices.Where(d => d.Id == r.Key).Select(d => d.Name).FirstOrDefault(),
                                "boards", r.Value.Value, "seen", Now() - r.Value.Key)).ToList()));
                case "phone_serial_open":
                    return PhoneOpen(c);
                case "phone_serial_io":
                case "phone_serial_close":
                    return Phone(c, action);
                default:
                    return Error(400, "bad_request", "relay.php has no action \"" + action + "\".");
            }
        }

        Reply Desktop(Call c, string action)
        {
            lock (gate)
            {
                SerialSession s;
                if (!sessions.TryGetValue(Str(c.Body, "reference") ?? "", out s) || s.DesktopId != c.Device.Id)
                    return Error(404, "unknown_session", "No such serial session for this desktop.");
                s.Touched = Now();
                if (action == "serial_claim")
                {
                    if (s.Status != "pending") return Error(409, "claimed", "That session was already claimed or closed.");
                    s.Status = "open";
                    return Ok(D("session", D("port", s.Port, "baud", s.Baud, "dtr", s.Dtr, "rts", s.Rts, "key", s.Key,
                        "keyMode", s.KeyMode, "phoneId", s.PhoneId)));
                }
                if (action == "serial_close")
                {
                    if (s.Status != "closed") { s.Status = "closed"; s.Message = Str(c.Body, "message") ?? "The desktop closed the session."; }
                    return Ok(D());
                }
                int ack = Int(c.Body, "ack", -1);
                s.DesktopAck = Math.Max(s.DesktopAck, ack);
                s.Up.RemoveAll(p => p.Key <= ack);
                int stored = Take(s.Down, c.Body, s.PhoneAck);
                return Ok(D("status", s.Status, "message", s.Message, "stored", stored, "baud", s.Baud, "dtr", s.Dtr, "rts", s.Rts,
                    "chunks", s.Up.Select(p => (object)D("seq", p.Key, "blob", p.Value)).ToList()));
            }
        }

        Reply PhoneOpen(Call c)
        {
            string port = Str(c.Body, "port"), desktop = Str(c.Body, "desktop"), key = Str(c.Body, "key");
            if (string.IsNullOrEmpty(port) || string.IsNullOrEmpty(key)) return Error(400, "bad_request", "phone_serial_open needs port and key.");
            int baud = Int(c.Body, "baud", 115200);
            if (baud < 300 || baud > 4000000) return Error(400, "bad_request", "That baud rate isn't supported.");
            lock (gate)
            {
                if (desktop == null)
                {
                    var having = reported.Where(r => Now() - r.Value.Key < 120 && (r.Value.Value as object[] ?? new object[0])
                        .Any(b => string.Equals(Str(b as Dictionary<string, object>, "port"), port, StringComparison.OrdinalIgnoreCase))).ToList();
                    if (having.Count != 1)
                        return Error(having.Count == 0 ? 404 : 409, "no_desktop", having.Count == 0 ? "No desktop reports " + port + " right now."
                            : "More than one desktop reports " + port + " - say which (phone_desktops lists them).");
                    desktop = having[0].Key;
                }
                if (!state.Devices.Any(d => d.Id == desktop && d.Kind == "desktop")) return Error(404, "no_desktop", "No desktop \"" + desktop + "\" here.");
                var s = new SerialSession
                {
                    Reference = Token(12), DesktopId = desktop, PhoneKeyId = c.Device.Id, PhoneId = Str(c.Body, "phoneId") ?? c.Device.Id,
                    PhoneName = c.Device.Name, Port = port.ToUpperInvariant(), Baud = baud, Dtr = Bool(c.Body, "dtr", false), Rts = Bool(c.Body, "rts", false),
                    Key = key, KeyMode = Str(c.Body, "keyMode")
                };
                sessions[s.Reference] = s;
                return Ok(D("reference", s.Reference, "desktop", desktop));
            }
        }

        Reply Phone(Call c, string action)
        {
            lock (gate)
            {
                SerialSession s;
                if (!sessions.TryGetValue(Str(c.Body, "reference") ?? "", out s) || s.PhoneKeyId != c.Device.Id)
                    return Error(404, "unknown_session", "No such serial session for this phone.");
                s.Touched = Now();
                if (action == "phone_serial_close")
                {
                    if (s.Status != "closed") { s.Status = "closed"; s.Message = Str(c.Body, "message") ?? "The phone closed the session."; }
                    return Ok(D());
                }
                int ack = Int(c.Body, "ack", -1);
                s.PhoneAck = Math.Max(s.PhoneAck, ack);
                s.Down.RemoveAll(p => p.Key <= ack);
                int baud = Int(c.Body, "baud", s.Baud);
                if (baud >= 300 && baud <= 4000000) s.Baud = baud;
                s.Dtr = Bool(c.Body, "dtr", s.Dtr);
                s.Rts = Bool(c.Body, "rts", s.Rts);
                int stored = s.Status == "closed" ? 0 : Take(s.Up, c.Body, s.DesktopAck);
                return Ok(D("status", s.Status, "message", s.Message, "stored", stored, "written", s.DesktopAck,
                    "chunks", s.Down.Select(p => (object)D("seq", p.Key, "blob", p.Value)).ToList()));
            }
        }

        // Appends a push's chunks in order until the queue is full; returns how many were kept. A chunk
        // the other side already has (seq <= its ack) or the queue holds counts as kept, not again.
        static int Take(List<KeyValuePair<int, string>> queue, Dictionary<string, object> body, int acked)
        {
            var push = body.ContainsKey("push") ? body["push"] as object[] : null;
            int stored = 0;
            if (push == null) return 0;
            foreach (Dictionary<string, object> p in push.OfType<Dictionary<string, object>>())
            {
                if (queue.Count >= QueueMax) break;
                int seq = Int(p, "seq", -1);
                if (seq > acked && !queue.Any(q => q.Key == seq)) queue.Add(new KeyValuePair<int, string>(seq, Str(p, "blob") ?? ""));
                stored++;
            }
            return stored;
        }
    }
}
