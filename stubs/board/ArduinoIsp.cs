// Stand-in (emulated board): an Arduino running the ArduinoISP sketch (STK500 v1 at 19200) wired to
// an ATmega328P target with a 16 MHz crystal. The target is modelled as the datasheet's serial
// programming instructions describe it: signature 1E950F, fuses, lock bits (a programmed LB1 stops
// flash and fuse writes; only chip erase clears lock bits), a page buffer, and flash that a page
// write can only turn from 1 to 0 until the next erase. It answers only while held in programming
// mode, and is busy for a few milliseconds after an erase or a fuse write.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SelletecBoards
{
    public class ArduinoIsp : Board
    {
        const byte INSYNC = 0x14, OK = 0x10, NOSYNC = 0x15, FAILED = 0x11, UNKNOWN = 0x12, EOP = 0x20;
        const int Baud = 19200, PageWords = 64;

        // the target
        public readonly byte[] Flash = new byte[32768];
        public int Low = 0x62, High = 0xD9, Ext = 0xFF, Lock = 0xFF;   // factory fuses
        readonly byte[] pageBuffer = new byte[PageWords * 2];
        readonly Stopwatch clock = Stopwatch.StartNew();
        long busyUntil;
        bool programming;

        // the programmer
        readonly List<byte> pending = new List<byte>();
        int here;   // word address

        public ArduinoIsp(string vid, string pid, string title) : base(vid, pid, title)
        {
            for (int i = 0; i < Flash.Length; i++) Flash[i] = 0xFF;
            for (int i = 0; i < pageBuffer.Length; i++) pageBuffer[i] = 0xFF;
        }

        public override void Input(byte[] data)
        {
            if (!AtBaud(Baud)) return;
            pending.AddRange(data);
            while (Step()) { }
        }

        bool Step()
        {
            if (pending.Count == 0) return false;
            byte cmd = pending[0];
            int args;
            switch (cmd)
            {
                case (byte)'A': args = 1; break;
                case (byte)'B': args = 20; break;
                case (byte)'E': args = 5; break;
                case (byte)'U': case 0x60: args = 2; break;
                case (byte)'V': args = 4; break;
                case 0x61: args = 1; break;
                case (byte)'d':
                    if (pending.Count < 3) return false;
                    int length = pending[1] << 8 | pending[2];
                    // ArduinoISP refuses a page over 256 bytes as soon as it has read the length.
                    if (length > 256) { pending.RemoveRange(0, 3); Send(FAILED); return true; }
                    if (pending.Count < 4) return false;
                    args = 3 + (pending[3] == 'F' || pending[3] == 'E' ? length : 0);
                    break;
                case (byte)'t': args = 3; break;
                default: args = 0; break;
            }
            if (pending.Count < args + 2) return false;
            byte[] a = pending.GetRange(1, args).ToArray();
            bool closed = pending[args + 1] == EOP;
            pending.RemoveRange(0, args + 2);
            if (!closed) { Send(NOSYNC); return true; }
            switch (cmd)
            {
                case (byte)'0': case (byte)'B': case (byte)'E': case 0x60: case 0x61: Reply(); break;
                case (byte)'1': Reply(System.Text.Encoding.ASCII.GetBytes("AVR ISP")); break;
                case (byte)'A': Reply(a[0] == 0x80 ? (byte)2 : a[0] == 0x81 ? (byte)1 : a[0] == 0x82 ? (byte)18 : a[0] == 0x93 ? (byte)'S' : (byte)0); break;
                case (byte)'P': programming = true; Reply(); break;   // reset held low, programming enable
                case (byte)'Q': programming = false; Reply(); break;
                case (byte)'U': here = a[0] | a[1] << 8; Reply(); break;
                case (byte)'V': Reply(Spi(a[0], a[1], a[2], a[3])); break;
                case (byte)'u': Reply(Spi(0x30, 0, 0, 0), Spi(0x30, 0, 1, 0), Spi(0x30, 0, 2, 0)); break;
                case (byte)'d':
                    int n = a[0] << 8 | a[1];
                    if (a[2] == 'F')
                    {
                        // load each word into the page buffer, committing whenever the page changes
                        int page = here & ~(PageWords - 1);
                        for (int x = 0; x < n; x += 2, here++)
                        {
                            if ((here & ~(PageWords - 1)) != page) { Commit(page); page = here & ~(PageWords - 1); }
                            Spi(0x40, here >> 8, here, a[3 + x]);
                            Spi(0x48, here >> 8, here, x + 1 < n ? a[4 + x] : 0xFF);
                        }
                        Commit(page);
                    }
                    Reply();
                    break;
                case (byte)'t':
                    int count = a[0] << 8 | a[1];
                    var bytes = new List<byte>();
                    if (a[2] == 'F')
                        for (int x = 0; x < count; x += 2, here++) { bytes.Add(Spi(0x20, here >> 8, here, 0)); bytes.Add(Spi(0x28, here >> 8, here, 0)); }
                    else for (int x = 0; x < count; x++) bytes.Add(0xFF);
                    Reply(bytes.ToArray());
                    break;
                default: Send(UNKNOWN); break;
            }
            return true;
        }

        void Reply(params byte[] data)
        {
            var r = new byte[data.Length + 2];
            r[0] = INSYNC;
            Array.Copy(data, 0, r, 1, data.Length);
            r[r.Length - 1] = OK;
            Send(r);
        }

        // ArduinoISP waits out the page write itself (delay(PTIME)).
        void Commit(int page) { Spi(0x4C, page >> 8, page, 0); busyUntil = 0; }

        // One 4-byte serial programming instruction; the answer is the target's fourth byte.
        byte Spi(int a, int b, int c, int d)
        {
            if (!programming) return 0xFF;   // MISO isn't driven
            b &= 0xFF; c &= 0xFF; d &= 0xFF;
            bool busy = clock.ElapsedMilliseconds < busyUntil, writable = (Lock & 1) != 0;
            int word = (b << 8 | c) & 0x3FFF;
            switch (a)
            {
                case 0xF0: return (byte)(busy ? 1 : 0);
                case 0x30: return c < 3 ? new byte[] { 0x1E, 0x95, 0x0F }[c] : (byte)0xFF;
                case 0x50: return (byte)(b == 0x08 ? Ext : Low);
                case 0x58: return (byte)(b == 0x08 ? High : Lock);
                case 0x20: case 0x28: return Flash[(word * 2 + (a == 0x28 ? 1 : 0)) % Flash.Length];
                case 0x40: case 0x48: pageBuffer[(c & (PageWords - 1)) * 2 + (a == 0x48 ? 1 : 0)] = (byte)d; return 0;
                case 0x4C:
                    if (!busy && writable)
                    {
                        int start = (word & ~(PageWords - 1)) * 2;
                        for (int i = 0; i < pageBuffer.Length; i++) Flash[(start + i) % Flash.Length] &= pageBuffer[i];
                        busyUntil = clock.ElapsedMilliseconds + 5;
                    }
                    for (int i = 0; i < pageBuffer.Length; i++) pageBuffer[i] = 0xFF;
                    return 0;
                case 0xAC:
                    if (busy) return 0;
                    if (b == 0x80)
                    {
                        for (int i = 0; i < Flash.Length; i++) Flash[i] = 0xFF;
                        Lock = 0xFF;
                        busyUntil = clock.ElapsedMilliseconds + 9;
                    }
                    else if (b == 0xE0) { Lock &= d | 0xC0; busyUntil = clock.ElapsedMilliseconds + 5; }
                    else if (writable && (b == 0xA0 || b == 0xA8 || b == 0xA4))
                    {
                        if (b == 0xA0) Low = d; else if (b == 0xA8) High = d; else Ext = d | 0xF8;   // 3 extended fuse bits
                        busyUntil = clock.ElapsedMilliseconds + 5;
                    }
                    return (byte)c;
                default: return 0;
            }
        }
    }
}
