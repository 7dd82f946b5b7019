using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/*
 * Flashing a board with the firmware built on the phone, over the cable.
 *
 *   phone                pairing              this computer
 *   -----                -------              -------------
 *   flashRequest  ------------------------->  checks the firmware, the port and
 *                                             asks this person - or goes ahead if
 *                                             the phone is already trusted
 *                <------------------------    flashState (waiting_confirm/flashing/failed/done)
 *
 * Only one upload runs at a time.
 */
namespace BelneLix {
    /// <summary>
    /// Holds at most one upload at a time: current is claimed under gate in Submit and released in
    /// Run's finally, and every other phone is turned away while it is held.
    /// </summary>
    public class FlashManager {

        // A build is a few KB to a few hundred KB. Anything bigger isn't a
        // build, and a request can't be allowed to tie the process up deciding.
        public const int MaxBytes = 3000000;
        public const int MaxBytesBin = 16000000;
        public const int ConfirmSeconds = 60;

        /// <summary>
        /// Guards current and each request's Status, Percent and Message, which the runner thread,
        /// the prompt and the window all read or write.
        /// </summary>
        private readonly object gate = new object();
        private readonly Func<string, bool> isTrusted;
        private readonly Func<List<PcBoard>> detected;
        private readonly Action<string, Dictionary<string, object>> send;
        private readonly Action<string, string, bool, int, string> log;

        /// <summary>
        /// Non-null from the moment Submit accepts a request until Run ends, including while the
        /// person is still being asked.
        /// </summary>
        private FlashRequest current;

        // --- replaceable, so the tests don't need hardware -------------------

        /// <summary>Shows a prompt and reports whether the person said yes.</summary>
        public Func<FlashRequest, bool> AskUser;
        /// <summary>Runs the flash and reports progress. Off the UI thread.</summary>
        public Func<FlashRequest, Action<FlashProgress>, string> Runner;
        /// <summary>Tells the person something happened while this window is hidden.</summary>
        public Action<string, string> Tell;
        /// <summary>Is the port in use by an ordinary program (a serial monitor), as far as
        /// this computer can tell?</summary>
        public Func<string, bool> PortBusy;
        /// <summary>Asks that port's owner to let go. True if it did.</summary>
        public Func<string, bool> PortSuspend;
        /// <summary>Lets it have its port back. Always, even after a failure.</summary>
        public Action<string> PortResume;
        /// <summary>Fires after every state change, so the window can catch up.</summary>
        public event Action Changed;
        /// <summary>True while an upload is writing to a board, false once it stops.</summary>
        public Action<bool> Working;

        public FlashManager(Func<string, bool> isTrusted, Func<List<PcBoard>> detected,
                            Action<string, Dictionary<string, object>> send, Action<string, string, bool, int, string> log) {
            this.isTrusted = isTrusted;
            this.detected = detected;
            this.send = send;
            this.log = log;
            // The real upload by default, so a manager built without setup still flashes hardware.
            this.Runner = RunOnPort;
        }

        /// <summary>Runs the real upload. Kept separate so a test can swap the
        /// whole thing out without the rest pretending to be a serial port.</summary>
        private static string RunOnPort(FlashRequest r, Action<FlashProgress> progress) {
            var trace = new StringWriter();
            trace.WriteLine("Upload of " + r.Board.Name + " (" + r.Board.Id + ") to " + r.Port + ", "
                            + r.Firmware.Length + " bytes, " + DateTime.Now.ToString("s"));
            string how;
            try {
                how = PortFlasher.Run(r.Board, r.Port, r.Firmware, progress, trace);
            } catch (Exception e) {
                trace.WriteLine("FAILED: " + e.Message);
                SaveTrace(trace.ToString(), r);
                // The trace is written only on failure, and the original exception goes on to Run,
                // which turns it into the failed state.
                throw;
            }
            // Success isn't worth a file each.
            return how;
        }

