// Stand-in (emulated board): an Arduino Uno/Nano (ATmega328P, signature 1E950F) with the Optiboot
// bootloader, speaking STK500 v1 at 115200 (or a baud it is given). Pages written are kept and read
// back; the bootloader's own 512 bytes at 0x7E00 can't be written. Outside the bootloader it runs a
// sketch that sends back each line it receives. The host's DTR can't be seen on a pseudo-terminal,
// so the sketch restarts the bootloader when it receives STK_GET_SYNC (the first sync is lost to the
// reset, as on a real board). Like Optiboot, a command not closed by CRC_EOP, a second of silence or
// leaving programming mode starts the sketch.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SelletecBoards
{
    public class Uno : Board
    {
        const byte INSYNC = 0x14, OK = 0x10, EOP = 0x20;
        const int BootStart = 0x7E00, PageBytes = 128;
        static readonly byte[] Signature = { 0x1E, 0x95, 0x0F };

        public readonly byte[] Flash = new byte[32768];
        public bool InBootloader;
        readonly List<byte> pending = new List<byte>();
        readonly Stopwatch idle = new Stopwatch();
        int address;   // byte address
        readonly int baud;

        // An old-bootloader Nano's ATmegaBOOT answers the same way at 57600.
        public Uno(string vid, string pid, string title, int baud = 115200) : base(vid, pid, title)
        {
            this.baud = baud;
            for (int i = 0; i < Flash.Length; i++) Flash[i] = 0xFF;
        }

        public override void Input(byte[] data)
        {
            if (!AtBaud(baud)) return;
            if (!InBootloader)
            {
                var line = Echo(data);
                int n = line.Count;
                if (n >= 2 && line[n - 2] == 0x30 && line[n - 1] == EOP) { line.Clear(); StartBootloader(); }
                return;
            }
            idle.Restart();
            pending.AddRange(data);
            while (InBootloader && Step()) { }
        }

        public override void Poll()
        {
            if (InBootloader && idle.ElapsedMilliseconds > 1000) InBootloader = false;
        }

        void StartBootloader() { InBootloader = true; pending.Clear(); idle.Restart(); }

        // One whole command from pending, answered; false when it isn't all there yet.
        bool Step()
        {
            if (pending.Count == 0) return false;
            byte cmd = pending[0];
            int args;
            switch (cmd)
            {
                case 0x41: args = 1; break;                   // STK_GET_PARAMETER
                case 0x42: args = 20; break;                  // STK_SET_DEVICE
                case 0x45: args = 5; break;                   // STK_SET_DEVICE_EXT
                case 0x55: args = 2; break;                   // STK_LOAD_ADDRESS
                case 0x56: args = 4; break;                   // STK_UNIVERSAL
                case 0x64: case 0x74:                         // STK_PROG_PAGE, STK_READ_PAGE
                    if (pending.Count < 4) return false;
                    args = 3 + (cmd == 0x64 ? pending[1] << 8 | pending[2] : 0);
                    break;
                default: args = 0; break;
            }
            if (pending.Count < args + 2) return false;
            byte[] a = pending.GetRange(1, args).ToArray();
            bool closed = pending[args + 1] == EOP;
            pending.RemoveRange(0, args + 2);
            // Optiboot's verifySpace: a frame not closed by CRC_EOP makes the watchdog reset the
            // chip, which then runs the sketch.
            if (!closed) { InBootloader = false; pending.Clear(); return false; }
            var reply = new List<byte> { INSYNC };
            switch (cmd)
            {
                case 0x41: reply.Add(a[0] == 0x81 ? (byte)8 : a[0] == 0x82 ? (byte)0 : (byte)3); break;
                case 0x55: address = (a[0] | a[1] << 8) * 2; break;
                case 0x56: reply.Add(0); break;
                case 0x64:
                    int length = a[0] << 8 | a[1];
                    if (a[2] == 'F')
                        for (int i = 0; i < length; i++)
                        {
                            int at = (address & ~(PageBytes - 1)) + i;
                            if (at < BootStart) Flash[at] = a[3 + i];
                        }
                    break;
                case 0x74:
                    int count = a[0] << 8 | a[1];
                    for (int i = 0; i < count; i++) reply.Add(a[2] == 'F' ? Flash[(address + i) % Flash.Length] : (byte)0xFF);
                    break;
                case 0x75: reply.AddRange(Signature); break;
            }
            reply.Add(OK);
            Send(reply.ToArray());
            if (cmd == 0x51) InBootloader = false;   // STK_LEAVE_PROGMODE: the watchdog starts the sketch
            return true;
        }
    }
}
