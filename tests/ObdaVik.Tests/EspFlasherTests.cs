using System;
using System.Collections.Generic;
using SelletecBoards;
using Xunit;

namespace BelneLix.Tests
{
    public class EspFlasherTests
    {
        // The ESP32 stand-in (stubs/board) with what a test adds: an ESP8266's chip id (that ROM
        // reaches its flash without SPI_ATTACH), a flash byte stuck at 0, a bit flipped on the line
        // in each flash block, or deaf until its loader is started.
        class Esp : Esp32
        {
            public int StuckByte = -1;
            public bool Noisy, Deaf;

            public Esp(bool esp8266) : base("1A86", "55D4", "USB-Enhanced-SERIAL CH9102", new byte[6])
            {
                if (esp8266) { regs[0x40001000] = 0xFFF0C101; attached = true; }
            }

            public override void Input(byte[] data)
            {
                if (Deaf) return;
                // Only FLASH_DATA frames are this long.
                if (Noisy && data.Length > 1000) { data = (byte[])data.Clone(); data[600] ^= 0x10; }
                base.Input(data);
                if (StuckByte >= 0) Flash[StuckByte] = 0;
            }
        }

        // A board on Espressif's native USB: the reset lines the stand-in can't see start its loader
        // only on the native-USB reset, the one sequence that sets DTR and RTS together. (Naming
        // ISerialLink again makes this SetDtrRts the one the flasher calls.)
        class NativeUsbLink : BoardLink, ISerialLink
        {
            readonly Esp rom;
            public NativeUsbLink(Esp rom) : base(rom) { this.rom = rom; rom.Deaf = true; }
            public new void SetDtrRts(bool dtr, bool rts) { if (dtr && rts) rom.Deaf = false; }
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
            var rom = new Esp(false);
            var link = new BoardLink(rom);
            var fw = Image(5001);
            var stages = new List<FlashStage>();
            Assert.Equal("ESP32", new EspFlasher(link).Upload(fw, EspFlasher.Chip.Esp32, p => stages.Add(p.Stage), 0x10000));
            Assert.Equal(fw, At(rom.Flash, 0x10000, fw.Length));
            Assert.Equal(new[] { 115200, 921600 }, link.Bauds.ToArray());
            Assert.Equal(FlashStage.Done, stages[stages.Count - 1]);
        }

        [Fact]
        public void Esp8266IsNamedExactlyAndStaysAtTheRomBaud()
        {
            var rom = new Esp(true);
            var link = new BoardLink(rom);
            var fw = Image(3000);
            Assert.Equal("ESP8266", new EspFlasher(link).Upload(fw, EspFlasher.Chip.Esp8266, null, 0));
            Assert.Equal(fw, At(rom.Flash, 0, fw.Length));
            Assert.Equal(new[] { 115200 }, link.Bauds.ToArray());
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
            var ex = Assert.Throws<UploadException>(() =>
                new EspFlasher(new NativeUsbLink(new Esp(false))).Upload(Image(100), EspFlasher.Chip.Esp32, null, 0x10000, false));
            Assert.Contains("didn't answer", ex.Message);
        }

        [Fact]
        public void FlasherTriesTheOtherResetSequenceSecond()
        {
            var rom = new Esp(false);
            var fw = Image(2000);
            Assert.Equal("ESP32", Flasher.Run(BoardSpecs.Get("esp32"), fw, new NativeUsbLink(rom), null, false));
            Assert.Equal(fw, At(rom.Flash, 0x10000, fw.Length));
        }

        [Fact]
        public void AnMd5ThatDisagreesFailsVerification()
        {
            var rom = new Esp(false) { StuckByte = 0x10001 };
            var ex = Assert.Throws<UploadException>(() =>
                new EspFlasher(new BoardLink(rom)).Upload(Image(2000), EspFlasher.Chip.Esp32, null, 0x10000));
            Assert.Contains("Verification failed", ex.Message);
        }

        [Fact]
        public void AnEsp8266BlockChecksumRejectedFailsVerification()
        {
            var rom = new Esp(true) { Noisy = true };
            var ex = Assert.Throws<UploadException>(() =>
                new EspFlasher(new BoardLink(rom)).Upload(Image(2000), EspFlasher.Chip.Esp8266, null, 0));
            Assert.Contains("Verification failed", ex.Message);
        }

        [Fact]
        public void AnotherChipThanTheBoardsIsRefused()
        {
            var ex = Assert.Throws<UploadException>(() =>
                new EspFlasher(new BoardLink(new Esp(false))).Upload(Image(100), EspFlasher.Chip.Esp8266, null, 0));
            Assert.Contains("chip is an ESP32,", ex.Message);
        }
    }
}
