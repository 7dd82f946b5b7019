using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace BelneLix.Tests
{
    public class EspFlasherTests
    {
        // Plays an ESP chip's ROM loader from what it is sent: it enters the loader only on its own
        // kind of DTR/RTS reset, hears the host only at its own baud, keeps the flash it is sent
        // and answers MD5 from it.
        class FakeEspRom : ISerialLink
        {
            public readonly byte[] Flash = new byte[1 << 20];
            public int HostBaud;
            public bool CorruptFlash, NoisyLine;
            readonly bool esp8266, nativeUsb;
            readonly Queue<byte> output = new Queue<byte>();
            readonly List<byte> frame = new List<byte>();
            bool dtr, rts, inReset, downloadMark, inLoader, escaped;
            int deviceBaud = 115200, writeAt;

            public FakeEspRom(bool esp8266, bool nativeUsb)
            {
                this.esp8266 = esp8266; this.nativeUsb = nativeUsb;
                for (int i = 0; i < Flash.Length; i++) Flash[i] = 0xFF;
            }

            public void SetBaudRate(int baud) { HostBaud = baud; }

            public void SetDtrRts(bool d, bool r)
            {
                bool wasInReset = inReset;
                dtr = d; rts = r;
                // RTS alone holds EN low. At release a bridge board boots the loader if DTR alone holds
                // IO0 low; a native-USB chip if DTR alone marked download mode before the reset.
                inReset = rts && !dtr;
                if (inReset) inLoader = false;
                if (wasInReset && !inReset)
                {
                    inLoader = nativeUsb ? downloadMark : dtr && !rts;
                    downloadMark = false;
                    deviceBaud = 115200;
                }
                if (nativeUsb && dtr && !rts) downloadMark = true;
            }

            public void Write(byte[] data)
            {
                if (!inLoader || HostBaud != deviceBaud) return;
                foreach (byte b in data)
                {
                    if (b == 0xC0) { if (frame.Count > 0) Handle(frame.ToArray()); frame.Clear(); escaped = false; }
                    else if (escaped) { frame.Add(b == 0xDC ? (byte)0xC0 : (byte)0xDB); escaped = false; }
                    else if (b == 0xDB) escaped = true;
                    else frame.Add(b);
                }
            }

            void Handle(byte[] p)
            {
                byte op = p[1];
                var data = new byte[p[2] | p[3] << 8];
                Array.Copy(p, 8, data, 0, data.Length);
                Func<int, uint> word = i => BitConverter.ToUInt32(data, i * 4);
                switch (op)
                {
                    case 0x08:
                        for (int i = 0; i < 8; i++) Reply(op, 0, new byte[0], 0);
                        break;
                    case 0x0A:
                        Reply(op, word(0) == 0x40001000 ? (esp8266 ? 0xFFF0C101 : 0x00F01D83) : 0, new byte[0], 0);
                        break;
                    case 0x0B: case 0x0D:
                        Reply(op, 0, new byte[0], esp8266 ? (byte)0x05 : (byte)0);
                        break;
                    case 0x0F:
                        Reply(op, 0, new byte[0], esp8266 ? (byte)0x05 : (byte)0);
                        if (!esp8266) deviceBaud = (int)word(0);
                        break;
                    case 0x02:
                        writeAt = (int)word(3);
                        Reply(op, 0, new byte[0], 0);
                        break;
                    case 0x03:
                    {
                        var block = new byte[word(0)];
                        Array.Copy(data, 16, block, 0, block.Length);
                        if (NoisyLine) block[5] ^= 0x10;
                        uint sum = 0xEF;
                        foreach (byte b in block) sum ^= b;
                        if (sum != BitConverter.ToUInt32(p, 4)) { Reply(op, 0, new byte[0], 0x07); break; }
                        Array.Copy(block, 0, Flash, writeAt + (int)word(1) * block.Length, block.Length);
                        if (CorruptFlash && word(1) == 0) Flash[writeAt + 7] ^= 0x01;
                        Reply(op, 0, new byte[0], 0);
                        break;
                    }
                    case 0x13:
                        if (esp8266) { Reply(op, 0, new byte[0], 0x05); break; }
                        using (var md5 = MD5.Create())
                        {
                            var hash = md5.ComputeHash(Flash, (int)word(0), (int)word(1));
                            Reply(op, 0, Encoding.ASCII.GetBytes(BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant()), 0);
                        }
                        break;
                    case 0x04:
                        Reply(op, 0, new byte[0], 0);
                        inLoader = false;
                        break;
                    default:
                        Reply(op, 0, new byte[0], 0x05);
                        break;
                }
            }

            // Status bytes follow the data: 2 on the ESP8266 ROM, 4 on the ESP32 ROM.
            void Reply(byte op, uint value, byte[] payload, byte error)
            {
                var status = new byte[esp8266 ? 2 : 4];
                if (error != 0) { status[0] = 1; status[1] = error; }
                int size = payload.Length + status.Length;
                var packet = new List<byte> { 0x01, op, (byte)size, (byte)(size >> 8) };
                packet.AddRange(BitConverter.GetBytes(value));
                packet.AddRange(payload);
                packet.AddRange(status);
                output.Enqueue(0xC0);
                foreach (byte b in packet)
                {
                    if (b == 0xC0) { output.Enqueue(0xDB); output.Enqueue(0xDC); }
                    else if (b == 0xDB) { output.Enqueue(0xDB); output.Enqueue(0xDD); }
                    else output.Enqueue(b);
                }
                output.Enqueue(0xC0);
            }

            public int Read(byte[] buffer, int timeoutMs)
            {
                if (output.Count == 0) { Thread.Sleep(Math.Min(timeoutMs, 2)); return 0; }
                int n = 0;
                while (n < buffer.Length && output.Count > 0) buffer[n++] = output.Dequeue();
                return n;
            }

            public void Drain() { output.Clear(); }
            public void Sleep(int ms) { }
        }

        // An application image (0xE9 first) with bytes SLIP must escape, not a whole number of blocks.
        static byte[] Image(int size)
        {
            var fw = new byte[size];
            new Random(7).NextBytes(fw);
            fw[0] = 0xE9; fw[1] = 0xC0; fw[2] = 0xDB;
            return fw;
        }

        static byte[] At(byte[] flash, int offset, int length)
        {
            var r = new byte[length];
            Array.Copy(flash, offset, r, 0, length);
            return r;
        }

        [Fact]
        public void Esp32ImageLandsAtItsOffsetAtTheFastBaud()
        {
            var rom = new FakeEspRom(false, false);
            var fw = Image(5001);
            var stages = new List<FlashStage>();
            Assert.Equal("ESP32", new EspFlasher(rom).Upload(fw, EspFlasher.Chip.Esp32, p => stages.Add(p.Stage), 0x10000));
            Assert.Equal(fw, At(rom.Flash, 0x10000, fw.Length));
            Assert.Equal(921600, rom.HostBaud);
            Assert.Equal(FlashStage.Done, stages[stages.Count - 1]);
        }

        [Fact]
        public void Esp8266IsNamedExactlyAndStaysAtTheRomBaud()
        {
            // The fake ESP8266 refuses SPI_ATTACH, CHANGE_BAUDRATE and MD5, as its ROM does.
            var rom = new FakeEspRom(true, false);
            var fw = Image(3000);
            Assert.Equal("ESP8266", new EspFlasher(rom).Upload(fw, EspFlasher.Chip.Esp8266, null, 0));
            Assert.Equal(fw, At(rom.Flash, 0, fw.Length));
            Assert.Equal(115200, rom.HostBaud);
        }

        [Fact]
        public void ChipForNamesTheBuiltInsByIdAndOthersByMcu()
        {
            Assert.Equal(EspFlasher.Chip.Esp32, EspFlasher.ChipFor(BoardSpecs.Get("esp32")));
            Assert.Equal(EspFlasher.Chip.Esp8266, EspFlasher.ChipFor(BoardSpecs.Get("esp8266")));
            var s3 = new BoardSpec("esp32:esp32:custom", "S3 board", "esptool", 921600, null, "bin") { Mcu = "esp32s3" };
            Assert.Equal(EspFlasher.Chip.Esp32S3, EspFlasher.ChipFor(s3));
            s3.Mcu = "esp32h2";
            Assert.Null(EspFlasher.ChipFor(s3));
        }

        [Fact]
        public void ALoaderThatNeverAnswersDidntAnswer()
        {
            // A bridge board doesn't enter its loader on the native-USB sequence.
            var ex = Assert.Throws<UploadException>(() =>
                new EspFlasher(new FakeEspRom(false, false)).Upload(Image(100), EspFlasher.Chip.Esp32, null, 0x10000, true));
            Assert.Contains("didn't answer", ex.Message);
        }

        [Fact]
        public void FlasherTriesTheOtherResetSequenceSecond()
        {
            var rom = new FakeEspRom(false, true);
            var fw = Image(2000);
            Assert.Equal("ESP32", Flasher.Run(BoardSpecs.Get("esp32"), fw, rom, null, false));
            Assert.Equal(fw, At(rom.Flash, 0x10000, fw.Length));
        }

        [Fact]
        public void AnMd5ThatDisagreesFailsVerification()
        {
            var rom = new FakeEspRom(false, false) { CorruptFlash = true };
            var ex = Assert.Throws<UploadException>(() =>
                new EspFlasher(rom).Upload(Image(2000), EspFlasher.Chip.Esp32, null, 0x10000));
            Assert.Contains("Verification failed", ex.Message);
        }

        [Fact]
        public void AnEsp8266BlockChecksumRejectedFailsVerification()
        {
            var rom = new FakeEspRom(true, false) { NoisyLine = true };
            var ex = Assert.Throws<UploadException>(() =>
                new EspFlasher(rom).Upload(Image(2000), EspFlasher.Chip.Esp8266, null, 0));
            Assert.Contains("Verification failed", ex.Message);
        }

        [Fact]
        public void AnotherChipThanTheBoardsIsRefused()
        {
            var ex = Assert.Throws<UploadException>(() =>
                new EspFlasher(new FakeEspRom(true, false)).Upload(Image(100), EspFlasher.Chip.Esp32, null, 0x10000));
            Assert.Contains("chip is an ESP8266", ex.Message);
        }
    }
}
