// Stand-in (emulated board): an ESP32 dev board (CH9102 USB bridge) held in its ROM serial loader,
// as Espressif's public serial protocol describes it: SLIP frames; a command is direction 0x00,
// opcode, 16-bit length, 32-bit checksum, data; a response is direction 0x01, opcode, length,
// 32-bit value, data, then the ESP32 ROM's 4 status bytes (status, error, 0, 0). SYNC is answered
// 8 times; the loader takes the baud each SYNC arrives at and keeps it until CHANGE_BAUDRATE. Flash
// (4 MB) is used only after SPI_ATTACH, erased by FLASH_BEGIN in 4 KB sectors, written by
// FLASH_DATA (checksummed; bits only go from 1 to 0), and SPI_FLASH_MD5 answers the MD5 of the
// region as 32 hex characters, as the ROM does. FLASH_END with "reboot" runs the application,
// after which (reset lines can't be seen here) the next SYNC restarts the loader. The ROM's RAM
// loader commands (and so a stub flasher) aren't played: they answer "invalid message".
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelletecBoards
{
    public class Esp32 : Board
    {
        const byte FLASH_BEGIN = 0x02, FLASH_DATA = 0x03, FLASH_END = 0x04, SYNC = 0x08, WRITE_REG = 0x09,
                   READ_REG = 0x0A, SPI_SET_PARAMS = 0x0B, SPI_ATTACH = 0x0D, CHANGE_BAUDRATE = 0x0F, SPI_FLASH_MD5 = 0x13;
        const byte InvalidMessage = 0x05, FailedToAct = 0x06, InvalidCrc = 0x07;
        const int Sector = 4096;

        public readonly byte[] Flash = new byte[4 << 20];
        protected readonly Dictionary<uint, uint> regs = new Dictionary<uint, uint>();
        readonly MemoryStream frame = new MemoryStream();
        bool inFrame, escaped, running;
        protected bool attached;
        int loaderBaud, flashSize = 4 << 20;
        uint writeAt, blockSize, blocks, nextSeq;

        public Esp32(string vid, string pid, string title, byte[] mac) : base(vid, pid, title)
        {
            for (int i = 0; i < Flash.Length; i++) Flash[i] = 0xFF;
            regs[0x40001000] = 0x00F01D83;   // chip detect magic: ESP32
            // eFuse block 0 (EFUSE_RD_REG_BASE 0x3FF5A000): the factory MAC in words 1 and 2
            regs[0x3FF5A004] = (uint)(mac[2] << 24 | mac[3] << 16 | mac[4] << 8 | mac[5]);
            regs[0x3FF5A008] = (uint)(mac[0] << 8 | mac[1]);
        }

        public override void Input(byte[] data)
        {
            foreach (var b in data)
            {
                if (b == 0xC0)
                {
                    if (inFrame && frame.Length > 0) Packet(frame.ToArray());
                    inFrame = true; escaped = false; frame.SetLength(0);
                }
                else if (!inFrame) continue;
                else if (escaped) { frame.WriteByte(b == 0xDC ? (byte)0xC0 : b == 0xDD ? (byte)0xDB : b); escaped = false; }
                else if (b == 0xDB) escaped = true;
                else frame.WriteByte(b);
            }
        }

        void Packet(byte[] p)
        {
            int baud = HostBaud();
            if (p.Length < 8 || p[0] != 0) return;
            byte op = p[1];
            int size = p[2] | p[3] << 8;
            uint checksum = U32(p, 4);
            byte[] d = new byte[Math.Max(0, p.Length - 8)];
            Array.Copy(p, 8, d, 0, d.Length);
            if (op == SYNC && IsSync(d))
            {
                // A running application is reset into the loader; the sync that did it is lost.
                if (running) { running = false; return; }
                // The ROM measures the baud from the sync pattern. (A host syncing at another
                // baud than the loader's has reset the chip, which can't be seen here.)
                loaderBaud = baud;
            }
            // Frames at another speed are noise to the loader, and an application ignores them.
            if (running || (loaderBaud != 0 && baud != 0 && baud != loaderBaud)) return;
            if (d.Length != size) { Respond(op, 0, null, InvalidMessage); return; }
            switch (op)
            {
                case SYNC:
                    if (!IsSync(d)) { Respond(op, 0, null, InvalidMessage); return; }
                    for (int i = 0; i < 8; i++) Respond(op, U32(d, 0), null, 0);
                    break;
                case READ_REG:
                    uint value;
                    regs.TryGetValue(U32(d, 0), out value);
                    Respond(op, value, null, 0);
                    break;
                case WRITE_REG:
                    uint addr = U32(d, 0), old, mask = U32(d, 8);
                    regs.TryGetValue(addr, out old);
                    regs[addr] = old & ~mask | U32(d, 4) & mask;
                    Respond(op, 0, null, 0);
                    break;
                case SPI_ATTACH: attached = true; Respond(op, 0, null, 0); break;
                case SPI_SET_PARAMS:
                    flashSize = (int)Math.Min(U32(d, 4), (uint)Flash.Length);
                    Respond(op, 0, null, 0);
                    break;
                case CHANGE_BAUDRATE:
                    Respond(op, 0, null, 0);   // at the old speed
                    loaderBaud = (int)U32(d, 0);
                    break;
                case FLASH_BEGIN:
                    uint erase = U32(d, 0), offset = U32(d, 12);
                    if (!attached || offset + (long)erase > flashSize) { Respond(op, 0, null, FailedToAct); return; }
                    for (long s = offset / Sector * Sector; s < offset + (long)erase; s += Sector)
                        for (int i = 0; i < Sector; i++) Flash[s + i] = 0xFF;
                    blocks = U32(d, 4); blockSize = U32(d, 8); writeAt = offset; nextSeq = 0;
                    Respond(op, 0, null, 0);
                    break;
                case FLASH_DATA:
                    uint length = U32(d, 0), seq = U32(d, 4);
                    if (d.Length < 16 || length != d.Length - 16 || seq != nextSeq || seq >= blocks) { Respond(op, 0, null, InvalidMessage); return; }
                    byte x = 0xEF;
                    for (int i = 16; i < d.Length; i++) x ^= d[i];
                    if (x != checksum) { Respond(op, 0, null, InvalidCrc); return; }
                    long at = writeAt + (long)seq * blockSize;
                    if (!attached || at + length > flashSize) { Respond(op, 0, null, FailedToAct); return; }
                    for (int i = 0; i < length; i++) Flash[at + i] &= d[16 + i];
                    nextSeq++;
                    Respond(op, 0, null, 0);
                    break;
                case FLASH_END:
                    Respond(op, 0, null, 0);
                    if (d.Length >= 4 && U32(d, 0) == 0) running = true;   // 0 = reboot into the application
                    break;
                case SPI_FLASH_MD5:
                    uint from = U32(d, 0), count = U32(d, 4);
                    if (!attached || from + (long)count > flashSize) { Respond(op, 0, null, FailedToAct); return; }
                    using (var md5 = MD5.Create())
                    {
                        var sum = md5.ComputeHash(Flash, (int)from, (int)count);
                        Respond(op, 0, Encoding.ASCII.GetBytes(BitConverter.ToString(sum).Replace("-", "").ToLowerInvariant()), 0);
                    }
                    break;
                default: Respond(op, 0, null, InvalidMessage); break;
            }
        }

        static bool IsSync(byte[] d)
        {
            if (d.Length != 36 || d[0] != 0x07 || d[1] != 0x07 || d[2] != 0x12 || d[3] != 0x20) return false;
            for (int i = 4; i < 36; i++) if (d[i] != 0x55) return false;
            return true;
        }

        static uint U32(byte[] b, int at) { return at + 4 > b.Length ? 0 : (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24); }

        void Respond(byte op, uint value, byte[] data, byte error)
        {
            data = data ?? new byte[0];
            var body = new List<byte> { 0x01, op, (byte)(data.Length + 4), (byte)((data.Length + 4) >> 8),
                                        (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
            body.AddRange(data);
            body.AddRange(new byte[] { (byte)(error == 0 ? 0 : 1), error, 0, 0 });
            var slip = new List<byte> { 0xC0 };
            foreach (var b in body)
            {
                if (b == 0xC0) { slip.Add(0xDB); slip.Add(0xDC); }
                else if (b == 0xDB) { slip.Add(0xDB); slip.Add(0xDD); }
                else slip.Add(b);
            }
            slip.Add(0xC0);
            Send(slip.ToArray());
        }
    }
}
