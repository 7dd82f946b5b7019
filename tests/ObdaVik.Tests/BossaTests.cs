using System;
using SelletecBoards;
using Xunit;

namespace BelneLix.Tests
{
    // Not beside the other tests that plug a board in: the port hop would take their board,
    // newly listed, for the bootloader.
    [Collection("device jobs")]
    public class BossaTests
    {
        // The SAMD21 stand-in (stubs/board), in its SAM-BA bootloader as the 1200-baud touch leaves
        // it (PortFlasher's, not Bossa's), with one flash byte stuck at 0 if asked.
        class Zero : SamBa
        {
            public int StuckByte = -1;

            public Zero(bool inBootloader) : base("2341", "804D", "004D", "Arduino Zero") { InBootloader = inBootloader; }

            public override void Input(byte[] data)
            {
                base.Input(data);
                if (StuckByte >= 0) Flash[StuckByte] = 0;
            }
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
            var board = new Zero(true);
            var fw = Sketch();
            Assert.Equal("ATSAMD21G18A", new Bossa(new BoardLink(board)).Upload(fw, null));
            var written = new byte[fw.Length];
            Array.Copy(board.Flash, 0x2000, written, 0, fw.Length);
            Assert.Equal(fw, written);
            Assert.Equal(0xFF, board.Flash[0x2000 + fw.Length]);
            Assert.False(board.InBootloader);   // reset into the sketch
        }

        // A sketch's port listed without its USB ids (no PID to read) is touched into the
        // bootloader, not taken for the bootloader already.
        [Fact]
        public void APortListedWithoutItsIdsIsTouchedIntoTheBootloader()
        {
            var board = new SamBa("2341", "", "004D", "Arduino Zero");
            board.Reenumerated = (vid, pid) => Records.Move(board, vid, pid);
            var fw = Sketch();
            using (new DeviceJobsTests.PtyPort(board, 245))
                Assert.Equal("ATSAMD21G18A", PortFlasher.FlashOnPort(new BoardSpec("zero", "Arduino Zero", "bossa", 115200, null, "bin"), "COM245", fw, null, null));
            Assert.Equal(fw[fw.Length - 1], board.Flash[0x2000 + fw.Length - 1]);
        }

        [Fact]
        public void AMonitorThatNeverAnswersDidntAnswer()
        {
            // Without the touch the sketch runs, and it only sends back whole lines.
            var ex = Assert.Throws<UploadException>(() => new Bossa(new BoardLink(new Zero(false))).Upload(Sketch(), null));
            Assert.Contains("didn't answer", ex.Message);
        }

        [Fact]
        public void ACrcThatDisagreesFailsVerification()
        {
            var board = new Zero(true) { StuckByte = 0x2003 };
            var ex = Assert.Throws<UploadException>(() => new Bossa(new BoardLink(board)).Upload(Sketch(), null));
            Assert.Contains("Verification failed", ex.Message);
        }
    }
}
