// Stand-in (emulated board): an Arduino Zero-style SAMD21G18A board on its native USB port. Its
// sketch sends back each line it receives; a 1200-baud touch restarts it into the SAM-BA
// bootloader, which enumerates under the bootloader's USB id (bit 15 of the PID clear). The
// bootloader speaks the SAM-BA monitor as documented by Atmel and extended by Arduino's SAMD
// bootloader: "cmd[addr][,value]#" with N (binary mode), T (terminal mode), V (version), w/h/o
// (read word/half/byte), W/H/O (write), S (RAM <- data), R (data <- memory), G (go), X (erase the
// application from addr), Y (set the write buffer / write it to flash), Z (CRC16 of flash).
// Memory: flash 256 KB at 0 (64-byte pages, 256-byte rows, the 8 KB bootloader at 0 write-
// protected; bits only go from 1 to 0 until a row is erased), SRAM 32 KB at 0x20000000, CPUID,
// DSU DID, and NVMCTRL (PARAM, READY, ADDR; CTRLA commands ER, WP, PBC, with flash writes going to
// the page buffer). G, or a system reset through AIRCR, starts the sketch again.
using System;
using System.Collections.Generic;
using System.Text;

namespace SelletecBoards
{
    public class SamBa : Board
    {
        const uint FlashSize = 0x40000, BootSize = 0x2000, RamBase = 0x20000000, RamSize = 0x8000;
        const int Page = 64, Row = 256;
        const uint NVMCTRL = 0x41004000;
        readonly string sketchPid, bootPid, sketchTitle;

        public readonly byte[] Flash = new byte[FlashSize];
        readonly byte[] ram = new byte[RamSize];
        readonly byte[] pageBuffer = new byte[Page];
        public bool InBootloader;
        bool binary;
        int lastBaud = -1;
        readonly StringBuilder cmd = new StringBuilder();
        uint nvmAddr, writeBuffer;
        int pageBufferAt = -1;
        // S: bytes still to come into RAM
        uint receiveAt, receiveLeft;

        public SamBa(string vid, string sketchPid, string bootPid, string title) : base(vid, sketchPid, title)
        {
            this.sketchPid = sketchPid; this.bootPid = bootPid; sketchTitle = title;
            for (int i = 0; i < Flash.Length; i++) Flash[i] = 0xFF;
            for (int i = 0; i < Page; i++) pageBuffer[i] = 0xFF;
        }

        public override void Poll()
        {
            // A 1200-baud touch: the port is set to 1200 while the sketch runs.
            int baud = HostBaud();
            if (!InBootloader && baud == 1200 && lastBaud != 1200)
            {
                InBootloader = true; binary = false; cmd.Clear(); receiveLeft = 0;
                ChangeIds(Vid, bootPid, sketchTitle + " bootloader");
            }
            lastBaud = baud;
        }

        void StartSketch()
        {
            InBootloader = false;
            lastBaud = HostBaud();
            ChangeIds(Vid, sketchPid, sketchTitle);
        }

        public override void Input(byte[] data)
        {
            if (!InBootloader) { Echo(data); return; }
            for (int i = 0; i < data.Length && InBootloader; i++)
            {
                if (receiveLeft > 0) { Poke(receiveAt++, data[i], 1); receiveLeft--; continue; }
                char c = (char)data[i];
                if (c != '#') { cmd.Append(c); continue; }
                Execute(cmd.ToString().Trim());
                cmd.Clear();
            }
        }