        /// <summary>Keeps the last few upload traces, so "what happened" has an
        /// answer the next time someone asks.</summary>
        public static string SaveTrace(string text, FlashRequest r) {
            try {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "Selletec", "logs");
                Directory.CreateDirectory(dir);
                // Named to the second, with the colon dropped so a drive port such as "E:" gives a
                // legal name; two failures on one port in the same second overwrite each other.
                var file = Path.Combine(dir, "upload-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-"
                                             + (r.Port ?? "").Replace(":", "") + ".log");
                File.WriteAllText(file, text);
                // Keeps the 20 newest traces; a file that can't be deleted now is left for a later
                // call.
                foreach (var f in new DirectoryInfo(dir).GetFiles("upload-*.log")
                                     .OrderByDescending(f => f.LastWriteTimeUtc).Skip(20))
                    try { f.Delete(); } catch (Exception) { /* in use - try next time */ }
                return file;
            } catch (Exception) {
                // Never throws, so a logging problem can't replace the upload error being
                // rethrown.
                return null;
            }
        }

        // -- from the phone -------------------------------------------------

        public void Submit(string phoneId, string phoneName, Dictionary<string, object> m) {
            // A missing id becomes "", which the pattern rejects.
            var id = Str(m, "id") ?? "";
            if (!IdRx.IsMatch(id)) {
                // Nowhere to answer to, but refuse rather than ignore.
                Send(phoneId, "", "failed", 0, "The upload request wasn't valid.", null, null, null);
                return;
            }

            FlashRequest req;
            try {
                req = Validate(phoneId, phoneName, id, m);
            } catch (UploadException e) {
                Send(phoneId, id, "failed", 0, e.Message, null, null, null);
                log(phoneName, "Upload refused", false, 0, e.Message);
                return;
            }

            // Checking and claiming under one lock stops two simultaneous requests from both
            // starting.
            lock (gate) {
                if (current != null) {
                    // A monitor Validate paused for this request gets its port back, unless the
                    // running upload holds that port and gives it back itself.
                    if (PortResume != null && current.Port != req.Port) try { PortResume(req.Port); } catch (Exception) { }
                    Send(phoneId, id, "failed", 0,
                         "Another upload is already running on this computer. Wait for it to finish, then try again.",
                         null, req.Port, req.Board.Id);
                    return;
                }
                current = req;
            }

            // Submit returns at once; the prompt and the flash then block a pool thread, not the
            // caller.
            ThreadPool.QueueUserWorkItem(_ => Run(req));
        }

        /// <summary>The phone takes back its own request. The flash can't be
        /// stopped once it has started, so Cancel only applies while it's
        /// still waiting on the person.</summary>
        public void Cancel(string phoneId, string id) {
            FlashRequest r;
            lock (gate) {
                r = current;
                // Only the phone that sent the request, and only for that request's id, can cancel
                // it.
                if (r == null || r.Id != id || r.PhoneId != phoneId) return;
                // Only sets a flag; Run checks it before the prompt and again after it.
                if (r.Status == "waiting_confirm" || r.Status == "queued") { r.Cancelled = true; return; }
            }
            // Sent outside the lock, because Send takes gate itself and then calls out to the
            // phone.
            Send(r, "It's too late to cancel - the upload has already started.");
        }

        /// <summary>The phone has just reopened this, and wants to know how it
        /// went. Tells it where things stand, whatever that is.</summary>
        public void Resume(string phoneId) {
            FlashRequest r;
            lock (gate) { r = current; }
            if (r != null && r.PhoneId == phoneId) Send(r, null);
        }

        /// <summary>The running upload, for the window; null when there is none.</summary>
        public Dictionary<string, object> Snapshot() {
            lock (gate) {
                if (current == null) return null;
                // Copied under the lock so the window never sees a status from one moment and a
                // percent from another.
                return new Dictionary<string, object> {
                    {"phone", current.PhoneName}, {"board", current.Board.Name},
                    {"port", current.Port}, {"project", current.Project},
                    {"status", current.Status}, {"percent", current.Percent},
                    {"message", current.Message}
                };
            }
        }

        // -- checking a request before acting on it -------------------------

