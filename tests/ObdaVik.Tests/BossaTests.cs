using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Xunit;

namespace BelneLix.Tests
{
    public class BossaTests
    {
        // Plays Arduino's SAM-BA bootloader on an ATSAMD21G18A (256 KB flash, 64-byte pages, 32 KB
        // SRAM) in binary mode, from the commands it is sent: keeps SRAM and flash and answers
        // "Z" with the CRC of what its flash holds.
        class FakeSamba : ISerialLink
        {
            public readonly byte[] Flash = new byte[256 * 1024];
            public bool Silent, CorruptFlash;
            readonly byte[] sram = new byte[32 * 1024];
            readonly Queue<byte> output = new Queue<byte>();
            readonly StringBuilder command = new StringBuilder();
            int receiveAt, receiveLeft;
            uint copyFrom;

            public FakeSamba() { for (int i = 0; i < Flash.Length; i++) Flash[i] = 0xFF; }

            public void Write(byte[] data)
            {
                if (Silent) return;
                foreach (byte b in data)
                {
                    // After "S" the next bytes are data for SRAM.
                    if (receiveLeft > 0) { sram[receiveAt++ - 0x20000000] = b; receiveLeft--; }
                    else if (b == '#') { Run(command.ToString()); command.Clear(); }
                    else command.Append((char)b);
                }
            }

            void Run(string c)
            {
                var args = c.Length > 1 ? c.Substring(1).Split(',') : new string[0];
                Func<int, uint> arg = i => uint.Parse(args[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                switch (c[0])
                {
                    case 'N': Send("\n\r"); break;
                    case 'V': Send("v2.0 [Arduino:XYZ] test\n\r"); break;
                    case 'w':
                        // DSU DID: SAMD21G18A; NVMCTRL PARAM: 64-byte pages (PSZ 3), 4096 of them.
                        uint value = arg(0) == 0x41002018 ? 0x10010005u : arg(0) == 0x41004008 ? 0x00034000u : 0;
                        foreach (byte b in BitConverter.GetBytes(value)) output.Enqueue(b);
                        break;
                    case 'W': break;
                    case 'S': receiveAt = (int)arg(0); receiveLeft = (int)arg(1); break;
                    case 'X':
                        for (int i = (int)arg(0); i < Flash.Length; i++) Flash[i] = 0xFF;
                        Send("X\n\r");
                        break;
                    case 'Y':
                        if (arg(1) == 0) copyFrom = arg(0);
                        else
                        {
                            Array.Copy(sram, (int)(copyFrom - 0x20000000), Flash, (int)arg(0), (int)arg(1));
                            if (CorruptFlash) Flash[arg(0) + 3] ^= 0x40;
                        }
                        Send("Y\n\r");
                        break;
                    case 'Z':
                    {
                        int crc = 0;
                        for (uint i = arg(0); i < arg(0) + arg(1); i++)
                        {
                            crc ^= Flash[i] << 8;
                            for (int k = 0; k < 8; k++) crc = ((crc & 0x8000) != 0 ? crc << 1 ^ 0x1021 : crc << 1) & 0xFFFF;
                        }
                        Send("Z" + crc.ToString("X8") + "#\n\r");
                        break;
                    }
                }
            }

            void Send(string s) { foreach (char ch in s) output.Enqueue((byte)ch); }

            public int Read(byte[] buffer, int timeoutMs)
            {
                if (output.Count == 0) { Thread.Sleep(Math.Min(timeoutMs, 2)); return 0; }
                int n = 0;
                while (n < buffer.Length && output.Count > 0) buffer[n++] = output.Dequeue();
                return n;
            }

            public void SetBaudRate(int baud) { }
            public void SetDtrRts(bool dtr, bool rts) { }
            public void Drain() { output.Clear(); }
            public void Sleep(int ms) { }
        }

        static byte[] Sketch()
        {
            // More than two 4 KB chunks, and not a whole number of pages.
            var fw = new byte[9000];
            new Random(3).NextBytes(fw);
            return fw;
        }

        [Fact]
        public void SketchLandsAt0x2000AndTheChipIsNamed()
        {
            var board = new FakeSamba();
            var fw = Sketch();
            Assert.Equal("ATSAMD21G18A", new Bossa(board).Upload(fw, null));
            var written = new byte[fw.Length];
            Array.Copy(board.Flash, 0x2000, written, 0, fw.Length);
            Assert.Equal(fw, written);
            Assert.Equal(0xFF, board.Flash[0x2000 + fw.Length]);
        }

        [Fact]
        public void AMonitorThatNeverAnswersDidntAnswer()
        {
            var ex = Assert.Throws<UploadException>(() => new Bossa(new FakeSamba { Silent = true }).Upload(Sketch(), null));
            Assert.Contains("didn't answer", ex.Message);
        }

        [Fact]
        public void ACrcThatDisagreesFailsVerification()
        {
            var ex = Assert.Throws<UploadException>(() => new Bossa(new FakeSamba { CorruptFlash = true }).Upload(Sketch(), null));
            Assert.Contains("Verification failed", ex.Message);
        }
    }
}
