using System;
using System.Linq;
using BelneLix;

namespace BelneLix
{
    /// <summary>
    /// Guards a vendor tool against the firmware it would write: a binary is accepted only if,
    /// at the flash origin, its first word is an initial stack pointer in the chip's RAM and its
    /// second word is a Thumb-mode reset vector inside the board's image span. arduino-cli
    /// produces both for sketches built for those boards, so the check costs nothing for a real
    /// build and stops a file with no validation from being flashed into bootloader territory.
    /// </summary>
    public static class ArmImage
    {
        /// <returns>null if the image fits the board, otherwise why it cannot be flashed.</returns>
        public static string Problem(string boardName, byte[] firmware, int imageStart, int flashEnd, uint ramStart, uint ramEnd)
        {
            if (firmware == null || firmware.Length == 0)
                return "The firmware is empty.";
            // For example, 0x40000 - 0x4000 gives 245760 bytes of room.
            var room = flashEnd - imageStart;
            if (firmware.Length > room)
                return "The firmware is " + firmware.Length + " bytes; " + boardName + " has room for " + room + ".";
            // The 8-byte minimum comes after the size check, so empty or oversize files get those
            // messages first. Two 32-bit words are needed.
            if (firmware.Length < 8)
                return "The firmware is too short to be a " + boardName + " sketch.";

            // BitConverter reads in machine byte order. That matches the image's little-endian
            // words on x86 Windows.
            var sp = BitConverter.ToUInt32(firmware, 0);
            var reset = BitConverter.ToUInt32(firmware, 4);
            // Being in flash is not enough - a sketch for another board lives there too. The
            // vector has to point at THIS board's image: inside it, Thumb mode.
            var code = reset & ~1u;
            // The stack pointer must lie in (ramStart, ramEnd]: ramEnd itself is accepted and
            // ramStart is refused. Bit 0 of reset must be set.
            if (sp <= ramStart || sp > ramEnd || (reset & 1) == 0 || code < imageStart || code >= flashEnd)
                return "This file isn't a " + boardName + " sketch (its start doesn't look like a program linked at 0x" + imageStart.ToString("X") + " for this chip). Build it for this board and try again.";
            return null;
        }
    }

    /// <summary>
    /// One row of the USB device tree: the instance id, the driver Windows loaded on it, and the
    /// configuration manager's error code.
    /// </summary>
    public class UsbEntity
    {
        public string DeviceId;
        public string Service;
        public int ErrorCode;
    }
}