        FlashRequest Validate(string phoneId, string phoneName, string id, Dictionary<string, object> m) {
            var boardId = Str(m, "board");
            var board = BoardSpecs.Get(boardId);
            if (board == null) throw new UploadException("This computer doesn't know the board \"" + Clip(boardId, 30) + "\". Update the desktop app.");

            var format = Str(m, "format");
            if (format != board.Output)
                throw new UploadException("The firmware format (" + Clip(format, 10) + ") doesn't fit the " + board.Name + ".");

            byte[] bytes;
            // A missing binary decodes to an empty array and is refused just below.
            try { bytes = Convert.FromBase64String(Str(m, "binary") ?? ""); }
            catch (FormatException) { throw new UploadException("The firmware didn't arrive intact. Try again."); }
            if (bytes.Length == 0) throw new UploadException("The firmware is empty.");
            // The size limit is checked before hashing, so an oversized payload isn't hashed.
            // A raw binary (an ESP32's) has its own, larger limit.
            if (bytes.Length > (board.Output == "bin" ? MaxBytesBin : MaxBytes)) throw new UploadException("This firmware is too large to upload.");

            // Compared in lower case, so either hex case is accepted; a missing hash never
            // matches.
            var claimed = (Str(m, "sha256") ?? "").ToLowerInvariant();
            string actual;
            using (var sha = SHA256.Create()) actual = ByteTools.Hex(sha.ComputeHash(bytes)).ToLowerInvariant();
            if (claimed != actual) throw new UploadException("The firmware didn't arrive intact (checksum mismatch). Try again.");

            if (board.Output == "hex") {
                // Parse throws a HexFormatException with the line and the fix
                // - say so rather than upload something the chip rejects badly.
                try { IntelHex.Parse(Encoding.ASCII.GetString(bytes), 256 * 1024); }
                catch (HexFormatException e) { throw new UploadException("The firmware file is damaged: " + e.Message); }
            } else if (board.Output == "uf2") {
                Uf2.Validate(bytes, Uf2.FamiliesFor(board.Id));
            }

            // -- the port --
            var devices = detected();
            string port = Str(m, "port");
            PcBoard device;
            if (!string.IsNullOrEmpty(port)) {
                if (!PortRx.IsMatch(port)) throw new UploadException("\"" + Clip(port, 20) + "\" isn't a valid port.");
                // The pattern ignores case but the device lookup doesn't, so "com3" has to become
                // "COM3" to match.
                port = port.ToUpperInvariant();
                device = devices.Find(b => b.Port == port);
                if (device == null) throw new UploadException("Nothing is plugged into " + port + " on this computer.");
            } else {
                if (devices.Count == 0) throw new UploadException("No board is plugged into this computer.");
                // Only boards that could actually be the one being uploaded.
                var fits = devices.Where(b => Fits(b, board)).ToList();
                if (fits.Count == 0)
                    throw new UploadException("None of the boards plugged into this computer is a " + board.Name + ".");
                if (fits.Count > 1)
                    throw new UploadException("Several boards fit (" + string.Join(", ", fits.Select(b => b.Port).ToArray())
                                              + "). Choose the port on the phone.");
                device = fits[0];
                port = device.Port;
            }
            // Also covers a port chosen on the phone, which otherwise would only be checked for
            // being present.
            if (!Fits(device, board))
                throw new UploadException("The device on " + port + " was detected as " + device.Name
                                          + ", but this build is for the " + board.Name + ".");

            // A serial monitor has the port, and flashing needs it. Say so, rather
            // than letting it fail halfway: and where the upload can do the asking
            // itself, it offers.
            if (PortBusy != null && PortBusy(port)) {
                if (PortSuspend == null || !PortSuspend(port))
                    throw new UploadException(port + " is open in a serial monitor. Close the monitor, then upload again.");
            }

            return new FlashRequest {
                Id = id, PhoneId = phoneId, PhoneName = phoneName,
                Board = board, Port = port, Firmware = bytes,
                Project = Clip(Str(m, "project"), 60)
            };
        }

        // -- the upload itself ----------------------------------------------

