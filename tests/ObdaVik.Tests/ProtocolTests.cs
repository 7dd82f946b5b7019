/*
 * Tests the upload protocols and the code around them against devices played in memory. Each test
 * builds a link, either a ScriptLink whose replies come from a lambda over the bytes written or a
 * BoardLink over a simulated board, and hands it to a protocol class or to Flasher.Run. It then
 * checks the refusal message, the bauds tried, or the board's memory afterwards. Helpers make
 * Intel HEX images and UF2 files by hand. The catalog and watcher tests go through static state
 * (BoardCatalog, Records), so they share the "device jobs" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SelletecBoards;
using Xunit;

namespace BelneLix.Tests
{
    // A device played by the test: it answers each write with what the test says (nothing for
    // null) and sends what the test hands it (Send); it keeps each write as text, the baud set and
    // whether the port was closed.
    public class ScriptLink : ISerialLink, IDisposable
    {
        /// <summary>
        /// Maps each written frame to the bytes the device sends back; a null result means the
        /// device stays silent for that write.
        /// </summary>
        readonly Func<byte[], byte[]> answer;
        /// <summary>
        /// Bytes waiting for Read; the queue is also the lock and monitor that Send pulses and Read
        /// waits on.
        /// </summary>
        readonly Queue<byte> pending = new Queue<byte>();
        /// <summary>
        /// Each write decoded as UTF-8 text; the tests here only check whether it stays empty.
        /// </summary>
        public readonly List<string> Written = new List<string>();
        public int Baud;
        /// <summary>
        /// volatile, so a thread other than the one calling Dispose sees the flag once it is set.
        /// </summary>
        public volatile bool Disposed;

        /// <summary>
        /// With no script the answer returns null for every write, so the device never replies.
        /// </summary>
        public ScriptLink(Func<byte[], byte[]> answer = null) { this.answer = answer ?? (w => null); }

        public void Send(byte[] data)
        {
            // PulseAll wakes a Read that is blocked on an empty queue.
            lock (pending) { foreach (var b in data) pending.Enqueue(b); Monitor.PulseAll(pending); }
        }

        public void Write(byte[] data)
        {
            // The write is logged before the answer is computed, and the reply is queued within
            // this same call, so it is already waiting when Write returns.
            lock (Written) Written.Add(Encoding.UTF8.GetString(data));
            var a = answer(data);
            if (a != null) Send(a);
        }

        public int Read(byte[] buffer, int timeoutMs)
        {
            lock (pending)
            {
                // Waits at most once: a single pulse or the timeout ends the wait, so Read can
                // return 0, or fewer bytes than the buffer holds.
                if (pending.Count == 0) Monitor.Wait(pending, timeoutMs);
                int n = 0;
                while (n < buffer.Length && pending.Count > 0) buffer[n++] = pending.Dequeue();
                return n;
            }
        }

        public void SetBaudRate(int baud) { Baud = baud; }
        public void SetDtrRts(bool dtr, bool rts) { }
        /// <summary>
        /// Drops every byte still queued, answered or not.
        /// </summary>
        public void Drain() { lock (pending) pending.Clear(); }
        /// <summary>
        /// Returns at once, so any delays a protocol asks for cost no time here.
        /// </summary>
        public void Sleep(int ms) { }
        public void Dispose() { Disposed = true; }
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another, which keeps BoardCatalog.Load and
    /// Records from being changed by two tests at once.
    /// </summary>
    [Collection("device jobs")]
    public class ProtocolTests
    {
        /// <summary>
        /// Image parses DeviceJobsTests.Hex's text for count bytes starting at address at. HexBytes
        /// gives the same text as raw ASCII, which is the form Flasher.Run takes.
        /// </summary>
        static FlashImage Image(int count, int at = 0) { return IntelHex.Parse(DeviceJobsTests.Hex(count, at)); }
        static byte[] HexBytes(int count) { return Encoding.ASCII.GetBytes(DeviceJobsTests.Hex(count)); }
        /// <summary>
        /// The baud argument is the only rate the simulated board answers at.
        /// </summary>
        static Uno NewUno(int baud = 115200) { return new Uno("2341", "0043", "Arduino Uno", baud); }

        /// <summary>
        /// Assert.Throws matches the exact type, so a subclass of UploadException or any other
        /// exception fails the test.
        /// </summary>
        static string Refusal(Action run)
        {
            return Assert.Throws<UploadException>(() => run()).Message;
        }

        // -- Flasher: bauds, protocols, one retry ---------------------------------------------

        [Fact]
        public void AnUnoBoardThatIsSilentAt115200IsTriedAt57600()
        {
            // The board listens only at 57600, so the first try at 115200 gets no answer and
            // link.Bauds records both rates in the order they were set.
            var uno = NewUno(57600);
            var link = new BoardLink(uno);
            Assert.Equal("1E950F", Flasher.Run(BoardSpecs.Get("uno"), HexBytes(300), link, null));
            Assert.Equal(new[] { 115200, 57600 }, link.Bauds.ToArray());
        }

        [Fact]
        public void ASilentStk500v1BoardIsTriedAsStk500v2ThenTheWholeRunOnceMore()
        {
            var link = new BoardLink(NewUno(115200));   // nano_old is only tried at 57600
            // No attempt gets an answer, so the whole sequence runs twice and then ends in a
            // refusal.
            Assert.Contains("didn't answer", Refusal(() => Flasher.Run(BoardSpecs.Get("nano_old"), HexBytes(300), link, null)));
            // stk500v1 at 57600, stk500v2 at 57600 and 115200; then all of it again
            Assert.Equal(new[] { 57600, 57600, 115200, 57600, 57600, 115200 }, link.Bauds.ToArray());
        }

        [Fact]
        public void AnAnswerLostMidUploadIsRetriedOnce()
        {
            var uno = NewUno();
            // answers: sync, signature, program mode, address, page, address, then the read-back (lost)
            var link = new BoardLink(uno) { DropReply = 6 };
            // After the dropped read-back answer the whole upload is run again. It still returns
            // the signature, and Flash[99] holding 99 shows the image's last byte reached the
            // board.
            Assert.Equal("1E950F", Flasher.Run(BoardSpecs.Get("uno"), HexBytes(100), link, null));
            Assert.Equal(99, uno.Flash[99]);
        }

        // -- wrong answers, per protocol --------------------------------------------------------

        [Fact]
        public void Stk500v1RefusesABadSync()
        {
            // Every write gets the same two bytes back, which Stk500v1 rejects as its sync answer.
            var link = new ScriptLink(w => new byte[] { 0x14, 0x15 });
            Assert.Contains("The bootloader didn't answer", Refusal(() => new Stk500v1(link).Upload(Image(100), 115200, "1E950F", null)));
        }

        [Fact]
        public void Stk500v1RefusesAnotherChipBeforeWriting()
        {
            var uno = NewUno();
            // The signature check comes before any page write, so flash byte 0 is still 0xFF
            // afterwards.
            Assert.Equal("This board's chip is 1E950F, but the code was built for 1E9587. Pick the right board and build again.",
                Refusal(() => new Stk500v1(new BoardLink(uno)).Upload(Image(100), 115200, "1E9587", null)));
            Assert.Equal(0xFF, uno.Flash[0]);
        }

        [Fact]
        public void Stk500v1ReportsWhereTheReadBackDiffers()
        {
            // Optiboot doesn't write over itself at 0x7E00.
            Assert.StartsWith("Verification failed at address 0x7E00",
                Refusal(() => new Stk500v1(new BoardLink(NewUno())).Upload(Image(16, 0x7E00), 115200, "1E950F", null)));
        }

        [Fact]
        public void Stk500v2RefusesAnotherChip()
        {
            // Frames are 1B seq size(2) 0E body xor; every command is taken, the signature is a 328P's.
            var link = new ScriptLink(w =>
            {
                // The body is the frame minus its five header bytes and its trailing xor byte.
                byte[] body = w.Skip(5).Take(w.Length - 6).ToArray();
                // For a request whose body starts with 0x1B, body[4] picks one of the three
                // signature bytes; for example body[4]=2 yields 0x0F. Every other command is
                // echoed back with status 0.
                byte[] answer = body[0] == 0x1B ? new byte[] { 0x1B, 0, new byte[] { 0x1E, 0x95, 0x0F }[body[4]], 0 } : new byte[] { body[0], 0 };
                // The reply echoes the request's sequence byte w[1]; its size field is big-endian
                // with a zero high byte.
                var frame = new List<byte> { 0x1B, w[1], 0, (byte)answer.Length, 0x0E };
                frame.AddRange(answer);
                // The checksum is the xor of every byte before it, the 0x1B start byte included.
                frame.Add(frame.Aggregate((byte)0, (x, b) => (byte)(x ^ b)));
                return frame.ToArray();
            });
            Assert.StartsWith("This board's chip is 1E950F, but the code was built for 1E9801",
                Refusal(() => new Stk500v2(link).Upload(Image(100), 115200, "1E9801", null)));
        }

        [Fact]
        public void Avr109RefusesAnotherChip()
        {
            // 'S' gets a seven-character identifier and 's' gets the signature bytes in reverse.
            // The expected message reads 1E950F, so Avr109 puts them back in order.
            var link = new ScriptLink(w => w[0] == 'S' ? Encoding.ASCII.GetBytes("CATERIN") : w[0] == 's' ? new byte[] { 0x0F, 0x95, 0x1E } : null);
            Assert.StartsWith("This board's chip is 1E950F, but the code was built for 1E9587",
                Refusal(() => new Avr109(link).Upload(Image(100), 57600, "1E9587", null)));
        }

        [Fact]
        public void Jtag2UpdiRefusesAProgrammerThatDoesntSignOn()
        {
            // Each frame is answered in order, but with RSP_OK where the sign-on answer belongs.
            var link = new ScriptLink(w => Jtag2Updi.Frame(w[1] | w[2] << 8, new byte[] { 0x80 }));
            // UPDI takes no baud or signature here; both are passed as null.
            string message = Refusal(() => new Jtag2Updi(link).Upload(Image(100), null, null));
            Assert.StartsWith("The board didn't answer as a UPDI programmer.", message);
            Assert.Contains("answered unexpectedly (0x80)", message);
        }

        [Fact]
        public void Mb1RefusesAReplyThatFailsItsCrc()
        {
            // Start byte, status 0, length 2, "hi", then a zero CRC that doesn't match those
            // bytes.
            var link = new ScriptLink(w => new byte[] { 0x4D, 0x00, 0x02, (byte)'h', (byte)'i', 0x00, 0x00 });
            Assert.StartsWith("The board didn't answer the Selletec bootloader", Refusal(() => new Mb1(link).Upload(Image(100), null, p => { })));
        }

        // The probe's answer is "SELLETEC1 <chip> <board> <page size>"; the chip checked is the one
        // it names.
        [Fact]
        public void Mb1ChecksTheChipItsProbeNames()
        {
            // Status 0, then a length byte that is filled in once the text has been added.
            var reply = new List<byte> { 0x00, 0 };
            reply.AddRange(Encoding.ASCII.GetBytes("SELLETEC1 atmega328p uno 128"));
            // The length counts only the text: "SELLETEC1 atmega328p uno 128" gives 28.
            reply[1] = (byte)(reply.Count - 2);
            ushort crc = 0xFFFF;    // CRC-16/CCITT-FALSE of status, length and data
            foreach (var b in reply)
            {
                // Bitwise MSB-first form: each byte goes into the high half, then eight shifts
                // with the 0x1021 polynomial applied whenever the top bit was set.
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            // Frame layout: the 0x4D start byte, status, length, text, then the CRC with its high
            // byte first.
            var frame = new byte[] { 0x4D }.Concat(reply).Concat(new[] { (byte)(crc >> 8), (byte)crc }).ToArray();
            var link = new ScriptLink(w => frame);
            Assert.StartsWith("This board's chip is atmega328p, but the code was built for atmega4809.",
                              Refusal(() => new Mb1(link).Upload(Image(100), "atmega4809", p => { })));
        }

        // -- StkIsp and the fuse rules ----------------------------------------------------------

        static string Sha(string text)
        {
            // SHA-256 of the UTF-8 text, hex-encoded by ByteTools.Hex; it serves as the checksum
            // Burn is given.
            using (var s = SHA256.Create()) return ByteTools.Hex(s.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public void StkIspRefusesATargetOfAnotherChipAndLeavesItBlank()
        {
            var isp = new ArduinoIsp("2341", "0043", "Arduino Uno");
            string hex = DeviceJobsTests.Hex(256, 0x7000);
            var leonardo = IspChips.BySignature("1E9587");
            Assert.StartsWith("This board's chip is 1E950F, but this bootloader is for the ATmega32U4",
                Refusal(() => new StkIsp(new BoardLink(isp)).Burn(leonardo, hex, Sha(hex), 0x7000, 0x7100, leonardo.AllowedFuses[0], null)));
            // Lock still 0xFF shows that nothing was written to the target before the refusal.
            Assert.Equal(0xFF, isp.Lock);
        }

        [Fact]
        public void StkIspWritesOnlyAFuseSetOnItsChipsList()
        {
            var link = new ScriptLink();
            var chip = IspChips.BySignature("1e950f");
            string hex = DeviceJobsTests.Hex(512, 0x7E00);
            // the 328P's fuses, but with the lock left open
            var fuses = new IspFuses(0xFF, 0xDE, 0xFD, 0x3F, 0x3F);
            // The fuse set is checked against chip.AllowedFuses before anything is sent, so
            // Written stays empty.
            Assert.Contains("aren't on this app's list for the ATmega328P",
                Refusal(() => new StkIsp(link).Burn(chip, hex, Sha(hex), 0x7E00, 0x8000, fuses, null)));
            Assert.Empty(link.Written);
        }

        [Fact]
        public void StkIspRefusesABootloaderThatDoesntMatchItsChecksum()
        {
            var link = new ScriptLink();
            var chip = IspChips.BySignature("1E950F");
            string hex = DeviceJobsTests.Hex(512, 0x7E00);
            Assert.Contains("doesn't match its checksum",
                Refusal(() => new StkIsp(link).Burn(chip, hex, Sha(hex + "\n"), 0x7E00, 0x8000, chip.AllowedFuses[0], null)));
            Assert.Empty(link.Written);
        }

        // -- UF2 --------------------------------------------------------------------------------

        static byte[] Uf2(int blocks, uint family, Func<int, int> number = null)
        {
            // Each UF2 block is 512 bytes. Fields are written with BitConverter at fixed offsets
            // within block i: the two start magics, flags, the target address FlashBase + i*256
            // (block 2 gets FlashBase+512), a payload size of 256, the block number, the block
            // count, the family and the end magic at 508. The payload bytes stay zero.
            var data = new byte[blocks * 512];
            for (int i = 0; i < blocks; i++)
            {
                int at = i * 512;
                Action<int, uint> put = (o, v) => BitConverter.GetBytes(v).CopyTo(data, at + o);
                put(0, BelneLix.Uf2.MagicStart0); put(4, BelneLix.Uf2.MagicStart1); put(8, BelneLix.Uf2.FlagFamilyId);
                put(12, BelneLix.Uf2.FlashBase + (uint)i * 256); put(16, 256);
                put(20, (uint)(number == null ? i : number(i))); put(24, (uint)blocks); put(28, family);
                put(508, BelneLix.Uf2.MagicEnd);
            }
            return data;
        }

        [Theory]
        [InlineData(BelneLix.Uf2.FamilyRp2350ArmS, false, "built for a different chip (family 0xE48BFF59)")]
        [InlineData(BelneLix.Uf2.FamilyRp2040, true, "the block numbers are wrong")]
        public void Uf2ValidateRefusesWhatAPicoWouldNotRun(uint family, bool repeatNumber, string why)
        {
            // With repeatNumber the block numbers become 0,1,1, so number 1 appears twice and
            // number 2 never appears.
            var file = Uf2(3, family, repeatNumber ? (Func<int, int>)(i => Math.Min(i, 1)) : null);
            // FamiliesFor("pico") lists the families a pico accepts; the RP2350 ARM-S family in
            // the first case is not among them.
            Assert.Contains(why, Refusal(() => BelneLix.Uf2.Validate(file, BelneLix.Uf2.FamiliesFor("pico"))));
        }

        [Fact]
        public void Uf2FlasherCopiesTheFileAndWaitsForTheDriveToGo()
        {
            // A fresh temporary folder is passed as the drive root and removed in finally.
            string drive = Path.Combine(Path.GetTempPath(), "uf2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(drive);
            try
            {
                // The drive goes once it has the file; a second drive never goes.
                Func<string, bool> rebootsOnCopy = root => !File.Exists(Path.Combine(root, "firmware.uf2"));
                // The predicate tells whether the drive is still there: true before the copy,
                // false once firmware.uf2 exists. The upload returns the family name it found.
                Assert.Equal("RP2040", new Uf2Flasher(rebootsOnCopy, 1000).Upload(Uf2(2, BelneLix.Uf2.FamilyRp2040), drive, null, "pico"));
                // 1024 bytes is two 512-byte blocks, so the file was copied whole.
                Assert.Equal(1024, new FileInfo(Path.Combine(drive, "firmware.uf2")).Length);
                // With the file gone, the second flasher's predicate always reports the drive
                // present, so it refuses after waiting 200 ms.
                File.Delete(Path.Combine(drive, "firmware.uf2"));
                Assert.Contains("took the file but did not restart",
                    Refusal(() => new Uf2Flasher(root => true, 200).Upload(Uf2(2, BelneLix.Uf2.FamilyRp2040), drive, null, "pico")));
            }
            finally { Directory.Delete(drive, true); }
        }

        // -- where the boards come from ---------------------------------------------------------

        [Fact]
        public void BoardCatalogKeepsItsListWhenABodyHasNoBoards()
        {
            // The repeated "uno" id counts once, so three entries load as two.
            Assert.Equal(2, BoardCatalog.Load("{\"boards\":[{\"id\":\"uno\",\"usb\":[{\"vid\":\"2341\",\"pid\":\"0043\"}]},"
                + "{\"id\":\"x:y:z\",\"name\":\"Zed\",\"protocol\":\"bossa\",\"signature\":\"1e9587\",\"usb\":[{\"vid\":\"2341\",\"pid\":\"804d\"}]},"
                + "{\"id\":\"uno\"}]}", false));
            // An empty list and unparseable text both load 0 and, as the test name says, leave the
            // earlier list in place; the lookups below depend on that.
            Assert.Equal(0, BoardCatalog.Load("{\"boards\":[]}", false));
            Assert.Equal(0, BoardCatalog.Load("not json", false));
            var zed = BoardCatalog.Get("x:y:z");
            // The signature and pid come back upper-cased, and Output takes "hex" when the entry
            // gives none.
            Assert.Equal("1E9587", zed.Signature);
            Assert.Equal("hex", zed.Output);
            Assert.Equal("804D", BoardCatalog.UsbFor("x:y:z")[0]["pid"]);
            Assert.Empty(BoardCatalog.UsbFor("nope"));
            Assert.Null(BoardCatalog.Get(null));
        }

        [Fact]
        public void BoardWatcherNamesARegistryPortByItsUsbIds()
        {
            // Replaces the catalog with one uno entry, so the watcher can name the port from its
            // vid and pid.
            BoardCatalog.Load("{\"boards\":[{\"id\":\"uno\",\"mcu\":\"atmega328p\",\"usb\":[{\"vid\":\"2341\",\"pid\":\"0043\"}]}]}", false);
            // recorded as Windows records a USB serial port (stubs/board writes the same keys)
            var board = new Uno("2341", "0043", "Arduino Uno") { Port = "COM241" };
            // Records.Add puts the board where Query reads ports; it is removed in finally so that
            // COM241 doesn't reach other tests.
            Records.Add(board);
            try
            {
                var found = BoardWatcher.Query().Single(b => b.Port == "COM241");
                Assert.Equal(new[] { "2341", "0043", "Arduino Uno", "uno", "atmega328p", "serial" },
                             new[] { found.Vid, found.Pid, found.Name, found.BoardId, found.Chip, found.Kind });
            }
            finally { Records.Remove(board); }
        }
    }
}
