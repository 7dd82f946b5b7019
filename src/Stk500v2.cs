/*
 * Uploads a flash image through a bootloader that speaks STK500 v2 framed messages. Upload resets
 * the board with DTR/RTS, signs on with retries, reads the three signature bytes one at a time and
 * enters programming mode. It then writes and reads back every page and leaves programming mode.
 * Every step goes through Exchange, which wraps a command body in a start byte, sequence number,
 * big-endian length, token and XOR checksum. Exchange also checks the reply's framing, checksum,
 * echoed command and status. The seq counter is the only state kept across calls, and it advances
 * with every message.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelneLix
{
    /// <summary>Just enough of STK500 v2 to upload code to a Mega 2560 through its
    /// bootloader.</summary>
    public class Stk500v2
    {
        public const byte MESSAGE_START = 0x1B;
        public const byte TOKEN = 0x0E;
        public const byte STATUS_CMD_OK = 0x00;

        public const byte CMD_SIGN_ON = 0x01;
        public const byte CMD_LOAD_ADDRESS = 0x06;
        public const byte CMD_ENTER_PROGMODE_ISP = 0x10;
        public const byte CMD_LEAVE_PROGMODE_ISP = 0x11;
        public const byte CMD_PROGRAM_FLASH_ISP = 0x13;
        public const byte CMD_READ_FLASH_ISP = 0x14;
        public const byte CMD_READ_SIGNATURE_ISP = 0x1B;

        /// <summary>
        /// SignOn gives up after this many failed exchanges.
        /// </summary>
        private const int SignOnAttempts = 10;

        private readonly ISerialLink link;
        private readonly int pageSize;
        /// <summary>
        /// Exchange sends the low byte of this value and increments it, and each reply must echo
        /// the value that was sent.
        /// </summary>
        private int seq;

        /// <summary>
        /// Without a page size, 256 bytes is used.
        /// </summary>
        public Stk500v2(ISerialLink link) : this(link, 256) { }

        public Stk500v2(ISerialLink link, int pageSize)
        {
            this.link = link;
            this.pageSize = pageSize;
        }

        public string Upload(FlashImage image, int baud, string expectedSignature,
                             Action<FlashProgress> onProgress)
        {
            if (onProgress == null)
            {
                onProgress = delegate { };
            }
            link.SetBaudRate(baud);

            onProgress(new FlashProgress(FlashStage.Resetting, 0, 1));
            // The same reset as Stk500v1.ResetBoard: both lines go low, then high, and the input
            // is drained.
            link.SetDtrRts(false, false);
            link.Sleep(100);
            link.SetDtrRts(true, true);
            link.Sleep(50);
            link.Drain();

            // Sign on, retrying: right after DTR toggles, the bootloader may still be starting.
            onProgress(new FlashProgress(FlashStage.Syncing, 0, 1));
            SignOn();

            onProgress(new FlashProgress(FlashStage.CheckingChip, 0, 1));
            var sigText = new StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                // Each signature byte is a separate exchange, and the byte is taken from r[2],
                // after the echoed command and the status. For example, answers 0x1E, 0x98, 0x01
                // give "1E9801".
                byte[] r = Exchange(new byte[] { CMD_READ_SIGNATURE_ISP, 4, 0x30, 0x00, (byte)i, 0x00 },
                                    "reading the chip signature", 1000);
                sigText.Append(r[2].ToString("X2"));
            }
            string signature = sigText.ToString();
            // A null expectedSignature skips the check. Otherwise a mismatch stops before
            // programming mode is entered.
            if (expectedSignature != null &&
                !string.Equals(signature, expectedSignature, StringComparison.OrdinalIgnoreCase))
            {
                throw new UploadException("This board's chip is " + signature
                    + ", but the code was built for " + expectedSignature
                    + ". Pick the right board and build again.");
            }

            // Enter programming mode: "AC 53 00 00", expecting 0x53 back.
            Exchange(new byte[]
            {
                CMD_ENTER_PROGMODE_ISP,
                200, 100, 25, 32, 0,      // timeout, stabilisation delay, command delay, sync loops, byte delay
                0x53, 0x03, 0xAC, 0x53, 0x00, 0x00
            }, "entering programming mode", 1000);

            // The page count rounds up. For example, a 600-byte image with 256-byte pages gives 3
            // pages.
            int pages = (image.Size + pageSize - 1) / pageSize;

            for (int p = 0; p < pages; p++)
            {
                int address = p * pageSize;
                LoadAddress(address);

                // A full page, blank beyond the end of the data (erases stale flash there too).
                byte[] chunk = ByteTools.Slice(image.Bytes, address, pageSize);
                // The body is the command, the big-endian page size, fixed parameter bytes, then
                // the page data. It has no terminator, because Exchange adds the framing and
                // checksum.
                byte[] body = ByteTools.Concat(new byte[][]
                {
                    new byte[]
                    {
                        CMD_PROGRAM_FLASH_ISP,
                        (byte)(pageSize >> 8), (byte)pageSize,
                        0xC1, 0x0A, 0x40, 0x4C, 0x20, 0x00, 0x00
                    },
                    chunk
                });
                // A page write waits up to 2000 ms for its reply.
                Exchange(body, "writing page " + (p + 1) + " of " + pages, 2000);
                onProgress(new FlashProgress(FlashStage.Writing, p + 1, pages));
            }

            for (int p = 0; p < pages; p++)
            {
                int address = p * pageSize;
                LoadAddress(address);

                byte[] body = new byte[] { CMD_READ_FLASH_ISP, (byte)(pageSize >> 8), (byte)pageSize, 0x20 };
                byte[] data = Exchange(body, "reading back page " + (p + 1), 2000);
                // data = [answer, status, page bytes..., status]
                if (data.Length < pageSize + 3)
                {
                    throw new UploadException("Short answer while reading back page " + (p + 1));
                }
                byte[] got = ByteTools.Slice(data, 2, pageSize);
                byte[] want = ByteTools.Slice(image.Bytes, address, pageSize);
                if (!ByteTools.Same(got, want))
                {
                    int at = address + ByteTools.FirstDifference(got, want);
                    // Five hex digits are used because addresses on a 256 KB chip go past 0xFFFF.
                    throw new UploadException("Verification failed at address 0x" + at.ToString("X5")
                        + " - the board's flash doesn't match. Try uploading again.");
                }
                onProgress(new FlashProgress(FlashStage.Verifying, p + 1, pages));
            }

            Exchange(new byte[] { CMD_LEAVE_PROGMODE_ISP, 1, 1 }, "leaving programming mode", 1000);
            onProgress(new FlashProgress(FlashStage.Done, 1, 1));
            return signature;
        }

        private void SignOn()
        {
            // Each try drains, then exchanges CMD_SIGN_ON with a 300 ms timeout. Any
            // UploadException, such as a timeout or a bad frame, is swallowed and the next try
            // begins.
            for (int attempt = 0; attempt < SignOnAttempts; attempt++)
            {
                link.Drain();
                try
                {
                    byte[] r = Exchange(new byte[] { CMD_SIGN_ON }, "signing on", 300);
                    if (r.Length >= 2 && r[1] == STATUS_CMD_OK)
                    {
                        return;
                    }
                }
                catch (UploadException)
                {
                    // no answer yet - try again
                }
            }
            throw new UploadException("The bootloader didn't answer. Check the board is an Arduino Mega 2560, "
                + "press its reset button and try again.");
        }

        private void LoadAddress(int byteAddress)
        {
            // The byte address is halved to a word address, the top bit is set, and the result is
            // sent big-endian. For example, byte 0x200 becomes word 0x100 and is sent as 0x80,
            // 0x00, 0x01, 0x00.
            uint address = (uint)(byteAddress / 2 | 0x80000000);
            Exchange(new byte[]
            {
                CMD_LOAD_ADDRESS,
                (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address
            }, "setting address", 1000);
        }

        /// <summary>Sends one framed command and returns the answer body (without sequence
        /// number, checksum or framing). Throws unless the chip reported success.</summary>
        private byte[] Exchange(byte[] body, string what, int timeoutMs)
        {
            // Only the low eight bits of seq go on the wire, so the sequence wraps from 255 back
            // to 0.
            byte sequence = (byte)(seq++ & 0xFF);
            byte[] header =
            {
                MESSAGE_START, sequence, (byte)(body.Length >> 8), (byte)body.Length, TOKEN
            };
            byte[] frame = ByteTools.Concat(new byte[][] { header, body });
            // The checksum is the XOR of every byte of header and body and is appended as the last
            // byte.
            link.Write(ByteTools.Concat(new byte[][] { frame, new byte[] { Xor(frame) } }));

            // Find the start of the answer, then read the rest of it.
            long deadline = Clock.Now + timeoutMs;
            // Bytes are skipped until a MESSAGE_START arrives. The deadline is checked before each
            // read, and each read may wait up to timeoutMs by itself.
            byte first;
            do
            {
                if (Clock.Now > deadline)
                {
                    throw new UploadException("The board stopped answering (" + what + ")");
                }
                first = link.ReadExactly(1, timeoutMs, what)[0];
            }
            while (first != MESSAGE_START);

            byte[] rest = link.ReadExactly(4, timeoutMs, what);   // seq, size hi, size lo, token
            // The reply length is big-endian. For example, size bytes 0x01, 0x03 give 259, the
            // answer to a 256-byte page read.
            int size = (rest[1] << 8) | rest[2];
            if (rest[0] != sequence || rest[3] != TOKEN)
            {
                throw new UploadException("Garbled answer while " + what);
            }
            byte[] contents = link.ReadExactly(size, timeoutMs, what);
            byte checksum = link.ReadExactly(1, timeoutMs, what)[0];

            // The checksum is recomputed over the start byte, the four header bytes and the
            // contents, and must equal the trailing byte.
            byte expected = Xor(ByteTools.Concat(new byte[][] { new byte[] { MESSAGE_START }, rest, contents }));
            if (expected != checksum)
            {
                throw new UploadException("Checksum error while " + what);
            }
            // The first answer byte must echo the command byte that was sent.
            if (contents.Length == 0 || contents[0] != body[0])
            {
                throw new UploadException("Unexpected answer while " + what);
            }
            // A status byte is checked only when one is present; any value other than
            // STATUS_CMD_OK throws with that value in hex.
            if (contents.Length > 1 && contents[1] != STATUS_CMD_OK)
            {
                throw new UploadException("The bootloader refused while " + what
                    + " (status 0x" + contents[1].ToString("X2") + ")");
            }
            return contents;
        }

        /// <summary>
        /// Folds all bytes together with XOR; an empty array gives 0.
        /// </summary>
        private static byte Xor(byte[] data)
        {
            int result = 0;
            foreach (byte b in data)
            {
                result ^= b;
            }
            return (byte)result;
        }
    }
}
