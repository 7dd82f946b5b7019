/*
 * Uploads a flash image through a bootloader that speaks STK500 v1. Upload resets the board with
 * DTR/RTS, syncs, checks the signature and enters programming mode. It then writes every page,
 * reads every page back to compare it, and leaves programming mode. Command, Expect, LoadAddress
 * and ReadSignature each send one frame and check the INSYNC and OK bytes around the answer. The
 * public command codes are also used by StkIsp for its own frames.
 */
using System;

namespace BelneLix
{
    public class Stk500v1
    {
        public const byte STK_OK = 0x10;
        public const byte STK_INSYNC = 0x14;
        public const byte CRC_EOP = 0x20;
        public const byte STK_GET_SYNC = 0x30;
        public const byte STK_ENTER_PROGMODE = 0x50;
        public const byte STK_LEAVE_PROGMODE = 0x51;
        public const byte STK_LOAD_ADDRESS = 0x55;
        public const byte STK_PROG_PAGE = 0x64;
        public const byte STK_READ_PAGE = 0x74;
        public const byte STK_READ_SIGN = 0x75;

        /// <summary>
        /// Sync gives up after this many tries of up to 250 ms each, with no pause between tries.
        /// </summary>
        private const int SyncAttempts = 10;

        private readonly ISerialLink link;
        private readonly int pageSize;

        /// <summary>
        /// Without a page size, 128 bytes is used.
        /// </summary>
        public Stk500v1(ISerialLink link) : this(link, 128) { }

        public Stk500v1(ISerialLink link, int pageSize)
        {
            this.link = link;
            this.pageSize = pageSize;
        }

        /// <summary>Uploads an image and returns the chip's signature (e.g. "1E950F").</summary>
        public string Upload(FlashImage image, int baud, string expectedSignature,
                             Action<FlashProgress> onProgress)
        {
            // A null callback becomes a no-op, so progress can be reported unconditionally.
            if (onProgress == null)
            {
                onProgress = delegate { };
            }
            link.SetBaudRate(baud);

            onProgress(new FlashProgress(FlashStage.Resetting, 0, 1));
            ResetBoard();

            onProgress(new FlashProgress(FlashStage.Syncing, 0, 1));
            Sync();

            onProgress(new FlashProgress(FlashStage.CheckingChip, 0, 1));
            string signature = ReadSignature();
            // A null expectedSignature skips the check. Otherwise a mismatch stops before
            // programming mode is entered, so nothing is written.
            if (expectedSignature != null &&
                !string.Equals(signature, expectedSignature, StringComparison.OrdinalIgnoreCase))
            {
                throw new UploadException("This board's chip is " + signature
                    + ", but the code was built for " + expectedSignature
                    + ". Pick the right board and build again.");
            }

            Command(new byte[] { STK_ENTER_PROGMODE, CRC_EOP }, "entering programming mode", 500);

            // The page count rounds up. For example, a 1000-byte image with 128-byte pages gives 8
            // pages, the last covering bytes 896 to 1023.
            int pages = (image.Size + pageSize - 1) / pageSize;

            for (int p = 0; p < pages; p++)
            {
                int address = p * pageSize;
                LoadAddress(address);

                byte[] chunk = ByteTools.Slice(image.Bytes, address, pageSize);
                // Always send a full page: stale flash in the remainder is erased too.
                byte[] frame = ByteTools.Concat(new byte[][]
                {
                    new byte[] { STK_PROG_PAGE, (byte)(pageSize >> 8), (byte)pageSize, (byte)'F' },
                    chunk,
                    new byte[] { CRC_EOP }
                });
                // A page write waits up to 1000 ms for each reply byte, twice the other commands'
                // timeout.
                Command(frame, "writing page " + (p + 1) + " of " + pages, 1000);
                onProgress(new FlashProgress(FlashStage.Writing, p + 1, pages));
            }

            for (int p = 0; p < pages; p++)
            {
                int address = p * pageSize;
                LoadAddress(address);
                // The page data arrives between INSYNC and OK, so the read-back can't use Command.
                link.Write(new byte[] { STK_READ_PAGE, (byte)(pageSize >> 8), (byte)pageSize, (byte)'F', CRC_EOP });
                Expect(STK_INSYNC, "reading back page " + (p + 1), 500);
                byte[] got = link.ReadExactly(pageSize, 1000, "reading back page " + (p + 1));
                Expect(STK_OK, "reading back page " + (p + 1), 500);

                byte[] want = ByteTools.Slice(image.Bytes, address, pageSize);
                if (!ByteTools.Same(got, want))
                {
                    // FirstDifference gives the offset inside the page; adding the page's byte
                    // address gives the address in the message.
                    int at = address + ByteTools.FirstDifference(got, want);
                    throw new UploadException("Verification failed at address 0x" + at.ToString("X4")
                        + " - the board's flash doesn't match. Try uploading again.");
                }
                onProgress(new FlashProgress(FlashStage.Verifying, p + 1, pages));
            }

            Command(new byte[] { STK_LEAVE_PROGMODE, CRC_EOP }, "leaving programming mode", 500);
            onProgress(new FlashProgress(FlashStage.Done, 1, 1));
            return signature;
        }

