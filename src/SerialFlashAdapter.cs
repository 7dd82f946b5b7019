using System;

namespace BelneLix
{
    // The desktop flasher presented as a target adapter, with the same Check /
    // Flash operations every adapter runs.
    //
    // It owns no wire protocol: a board still goes to the protocol driver
    // that flashes it - Flasher over a typed link, PortFlasher over a port.
    public class SerialFlashAdapter : ITargetAdapter
    {
        private const string AdapterVersion = "1.3.0";

        // The protocols this adapter can carry - the ESP families, AVR
        // bootloaders, the UF2 / BOSSA boot modes and jtag2updi.
        private static readonly string[] FlashableProtocols = {
            "stk500v1", "stk500v2", "avr109", "esptool", "uf2", "bossa",
            "jtag2updi"
        };

        public string AdapterId { get { return "serial-flash"; } }
        public string Version { get { return AdapterVersion; } }
        /// <summary>
        /// A copy is handed out so a caller can't change the shared list that CanFlash checks
        /// against.
        /// </summary>
        public string[] Protocols { get { return (string[])FlashableProtocols.Clone(); } }

        // Whether a board can be flashed by this adapter. An esptool board is
        // only flashable when its chip is one the driver can speak.
        public bool CanFlash(BoardSpec board)
        {
            if (board == null) return false;
            if (Array.IndexOf(FlashableProtocols, board.Protocol) < 0) return false;
            if (board.Protocol == "esptool" && !EspFlasher.ChipFor(board).HasValue)
                return false;
            return true;
        }

        // Whether a board is flashable - protocol and chip only.
        public OperationResult Check(BoardSpec board)
        {
            if (board == null)
                return OperationResult.Failed(
                    "unknown_board",
                    "The board isn't known. Pick a board and try again.");
            // The chip test comes before CanFlash so an esptool board with an unknown chip gets
            // the specific unsupported_chip answer; CanFlash would refuse it too, but only the
            // generic protocol refusal would be reported.
            if (board.Protocol == "esptool" && !EspFlasher.ChipFor(board).HasValue)
                return OperationResult.Unsupported(
                    "unsupported_chip",
                    board.Name + " has an ESP chip (" + board.Mcu + ") this desktop app can't flash.");
            if (!CanFlash(board))
                return OperationResult.Unsupported(
                    "unsupported_protocol",
                    UnsupportedFlashAdapter.Refusal(board));

            OperationResult result = new OperationResult { Ok = true, Status = "ready",
                Code = "ready", Message = "Ready to flash " + board.Name + "." };
            // A chip-signature protocol without a recorded signature still
            // flashes, so it's a note, not a refusal.
            if (NeedsSignature(board) && string.IsNullOrEmpty(board.Signature))
                result.Diagnostics.Add(new OperationDiagnostic {
                    Severity = "warning", Code = "no_chip_signature",
                    Message = board.Name + " has no chip signature on record, so the chip can't be"
                              + " checked before writing."
                });
            return result;
        }

        public OperationResult Flash(FlashTarget target, byte[] firmware,
            Action<FlashProgress> progress)
        {
            // A null target passes a null board, which Check turns into unknown_board, so every
            // later line can rely on target and target.Board being set.
            OperationResult check = Check(target == null ? null : target.Board);
            if (!check.Ok)
            {
                check.Adapter = AdapterId;
                return check;
            }

            BoardSpec spec = target.Board;

            // A UF2 board is flashed through its boot drive, not over a
            // serial link, so a typed link is refused here.
            if (spec.Protocol == "uf2" && target.Link != null)
            {
                OperationResult refused = OperationResult.Unsupported("unsupported_transport",
                    spec.Name + " isn't flashed over a serial link - hold BOOTSEL while plugging it in,"
                    + " then flash it through its drive.");
                refused.Adapter = AdapterId;
                return refused;
            }
            // The last progress report is kept so the result can carry it.
            FlashProgress last = null;
            // The last report is recorded even when the caller passed no progress callback.
            Action<FlashProgress> reporter = p => { last = p; if (progress != null) progress(p); };

            OperationResult result;
            try
            {
                // A typed link is driven directly; otherwise the flash runs
                // on the target's port.
                string chip = target.Link != null
                    ? Flasher.Run(spec, firmware, target.Link, reporter)
                    : PortFlasher.FlashOnPort(spec, target.Port, firmware, reporter, target.Trace);
                // The verification is named from the protocol and the chip the driver reports; an
                // ESP8266 gives "block-checksum", any other esptool chip "md5".
                result = OperationResult.Done(chip, VerificationOf(spec, chip));
            }
            catch (UploadException ex)
            {
                // An UploadException message is shown as it stands; any other exception is
                // prefixed so it reads as unexpected.
                result = OperationResult.Failed("upload_failed", ex.Message);
            }
            catch (Exception ex)
            {
                result = OperationResult.Failed("unexpected_error",
                    "The upload stopped unexpectedly: " + ex.Message);
            }
            // The adapter id, the last progress report and Check's diagnostics go onto the result
            // whether the write succeeded or failed.
            result.Adapter = AdapterId;
            result.Progress = last;
            result.AddDiagnostics(check);
            return result;
        }

        // Only the chip-signature protocols make Check promise a signature;
        // the rest confirm the chip as part of their own handshake.
        private static bool NeedsSignature(BoardSpec board)
        {
            // These four protocols are also the ones VerificationOf names "read-back".
            return board.Protocol == "stk500v1" || board.Protocol == "stk500v2"
                || board.Protocol == "avr109" || board.Protocol == "jtag2updi";
        }

        // The check each protocol's driver runs after writing.
        private static string VerificationOf(BoardSpec board, string chip)
        {
            switch (board.Protocol)
            {
                case "stk500v1": case "stk500v2": case "avr109": case "jtag2updi":
                    return "read-back";
                case "esptool":
                    return chip == "ESP8266" ? "block-checksum" : "md5";
                case "uf2":
                    return "drive-accept";
                case "bossa":
                    return "crc16";
                default:
                    // Check refuses every protocol outside FlashableProtocols before a flash runs,
                    // so this branch only returns null for protocols not listed there.
                    return null;
            }
        }
    }
}
