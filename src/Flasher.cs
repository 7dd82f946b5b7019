/*
 * Picks an uploader for the board from its Protocol string, drives it over the serial link, and
 * returns whatever string that uploader returns. Run adds one retry around RunOnce, and RunOnce
 * holds all the per-protocol fallbacks. The AVR-family uploaders get the image parsed from Intel
 * HEX through ParseHex, while the ESP and bossa uploaders get the raw bytes. Retries and fallbacks
 * are chosen only by matching phrases in UploadException messages, so those phrases in the
 * uploaders' messages are part of the contract.
 */
using System;
using System.Linq;

namespace BelneLix
{
    // Flashes one image onto a board over its serial link. The board's upload protocol decides how.
    //
    // stk500v1 boards that don't answer at their baud rates are tried as Mb1, then as stk500v2 at
    // 57600 and 115200. A whole run is tried once more, after a short pause, when it failed in a way
    // a slow reset or a noisy line explains.
    public static class Flasher
    {
        /// <summary>
        /// Same as the full overload with nativeUsb false.
        /// </summary>
        public static string Run(BoardSpec board, byte[] firmware, ISerialLink link, Action<FlashProgress> onProgress)
        { return Run(board, firmware, link, onProgress, false); }

        public static string Run(BoardSpec board, byte[] firmware, ISerialLink link, Action<FlashProgress> onProgress,
                                 bool nativeUsb)
        {
            // Only UploadException is caught, so any other exception from RunOnce gets no retry.
            // If the retry also fails, its exception goes straight to the caller.
            try { return RunOnce(board, firmware, link, onProgress, nativeUsb); }
            catch (UploadException ex)
            {
                if (!IsTransient(ex.Message)) throw;
            }
            link.Sleep(700);
            link.Drain();
            return RunOnce(board, firmware, link, onProgress, nativeUsb);
        }

        static bool IsTransient(string message)
        {
            // These are case-sensitive substring checks. RunOnce's own "The bootloader didn't
            // answer." matches, so a board that never answers goes through the whole fallback
            // chain twice.
            var transient = new[] { "stopped answering", "didn't answer", "Garbled answer", "Checksum error",
                                    "Short answer", "Verification failed" };
            foreach (var t in transient)
                if (message.Contains(t)) return true;
            return false;
        }

        static string RunOnce(BoardSpec board, byte[] firmware, ISerialLink link, Action<FlashProgress> onProgress,
                              bool nativeUsb)
        {
            switch (board.Protocol)
            {
                case "stk500v1":
                {
                    var hex = ParseHex(firmware);
                    // For example, UploadBaud 115200 (uno, nano) tries 115200 and then 57600,
                    // while 57600 (nano_old) tries only 57600.
                    var bauds = board.UploadBaud != 115200 ? new[] { board.UploadBaud } : new[] { 115200, 57600 };
                    foreach (var baud in bauds)
                    {
                        try { return new Stk500v1(link).Upload(hex, baud, board.Signature, onProgress); }
                        catch (UploadException ex)
                        {
                            // Only a "didn't answer" failure moves on to the next baud; any other
                            // failure ends RunOnce.
                            if (!ex.Message.Contains("didn't answer")) throw;
                        }
                    }
                    try
                    {
                        var mb1 = new Mb1(link);
                        // The catch covers Upload as well as Probe, so a failed Mb1 upload also
                        // falls through to the stk500v2 attempts.
                        if (mb1.Probe()) return mb1.Upload(hex, board.Mcu, onProgress);
                    }
                    catch (UploadException) { }
                    link.Sleep(100);
                    link.Drain();
                    foreach (var baud in new[] { 57600, 115200 })
                    {
                        try { return new Stk500v2(link).Upload(hex, baud, board.Signature, onProgress); }
                        catch (UploadException ex)
                        {
                            if (!ex.Message.Contains("didn't answer")) throw;
                        }
                    }
                    throw new UploadException("The bootloader didn't answer.");
                }
                case "stk500v2":
                {
                    var hex = ParseHex(firmware);
                    // For example, 57600 tries 57600 then 115200, and 115200 (mega) tries 115200
                    // then 57600.
                    var bauds = board.UploadBaud == 57600 ? new[] { 57600, 115200 } : new[] { board.UploadBaud, 57600 };
                    UploadException lastTimeout = null;
                    foreach (var baud in bauds)
                    {
                        try { return new Stk500v2(link).Upload(hex, baud, board.Signature, onProgress); }
                        catch (UploadException ex)
                        {
                            if (!ex.Message.Contains("didn't answer")) throw;
                            lastTimeout = ex;
                        }
                    }
                    // lastTimeout is set whenever both bauds timed out, so the caller sees the
                    // uploader's own last message; the new exception is only a fallback.
                    throw lastTimeout ?? new UploadException("The bootloader didn't answer.");
                }
                case "avr109":
                    // A single attempt at the board's own baud, with no fallback here; only Run's
                    // retry applies.
                    return new Avr109(link).Upload(ParseHex(firmware), board.UploadBaud, board.Signature, onProgress);
                case "esptool":
                {
                    var chip = EspFlasher.ChipFor(board);
                    if (!chip.HasValue)
                        throw new UploadException(board.Name + " has an ESP chip (" + board.Mcu + ") this desktop app can't flash.");
                    // an application image (first byte 0xE9) goes at 0x10000, anything else from 0
                    int offset = firmware.Length > 0 && firmware[0] == 0xE9 ? 0x10000 : 0;
                    // On "didn't answer" the upload is tried once more with nativeUsb flipped, so
                    // false is retried as true and true as false.
                    try { return new EspFlasher(link).Upload(firmware, chip.Value, onProgress, offset, nativeUsb); }
                    catch (UploadException ex)
                    {
                        if (!ex.Message.Contains("didn't answer")) throw;
                        link.Sleep(200);
                        link.Drain();
                        return new EspFlasher(link).Upload(firmware, chip.Value, onProgress, offset, !nativeUsb);
                    }
                }
                case "mb1":
                    return new Mb1(link).Upload(ParseHex(firmware), board.Mcu, onProgress);
                case "bossa":
                    return new Bossa(link).Upload(firmware, onProgress);
                case "jtag2updi":
                    return new Jtag2Updi(link).Upload(ParseHex(firmware), board.Signature, onProgress);
                default:
                    // Any protocol not listed lands here, including "uf2" used by the built-in
                    // pico boards.
                    throw new UploadException(board.Name + " uses the \"" + board.Protocol + "\" upload protocol, which this desktop app can't flash.");
            }
        }

        static FlashImage ParseHex(byte[] firmware)
        {
            // Images are capped at 256 KiB. The "damaged" message matches none of the transient
            // phrases, so a bad file is never retried.
            try { return IntelHex.Parse(System.Text.Encoding.ASCII.GetString(firmware), 256 * 1024); }
            catch (HexFormatException ex) { throw new UploadException("The firmware file is damaged: " + ex.Message); }
        }
    }
}