        /// <summary>Starts the bootloader fresh: holds DTR low for a moment, lets it go,
        /// gives the chip time to run its bootloader, then drops stale bytes.</summary>
        private void ResetBoard()
        {
            // DTR and RTS go low and then high together, with 100 ms and 50 ms pauses. The drain
            // then discards whatever arrived during the reset.
            link.SetDtrRts(false, false);
            link.Sleep(100);
            link.SetDtrRts(true, true);
            link.Sleep(50);
            link.Drain();
        }

        private void Sync()
        {
            // Each try drains, sends GET_SYNC and collects up to two bytes within 250 ms using 50
            // ms reads. It succeeds only on INSYNC followed by OK.
            for (int attempt = 0; attempt < SyncAttempts; attempt++)
            {
                link.Drain();
                link.Write(new byte[] { STK_GET_SYNC, CRC_EOP });
                byte[] reply = new byte[2];
                int got = 0;
                long deadline = Clock.Now + 250;
                byte[] buffer = new byte[2];
                while (got < 2 && Clock.Now < deadline)
                {
                    int n = link.Read(buffer, 50);
                    for (int i = 0; i < n; i++)
                    {
                        // Extra bytes past the first two are dropped, and the next try drains
                        // them.
                        if (got < 2) reply[got++] = buffer[i];
                    }
                }
                if (got == 2 && reply[0] == STK_INSYNC && reply[1] == STK_OK)
                {
                    return;
                }
            }
            throw new UploadException(
                "The bootloader didn't answer. Check the board type (Nano clones often need"
                + " \"Nano (old bootloader)\"), then press the board's reset button and try again.");
        }

        private string ReadSignature()
        {
            link.Write(new byte[] { STK_READ_SIGN, CRC_EOP });
            Expect(STK_INSYNC, "reading the chip signature", 500);
            byte[] sig = link.ReadExactly(3, 500, "reading the chip signature");
            Expect(STK_OK, "reading the chip signature", 500);
            return ByteTools.Hex(sig);
        }

        private void LoadAddress(int byteAddress)
        {
            int wordAddress = byteAddress / 2;  // AVR addressing counts 16-bit words
            // Two address bytes are sent, low first. For example, byte address 0x1F00 becomes word
            // 0x0F80 and is sent as 0x80, 0x0F.
            Command(new byte[] { STK_LOAD_ADDRESS, (byte)wordAddress, (byte)(wordAddress >> 8), CRC_EOP },
                    "setting address", 500);
        }

        private void Command(byte[] frame, string what, int timeoutMs)
        {
            link.Write(frame);
            Expect(STK_INSYNC, what, timeoutMs);
            Expect(STK_OK, what, timeoutMs);
        }

        /// <summary>
        /// Any byte other than the expected one throws, with the byte shown in hex. A timeout is
        /// left to ReadExactly.
        /// </summary>
        private void Expect(byte value, string what, int timeoutMs)
        {
            byte got = link.ReadExactly(1, timeoutMs, what)[0];
            if (got != value)
            {
                throw new UploadException("Unexpected reply 0x" + got.ToString("X2")
                    + " while " + what);
            }
        }
    }
}