        void Run(FlashRequest req) {
            var start = Clock.Now;
            var what = "Upload to " + req.Board.Name + " (" + req.Port + ")";
            // A trusted phone is you - asking again is what makes people stop reading these.
            var trusted = isTrusted(req.PhoneId);
            try {
                if (req.Cancelled) {
                    Update(req, "cancelled", 0, "Cancelled from the phone.");
                    log(req.PhoneName, what, false, 0, "Cancelled");
                    return;
                }
                if (!trusted) {
                    Update(req, "waiting_confirm", 0, "Waiting for you to confirm on the computer.");
                    bool approved = false;
                    if (AskUser != null) {
                        // A prompt that throws counts as a no.
                        try { approved = AskUser(req); }
                        catch (Exception) { approved = false; }
                    }
                    // The phone may cancel while the prompt is open, and a cancel wins even over a
                    // yes.
                    if (req.Cancelled) {
                        Update(req, "cancelled", 0, "Cancelled from the phone.");
                        log(req.PhoneName, what, false, 0, "Cancelled");
                        return;
                    }
                    if (!approved) {
                        Update(req, "declined", 0, "Declined on the computer.");
                        log(req.PhoneName, what, false, 0, "Declined");
                        return;
                    }
                } else {
                    // Trusted means "you use this phone", not "you're not using the computer" -
                    // so say it, where it isn't the upload landing with no explanation.
                    Notify("Uploading from " + req.PhoneName, "Flashing the " + req.Board.Name + " on " + req.Port + "...");
                }

                Update(req, "flashing", 1, "Starting...");
                // Copied once so the same handler that heard true also hears false, even if the
                // field is reassigned meanwhile.
                var working = Working;
                if (working != null) working(true);
                try {
                    // Its return value is ignored; only an exception marks a failure.
                    Runner(req, p => Progress(req, p));
                } finally {
                    if (working != null) working(false);
                }

                Update(req, "done", 100, "Uploaded to the " + req.Board.Name + " on " + req.Port + ".");
                log(req.PhoneName, what, true, (int)(Clock.Now - start), null);
                if (trusted) Notify("Upload finished", "The " + req.Board.Name + " on " + req.Port + " has the new program.");
            } catch (UploadException e) {
                // Keeps the percent reached, so the phone shows where it stopped, and sends the
                // message as the log too.
                Update(req, "failed", req.Percent, e.Message, e.Message);
                log(req.PhoneName, what, false, (int)(Clock.Now - start), e.Message);
                if (trusted) Notify("Upload failed", e.Message);
            } catch (Exception e) {
                var msg = "The upload stopped unexpectedly: " + e.Message;
                Update(req, "failed", req.Percent, msg, msg);
                log(req.PhoneName, what, false, (int)(Clock.Now - start), msg);
                if (trusted) Notify("Upload failed", msg);
            } finally {
                // However it ended, the port goes back to its owner.
                if (PortResume != null) try { PortResume(req.Port); } catch (Exception) { }
                // Clears only its own request, never one that took its place.
                lock (gate) { if (ReferenceEquals(current, req)) current = null; }
            }
        }

        void Progress(FlashRequest req, FlashProgress p) {
            var pct = Percent(p);
            var now = Clock.Now;
            // Progress arrives many times a second. Report a percentage when it
            // moves, and after a pause or at the end - never on every block.
            bool shouldSend = pct != req.LastSentPercent
                && (now - req.LastSentAt >= 150 || p.Stage == FlashStage.Done || p.Done >= p.Total);
            // Stored every time, so Snapshot is current even when nothing goes to the phone.
            lock (gate) { req.Percent = pct; req.Message = Describe(p); }
            if (!shouldSend) return;
            req.LastSentPercent = pct; req.LastSentAt = now;
            this.Send(req, null);
        }

