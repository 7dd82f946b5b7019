// Stand-in (emulated boards): the pseudo-terminal an emulated board sits on. The program under test
// opens the slave side as its COM port; the board reads and writes the master side.
using System;
using System.Runtime.InteropServices;

namespace SelletecBoards
{
    public class Pty : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fd, uint n, int timeoutMs);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern uint cfgetospeed(byte[] termios);
        [DllImport("libc", SetLastError = true)] public static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] public static extern int rename(string from, string to);

        [StructLayout(LayoutKind.Sequential)] struct PollFd { public int Fd; public short Events; public short REvents; }

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        readonly int master, slave;
        public readonly string SlavePath;

        public Pty()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // Held open so the master never reads EIO while no program has the port open, and set
            // raw so nothing is echoed before the program sets its own mode.
            slave = open(SlavePath, O_RDWR | O_NOCTTY);
            var t = new byte[64];
            tcgetattr(slave, t);
            cfmakeraw(t);
            tcsetattr(slave, 0, t);
        }

        // Bytes the program wrote, or 0 when none came within timeoutMs.
        public int Read(byte[] buf, int timeoutMs)
        {
            var p = new PollFd { Fd = master, Events = 1 };
            if (poll(ref p, 1, timeoutMs) <= 0 || (p.REvents & 1) == 0) return 0;
            long n = (long)read(master, buf, (IntPtr)buf.Length);
            return n > 0 ? (int)n : 0;
        }

        public void Write(byte[] data)
        {
            for (int done = 0; done < data.Length;)
            {
                var rest = done == 0 ? data : Slice(data, done);
                long n = (long)write(master, rest, (IntPtr)rest.Length);
                if (n <= 0) return;
                done += (int)n;
            }
        }

        static byte[] Slice(byte[] a, int from) { var r = new byte[a.Length - from]; Array.Copy(a, from, r, 0, r.Length); return r; }

        // The baud the program set on its side (on Linux the master reports the slave's termios).
        public int Baud()
        {
            var t = new byte[64];
            if (tcgetattr(master, t) != 0) return 0;
            uint code = cfgetospeed(t);
            uint[] low = { 0, 50, 75, 110, 134, 150, 200, 300, 600, 1200, 1800, 2400, 4800, 9600, 19200, 38400 };
            uint[] high = { 0, 57600, 115200, 230400, 460800, 500000, 576000, 921600, 1000000, 1152000, 1500000, 2000000 };
            if (code < 16) return (int)low[code];
            if ((code & 0x1000) != 0 && (code & 0xFFF) < high.Length) return (int)high[code & 0xFFF];
            return 0;
        }

        public void Dispose() { close(slave); close(master); }
    }
}
