using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace BelneLix
{
    // A real serial port. It is opened here, in the constructor: a port that
    // can't be opened is an UploadException the person can act on.
    public class PortLink : ISerialLink, IDisposable
    {
        readonly SerialPort port;
        bool disposed;

        public PortLink(string name, int baud)
        {
            port = new SerialPort(name, baud, Parity.None, 8, StopBits.One);
            port.Handshake = Handshake.None;
            port.ReadBufferSize = 1 << 16;
            port.WriteTimeout = 10000;
            try
            {
                port.Open();
            }
            catch (UnauthorizedAccessException)
            {
                port.Dispose();
                throw new UploadException(name + " is in use by another program. Close the Arduino IDE and serial monitors, then try again.");
            }
            catch (Exception ex)
            {
                port.Dispose();
                throw new UploadException("Can't open " + name + ": " + ex.Message);
            }
        }

        public void SetBaudRate(int baud)
        {
            if (port.BaudRate != baud) port.BaudRate = baud;
        }

        public void SetDtrRts(bool dtr, bool rts)
        {
            port.DtrEnable = dtr;
            port.RtsEnable = rts;
        }

        public void Write(byte[] data)
        {
            port.Write(data, 0, data.Length);
        }

        // 0 when nothing came within timeoutMs; throws when the port is gone.
        public int Read(byte[] buffer, int timeoutMs)
        {
            if (disposed) throw new ObjectDisposedException("PortLink");
            port.ReadTimeout = Math.Max(1, timeoutMs);
            try
            {
                return port.Read(buffer, 0, buffer.Length);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        public void Drain()
        {
            port.DiscardInBuffer();
        }

        public void Sleep(int ms)
        {
            Thread.Sleep(ms);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { port.Close(); } catch (IOException) { }
            port.Dispose();
        }
    }

    // Passes every call on to inner and writes what crossed the wire to trace,
    // for the upload and burn logs ("ObdaVik.exe logs"). It never disposes
    // inner: the caller owns the port.
    public class TraceLink : ISerialLink
    {
        readonly ISerialLink inner;
        readonly TextWriter trace;
        readonly long start = Clock.Now;

        public TraceLink(ISerialLink inner, TextWriter trace)
        {
            this.inner = inner;
            this.trace = trace;
        }

        void Note(string text)
        {
            lock (trace) trace.WriteLine("{0,7} {1}", Clock.Now - start, text);
        }

        static string Hex(byte[] data, int count)
        {
            var sb = new StringBuilder();
            int shown = Math.Min(count, 64);
            for (int i = 0; i < shown; i++) sb.Append(data[i].ToString("X2")).Append(' ');
            if (count > shown) sb.Append("... (" + count + " bytes)");
            return sb.ToString().TrimEnd();
        }

        public void SetBaudRate(int baud) { Note("baud " + baud); inner.SetBaudRate(baud); }
        public void SetDtrRts(bool dtr, bool rts) { Note("dtr " + (dtr ? 1 : 0) + " rts " + (rts ? 1 : 0)); inner.SetDtrRts(dtr, rts); }
        public void Write(byte[] data) { Note("> " + Hex(data, data.Length)); inner.Write(data); }
        public void Drain() { Note("drain"); inner.Drain(); }
        public void Sleep(int ms) { inner.Sleep(ms); }

        public int Read(byte[] buffer, int timeoutMs)
        {
            int n;
            try { n = inner.Read(buffer, timeoutMs); }
            catch (Exception ex) { Note("! " + ex.Message); throw; }
            if (n > 0) Note("< " + Hex(buffer, n));
            return n;
        }
    }
}