        void Execute(string line)
        {
            if (line.Length == 0) return;
            char op = line[0];
            var parts = line.Substring(1).Split(',');
            uint addr = Hex(parts[0]), value = parts.Length > 1 ? Hex(parts[1]) : 0;
            switch (op)
            {
                case 'N': binary = true; Reply("\n\r"); break;
                case 'T': binary = false; Reply("\n\r>"); break;
                case 'V': Reply("v2.0 [Arduino:XYZ] " + DateTime.Now.ToString("MMM dd yyyy HH:mm:ss") + "\n\r"); break;
                case 'w': Read(addr, 4); break;
                case 'h': Read(addr, 2); break;
                case 'o': Read(addr, 1); break;
                case 'W': Poke(addr, value, 4); break;
                case 'H': Poke(addr, value, 2); break;
                case 'O': Poke(addr, value, 1); break;
                case 'S': receiveAt = addr; receiveLeft = value; break;
                case 'R':
                    var bytes = new byte[value];
                    for (uint i = 0; i < value; i++) bytes[i] = (byte)Peek(addr + i, 1);
                    Send(bytes);
                    break;
                case 'G': StartSketch(); break;
                case 'X':
                    for (uint row = Math.Max(addr, BootSize) / Row * Row; row < FlashSize; row += Row) EraseRow(row);
                    Reply("X\n\r");
                    break;
                case 'Y':
                    if (value == 0) writeBuffer = addr;
                    else
                        for (uint i = 0; i < value; i++)
                            if (addr + i >= BootSize && addr + i < FlashSize) Flash[addr + i] &= (byte)Peek(writeBuffer + i, 1);
                    Reply("Y\n\r");
                    break;
                case 'Z':
                    ushort crc = 0;
                    for (uint i = 0; i < value; i++)
                    {
                        crc ^= (ushort)(Peek(addr + i, 1) << 8);
                        for (int b = 0; b < 8; b++) crc = (crc & 0x8000) != 0 ? (ushort)(crc << 1 ^ 0x1021) : (ushort)(crc << 1);
                    }
                    Reply("Z" + crc.ToString("X8") + "#\n\r");
                    break;
            }
        }

        void Read(uint addr, int size)
        {
            uint v = Peek(addr, size);
            if (!binary) { Reply("0x" + v.ToString("x" + size * 2) + "\n\r"); return; }
            var b = new byte[size];
            for (int i = 0; i < size; i++) b[i] = (byte)(v >> 8 * i);
            Send(b);
        }

        uint Peek(uint addr, int size)
        {
            uint v = 0;
            for (int i = 0; i < size; i++) v |= (uint)ByteAt(addr + (uint)i) << 8 * i;
            return v;
        }

        byte ByteAt(uint a)
        {
            if (a < FlashSize) return Flash[a];
            if (a >= RamBase && a < RamBase + RamSize) return ram[a - RamBase];
            uint word = a & ~3u, shift = 8 * (a & 3);
            uint reg;
            switch (word)
            {
                case 0xE000ED00: reg = 0x410CC601; break;                   // CPUID: Cortex-M0+
                case 0x41002018: reg = 0x10010005; break;                   // DSU DID: SAMD21G18A
                case NVMCTRL + 0x08: reg = 3u << 16 | FlashSize / Page; break;   // PARAM: 64-byte pages
                case NVMCTRL + 0x14: reg = 1; break;                        // INTFLAG: READY
                case NVMCTRL + 0x1C: reg = nvmAddr; break;
                default: reg = 0; break;
            }
            return (byte)(reg >> (int)shift);
        }

        void Poke(uint addr, uint value, int size)
        {
            if (addr < FlashSize)
            {
                // Flash writes land in the page buffer until a WP command.
                for (int i = 0; i < size; i++)
                {
                    uint a = addr + (uint)i;
                    pageBufferAt = (int)(a / Page * Page);
                    pageBuffer[a % Page] = (byte)(value >> 8 * i);
                }
                return;
            }
            if (addr >= RamBase && addr + size <= RamBase + RamSize)
            {
                for (int i = 0; i < size; i++) ram[addr - RamBase + i] = (byte)(value >> 8 * i);
                return;
            }
            if (addr == NVMCTRL + 0x1C) nvmAddr = value;
            else if (addr == NVMCTRL && (value >> 8 & 0xFF) == 0xA5) Nvm(value & 0x7F);
            else if (addr == 0xE000ED0C && value == 0x05FA0004) StartSketch();   // AIRCR SYSRESETREQ
        }

        void Nvm(uint command)
        {
            uint at = nvmAddr * 2;   // ADDR counts 16-bit words
            if (command == 0x02 && at >= BootSize && at < FlashSize) EraseRow(at / Row * Row);
            else if (command == 0x04 && pageBufferAt >= (int)BootSize)
            {
                for (int i = 0; i < Page; i++) Flash[pageBufferAt + i] &= pageBuffer[i];
                command = 0x44;
            }
            if (command == 0x44) for (int i = 0; i < Page; i++) pageBuffer[i] = 0xFF;
        }

        void EraseRow(uint row) { for (int i = 0; i < Row; i++) Flash[row + i] = 0xFF; }

        void Reply(string text) { Send(Encoding.ASCII.GetBytes(text)); }

        static uint Hex(string s)
        {
            uint v;
            return uint.TryParse(s.Trim(), System.Globalization.NumberStyles.HexNumber, null, out v) ? v : 0;
        }
    }
}
