using System;
using System.Diagnostics;

namespace BelneLix
{
    // A failure the person reads as it is: the message is shown verbatim, and
    // Flasher matches its words to decide whether to retry.
    public class UploadException : Exception
    {
        public UploadException(string message) : base(message) { }
    }

    // Monotonic milliseconds, for timeouts and durations (the wall clock can jump).
    public static class Clock
    {
        static readonly Stopwatch watch = Stopwatch.StartNew();
        public static long Now { get { return watch.ElapsedMilliseconds; } }
    }

    public static class SerialLinkExtensions
    {
        // Exactly count bytes within timeoutMs for the whole call. A timeout says
        // "stopped answering", which Flasher retries once but which never moves it
        // on to another baud or protocol (only "didn't answer" does).
        public static byte[] ReadExactly(this ISerialLink link, int count, int timeoutMs, string what)
        {
            var buf = new byte[count];
            if (count == 0) return buf;
            int got = 0;
            long end = Clock.Now + timeoutMs;
            var scratch = new byte[count];
            while (got < count)
            {
                long left = end - Clock.Now;
                if (left <= 0) throw new UploadException("The board stopped answering (" + what + ").");
                int n = link.Read(scratch, (int)Math.Min(left, int.MaxValue));
                if (n <= 0) continue;
                n = Math.Min(n, count - got);
                Buffer.BlockCopy(scratch, 0, buf, got, n);
                got += n;
                scratch = new byte[count - got];
            }
            return buf;
        }
    }
}
