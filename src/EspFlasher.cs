using System;

namespace BelneLix
{
    // PLACEHOLDER - being written
    public class EspFlasher
    {
        public enum Chip { Esp32, Esp8266 }
        readonly ISerialLink link;
        public EspFlasher(ISerialLink link) { this.link = link; }
        public static Chip? ChipFor(BoardSpec board) { return null; }
        public string Upload(byte[] firmware, Chip chip, Action<FlashProgress> onProgress, int offset, bool nativeUsb = false)
        { throw new UploadException("The ESP loader didn't answer."); }
    }

    public class Bossa
    {
        readonly ISerialLink link;
        public Bossa(ISerialLink link) { this.link = link; }
        public string Upload(byte[] firmware, Action<FlashProgress> onProgress)
        { throw new UploadException("The SAM-BA loader didn't answer."); }
    }
}
