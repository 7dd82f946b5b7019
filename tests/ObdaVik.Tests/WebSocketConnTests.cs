/*
 * Tests the server side of a WebSocket connection by playing the phone over a real loopback
 * socket. Pair connects two TcpClients, the test writes a raw upgrade request and client frames
 * into the phone's stream, and WebSocketConn.Accept takes over the server side. Frame builds
 * masked frames, as clients must send them, while ReadHead and ReadN read the server's unmasked
 * replies byte for byte. Every assertion therefore checks the exact bytes on the wire.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BelneLix.Tests
{
    public class WebSocketConnTests
    {
        // A connected pair over loopback: the phone's side and the accepted server side.
        static TcpClient Pair(out TcpClient server)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            // before connecting.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var phone = new TcpClient();
            phone.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            server = l.AcceptTcpClient();
            // Stopping the listener only ends accepting, so the already accepted server client
            // stays connected.
            l.Stop();
            return phone;
        }

        static string ReadHead(Stream s)
        {
            // Reads one byte at a time so nothing past the blank line that ends the HTTP head is
            // taken from the stream.
            var sb = new StringBuilder();
            while (!sb.ToString().EndsWith("\r\n\r\n")) sb.Append((char)s.ReadByte());
            return sb.ToString();
        }

        /// <summary>
        /// Builds one client frame: FIN in the top bit of the first byte with the opcode below it,
        /// the mask bit set on the length byte, a fixed mask, then the payload XORed with the mask
        /// byte by byte. Only the 7-bit and 16-bit length forms are written, so payloads must stay
        /// under 65,536 bytes; the 303-byte last fragment below takes the 126 form.
        /// </summary>
        static byte[] Frame(int op, bool fin, byte[] payload)
        {
            var mask = new byte[] { 1, 2, 3, 4 };
            var f = new MemoryStream();
            f.WriteByte((byte)((fin ? 0x80 : 0) | op));
            if (payload.Length < 126) f.WriteByte((byte)(0x80 | payload.Length));
            else { f.WriteByte(0x80 | 126); f.WriteByte((byte)(payload.Length >> 8)); f.WriteByte((byte)payload.Length); }
            f.Write(mask, 0, 4);
            for (int i = 0; i < payload.Length; i++) f.WriteByte((byte)(payload[i] ^ mask[i & 3]));
            return f.ToArray();
        }

        static byte[] ReadN(Stream s, int n)
        {
            var b = new byte[n];
            // Read may return fewer bytes than asked for, so this loops until n bytes have
            // arrived.
            for (int got = 0; got < n;) got += s.Read(b, got, n - got);
            return b;
        }

        [Fact]
        public void HandshakeThenFramesBothWays()
        {
            TcpClient serverSide;
            using (var phone = Pair(out serverSide))
            {
                var s = phone.GetStream();
                var hello = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: pc\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
                s.Write(hello, 0, hello.Length);
                var ws = WebSocketConn.Accept(serverSide);
                // The accept value is the one the standard handshake derivation gives for this
                // key, so a wrong hash or header spelling fails here.
                Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", ReadHead(s));
                Assert.Equal("127.0.0.1", ws.RemoteAddress);

                // A message in two fragments with a ping between them.
                var big = new string('x', 300);
                // Opcode 1 starts a text message without FIN, a ping (9) arrives mid-message, and
                // a continuation (0) with FIN ends it; Receive must answer the ping and still join
                // both fragments.
                foreach (var f in new[] { Frame(1, false, Encoding.UTF8.GetBytes("{\"t\":")), Frame(9, true, new byte[] { 7 }),
                                          Frame(0, true, Encoding.UTF8.GetBytes("\"" + big + "\"}")) })
                    s.Write(f, 0, f.Length);
                Assert.Equal("{\"t\":\"" + big + "\"}", ws.Receive());
                Assert.Equal(new byte[] { 0x8A, 1, 7 }, ReadN(s, 3));   // the pong carries the ping's data

                // 70,000 bytes take the 64-bit length form; sends from two threads never interleave.
                var text = new string('y', 70000);
                // Both threads send at once, and each frame must still arrive whole: its header,
                // then its 70,000 bytes.
                var other = new System.Threading.Thread(() => ws.SendText(text));
                other.Start();
                ws.SendText(text);
                other.Join();
                for (int i = 0; i < 2; i++)
                {
                    var head = ReadN(s, 10);
                    Assert.Equal(0x81, head[0]);
                    Assert.Equal(127, head[1]);
                    // head[1] is 127 with no mask bit, so eight length bytes follow; 70,000 is
                    // 0x011170, which fits in the last three bytes as 1, 0x11 and 0x70.
                    Assert.Equal(70000, (head[7] << 16) | (head[8] << 8) | head[9]);
                    Assert.Equal(text, Encoding.UTF8.GetString(ReadN(s, 70000)));
                }

                // A close frame carrying status 1000 (3 × 256 + 232), which Receive reports as
                // null.
                var close = Frame(8, true, new byte[] { 3, 232 });
                s.Write(close, 0, close.Length);
                Assert.Null(ws.Receive());
                ws.Dispose();
                // A second Dispose must not throw.
                ws.Dispose();
            }
        }

        [Fact]
        public void PlainHttpIsRefusedAndPingWithoutPongFails()
        {
            TcpClient serverSide;
            using (var browser = Pair(out serverSide))
            {
                var s = browser.GetStream();
                var get = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: pc\r\n\r\n");
                s.Write(get, 0, get.Length);
                // A request without Upgrade is answered with a 400, and Accept returns null.
                Assert.Null(WebSocketConn.Accept(serverSide));
                Assert.StartsWith("HTTP/1.1 400", ReadHead(s));
            }
            using (var phone = Pair(out serverSide))
            {
                var s = phone.GetStream();
                // This upgrade has no Connection or version header and is still accepted.
                var hello = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nUpgrade: websocket\r\nSec-WebSocket-Key: AAAAAAAAAAAAAAAAAAAAAA==\r\n\r\n");
                s.Write(hello, 0, hello.Length);
                var ws = WebSocketConn.Accept(serverSide);
                // The phone side never reads or answers, so the first Ping is sent and returns
                // true, and the second finds no pong for it.
                Assert.True(ws.Ping());
                Assert.False(ws.Ping());   // the first ping was never answered
            }
        }
    }
}