        /// <summary>One number for the whole run. Weighted so writing the bytes
        /// dominates - which is where the time goes - but every stage is visible.</summary>
        public static int Percent(FlashProgress p) {
            // part stays in 0..1, and a Total of 0 gives 0. Writing 5000 of 20000 gives 12 + 15 =
            // 27; finished verifying gives 98. Only Update's "done" ever reports 100.
            var part = p.Total > 0 ? Math.Min(1.0, (double)p.Done / p.Total) : 0.0;
            switch (p.Stage) {
                case FlashStage.Resetting:    return 1;
                case FlashStage.Syncing:      return 5;
                case FlashStage.CheckingChip: return 10;
                case FlashStage.Writing:      return 12 + (int)(60 * part);
                case FlashStage.Verifying:    return 72 + (int)(26 * part);
                default:                      return 99;
            }
        }

        /// <summary>On the phone, under the bar.</summary>
        public static string Describe(FlashProgress p) {
            switch (p.Stage) {
                case FlashStage.Resetting:    return "Resetting the board...";
                case FlashStage.Syncing:      return "Connecting to the bootloader...";
                case FlashStage.CheckingChip: return "Checking the chip...";
                case FlashStage.Writing:      return "Writing " + p.Done + " of " + p.Total;
                case FlashStage.Verifying:    return "Verifying " + p.Done + " of " + p.Total;
                default:                      return "Finishing...";
            }
        }

        void Update(FlashRequest req, string status, int percent, string message, string logText = null) {
            lock (gate) { req.Status = status; req.Percent = percent; req.Message = message; }
            Send(req, null, logText);
        }

        void Send(FlashRequest req, string overrideMessage, string logText = null) {
            string status, message;
            int percent;
            // The override goes to the phone once and leaves the stored message as it was.
            lock (gate) { status = req.Status; percent = req.Percent; message = overrideMessage ?? req.Message; }
            Send(req.PhoneId, req.Id, status, percent, message, logText, req.Port, req.Board.Id);
            var changed = Changed;
            // Copied first so a handler removed between the check and the call can't cause a null
            // call.
            if (changed != null) changed();
        }

        void Send(string phoneId, string id, string status, int percent, string message,
                  string logText, string port, string boardId) {
            var m = new Dictionary<string, object> {
                {"t", "flashState"}, {"id", id}, {"status", status}, {"progress", percent},
                {"message", message}, {"port", port}, {"board", boardId}
            };
            var spec = BoardSpecs.Get(boardId);
            if (spec != null) m["boardName"] = spec.Name;
            if (!string.IsNullOrEmpty(logText)) m["log"] = logText;
            send(phoneId, m);
        }

        void Notify(string title, string text) {
            var tell = Tell;
            if (tell == null) return;
            // A failed notification never affects the upload or its result.
            try { tell(title, text); } catch (Exception) { }
        }

        // A USB drive (or an RP2 device) only fits a UF2 board, and a serial
        // device only fits a board that isn't. A device whose board wasn't
        // recognised is allowed; one that was must be the same board.
        public static bool Fits(PcBoard device, BoardSpec board) {
            var usb = device.Kind == "drive" || device.Vid == "2E8A";
            var wantsUsb = board.Protocol == "uf2";
            if (usb != wantsUsb) return false;
            if (wantsUsb) {
                // An RP2350 build only fits an RP2350, and the other way round.
                return Uf2.IsRp2350(board.Id) == (device.Chip != null && device.Chip.StartsWith("RP2350"));
            }
            // A serial device whose board wasn't recognised fits any serial board.
            return device.BoardId == null || device.BoardId == board.Id;
        }

        // -- input -----------------------------------------------------------

        static readonly Regex IdRx = new Regex(@"^[A-Za-z0-9_-]{1,64}$");
        /// <summary>
        /// COM with 1 to 3 digits, or a drive letter and colon, in either case.
        /// </summary>
        static readonly Regex PortRx = new Regex(@"^(COM\d{1,3}|[A-Za-z]:)$", RegexOptions.IgnoreCase);

        static string Str(Dictionary<string, object> m, string k) {
            object v; if (!m.TryGetValue(k, out v) || v == null) return null;
            // Non-string values, such as numbers, are turned into text rather than refused.
            return Convert.ToString(v);
        }
        static string Clip(string s, int max) {
            if (s == null) return "";
            // Control characters are stripped before trimming and cutting, so text from the phone
            // can't break a line in a message.
            s = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }
    }
}
