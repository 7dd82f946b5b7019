using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace BelneLix
{
    /// <summary>
    /// Writes an image to an ESP chip through its ROM serial loader (no stub is uploaded): SLIP
    /// frames, sync at 115200, FLASH_BEGIN / FLASH_DATA / FLASH_END. ESP32-class chips then verify
    /// by the flash's MD5; the ESP8266 ROM has no MD5 command, so there each block's checksum,
    /// which the ROM checks as it takes the block, is the verification.
    /// </summary>
    public class EspFlasher
    {
        // Esp32 is 0 on purpose: IspBurner passes default(Chip) for its loader images.
        public enum Chip { Esp32 = 0, Esp32S2, Esp32S3, Esp32C3, Esp8266 }

        const byte FLASH_BEGIN = 0x02, FLASH_DATA = 0x03, FLASH_END = 0x04, SYNC = 0x08, READ_REG = 0x0A,
                   SPI_SET_PARAMS = 0x0B, SPI_ATTACH = 0x0D, CHANGE_BAUDRATE = 0x0F, SPI_FLASH_MD5 = 0x13;
        const int RomBaud = 115200;
        // The ESP32-class ROMs can be moved to a faster baud after sync; the ESP8266 ROM can't.
        const int FastBaud = 921600;
        // The ROM loader takes flash data in blocks of this size.
        const int BlockSize = 0x400;
        const uint ChipMagicReg = 0x40001000;

        readonly ISerialLink link;

        public EspFlasher(ISerialLink link) { this.link = link; }

        // The chip a board carries, from its Mcu or, for the built-in boards (Mcu null), its id;
        // null for a chip this class can't drive.
        public static Chip? ChipFor(BoardSpec board)
        {
            if (board == null) return null;
            string name = board.Mcu ?? board.Id ?? "";
            // A catalogue id is an FQBN such as "esp32:esp32:esp32s3"; its last part names the chip.
            name = name.Substring(name.LastIndexOf(':') + 1).Replace("-", "").Replace("_", "").ToLowerInvariant();
            switch (name)
            {
                case "esp32": return Chip.Esp32;
                case "esp32s2": return Chip.Esp32S2;
                case "esp32s3": return Chip.Esp32S3;
                case "esp32c3": return Chip.Esp32C3;
                case "esp8266": return Chip.Esp8266;
                default: return null;
            }
        }

        static string NameOf(Chip chip)
        {
            switch (chip)
            {
                case Chip.Esp32S2: return "ESP32-S2";
                case Chip.Esp32S3: return "ESP32-S3";
                case Chip.Esp32C3: return "ESP32-C3";
                // SerialFlashAdapter matches this exact name to report block-checksum verification.
                case Chip.Esp8266: return "ESP8266";
                default: return "ESP32";
            }
        }

        // The chip the ROM's magic register names; null for a value this table doesn't know
        // (a newer revision), which is then taken on trust.
        static Chip? ChipOfMagic(uint magic)
        {
            switch (magic)
            {
                case 0xFFF0C101: return Chip.Esp8266;
                case 0x00F01D83: return Chip.Esp32;
                case 0x000007C6: return Chip.Esp32S2;
                case 0x00000009: return Chip.Esp32S3;
                case 0x6921506F: case 0x1B31506F: case 0x4881606F: case 0x4361606F: return Chip.Esp32C3;
                default: return null;
            }
        }

        // Returns the chip's name: exactly "ESP8266" for that chip.
        public string Upload(byte[] firmware, Chip chip, Action<FlashProgress> onProgress, int offset, bool nativeUsb = false)
        {
            if (onProgress == null) onProgress = p => { };
            bool esp8266 = chip == Chip.Esp8266;
            onProgress(new FlashProgress(FlashStage.Resetting, 0, 1));
            Reset(nativeUsb);
            onProgress(new FlashProgress(FlashStage.Syncing, 0, 1));
            Sync();

            onProgress(new FlashProgress(FlashStage.CheckingChip, 0, 1));
            Chip? found = ChipOfMagic(Value(Command(READ_REG, Words(ChipMagicReg), 0, 1000, "reading the chip type")));
            if (found.HasValue && found.Value != chip)
                throw new UploadException("This board's chip is an " + NameOf(found.Value) + ", but the code was built for an "
                    + NameOf(chip) + ". Pick the right board and build again.");
            if (!esp8266)
            {
                // The ESP32-class ROMs reach the flash only once it is attached; the size given is only
                // the ROM's bounds check, so the largest these modules carry (16 MB) refuses no write.
                Command(SPI_ATTACH, new byte[8], 0, 3000, "attaching the flash");
                Command(SPI_SET_PARAMS, Words(0, 16 << 20, 64 * 1024, 4096, 256, 0xFFFF), 0, 3000, "setting the flash size");
                // The ROM answers at the old baud and then switches (0: the loader is the ROM, not a stub).
                Command(CHANGE_BAUDRATE, Words(FastBaud, 0), 0, 1000, "changing the baud rate");
                link.SetBaudRate(FastBaud);
                link.Sleep(50);
                link.Drain();
            }

            // The image is padded to whole words as the ROM writes and hashes them.
            var image = new byte[(firmware.Length + 3) / 4 * 4];
            for (int i = firmware.Length; i < image.Length; i++) image[i] = 0xFF;
            Buffer.BlockCopy(firmware, 0, image, 0, firmware.Length);
            int blocks = (image.Length + BlockSize - 1) / BlockSize;

            onProgress(new FlashProgress(FlashStage.Writing, 0, blocks));
            int eraseSize = esp8266 ? Esp8266EraseSize(offset, image.Length) : image.Length;
            var begin = Words((uint)eraseSize, (uint)blocks, BlockSize, (uint)offset);
            // The later ROMs take a fifth word, "encrypted" (0: plain write).
            if (chip == Chip.Esp32S2 || chip == Chip.Esp32S3 || chip == Chip.Esp32C3)
                begin = ByteTools.Concat(begin, Words(0));
            Command(FLASH_BEGIN, begin, 0, PerMb(30000, image.Length), "erasing the flash");
            for (int b = 0; b < blocks; b++)
            {
                // The last block is filled up with 0xFF, the erased value.
                var block = new byte[BlockSize];
                for (int i = 0; i < BlockSize; i++) block[i] = 0xFF;
                Buffer.BlockCopy(image, b * BlockSize, block, 0, Math.Min(BlockSize, image.Length - b * BlockSize));
                uint sum = 0xEF;
                foreach (byte x in block) sum ^= x;
                Command(FLASH_DATA, ByteTools.Concat(Words(BlockSize, (uint)b, 0, 0), block), sum, 3000,
                        "writing block " + (b + 1) + " of " + blocks);
                onProgress(new FlashProgress(FlashStage.Writing, b + 1, blocks));
            }

            onProgress(new FlashProgress(FlashStage.Verifying, 0, 1));
            if (!esp8266)
            {
                // The ROM answers with the digest as 32 hex characters ahead of its status bytes.
                byte[] reply = Command(SPI_FLASH_MD5, Words((uint)offset, (uint)image.Length, 0, 0), 0,
                                       PerMb(8000, image.Length), "reading the flash's MD5", 32);
                string got = Encoding.ASCII.GetString(reply, 8, 32);
                string want;
                using (var md5 = MD5.Create()) want = ByteTools.Hex(md5.ComputeHash(image));
                if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
                    throw new UploadException("Verification failed - the flash's MD5 (" + got + ") doesn't match the image's ("
                        + want.ToLowerInvariant() + "). Try uploading again.");
            }
            onProgress(new FlashProgress(FlashStage.Verifying, 1, 1));

            // 0: reboot. The image is written and checked by now, so a reboot that cuts the answer
            // short is no failure.
            try { Command(FLASH_END, Words(0), 0, 1000, "leaving the loader"); }
            catch (UploadException) { }
            // A board that didn't reboot is reset by RTS (EN), with IO0 left high so the app runs.
            link.SetDtrRts(false, true);
            link.Sleep(100);
            link.SetDtrRts(false, false);
            onProgress(new FlashProgress(FlashStage.Done, 1, 1));
            return NameOf(chip);
        }

        // Restarts the chip with IO0 held low so its ROM loader runs.
        void Reset(bool nativeUsb)
        {
            if (nativeUsb)
            {
                // Espressif's USB serial/JTAG (VID 303A): DTR alone marks download mode, RTS alone
                // resets. (DTR, RTS) goes (1,0) -> (1,1) -> (0,1): through (1,1), never (0,0), as the
                // two lines are set one after the other and (0,0) would clear the download mark.
                link.SetDtrRts(false, false);
                link.Sleep(100);
                link.SetDtrRts(true, false);
                link.Sleep(100);
                link.SetDtrRts(true, true);
                link.SetDtrRts(false, true);
                link.Sleep(100);
                link.SetDtrRts(false, false);
            }
            else
            {
                // A USB-UART bridge with the usual two-transistor circuit: RTS alone holds EN low,
                // DTR alone holds IO0 low; EN is released while IO0 is low.
                link.SetDtrRts(false, true);
                link.Sleep(100);
                link.SetDtrRts(true, false);
                link.Sleep(50);
                link.SetDtrRts(false, false);
            }
        }

        void Sync()
        {
            link.SetBaudRate(RomBaud);
            var data = new byte[36];
            data[0] = 0x07; data[1] = 0x07; data[2] = 0x12; data[3] = 0x20;
            for (int i = 4; i < data.Length; i++) data[i] = 0x55;
            for (int attempt = 0; attempt < 7; attempt++)
            {
                link.Drain();
                try
                {
                    Command(SYNC, data, 0, 100, "syncing");
                    // The ROM answers one SYNC several times; the rest are dropped here.
                    link.Sleep(50);
                    link.Drain();
                    return;
                }
                catch (UploadException) { }
            }
            throw new UploadException("The ESP chip didn't answer. Hold its BOOT button while pressing RESET, then upload again.");
        }

        // Sends one request and returns the whole answer (header included) once its status says
        // success. payload is how many bytes of the answer's data come before the status bytes:
        // those are 2 on the ESP8266 ROM and 4 on the ESP32-class ROMs, and only the first two count.
        byte[] Command(byte op, byte[] data, uint checksum, int timeoutMs, string what, int payload = 0)
        {
            var packet = ByteTools.Concat(new byte[] { 0x00, op, (byte)data.Length, (byte)(data.Length >> 8) },
                                          BitConverter.GetBytes(checksum), data);
            link.Write(Slip(packet));
            long deadline = Clock.Now + timeoutMs;
            while (true)
            {
                byte[] r = ReadFrame(deadline, what);
                // Answers to other requests (a late SYNC echo) are skipped.
                if (r.Length < 8 || r[0] != 0x01 || r[1] != op) continue;
                int size = r[2] | r[3] << 8;
                if (size < payload + 2 || r.Length < 8 + size)
                    throw new UploadException("Short answer from the ESP loader while " + what + ".");
                byte status = r[8 + payload], error = r[9 + payload];
                if (status == 0) return r;
                // 0x07: the data's checksum didn't match what the ROM received.
                if (error == 0x07)
                    throw new UploadException("Verification failed while " + what + " - the chip's checksum of the data disagrees. Try uploading again.");
                throw new UploadException("The ESP loader refused " + what + " (error 0x" + error.ToString("X2") + ").");
            }
        }

        // One SLIP frame's contents, unescaped. A frame that starts before the first 0xC0 seen is skipped.
        byte[] ReadFrame(long deadline, string what)
        {
            var frame = new List<byte>();
            bool inFrame = false, escaped = false;
            while (true)
            {
                byte b = link.ReadExactly(1, (int)Math.Max(1, deadline - Clock.Now), what)[0];
                if (b == 0xC0)
                {
                    if (inFrame && frame.Count > 0) return frame.ToArray();
                    inFrame = true;
                    escaped = false;
                }
                else if (!inFrame) continue;
                else if (escaped)
                {
                    frame.Add(b == 0xDC ? (byte)0xC0 : b == 0xDD ? (byte)0xDB : b);
                    escaped = false;
                }
                else if (b == 0xDB) escaped = true;
                else frame.Add(b);
            }
        }

        static byte[] Slip(byte[] packet)
        {
            var o = new List<byte>(packet.Length + 8) { 0xC0 };
            foreach (byte b in packet)
            {
                if (b == 0xC0) { o.Add(0xDB); o.Add(0xDC); }
                else if (b == 0xDB) { o.Add(0xDB); o.Add(0xDD); }
                else o.Add(b);
            }
            o.Add(0xC0);
            return o.ToArray();
        }

        static byte[] Words(params uint[] words)
        {
            var r = new byte[words.Length * 4];
            for (int i = 0; i < words.Length; i++) Buffer.BlockCopy(BitConverter.GetBytes(words[i]), 0, r, i * 4, 4);
            return r;
        }

        static uint Value(byte[] reply) { return BitConverter.ToUInt32(reply, 4); }

        // A timeout that grows with the size: msPerMb per megabyte, at least 3 seconds.
        static int PerMb(int msPerMb, int bytes) { return Math.Max(3000, (int)((long)msPerMb * bytes / (1 << 20))); }

        // The ESP8266 ROM erases more than asked when the region doesn't start on a 64 KB block
        // (it counts the head sectors twice), so it is asked for less, as esptool does.
        static int Esp8266EraseSize(int offset, int size)
        {
            const int sector = 4096, perBlock = 16;
            int sectors = (size + sector - 1) / sector;
            int head = Math.Min(sectors, perBlock - offset / sector % perBlock);
            return sectors < 2 * head ? (sectors + 1) / 2 * sector : (sectors - head) * sector;
        }
    }
}
