using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BelneLix
{
    // ---------------------------------------------------------------------
    // UF2 + the BOOTSEL mass-storage flasher
    // ---------------------------------------------------------------------
    //
    // This is the way of putting a program on a Pico that works on a board with
    // NO programmer firmware on it. You hold BOOTSEL while plugging in, it
    // appears as a drive called RPI-RP2 (or RP2350), and a .uf2 file is just
    // written onto that drive. The Pico reboots into the program.

    public static class Uf2
    {
        public const uint MagicStart0 = 0x0A324655;  // "UF2\n"
        public const uint MagicStart1 = 0x9E5D5157;
        public const uint MagicEnd = 0x0AB16F30;

        public const uint FlagNotMainFlash = 0x00000001;
        public const uint FlagFamilyId = 0x00002000;

        public const uint FamilyRp2040 = 0xe48bff56;
        // The RP2350 can run arm secure or riscv code, so its UF2s carry one of
        // these families. Which one a file uses is not fixed, so uploads accept
        // both.
        public const uint FamilyRp2350ArmS = 0xe48bff59;
        public const uint FamilyRp2350Riscv = 0xe48bff5a;
        public const uint FamilyAbsolute = 0xe48bff57;

        public const uint FlashBase = 0x10000000;
        public const uint FlashSizeMax = 0x01000000;
        public const int BlockSize = 512;
        public const int MaxPayload = 476;   // 512 - 32 - 4, the rest is reserved zero

        public static bool IsRp2350(string boardId)
        {
            // A null id counts as not RP2350, so such a board gets only the RP2040 family.
            return boardId != null && (boardId.IndexOf("2350") >= 0
                || boardId.EndsWith("rpipico2") || boardId.EndsWith("rpipico2w") || boardId == "pico2");
        }

        public static uint[] FamiliesFor(string boardId)
        {
            return IsRp2350(boardId)
                ? new[] {FamilyRp2350ArmS, FamilyRp2350Riscv}
                : new[] {FamilyRp2040};
        }

        private static uint U32(byte[] b, int at)
        {
            // Little-endian read of 4 bytes. The caller must keep at + 3 inside b. Validate does
            // this by checking that the length is a multiple of 512 and reading no further than
            // offset 508.
            return (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24));
        }

        // Refuses anything that would not be a valid firmware image, and (given a
        // board's accepted families) a program built for a different MCU family -
        // the RP2350 bootrom would reject those anyway, silently, which is the
        // exact "upload succeeded but the board runs old firmware" failure.
        public static void Validate(byte[] data, uint family)
        {
            Validate(data, new[] {family});
        }

        public static void Validate(byte[] data, uint[] families)
        {
            if (data == null || data.Length == 0 || data.Length % BlockSize != 0)
                throw new UploadException(
                    "The firmware file is damaged: its size isn't a whole number of 512-byte UF2 blocks.");

            int total = data.Length / BlockSize;
            // Absolute-family blocks are tolerated only when one of the RP2350 families was asked
            // for.
            bool acceptsAbsolute = Array.IndexOf(families, FamilyRp2350ArmS) >= 0
                                   || Array.IndexOf(families, FamilyRp2350Riscv) >= 0;
            var byFamily = new Dictionary<uint, List<int>>();
            for (int i = 0; i < total; i++)
            {
                int at = i * BlockSize;
                // Start magics sit at offsets 0 and 4, and the end magic at 508, the last 4 bytes
                // of the block.
                if (U32(data, at) != MagicStart0 || U32(data, at + 4) != MagicStart1 || U32(data, at + 508) != MagicEnd)
                    throw new UploadException(
                        "The firmware file is damaged: block " + (i + 1) + " isn't a valid UF2 block.");

                uint flags = U32(data, at + 8);
                uint target = U32(data, at + 12);
                uint declaredLen = U32(data, at + 16);
                uint family = U32(data, at + 28);

                // Absolute blocks are only accepted for an RP2350. They still have
                // to be valid UF2 blocks; they are just left out of the per-family
                // block count.
                bool absoluteMislabel = (flags & FlagFamilyId) != 0 && family == FamilyAbsolute && acceptsAbsolute;
                if (!absoluteMislabel)
                {
                    // Blocks without the family flag are grouped under key 0, together with any
                    // flagged block whose family is 0.
                    uint familyKey = (flags & FlagFamilyId) != 0 ? family : 0;
                    List<int> blocks;
                    if (!byFamily.TryGetValue(familyKey, out blocks)) byFamily[familyKey] = blocks = new List<int>();
                    blocks.Add(at);
                }

                // Only main-flash blocks get the family, size and address checks. Blocks flagged
                // as not main flash skip them, but still count in their group.
                if ((flags & FlagNotMainFlash) == 0)
                {
                    // A block for a family this board does not accept would copy an
                    // image that looks right on the drive and that nothing boots -
                    // the failure then surfaces much later and far from here.
                    if ((flags & FlagFamilyId) != 0 && !absoluteMislabel && Array.IndexOf(families, family) < 0)
                        throw new UploadException(
                            "This firmware is built for a different chip (family 0x" + family.ToString("X8") +
                            "), not the one on this Pico. Pick the right board and build again.");

                    // The payload must be 1 to 476 bytes.
                    if (declaredLen == 0 || declaredLen > MaxPayload)
                        throw new UploadException(
                            "The firmware file is damaged: block " + (i + 1) + " has an impossible size.");

                    // The sum is done in ulong so that a target near the top of the uint range
                    // cannot wrap around. For example, 0x10FFFF00 + 256 ends exactly at 0x11000000
                    // and passes, while + 257 is refused.
                    if (target < FlashBase || (ulong)target + declaredLen > (ulong)(FlashBase + FlashSizeMax))
                        throw new UploadException(
                            "The firmware file would write outside the Pico's flash memory, so it was refused.");
                }
            }

            // Each family's block-number coverage independently (total_block_count
            // as claimed, exactly once). Which families are even acceptable for
            // this board is checked per block above, against what was asked for.
            if (byFamily.Count == 0)
                throw new UploadException("The firmware file is damaged: it has no blocks to write.");
            // Within a group, every block must claim the group's size as its count, and its
            // numbers must be 0..count-1 with each used once. For example, three blocks must be
            // numbered 0, 1, 2 with count 3. Absolute blocks left out above are not checked here.
            foreach (var group in byFamily.Values)
            {
                var seen = new bool[group.Count];
                foreach (var at in group)
                {
                    uint number = U32(data, at + 20);
                    uint count = U32(data, at + 24);
                    if (count != group.Count)
                        throw new UploadException(
                            "The firmware file is damaged: it says it has " + count +
                            " blocks but has " + group.Count + ".");
                    // The range test comes first, so seen is never indexed out of bounds.
                    if (number >= group.Count || seen[number])
                        throw new UploadException("The firmware file is damaged: the block numbers are wrong.");
                    seen[number] = true;
                }
            }
        }

        /// <summary>
        /// Assumes data has passed Validate. Otherwise a partial last block is dropped.
        /// </summary>
        public static int Blocks(byte[] data) { return data.Length / BlockSize; }
    }

    public class Uf2Flasher
    {
        public const string BootLabel = "RPI-RP2";
        public const string BootLabel2350 = "RP2350";

        private readonly Func<string, bool> present;
        private readonly int rebootWaitMs;

        /// <summary>
        /// The default wait for the drive to vanish after a copy is 10000.
        /// </summary>
        public Uf2Flasher()
            : this(DrivePresent, 10000) { }

        // The presence check and the reboot wait are injectable so a fake drive
        // can stand in for the device. In production they are the real thing.
        public Uf2Flasher(Func<string, bool> present, int rebootWaitMs)
        {
            this.present = present;
            this.rebootWaitMs = rebootWaitMs;
        }

        public static bool DrivePresent(string root)
        {
            try { return new DriveInfo(root).IsReady; }
            catch (Exception) { return false; }
        }

        // Every removable drive whose label is the Pico's boot label.
        public static List<string> FindDrives()
        {
            var found = new List<string>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // IsReady is checked before VolumeLabel is read. A failure on one drive skips
                    // only that drive. Entries are drive roots as DriveInfo names them.
                    if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                    if (string.Equals(d.VolumeLabel, BootLabel, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(d.VolumeLabel, BootLabel2350, StringComparison.OrdinalIgnoreCase))
                        found.Add(d.Name);
                }
                catch (Exception) { }
            }
            return found;
        }

        public static bool Is2350Drive(string root)
        {
            try { return string.Equals(new DriveInfo(root).VolumeLabel, BootLabel2350, StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        public string Upload(byte[] uf2, string root, Action<FlashProgress> onProgress)
        {
            return Upload(uf2, root, onProgress, null);
        }

        // The port-free way to put a program on a Pico. Writing nothing but the
        // file is the UF2 protocol: the bootrom takes the whole image and lets
        // the device reboot when it has it.
        public string Upload(byte[] uf2, string root, Action<FlashProgress> onProgress, string boardId)
        {
            if (onProgress == null) onProgress = delegate { };

            onProgress(new FlashProgress(FlashStage.CheckingChip, 0, 1));
            // Validation runs before the drive is touched, so a refused file never lands on it. A
            // null boardId accepts only RP2040 images.
            Uf2.Validate(uf2, Uf2.FamiliesFor(boardId));
            if (!present(root))
                throw new UploadException(
                    "The Pico's drive " + root + " isn't there any more. Hold the BOOTSEL button while plugging the Pico in, then try again.");

            int total = Uf2.Blocks(uf2);

            // FileMode.Create overwrites a file of that name if one is there.
            string file = Path.Combine(root, "firmware.uf2");
            try
            {
                using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 4096))
                {
                    // Chunked so the screen can say how far along it is instead of
                    // sitting on the third decimal for the whole copy.
                    const int chunk = 32 * 1024;
                    for (int at = 0; at < uf2.Length; at += chunk)
                    {
                        int n = Math.Min(chunk, uf2.Length - at);
                        fs.Write(uf2, at, n);
                        // Progress is counted in UF2 blocks. The 32 KB chunk is a multiple of 512,
                        // so for a 100 KB file (200 blocks) the first report is 64 of 200.
                        onProgress(new FlashProgress(FlashStage.Writing, (at + n) / Uf2.BlockSize, total));
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                throw new UploadException("Windows won't let this program write to " + root + ". Is the Pico's drive write-protected?");
            }
            catch (IOException e)
            {
                // Still there but the copy itself failed: surface that rather than
                // claiming success on something that isn't. A drive that is gone
                // has rebooted, which the check below confirms.
                if (present(root))
                    throw new UploadException("Couldn't write to the Pico's drive " + root + ": " + e.Message);
            }

            // It has taken the bytes and it will reboot itself into the new program.
            onProgress(new FlashProgress(FlashStage.Verifying, 0, 1));
            long deadline = Clock.Now + rebootWaitMs;
            while (present(root) && Clock.Now < deadline) Thread.Sleep(100);

            if (present(root))
                // The file has been taken but the board never ran it. Most often the
                // file was for a chip that isn't in this Pico, and the bootrom will
                // not run a program for the wrong chip.
                throw new UploadException(
                    "The Pico took the file but did not restart. The file may not be for this board. " +
                    "Unplug it, hold BOOTSEL while plugging it in again, and retry.");

            onProgress(new FlashProgress(FlashStage.Done, 1, 1));

            // The kind of Pico that took it, from the board it was asked to flash.
            return Uf2.IsRp2350(boardId) ? BootLabel2350 : "RP2040";
        }
    }
}
