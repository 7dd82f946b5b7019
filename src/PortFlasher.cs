using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace BelneLix
{
    // Serial port flashing: picks the upload flow by the board's protocol
    // (AVR109/BOSSA, UF2 boot drive, UPDI, or a plain serial upload such as esptool).

    // One upload request and its progress.
    public class FlashRequest
    {
        public string Id;
        public string PhoneId;       // phone that queued it
        public string PhoneName;
        public string Project;       // project name
        public string Port;          // e.g. COM5
        public BoardSpec Board;
        public byte[] Firmware;
        public string Status = "queued";
        public string Message = "Starting...";
        public volatile bool Cancelled;
        public int Percent;          // last reported upload percentage
        /// <summary>
        /// Starts at -1, below any percentage, so even a first report of 0 differs from it.
        /// </summary>
        internal int LastSentPercent = -1;
        internal long LastSentAt;
    }

    public static class PortFlasher
    {
        // Wraps the port link in whatever the test hook says, then in a
        // transcript recorder when a trace sink is given.
        static ISerialLink Use(PortLink link, TextWriter trace)
        {
            ISerialLink transport = link;
            if (Wrap != null) transport = Wrap(transport);
            // The trace recorder wraps outermost, so it records traffic as seen through any
            // test-hook wrapper.
            if (trace != null) transport = new TraceLink(transport, trace);
            return transport;
        }

        // How long to wait for a UF2 board's boot drive to appear after the reset.
        internal const int Uf2BootDriveWaitMs = 30000;

        public static Func<ISerialLink, ISerialLink> Wrap;   // test hook: wraps the open port

        public static string Run(BoardSpec board, string port, byte[] firmware, Action<FlashProgress> onProgress)
        {
            return Run(board, port, firmware, onProgress, null);
        }

        // As above, recording the link's traffic into trace when given.
        public static string Run(BoardSpec board, string port, byte[] firmware, Action<FlashProgress> onProgress, TextWriter trace)
        {
            OperationResult result = RunResult(board, port, firmware, onProgress, trace);
            // Turns a failed result into an UploadException carrying its message; on success
            // returns the chip name.
            if (!result.Ok) throw new UploadException(result.Message);
            return result.Chip;
        }

        // Picks the adapter for the board and flashes through it, returning
        // the outcome instead of throwing.
        public static OperationResult RunResult(BoardSpec board, string port, byte[] firmware, Action<FlashProgress> onProgress, TextWriter trace)
        {
            return FlashAdapters.For(board).Flash(FlashTarget.OnPort(board, port, trace), firmware, onProgress);
        }

        // The raw port flow behind the adapter: uploads the file over the
        // serial port, returning the chip name.
        internal static string FlashOnPort(BoardSpec board, string port, byte[] firmware,
            Action<FlashProgress> onProgress, TextWriter trace)
        {
            if (board.Protocol == "avr109" || board.Protocol == "bossa") return RunPortHop(board, port, firmware, onProgress, trace);
            if (board.Protocol == "uf2") return RunUf2(board, port, firmware, onProgress);
            if (board.Protocol == "jtag2updi") return RunUpdi(board, port, firmware, onProgress, trace);
            bool resetViaDtrRts = false;
            if (board.Protocol == "esptool")
            {
                try
                {
                    PcBoard info = BoardWatcher.Query().Find(b => b.Port == port);
                    // Only boards whose VID is 303A get a DTR/RTS reset. If the query fails, the
                    // reset flag stays false and the upload still goes ahead.
                    resetViaDtrRts = info != null && info.Vid == "303A"; // Espressif native USB
                } catch (Exception) { }
            }
            using (PortLink link = new PortLink(port, board.UploadBaud))
                return Flasher.Run(board, firmware, Use(link, trace), onProgress, resetViaDtrRts);
        }

        // Lays a UF2 image onto the board's boot drive. The port is either the
        // drive itself (e.g. "E:") or a serial port that is touched at 1200bps
        // to make the board restart into its boot drive.
        static string RunUf2(BoardSpec board, string port, byte[] firmware, Action<FlashProgress> onProgress)
        {
            // A null callback becomes a no-op so the later progress calls need no null checks.
            if (onProgress == null) onProgress = p => { };
            // Check the image against the board's family before touching anything.
            Uf2.Validate(firmware, Uf2.FamiliesFor(board.Id));
            string drive;
            // A bare drive name such as "E:" becomes its root "E:\" and skips the reset.
            if (port.Length == 2 && port[1] == ':') drive = port + "\\";
            else
            {
                onProgress(new FlashProgress(FlashStage.Resetting, 0, 1));
                TouchForBootDrive(port);
                // The drive may need a few seconds to appear.
                drive = null;
                long deadline = Clock.Now + Uf2BootDriveWaitMs;
                // Polls every 250ms for up to Uf2BootDriveWaitMs (about 120 checks) and takes the
                // first drive found.
                while (drive == null && Clock.Now < deadline)
                {
                    Thread.Sleep(250);
                    List<string> fresh = Uf2Flasher.FindDrives();
                    if (fresh.Count > 0) drive = fresh[0];
                }
                if (drive == null)
                    throw new UploadException("The Pico didn't restart into its boot drive. Hold the BOOTSEL button while plugging it in, then upload again.");
                // Give the freshly mounted drive a moment to settle.
                Thread.Sleep(500);
            }
            bool is2350 = Uf2Flasher.Is2350Drive(drive);
            // Matches the chip family the drive reports against the board the build targets,
            // before any file is written.
            if (Uf2.IsRp2350(board.Id) != is2350)
                throw new UploadException("This build is for a " + board.Name + ", but the board in boot mode is a " + (is2350 ? "Raspberry Pi Pico 2" : "Raspberry Pi Pico") + ".");
            return new Uf2Flasher().Upload(firmware, drive, onProgress, board.Id);
        }

        // ATmega4809 over UPDI: parses the hex file, checks it fits, resets the
        // board with a 1200bps touch, waits for its port to come back and
        // programs it at 115200 baud.
        static string RunUpdi(BoardSpec board, string port, byte[] firmware, Action<FlashProgress> onProgress, TextWriter trace)
        {
            if (onProgress == null) onProgress = p => { };
            FlashImage image;
            // 1 << 18 caps the parsed image at 262144 bytes.
            try { image = IntelHex.Parse(System.Text.Encoding.ASCII.GetString(firmware), 1 << 18); }
            catch (HexFormatException ex) { throw new UploadException("The firmware file is damaged: " + ex.Message); }
            // The size check runs before the reset, so an oversized sketch never disturbs the
            // board.
            if (image.Size > UpdiChip.ATmega4809.FlashSize)
                throw new UploadException("The sketch (" + image.Size + " bytes) doesn't fit " + UpdiChip.ATmega4809.Name + "'s " + UpdiChip.ATmega4809.FlashSize + " bytes of flash.");
            onProgress(new FlashProgress(FlashStage.Resetting, 0, 1));

            // Snapshot the board on this port before the reset.
            PcBoard current = BoardWatcher.Query().Find(b => b.Port == port);
            Touch1200(port);
            // Let the touch and the reset settle before looking for the port.
            Thread.Sleep(1200);
            // Wait for the board to show up again: on the same port, or failing
            // that on any port with the same USB id.
            string reappearedPort = null;
            // Allows 8 seconds, polling every 250ms, for the board to reappear.
            long deadline = Clock.Now + 8000;
            while (reappearedPort == null && Clock.Now < deadline)
            {
                List<PcBoard> boards;
                try { boards = BoardWatcher.Query(); }
                catch (Exception) { boards = new List<PcBoard>(); }
                // Prefers the original port. It falls back to a port with the same VID and PID
                // only when a snapshot was taken before the reset.
                PcBoard moved = boards.Find(b => b.Port == port) ??
                    (current != null
                        ? boards.Find(b => b.Vid == current.Vid && b.Pid == current.Pid) : null);
                if (moved != null) reappearedPort = moved.Port;
                else Thread.Sleep(250);
            }
            if (reappearedPort == null)
                throw new UploadException("The board didn't come back after the reset. Unplug it, plug it back in, and upload again.");
            PortLink link = null; UploadException last = null;
            for (int i = 0; i < 8 && link == null; i++)
            {
                Thread.Sleep(250);
                try { link = new PortLink(reappearedPort, Jtag2Updi.Baud); }
                catch (UploadException ex) { last = ex; }
            }
            if (link == null) throw last ?? new UploadException("Can't open " + reappearedPort + " after the reset.");
            using (link) return Flasher.Run(board, firmware, Use(link, trace), onProgress);
        }

        // Boards with a separate bootloader port: touch 1200bps to enter the
        // bootloader, then find the port that appeared or changed its USB id.
        static string RunPortHop(BoardSpec board, string port, byte[] firmware, Action<FlashProgress> onProgress, TextWriter trace)
        {
            if (onProgress == null) onProgress = p => { };
            onProgress(new FlashProgress(FlashStage.Resetting, 0, 1));

            // A sketch's PID has bit 15 set; the bootloader's doesn't. A board
            // already in its bootloader is used as it is, without a touch.
            List<PcBoard> boards = BoardWatcher.Query();
            PcBoard sketch = boards.Find(b => b.Port == port);
            int pidValue = -1;
            // A failed TryParse leaves 0 in its out value, which would read as a bootloader's PID.
            if (sketch != null && !int.TryParse(sketch.Pid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pidValue)) pidValue = -1;
            // pidValue stays -1 when the port isn't listed or its PID isn't hex, so the board gets
            // touched. For example, PID "8036" has bit 15 set (a sketch), while "0036" doesn't
            // (bootloader).
            bool alreadyBootloader = pidValue >= 0 && (pidValue & 0x8000) == 0;
            // A board already in its bootloader is opened on its own port.
            string bootloaderPort = alreadyBootloader ? port : null;

            if (!alreadyBootloader)
            {
                Touch1200(port);
                long deadline = Clock.Now + 8000;
                while (bootloaderPort == null && Clock.Now < deadline)
                {
                    // Sleeping at the top means a failed query that hits continue still waits
                    // 250ms before retrying.
                    Thread.Sleep(250);
                    List<PcBoard> now;
                    try { now = BoardWatcher.Query(); }
                    catch (Exception) { continue; }
                    foreach (PcBoard b in now)
                    {
                        // A port that wasn't there before the touch, or one
                        // whose PID changed.
                        PcBoard before = boards.Find(x => x.Port == b.Port);
                        // Compared against the snapshot taken before the touch. The first port in
                        // query order that is new or has a different PID wins.
                        if (before == null || before.Pid != b.Pid) { bootloaderPort = b.Port; break; }
                    }
                }
                if (bootloaderPort == null)
                    throw new UploadException("The board didn't restart into its bootloader. Press its reset button twice quickly, then upload again within 8 seconds.");
            }
            PortLink link = null; UploadException last = null;
            for (int i = 0; i < 8 && link == null; i++)
            {
                // Up to 8 attempts, waiting 100ms or 400ms before each: at most 0.8s or 3.2s of
                // sleeping in total.
                Thread.Sleep(alreadyBootloader ? 100 : 400);
                try { link = new PortLink(bootloaderPort, board.UploadBaud); }
                catch (UploadException ex) { last = ex; }
            }
            if (link == null) throw last ?? new UploadException("Can't open the bootloader's port " + bootloaderPort + ".");
            using (link) return Flasher.Run(board, firmware, Use(link, trace), onProgress);
        }

        // Open at 1200bps with DTR on and off - the standard "enter the
        // bootloader" touch. Failures are wrapped so the caller's error message
        // is in plain terms rather than a raw serial exception.
        internal static void Touch1200(string port)
        {
            Touch1200(port, false);
        }

        // How long TouchForBootDrive waits for the touch before going on.
        internal static int TouchWaitMs = 3000;

        // The touch on a background thread, waited for at most TouchWaitMs so
        // an open that hangs can't block the caller. A failure is rethrown
        // only when the touch finished in time.
        internal static void TouchForBootDrive(string port)
        {
            Exception failure = null;
            // A background thread doesn't keep the process alive if the open never returns.
            Thread touch = new Thread(() => { try { Touch1200(port, true); } catch (Exception ex) { failure = ex; } })
                { IsBackground = true, Name = "touch1200 " + port };
            touch.Start();
            // If the touch is still running after TouchWaitMs, this returns without error and
            // leaves the thread behind; a failure is rethrown only when the touch finished in
            // time.
            if (touch.Join(TouchWaitMs) && failure != null) throw failure;
        }

        internal static void Touch1200(string port, bool dropOffExpected)
        {
            try
            {
                using (SerialPort p = new SerialPort(port, 1200, Parity.None, 8, StopBits.One))
                {
                    // DTR is raised before Open and dropped while the port is open at 1200 baud;
                    // that sequence is the reset signal.
                    p.DtrEnable = true;
                    p.Open();
                    Thread.Sleep(50);
                    p.DtrEnable = false;
                    p.RtsEnable = false;
                    Thread.Sleep(100);
                }
            }
            catch (UnauthorizedAccessException)
            {
                throw new UploadException(port + " is in use by another program. Close the Arduino IDE and serial monitors, then try again.");
            }
            catch (IOException ex)
            {
                // The board may drop off USB while it restarts into its boot drive, so an I/O
                // error here counts as a successful touch.
                if (dropOffExpected) return;
                throw new UploadException("Can't open " + port + ": " + ex.Message);
            }
        }
    }
}
