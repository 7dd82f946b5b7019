/*
 * Burns a bootloader into an AVR chip over ISP through an Arduino programmer, and refuses any
 * chip, fuse set or image that doesn't match a fixed list. IspChips.All holds each supported chip
 * together with the exact fuse sets allowed for it. Before opening a session, Burn checks the
 * requested fuses against that list and checks the hex text against its SHA-256, then parses it
 * and checks where its data sits. It then syncs with the programmer, matches the chip signature,
 * erases, writes the unlock value and the fuses, writes and verifies the flash pages, and writes
 * the final lock bits. The one piece of state StkIsp carries across calls is the last extended
 * address byte sent, which Burn resets at the start of each session.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelneLix
{
    /// <summary>One fuse set for a chip: low, high, extended, lock bits and the unlock value.</summary>
    public class IspFuses
    {
        public int Low;
        public int High;
        public int Ext;
        public int Lock;     // lock-bit value to write LAST (0x0F = program and verify allowed)
        public int Unlock;   // lock-bit value written BEFORE the fuses (0x3F)

        public IspFuses(int low, int high, int ext, int lockBits, int unlock)
        {
            Low = low;
            High = high;
            Ext = ext;
            Lock = lockBits;
            Unlock = unlock;
        }

        /// <summary>
        /// True only when other is non-null and all five values are equal. Burn uses this to accept
        /// a requested fuse set only if it exactly equals one of the chip's AllowedFuses entries.
        /// </summary>
        public bool SameAs(IspFuses other)
        {
            return other != null && Low == other.Low && High == other.High
                && Ext == other.Ext && Lock == other.Lock && Unlock == other.Unlock;
        }
    }

    /// <summary>A chip we know how to bootload: its signature, memory size and the fuse
    /// values its bootloader needs. <see cref="AllowedFuses"/> lists every
    /// fuse set this app will write - anything else is refused.</summary>
    public class IspChip
    {
        public string Signature;     // 3 bytes, hex, e.g. "1E950F"
        public string Name;
        /// <summary>
        /// FlashBytes is the upper bound Burn allows for a bootloader's end address. PageBytes is
        /// the page size sent to the programmer and the step of the write and verify loops.
        /// </summary>
        public int FlashBytes;
        public int PageBytes;
        /// <summary>
        /// Burn compares the extended fuse it reads back only under this mask, so bits outside it
        /// may read differently without failing.
        /// </summary>
        public int EfuseMask;        // which extended-fuse bits the chip really has
        /// <summary>
        /// A params array, so a chip may have several accepted sets. Burn refuses any IspFuses that
        /// isn't SameAs one of these.
        /// </summary>
        public IspFuses[] AllowedFuses;

        public IspChip(string signature, string name, int flashBytes, int pageBytes,
                       int efuseMask, params IspFuses[] allowedFuses)
        {
            Signature = signature;
            Name = name;
            FlashBytes = flashBytes;
            PageBytes = pageBytes;
            EfuseMask = efuseMask;
            AllowedFuses = allowedFuses;
        }
    }

    /// <summary>The chips we can bootload.</summary>
    public static class IspChips
    {
        public static readonly IspChip[] All = new IspChip[]
        {
            // ATmega328P: 16 MHz external crystal.
            new IspChip("1E950F", "ATmega328P", 32768, 128, 0x07,
                new IspFuses(0xFF, 0xDE, 0xFD, 0x0F, 0x3F),
                new IspFuses(0xFF, 0xDA, 0xFD, 0x0F, 0x3F),
                new IspFuses(0xFF, 0xD8, 0xFD, 0x0F, 0x3F)),
            // ATmega32U4: 16 MHz external crystal (Pro Micro, Leonardo, Micro). Its
            // extended fuse has more bits, so the write mask differs.
            new IspChip("1E9587", "ATmega32U4", 32768, 128, 0x0F,
                new IspFuses(0xFF, 0xD8, 0xCB, 0x2F, 0x3F)),  // Arduino's Caterina bootloader fuses
            // ATmega2560: 16 MHz external crystal, 8 KB bootloader section.
            new IspChip("1E9801", "ATmega2560", 262144, 256, 0x07,
                new IspFuses(0xFF, 0xD8, 0xFD, 0x0F, 0x3F)),
            // ATmega1280: 16 MHz external crystal.
            new IspChip("1E9703", "ATmega1280", 131072, 256, 0x07,
                new IspFuses(0xFF, 0xDA, 0xF5, 0x0F, 0x3F))
        };

        /// <summary>
        /// Linear search over All. Returns the first entry whose signature matches while ignoring
        /// case, or null when none does.
        /// </summary>
        public static IspChip BySignature(string signature)
        {
            foreach (IspChip chip in All)
            {
                if (string.Equals(chip.Signature, signature, StringComparison.OrdinalIgnoreCase))
                {
                    return chip;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// One progress report: a stage plus Done out of Total. Burn sends (0, 1) when a single-step
    /// stage starts and page counts while writing and verifying.
    /// </summary>
    public class IspProgress
    {
        public IspStage Stage;
        public int Done;
        public int Total;

        public IspProgress(IspStage stage, int done, int total)
        {
            Stage = stage;
            Done = done;
            Total = total;
        }
    }

    /// <summary>Programs flash and fuses over AVR ISP (STK500 v1 framing) through an
    /// Arduino running the "Arduino as ISP" sketch - the classic AVRISP v1 chain.</summary>
    public class StkIsp
    {
        /// <summary>
        /// Reply bytes and the frame terminator of the v1 framing. Their values equal Stk500v1's
        /// STK_OK, STK_INSYNC and CRC_EOP, and Expect turns NOSYNC and FAILED into readable causes.
        /// </summary>
        private const byte INSYNC = 0x14;
        private const byte OK = 0x10;
        private const byte NOSYNC = 0x15;
        private const byte FAILED = 0x11;
        private const byte EOP = 0x20;

        /// <summary>ArduinoISP's serial speed.</summary>
        public const int Baud = 19200;

        private readonly ISerialLink link;
        /// <summary>
        /// LoadAddress sends the extended byte only when it differs from this value. Burn resets it
        /// to -1 per session, so the first address of a session always sends it.
        /// </summary>
        private int extSent = -1; // upper byte of the word address already loaded (0x4D), -1 = unknown

        public StkIsp(ISerialLink link)
        {
            this.link = link;
        }

        /// <summary>Burns a bootloader. <paramref name="hex"/> is checked against
        /// <paramref name="sha256"/>, parsed with a 256 KB bound,
        /// and must contain data only in [<paramref name="start"/>, <paramref name="end"/>).</summary>
        public string Burn(IspChip chip, string hex, string sha256, int start, int end,
                           IspFuses fuses, Action<IspProgress> onProgress)
        {
            // A null callback becomes a no-op, so the rest of Burn can call it unconditionally.
            if (onProgress == null)
            {
                onProgress = delegate { };
            }

            // Every check up to the first use of the port throws UploadException before anything
            // reaches the chip: fuse set, address range, checksum, parse and data placement.
            bool allowed = false;
            foreach (IspFuses f in chip.AllowedFuses)
            {
                if (f.SameAs(fuses)) { allowed = true; break; }
            }
            if (!allowed)
            {
                throw new UploadException("These fuse values aren't on this app's list for the "
                    + chip.Name + ", so nothing was written.");
            }
            // The range must be non-empty and lie inside flash. For example, on the ATmega328P
            // (32768 bytes) start 0x7E00 with end 0x8000 passes, while end 0x8001 fails.
            if (start < 0 || end <= start || end > chip.FlashBytes)
            {
                throw new UploadException("The bootloader's address range doesn't fit the "
                    + chip.Name + ", so nothing was written.");
            }

            // The hash is taken over the UTF-8 bytes of the hex text and compared ignoring case,
            // so the expected value may be given in either case.
            string actual = Sha256Hex(hex);
            if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new UploadException("The bootloader file doesn't match its checksum (damaged"
                    + " in transfer), so nothing was written.");
            }
            FlashImage image;
            try
            {
                // Parsing is bounded at 262144 bytes, the largest FlashBytes in IspChips.All. A
                // HexFormatException is rethrown as UploadException carrying its message.
                image = IntelHex.Parse(hex, 262144);
            }
            catch (HexFormatException e)
            {
                throw new UploadException("The bootloader file is damaged: " + e.Message);
            }
            // The image must end exactly at end, and the loop below requires every byte under
            // start to be blank 0xFF. Together these checks keep all written data inside [start,
            // end).
            if (image.Size != end)
            {
                throw new UploadException("The bootloader's data isn't where its description says,"
                    + " so nothing was written.");
            }
            for (int i = 0; i < start; i++)
            {
                if (image.Bytes[i] != 0xFF)
                {
                    throw new UploadException("The bootloader's data isn't where its description"
                        + " says, so nothing was written.");
                }
            }

            onProgress(new IspProgress(IspStage.Connecting, 0, 1));
            // Sets 19200 baud, then waits 1.8 s for a board that resets on port open to boot. It
            // discards whatever arrived meanwhile and forgets the extended address byte.
            link.SetBaudRate(Baud);
            link.Sleep(1800);          // an Arduino Uno resets when the port opens
            link.Drain();
            extSent = -1;
            // Everything from sync onward sits inside this try, so the finally block asks the
            // programmer to leave programming mode even after an error.
            try
            {
                Sync();

                // Teach the programmer which chip we'll be addressing.
                byte[] setParams = new byte[22];
                // A 22-byte parameter frame whose only non-zero bytes are the command, the
                // big-endian page size at offsets 13 and 14, and EOP. For example, a 256-byte page
                // puts 0x01, 0x00 there.
                setParams[0] = 0x42;
                setParams[13] = (byte)(chip.PageBytes >> 8);   // flash page size
                setParams[14] = (byte)chip.PageBytes;
                setParams[21] = EOP;
                Command(setParams, "setting up the programmer");
                Command(new byte[] { 0x45, 0x01, 0x01, 0x01, 0x01, 0x01, EOP }, "setting up the programmer");
                onProgress(new IspProgress(IspStage.Entering, 0, 1));
                Command(new byte[] { Stk500v1.STK_ENTER_PROGMODE, EOP }, "putting the target into programming mode");

                string signature = ReadSignature();
                // An all-zero or all-one signature is treated as no chip answering, so it is
                // reported as a wiring or power problem rather than as a wrong chip.
                if (signature == "000000" || signature == "FFFFFF")
                {
                    throw new UploadException("No chip answered. Check the ISP wires (programmer"
                        + " D10->RESET, D11->MOSI, D12->MISO, D13->SCK, and GND), that the target"
                        + " board has power, and that the ArduinoISP sketch is on the programmer.");
                }
                // A mismatch stops here, before the erase, so the chip is left untouched.
                if (!signature.Equals(chip.Signature, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UploadException("This board's chip is " + signature
                        + ", but this bootloader is for the " + chip.Name + " (" + chip.Signature
                        + "). Nothing was changed - pick the right board.");
                }

                // Erase, then wait for the chip to finish (an erase takes ~9 ms).
                onProgress(new IspProgress(IspStage.Erasing, 0, 1));
                // The erase is sent as a raw universal exchange. The fixed 15 ms sleep covers the
                // erase time quoted above, and WaitReady then polls until the chip reports idle.
                Universal(0xAC, 0x80, 0x00, 0x00);
                link.Sleep(15);
                WaitReady("erasing the chip");

                // Fuses: lock bits off first, then ext/high/low. The lock we want is written
                // only once the flash is verified. If the chip has no crystal it stops
                // answering here - that's reported, with how to fix it.
                onProgress(new IspProgress(IspStage.Fuses, 0, 4));
                // Each WriteFuse sleeps 12 ms and then polls ready, so the four writes run
                // strictly one after another. Progress is reported only before and after the
                // group.
                WriteFuse(0xE0, fuses.Unlock, "the lock bits");
                WriteFuse(0xA4, fuses.Ext, "the extended fuse");
                WriteFuse(0xA8, fuses.High, "the high fuse");
                WriteFuse(0xA0, fuses.Low, "the low fuse");
                onProgress(new IspProgress(IspStage.Fuses, 4, 4));

                string afterFuses;
                // A failed read is caught and turned into an empty string. That way a chip that
                // stops answering and one that answers wrongly both reach the crystal message
                // below.
                try
                {
                    afterFuses = ReadSignature();
                }
                catch (UploadException)
                {
                    afterFuses = "";
                }
                if (!afterFuses.Equals(chip.Signature, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UploadException("The chip stopped answering after its fuses were"
                        + " written. It is set to use an external 16 MHz crystal and probably has"
                        + " none: fit the crystal (or feed a clock into XTAL1), then run this"
                        + " again.");
                }

                int pageBytes = chip.PageBytes;
                // These are the pages covering [start, end). For example, start 0x7E00 and end
                // 0x8000 with 128-byte pages give firstPage 252 and lastPage 255, so 4 pages.
                int firstPage = start / pageBytes;
                int lastPage = (end - 1) / pageBytes;
                int pages = lastPage - firstPage + 1;
                for (int page = firstPage; page <= lastPage; page++)
                {
                    int address = page * pageBytes;
                    // LoadAddress takes a word address, so the byte address is halved. For
                    // example, page 252 starts at byte 32256 and loads word 16128.
                    LoadAddress(address / 2);
                    // The frame is the command, the page size high then low, 'F' for flash, the
                    // page's bytes copied from the image, then EOP. Writes wait up to 1500 ms for
                    // the reply instead of the default 800.
                    byte[] frame = new byte[5 + pageBytes];
                    frame[0] = Stk500v1.STK_PROG_PAGE;
                    frame[1] = (byte)(pageBytes >> 8);
                    frame[2] = (byte)pageBytes;
                    frame[3] = (byte)'F';
                    Array.Copy(image.Bytes, address, frame, 4, pageBytes);
                    frame[4 + pageBytes] = EOP;
                    Command(frame, "writing flash page " + (page - firstPage + 1), 1500);
                    onProgress(new IspProgress(IspStage.Writing, page - firstPage + 1, pages));
                }

                for (int page = firstPage; page <= lastPage; page++)
                {
                    int address = page * pageBytes;
                    LoadAddress(address / 2);
                    // This read-back doesn't go through Command because the page data arrives
                    // between INSYNC and OK.
                    link.Write(new byte[] { Stk500v1.STK_READ_PAGE, (byte)(pageBytes >> 8), (byte)pageBytes, (byte)'F', EOP });
                    Expect(INSYNC, "reading back flash page " + (page - firstPage + 1), 800);
                    byte[] got = link.ReadExactly(pageBytes, 1500, "reading back flash page " + (page - firstPage + 1));
                    Expect(OK, "reading back flash page " + (page - firstPage + 1), 800);
                    for (int i = 0; i < pageBytes; i++)
                    {
                        int index = address + i;
                        // Only bytes inside [start, end) are compared. Parts of the first or last
                        // page outside the range are read but ignored.
                        if (index >= start && index < end && got[i] != image.Bytes[index])
                        {
                            throw new UploadException("Verification failed at address 0x" + index.ToString("X")
                                + " - the chip's flash doesn't match. Nothing is locked; try again.");
                        }
                    }
                    onProgress(new IspProgress(IspStage.Verifying, page - firstPage + 1, pages));
                }

                // Lock last: the bootloader section is protected only once everything worked.
                onProgress(new IspProgress(IspStage.Locking, 0, 1));
                // The final lock value is written only after every page has verified. Any earlier
                // throw leaves the chip with the unlock value.
                WriteFuse(0xE0, fuses.Lock, "the lock bits");

                // Read everything back so the caller can say what the chip now is.
                int low = Universal(0x50, 0x00, 0x00, 0x00);
                int high = Universal(0x58, 0x08, 0x00, 0x00);
                int ext = Universal(0x50, 0x08, 0x00, 0x00);
                int locks = Universal(0x58, 0x00, 0x00, 0x00);
                // Low and high must match exactly. The extended fuse is compared only under
                // EfuseMask and the lock bits only in their low six bits; for example, an
                // ATmega328P extended fuse of 0xFD masked with 0x07 compares as 0x05.
                if (low != fuses.Low || high != fuses.High
                    || (ext & chip.EfuseMask) != (fuses.Ext & chip.EfuseMask)
                    || (locks & 0x3F) != (fuses.Lock & 0x3F))
                {
                    throw new UploadException("The fuses read back different from what was written."
                        + " The bootloader is in place, but check the chip before relying on it.");
                }

                onProgress(new IspProgress(IspStage.Done, 1, 1));
                // Returns the signature read at the start, which has already matched
                // chip.Signature.
                return signature;
            }
            finally
            {
                // Leaving programming mode is best effort: no reply is awaited, the input is just
                // drained after 50 ms, and any exception is swallowed so it can't replace the one
                // that ended the try.
                try
                {
                    link.Write(new byte[] { Stk500v1.STK_LEAVE_PROGMODE, EOP });
                    link.Sleep(50);
                    link.Drain();
                }
                catch (Exception)
                {
                    // the port may already be gone; nothing more to do
                }
            }
        }

        /// <summary>
        /// Tries up to 12 times. Each try drains stale input, sends GET_SYNC and collects up to two
        /// bytes within 400 ms using 100 ms reads, and failed tries are 150 ms apart, so it gives
        /// up after about 6.6 s. Success needs exactly INSYNC followed by OK.
        /// </summary>
        private void Sync()
        {
            for (int attempt = 0; attempt < 12; attempt++)
            {
                link.Drain();
                link.Write(new byte[] { Stk500v1.STK_GET_SYNC, EOP });
                byte[] reply = new byte[2];
                int got = 0;
                long deadline = Clock.Now + 400;
                byte[] buffer = new byte[2];
                while (got < 2 && Clock.Now < deadline)
                {
                    int n = link.Read(buffer, 100);
                    for (int i = 0; i < n; i++)
                    {
                        // Bytes beyond the first two are dropped, and they are drained at the
                        // start of the next try.
                        if (got < 2) reply[got++] = buffer[i];
                    }
                }
                if (got == 2 && reply[0] == INSYNC && reply[1] == OK)
                {
                    return;
                }
                link.Sleep(150);
            }
            throw new UploadException("The programmer Arduino didn't answer. Upload the \"Arduino as"
                + " ISP\" sketch to it first, and keep the 10 uF capacitor between its RESET and GND"
                + " while burning.");
        }

        /// <summary>
        /// Sends a frame and requires INSYNC and then OK, each within timeoutMs. Any other byte, or
        /// a timeout inside ReadExactly, ends the burn.
        /// </summary>
        private void Command(byte[] frame, string what, int timeoutMs)
        {
            link.Write(frame);
            Expect(INSYNC, what, timeoutMs);
            Expect(OK, what, timeoutMs);
        }

        /// <summary>
        /// The default reply timeout is 800 ms.
        /// </summary>
        private void Command(byte[] frame, string what)
        {
            Command(frame, what, 800);
        }

        private void Expect(byte value, string what, int timeoutMs)
        {
            byte got = link.ReadExactly(1, timeoutMs, what)[0];
            if (got == value)
            {
                return;
            }
            // NOSYNC and FAILED get readable causes; any other byte is shown in hex.
            string detail = got == NOSYNC ? "the programmer lost sync" :
                            got == FAILED ? "the programmer refused it" :
                            "unexpected reply 0x" + got.ToString("X2");
            throw new UploadException("Problem while " + what + ": " + detail + ".");
        }

        /// <summary>Signature bytes as a returned uppercase hex string ("1E950F").</summary>
        private string ReadSignature()
        {
            // The three signature bytes arrive between INSYNC and OK and are turned into hex by
            // ByteTools.Hex.
            link.Write(new byte[] { Stk500v1.STK_READ_SIGN, EOP });
            Expect(INSYNC, "reading the chip signature", 800);
            byte[] sig = link.ReadExactly(3, 800, "reading the chip signature");
            Expect(OK, "reading the chip signature", 800);
            return ByteTools.Hex(sig);
        }

        private void LoadAddress(int wordAddress)
        {
            // Only the bits above 16 of the word address go in the extended byte; the load command
            // carries the low 16 bits. For example, byte 0x20000 is word 0x10000, so extByte 1 is
            // sent once and 0x0000 is then loaded.
            int extByte = wordAddress >> 16;
            if (extByte != extSent)
            {
                Universal(0x4D, 0x00, extByte, 0x00);     // extended address byte
                extSent = extByte;
            }
            Command(new byte[] { Stk500v1.STK_LOAD_ADDRESS, (byte)wordAddress, (byte)(wordAddress >> 8), EOP },
                    "setting the flash address", 800);
        }

        /// <summary>One universal SPI exchange; returns the fourth answer byte.</summary>
        private int Universal(int a, int b, int c, int d)
        {
            // The chip's answer byte arrives between INSYNC and OK, so this exchange can't go
            // through Command.
            link.Write(new byte[] { 0x56, (byte)a, (byte)b, (byte)c, (byte)d, EOP });
            Expect(INSYNC, "talking to the chip", 800);
            int answer = link.ReadExactly(1, 800, "talking to the chip")[0];
            Expect(OK, "talking to the chip", 800);
            return answer;
        }

        private void WaitReady(string what)
        {
            // Polls every 2 ms until bit 0 of the answer clears. Once the 500 ms deadline has
            // passed it throws, naming the step given in what.
            long deadline = Clock.Now + 500;
            while ((Universal(0xF0, 0x00, 0x00, 0x00) & 0x01) != 0)
            {
                if (Clock.Now > deadline)
                {
                    throw new UploadException("The chip never finished " + what + ".");
                }
                link.Sleep(2);
            }
        }

        private void WriteFuse(int command, int value, string what)
        {
            // Sends value with the given command byte, waits 12 ms, then polls until ready. It is
            // used for the unlock value, the three fuses and the final lock.
            Universal(0xAC, command, 0x00, value);
            link.Sleep(12);
            WaitReady("writing " + what);
        }

        private static string Sha256Hex(string text)
        {
            // Returns the lowercase hex SHA-256 of the text's UTF-8 bytes, which Burn compares
            // against the expected checksum.
            using (SHA256 sha = SHA256.Create())
            {
                return ByteTools.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
            }
        }
    }
}
