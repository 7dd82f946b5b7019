/*
 * Flashes a firmware image over a serial link using single-letter bootloader commands. Upload runs
 * the whole session in a fixed order: sync with Identify, read and check the chip signature, ask
 * for block support, enter programming mode, erase, write every block, rewind and read each block
 * back, then leave and start the sketch. Command sends a frame and insists on a carriage-return
 * reply, and Address builds the word-addressed position frame. Any timeout or unexpected reply
 * surfaces as an UploadException, and progress is reported through the optional callback.
 */
using System;
using System.Text;

namespace BelneLix
{
    /// <summary>
    /// Uploads firmware to a bootloader that speaks the AVR109 protocol: identifies it, checks the chip
    /// signature, erases, writes block by block and verifies by reading each block back.
    /// </summary>
    public class Avr109
    {
        private readonly ISerialLink link;
        /// <summary>
        /// Upper bound on the block size; the one-argument constructor uses 128.
        /// </summary>
        private readonly int pageSize;

        public Avr109(ISerialLink link) : this(link, 128) { }
        public Avr109(ISerialLink link, int pageSize) { this.link = link; this.pageSize = pageSize; }

        /// <summary>
        /// Returns the chip signature as hex; a null expectedSignature skips the chip check.
        /// </summary>
        public string Upload(FlashImage image, int baud, string expectedSignature, Action<FlashProgress> onProgress)
        {
            if (onProgress == null) onProgress = p => { };
            link.SetBaudRate(baud);
            // Drops bytes left on the link so they are not read as a reply.
            link.Drain();
            onProgress(new FlashProgress(FlashStage.Syncing, 0, 1));
            Identify();
            onProgress(new FlashProgress(FlashStage.CheckingChip, 0, 1));
            link.Write(new byte[] { (byte)'s' });
            byte[] sigBytes = link.ReadExactly(3, 1000, "reading the chip signature");
            // The three signature bytes are reversed before hex encoding, and the comparison
            // ignores case.
            Array.Reverse(sigBytes);
            string signature = ByteTools.Hex(sigBytes);
            if (expectedSignature != null && !String.Equals(signature, expectedSignature, StringComparison.OrdinalIgnoreCase))
                throw new UploadException("This board's chip is " + signature + ", but the code was built for " + expectedSignature + ". Pick the right board and build again.");
            link.Write(new byte[] { (byte)'b' });
            byte[] support = link.ReadExactly(3, 1000, "checking block support");
            if (support[0] != (byte)'Y') throw new UploadException("This bootloader doesn't support block writes");
            // Big-endian buffer size: 0x00 0x80 gives 128.
            int bootPage = (support[1] << 8) + support[2];
            // With pageSize 128 and a reported 256, blocks are 128 bytes; a reported 0 still gives
            // 2.
            int blockSize = Math.Max(2, Math.Min(pageSize, bootPage));
            Command(new byte[] { (byte)'P' }, "entering programming mode", 1000);
            Command(new byte[] { (byte)'e' }, "erasing the chip", 5000);
            // Ceiling division: a 1000-byte image in 128-byte blocks needs 8 blocks.
            int blocks = (image.Size + blockSize - 1) / blockSize;
            // The address is set only once, so later blocks depend on the bootloader advancing it
            // after each write.
            Command(Address(0), "setting address", 1000);
            for (int i = 0; i < blocks; i++)
            {
                byte[] data = ByteTools.Slice(image.Bytes, i * blockSize, blockSize);
                var frame = ByteTools.Concat(new byte[] { (byte)'B', (byte)(blockSize >> 8), (byte)blockSize, (byte)'F' }, data);
                Command(frame, "writing block " + (i + 1) + " of " + blocks, 2000);
                onProgress(new FlashProgress(FlashStage.Writing, i + 1, blocks));
            }
            // Rewinds to address 0 so the read-back lines up with block 0.
            Command(Address(0), "setting address", 1000);
            for (int i = 0; i < blocks; i++)
            {
                link.Write(new byte[] { (byte)'g', (byte)(blockSize >> 8), (byte)blockSize, (byte)'F' });
                byte[] readBack = link.ReadExactly(blockSize, 2000, "reading back block " + (i + 1));
                byte[] expected = ByteTools.Slice(image.Bytes, i * blockSize, blockSize);
                if (!ByteTools.Same(readBack, expected))
                {
                    // Block index 2, size 128, first difference at offset 5 gives 261, shown as
                    // 0x0105.
                    int badAt = i * blockSize + ByteTools.FirstDifference(readBack, expected);
                    throw new UploadException("Verification failed at address 0x" + badAt.ToString("X4") + " - the board's flash doesn't match. Try uploading again.");
                }
                onProgress(new FlashProgress(FlashStage.Verifying, i + 1, blocks));
            }
            Command(new byte[] { (byte)'L' }, "leaving programming mode", 1000);
            Command(new byte[] { (byte)'E' }, "starting the sketch", 1000);
            onProgress(new FlashProgress(FlashStage.Done, 1, 1));
            return signature;
        }

        // The bootloader may not answer the first identify request, so it is asked a few times.
        private void Identify()
        {
            // Up to five tries, each starting from a drained link; a timeout or an all-blank reply
            // moves on to the next try.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                link.Drain();
                link.Write(new byte[] { (byte)'S' });
                try
                {
                    string id = Encoding.ASCII.GetString(link.ReadExactly(7, 400, "identifying the bootloader"));
                    if (id.Trim().Length > 0) return;
                }
                catch (UploadException) { }
            }
            throw new UploadException("The bootloader didn't answer. Press the board's reset button twice quickly, then upload again within 8 seconds.");
        }

        private static byte[] Address(int byteAddress)
        {
            // Halves the byte address into a word address, sent high byte first: byte 0x0100 gives
            // 'A', 0x00, 0x80.
            int word = byteAddress / 2;
            return new byte[] { (byte)'A', (byte)(word >> 8), (byte)word };
        }

        private void Command(byte[] frame, string what, int timeoutMs)
        {
            link.Write(frame);
            byte reply = link.ReadExactly(1, timeoutMs, what)[0];
            // Every command here must be acknowledged with a single carriage return; anything else
            // is reported in hex.
            if (reply != (byte)'\r') throw new UploadException("Unexpected reply 0x" + reply.ToString("X2") + " while " + what);
        }
    }
}
