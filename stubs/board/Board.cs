// Stand-in (emulated board): what every emulated board shares - its USB identity as Windows would
// record it, the bytes it sends, the baud the host's port is set to, and the "sketch" a board runs
// outside its bootloader, which sends back each line it receives.
using System;
using System.Collections.Generic;

namespace SelletecBoards
{
    public abstract class Board
    {
        public string Port;                    // COMn, once recorded
        public string Vid, Pid, Title;         // upper-case hex ids and the friendly name without "(COMn)"
        public Action<byte[]> Output = b => { };
        public Func<int> HostBaud = () => 0;   // the baud the host's side is set to; 0 = not known
        public Action<string, string> Reenumerated = (oldVid, oldPid) => { };   // told the ids it had

        protected Board(string vid, string pid, string title) { Vid = vid; Pid = pid; Title = title; }

        // Bytes the host sent.
        public abstract void Input(byte[] data);

        // Called every few milliseconds: a board's own timers.
        public virtual void Poll() { }

        protected void Send(params byte[] data) { Output(data); }

        // A UART only makes sense of bytes sent at its own speed; a host whose baud is unknown is
        // taken as right.
        protected bool AtBaud(int baud) { int b = HostBaud(); return b == 0 || b == baud; }

        protected void ChangeIds(string vid, string pid, string title)
        {
            string oldVid = Vid, oldPid = Pid;
            Vid = vid; Pid = pid; Title = title;
            Reenumerated(oldVid, oldPid);
        }

        // The sketch: each complete line comes back as it was received. Returns the line buffer's
        // bytes for a board that looks at them (the Uno restarts its bootloader on STK_GET_SYNC).
        readonly List<byte> line = new List<byte>();

        protected List<byte> Echo(byte[] data)
        {
            foreach (var b in data)
            {
                line.Add(b);
                if (b == '\n') { Send(line.ToArray()); line.Clear(); }
            }
            return line;
        }
    }
}
