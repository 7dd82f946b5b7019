/*
 * Puts a sketch into an ATmega4809 through a programmer that speaks JTAG2 framed messages over a
 * serial link. Upload runs the whole sequence in order: sign on, set the speed, describe the chip,
 * enter programming mode, check the signature, erase, write and then re-read every page, fix the
 * fuses, then leave programming mode and start the sketch. Every request goes through Command or
 * ReadMemory into Exchange. Exchange wraps the body with Frame, sends it, and reads replies with
 * ReadFrame until one carries the same sequence number. UpdiChip supplies the addresses and sizes,
 * and the sequence counter is the only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneLix
{
    // The ATmega4809's memory map.
    public class UpdiChip
    {
        public string Name;
        public string Signature;      // three bytes, as read back from the chip
        public int FlashBase;
        public int FlashSize;
        public int FlashPage;
        public int EepromPage;
        /// <summary>
        /// Pairs of address and value. Upload reads each address and writes the value only when the
        /// byte read back differs.
        /// </summary>
        public KeyValuePair<int, int>[] Fuses;

        /// <summary>
        /// Upload reads three bytes from here and compares their hex text with the expected
        /// signature.
        /// </summary>
        public const int SIGROW = 0x1100;

        /// <summary>
        /// Flash runs from FlashBase up to FlashBase + FlashSize, and Upload refuses any image
        /// larger than FlashSize before it touches the link.
        /// </summary>
        public static readonly UpdiChip ATmega4809 = new UpdiChip
        {
            Name = "ATmega4809",
            Signature = "1E9651",
            FlashBase = 0x4000,
            FlashSize = 0xC000,
            FlashPage = 128,
            EepromPage = 64,
            // Fuse addresses and the values they should hold.
            Fuses = new[]
            {
                new KeyValuePair<int, int>(0x1282, 0x01),   // OSCCFG: 20 MHz
                new KeyValuePair<int, int>(0x1285, 0xC9),   // SYSCFG0
                new KeyValuePair<int, int>(0x1288, 0x00),   // BOOTEND: no boot section, the sketch has all the flash
            },
        };
    }

    // A minimal JTAG2-over-UPDI client: enough to put a new sketch on an
    // ATmega4809.
    public class Jtag2Updi
    {
        public const int Baud = 115200;

        public const byte MESSAGE_START = 0x1B;
        public const byte TOKEN = 0x0E;
        public const int MAX_BODY = 700;              // the programmer's input buffer

        public const byte CMND_GET_SIGN_ON = 0x01;
        public const byte CMND_SET_PARAMETER = 0x02;
        public const byte CMND_WRITE_MEMORY = 0x04;
        public const byte CMND_READ_MEMORY = 0x05;
        public const byte CMND_GO = 0x08;
        public const byte CMND_SET_DEVICE_DESCRIPTOR = 0x0C;
        public const byte CMND_GET_SYNC = 0x0F;
        public const byte CMND_ENTER_PROGMODE = 0x14;
        public const byte CMND_LEAVE_PROGMODE = 0x15;
        public const byte CMND_XMEGA_ERASE = 0x34;

        public const byte RSP_OK = 0x80;
        public const byte RSP_MEMORY = 0x82;
        public const byte RSP_SIGN_ON = 0x86;
        public const byte RSP_FAILED = 0xA0;
        public const byte RSP_ILLEGAL_MEMORY_TYPE = 0xA2;
        public const byte RSP_ILLEGAL_MCU_STATE = 0xA5;
        public const byte RSP_NO_TARGET_POWER = 0xAB;

        public const byte PARAM_BAUD_RATE = 0x05;
        public const byte BAUD_115200 = 0x07;

        public const byte MTYPE_SIGN_JTAG = 0xB4;
        public const byte MTYPE_FUSE_BITS = 0xB2;
        public const byte MTYPE_FLASH = 0xC0;
        public const byte XMEGA_ERASE_CHIP = 0x00;

        readonly ISerialLink link;
        readonly UpdiChip chip;
        /// <summary>
        /// Exchange increments this and masks it to 16 bits, so a late reply to an earlier request
        /// has a stale number and is skipped.
        /// </summary>
        int sequence = 1;

        public Jtag2Updi(ISerialLink link) : this(link, UpdiChip.ATmega4809) { }
        public Jtag2Updi(ISerialLink link, UpdiChip chip)
        {
            this.link = link;
            this.chip = chip;
        }

        public string Upload(FlashImage image, string expectedSignature,
            Action<FlashProgress> onProgress)
        {
            // A no-op delegate lets every progress report below run without null checks.
            if (onProgress == null) onProgress = delegate { };
            if (image.Size > chip.FlashSize)
                throw new UploadException("The sketch (" + image.Size +
                    " bytes) doesn't fit " + chip.Name + "'s " +
                    chip.FlashSize + " bytes of flash.");

            link.SetBaudRate(Baud);
            link.Drain();

            // Connect: sign on, then try to set the speed.
            onProgress(new FlashProgress(FlashStage.Syncing, 0, 1));
            SignOn();
            // A refusal to change the speed is swallowed and the upload carries on, but only
            // UploadException is caught.
            try { Command(new byte[] { CMND_SET_PARAMETER, PARAM_BAUD_RATE, BAUD_115200 },
                "setting the speed", 3000); }
            catch (UploadException) { }
            DeviceDescriptor();

            EnterProgMode();

            // Make sure we're talking to what the build was made for.
            onProgress(new FlashProgress(FlashStage.CheckingChip, 0, 1));
            // Each byte becomes two uppercase hex digits, so bytes 0x0A, 0xFF, 0x01 give "0AFF01",
            // the same format as UpdiChip.Signature.
            string sig = string.Concat(ReadMemory(UpdiChip.SIGROW, 3, MTYPE_SIGN_JTAG,
                "reading the chip signature").Select(b => b.ToString("X2")).ToArray());
            // A null expected signature falls back to the chip's own, and the comparison ignores
            // case.
            string want = expectedSignature ?? chip.Signature;
            if (!string.Equals(sig, want, StringComparison.OrdinalIgnoreCase))
                throw new UploadException("This board's chip is " + sig +
                    ", but the code was built for " + want +
                    ". Pick the right board and build again.");

            ChipErase();

            // Write the flash a page at a time.
            int pageSize = chip.FlashPage;
            // Rounds up. A 300-byte image with 128-byte pages gives (300 + 127) / 128 = 3 pages,
            // and PageOf pads the last one.
            int pages = (image.Size + pageSize - 1) / pageSize;
            for (int p = 0; p < pages; p++)
            {
                // Page p goes to FlashBase + p * pageSize, so page 2 lands at 0x4000 + 256 =
                // 0x4100.
                WriteMemory(MTYPE_FLASH, chip.FlashBase + p * pageSize, PageOf(image, p),
                    "writing page " + (p + 1) + " of " + pages);
                onProgress(new FlashProgress(FlashStage.Writing, p + 1, pages));
            }

            // Whole pages are compared, padding included, so the 0xFF tail of the last page must
            // also read back as written. The reported address is relative to FlashBase: page 1,
            // byte 5 is reported as 0x0085.
            for (int p = 0; p < pages; p++)
            {
                byte[] expected = PageOf(image, p);
                byte[] got = ReadMemory(chip.FlashBase + p * pageSize, pageSize, MTYPE_FLASH,
                    "verifying page " + (p + 1) + " of " + pages);
                for (int i = 0; i < pageSize; i++)
                    if (got[i] != expected[i])
                        throw new UploadException("Verification failed at address 0x" +
                            (p * pageSize + i).ToString("X4") + " - try uploading again.");
                onProgress(new FlashProgress(FlashStage.Verifying, p + 1, pages));
            }

            // This runs only after every page has verified. A fuse that already holds its value is
            // left unwritten.
            foreach (var f in chip.Fuses)
            {
                var now = ReadMemory(f.Key, 1, MTYPE_FUSE_BITS, "reading a fuse");
                if (now[0] != f.Value)
                    WriteMemory(MTYPE_FUSE_BITS, f.Key, new[] { (byte)f.Value }, "writing a fuse");
            }

            // Leave programming mode, then start the sketch.
            Command(new[] { CMND_LEAVE_PROGMODE }, "starting your sketch");
            // Failing to start the sketch is ignored, because programming mode has already been
            // left.
            try { Command(new[] { CMND_GO }, "releasing the chip"); }
            catch (UploadException) { }

            onProgress(new FlashProgress(FlashStage.Done, 1, 1));
            return sig;
        }

        /// <summary>
        /// Fills the page with 0xFF and then copies whatever image bytes remain. For a 300-byte
        /// image and p = 2, Math.Min(128, 300 - 256) = 44 bytes are copied and the other 84 stay
        /// 0xFF. p must be below the page count, or the copy length goes negative and Array.Copy
        /// throws.
        /// </summary>
        byte[] PageOf(FlashImage image, int p)
        {
            int size = chip.FlashPage;
            var page = new byte[size];
            for (int i = 0; i < size; i++) page[i] = 0xFF;
            Array.Copy(image.Bytes, p * size, page, 0,
                Math.Min(size, image.Size - p * size));
            return page;
        }

        void SignOn()
        {
            UploadException last = null;
            // Up to four attempts. A failed sync is ignored, and any other failure drains the link
            // before the next try. The last error's message is appended to the final exception.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    // Sync, then ask for the sign-on reply.
                    try { Command(new[] { CMND_GET_SYNC }, "syncing", 500); }
                    catch (UploadException) { }
                    var r = Exchange(new[] { CMND_GET_SIGN_ON }, "signing on", 1000);
                    // The first byte of a reply body is the response code.
                    if (r[0] == RSP_SIGN_ON) return;
                    last = new UploadException("The board answered unexpectedly (0x" +
                        r[0].ToString("X2") + ").");
                }
                catch (UploadException e) { last = e; link.Drain(); }
            }
            throw new UploadException("The board didn't answer as a UPDI programmer. " +
                "Unplug it, plug it back in, and upload again. (" +
                (last == null ? "" : last.Message) + ")");
        }

        // The device the programmer is told about has to be spelled out;
        // only the page sizes are filled in.
        void DeviceDescriptor()
        {
            // Every byte except the command and the page sizes stays zero. The flash page size
            // goes little-endian into 244–245, and the EEPROM page size is a single byte at 246.
            var body = new byte[251];
            body[0] = CMND_SET_DEVICE_DESCRIPTOR;
            body[244] = (byte)chip.FlashPage;
            body[245] = (byte)(chip.FlashPage >> 8);
            body[246] = (byte)chip.EepromPage;
            Command(body, "describing the chip");
        }

        void EnterProgMode()
        {
            // Gets a longer 5 s timeout than ordinary commands.
            var r = Exchange(new[] { CMND_ENTER_PROGMODE }, "entering programming mode",
                5000);
            switch (r[0])
            {
                case RSP_OK: return;
                case RSP_NO_TARGET_POWER:
                    throw new UploadException("The chip didn't answer on its UPDI pin. " +
                        "Unplug the board, plug it back in and try again.");
                case RSP_ILLEGAL_MCU_STATE:
                    // The status byte follows the response code and counts as 0 when absent. Bit 0
                    // set is reported as a locked chip.
                    int status = r.Length > 1 ? r[1] : 0;
                    if ((status & 1) != 0)
                        throw new UploadException("The chip is locked, so it can't be " +
                            "programmed until it is erased with a UPDI programmer.");
                    throw new UploadException("The chip is in an unexpected state (0x" +
                        status.ToString("X2") + "). Unplug the board and try again.");
                default: throw Refused(r, "entering programming mode");
            }
        }

        void ChipErase()
        {
            // The byte after the command stays zero, which equals XMEGA_ERASE_CHIP, and the last
            // four bytes stay zero. The erase is given 10 s.
            var body = new byte[6];
            body[0] = CMND_XMEGA_ERASE;
            Command(body, "erasing the chip", 10000);
        }

        void WriteMemory(byte memtype, int address, byte[] data, string what)
        {
            // The layout is command, memory type, length as LE32, address as LE32, then the data.
            // Writing 128 bytes at 0x4080 starts 04 C0 80 00 00 00 80 40 00 00.
            var body = Concat(new[] { CMND_WRITE_MEMORY, memtype },
                Le32(data.Length), Le32(address), data);
            Command(body, what, 5000);
        }

        byte[] ReadMemory(int address, int length, byte memtype, string what)
        {
            var body = Concat(new[] { CMND_READ_MEMORY, memtype },
                Le32(length), Le32(address));
            var r = Exchange(body, what, 3000);
            if (r[0] != RSP_MEMORY) throw Refused(r, what);
            // A valid reply is RSP_MEMORY followed by exactly length bytes, and Slice drops the
            // code byte.
            if (r.Length != length + 1) throw new UploadException("The board sent a short answer (" + what + ").");
            return ByteTools.Slice(r, 1, length);
        }

        void Command(byte[] body, string what, int timeoutMs = 3000)
        {
            var r = Exchange(body, what, timeoutMs);
            // Any code other than RSP_OK becomes an UploadException carrying the step description.
            if (r[0] != RSP_OK) throw Refused(r, what);
        }

        static UploadException Refused(byte[] r, string what)
        {
            switch (r[0])
            {
                case RSP_NO_TARGET_POWER:
                    return new UploadException("The chip stopped answering on its UPDI pin (" + what + ").");
                case RSP_ILLEGAL_MCU_STATE:
                    return new UploadException("The chip isn't in programming mode (" + what + "). Unplug the board and try again.");
                default:
                    return new UploadException("The programmer refused while " + what + " (code 0x" + r[0].ToString("X2") + ").");
            }
        }

        // One exchange: send a frame, wait for the reply with a matching
        // sequence number. Anything else on the wire is discarded. Each message
        // carries its own timeout so an erase can be waited on for a while.
        byte[] Exchange(byte[] body, string what, int timeoutMs)
        {
            // Wraps at 16 bits, so the number after 0xFFFF is 0.
            int seq = (sequence++) & 0xFFFF;
            link.Write(Frame(seq, body));

            long deadline = Clock.Now + timeoutMs;
            while (true)
            {
                // ReadFrame is given only what is left of this exchange's budget for finding a
                // start byte.
                int remain = (int)(deadline - Clock.Now);
                if (remain <= 0)
                    throw new UploadException("The board stopped answering (" + what + ")");
                byte[] reply = ReadFrame(remain, what, out int rseq);
                // Frames rejected by ReadFrame (null) and replies with another sequence number are
                // skipped, and waiting continues.
                if (reply != null && rseq == seq) return reply;
            }
        }

        byte[] ReadFrame(int timeoutMs, string what, out int seq)
        {
            seq = -1;
            byte[] one = new byte[1];
            long deadline = Clock.Now + timeoutMs;
            // Wait for the start byte.
            while (true)
            {
                int remain = (int)(deadline - Clock.Now);
                if (remain <= 0)
                    throw new UploadException("The board stopped answering (" + what + ")");
                // Polls one byte at a time, at most 100 ms per read, and throws away every byte
                // until MESSAGE_START.
                if (link.Read(one, Math.Min(remain, 100)) > 0 && one[0] == MESSAGE_START) break;
            }
            // The header holds the sequence number as two bytes, then four length bytes, of which
            // only the low two are used.
            byte[] head = link.ReadExactly(6, 1000, what);
            int length = head[2] | (head[3] << 8);
            // A zero or oversized length rejects the frame before any body is read.
            if (length > MAX_BODY || length == 0) return null;
            byte token = link.ReadExactly(1, 1000, what)[0];
            byte[] body = link.ReadExactly(length, 2000, what);
            byte[] crcb = link.ReadExactly(2, 1000, what);
            int crc = crcb[0] | (crcb[1] << 8);
            // The CRC covers the start byte, the header, the token and the body, the same span
            // Frame checksums.
            if (token != TOKEN || crc != Crc16(Concat(new[] { MESSAGE_START },
                head, new[] { TOKEN }, body))) return null;
            seq = head[0] | (head[1] << 8);
            return body;
        }

        // CRC16: init 0xFFFF, reflected polynomial 0x8408.
        public static int Crc16(byte[] data)
        {
            // Each byte is XORed into the low bits, followed by eight right shifts, and 0x8408 is
            // XORed in whenever the bit shifted out was 1. There is no final XOR.
            int crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            return crc & 0xFFFF;
        }

        public static byte[] Le32(int v)
        {
            // Low byte first, so 0x4080 becomes 80 40 00 00.
            return new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) };
        }

        public static byte[] Frame(int seq, byte[] body)
        {
            // A frame is the start byte, the sequence as LE16, the body length as LE32, the token,
            // the body and the CRC low byte first. A one-byte body gives 1 + 6 + 1 + 1 + 2 = 11
            // bytes.
            var head = Concat(new[] { (byte)seq, (byte)(seq >> 8) }, Le32(body.Length));
            int crc = Crc16(Concat(new[] { MESSAGE_START }, head, new[] { TOKEN }, body));
            return Concat(new[] { MESSAGE_START }, head, new[] { TOKEN }, body,
                new[] { (byte)crc, (byte)(crc >> 8) });
        }

        static byte[] Concat(params byte[][] parts)
        {
            // Sizes the result from the total length, then copies the parts in argument order.
            var all = new byte[parts.Sum(p => p.Length)];
            int at = 0;
            foreach (var p in parts) { Array.Copy(p, 0, all, at, p.Length); at += p.Length; }
            return all;
        }
    }
}
