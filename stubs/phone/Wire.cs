// Stand-in for the Selletec phone app: its side of the wire. A WebSocket client (RFC 6455, masked
// frames, pings answered on a reader thread so the desktop's 15 s pinger never drops a phone that
// is busy waiting) and the sealed envelope both ends share: a 16-byte nonce, AES-256-CTR
// ciphertext, then an HMAC-SHA256 tag over nonce and ciphertext, with the keys SHA-256 of
// "selletec-serial-enc" / "selletec-serial-mac" followed by the shared key.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SelletecPhone
{
    public static class Envelope
    {
        static byte[] Derive(byte[] shared, string label)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.ASCII.GetBytes(label).Concat(shared).ToArray());
        }

        // CTR mode: ECB-encrypted 128-bit big-endian counter blocks XORed over the data.
        static byte[] Ctr(byte[] data, byte[] key, byte[] nonce)
        {
            var output = new byte[data.Length];
            var ctr = (byte[])nonce.Clone();
            var block = new byte[16];
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None;
                using (var enc = aes.CreateEncryptor(key, null))
                    for (int off = 0; off < data.Length; off += 16)
                    {
                        enc.TransformBlock(ctr, 0, 16, block, 0);
                        for (int i = 0; i < 16 && off + i < data.Length; i++) output[off + i] = (byte)(data[off + i] ^ block[i]);
                        for (int i = 15; i >= 0 && ++ctr[i] == 0; i--) { }
                    }
            }
            return output;
        }

        static byte[] Tag(byte[] shared, byte[] nonce, byte[] ct)
        {
            using (var h = new HMACSHA256(Derive(shared, "selletec-serial-mac"))) return h.ComputeHash(nonce.Concat(ct).ToArray());
        }

        public static byte[] Seal(byte[] plain, byte[] shared)
        {
            var nonce = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            var ct = Ctr(plain, Derive(shared, "selletec-serial-enc"), nonce);
            return nonce.Concat(ct).Concat(Tag(shared, nonce, ct)).ToArray();
        }

        // null when the tag doesn't match.
        public static byte[] Open(byte[] blob, byte[] shared)
        {
            if (blob == null || blob.Length < 48) return null;
            var nonce = blob.Take(16).ToArray();
            var ct = blob.Skip(16).Take(blob.Length - 48).ToArray();
            return Tag(shared, nonce, ct).SequenceEqual(blob.Skip(blob.Length - 32)) ? Ctr(ct, Derive(shared, "selletec-serial-enc"), nonce) : null;
        }
    }

    public class WsClient : IDisposable
    {
        readonly TcpClient tcp;
        readonly Stream stream;
        readonly object sendGate = new object();
        readonly BlockingCollection<string> inbox = new BlockingCollection<string>();

        public WsClient(string host, int port)
        {
            tcp = new TcpClient();
            if (!tcp.ConnectAsync(host, port).Wait(3000)) { tcp.Close(); throw new IOException("no answer from " + host + ":" + port); }
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            var key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            var req = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: " + host + ":" + port + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
            stream.Write(req, 0, req.Length);
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("the desktop closed the connection during the handshake");
                head.Append((char)b);
            }
            string accept;
            using (var sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            if (!head.ToString().StartsWith("HTTP/1.1 101") || !head.ToString().Contains(accept)) throw new IOException("not a WebSocket answer: " + head.ToString().Split('\r')[0]);
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        // The next text message, or null when the desktop closed the connection or none came in time.
        public string Receive(int timeoutMs)
        {
            string m;
            return inbox.TryTake(out m, timeoutMs) ? m : null;
        }

        public bool Closed { get { return inbox.IsAddingCompleted && inbox.Count == 0; } }

        public void Send(string text) { Frame(0x1, Encoding.UTF8.GetBytes(text)); }

        void Frame(int op, byte[] payload)
        {
            var f = new MemoryStream();
            f.WriteByte((byte)(0x80 | op));
            if (payload.Length < 126) f.WriteByte((byte)(0x80 | payload.Length));
            else if (payload.Length <= 0xFFFF) { f.WriteByte(0x80 | 126); f.WriteByte((byte)(payload.Length >> 8)); f.WriteByte((byte)payload.Length); }
            else { f.WriteByte(0x80 | 127); for (int i = 7; i >= 0; i--) f.WriteByte((byte)((long)payload.Length >> (8 * i))); }
            var mask = Guid.NewGuid().ToByteArray().Take(4).ToArray();
            f.Write(mask, 0, 4);
            for (int i = 0; i < payload.Length; i++) f.WriteByte((byte)(payload[i] ^ mask[i & 3]));
            lock (sendGate) { var b = f.ToArray(); stream.Write(b, 0, b.Length); }
        }

        void ReadLoop()
        {
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var h = Read(2);
                    long len = h[1] & 0x7F;
                    if (len == 126) { var e = Read(2); len = (e[0] << 8) | e[1]; }
                    else if (len == 127) { var e = Read(8); len = 0; foreach (var x in e) len = (len << 8) | x; }
                    var payload = Read((int)len);
                    int op = h[0] & 0x0F;
                    if (op == 0x8) break;
                    if (op == 0x9) { Frame(0xA, payload); continue; }
                    if (op == 0xA) continue;
                    message.Write(payload, 0, payload.Length);
                    if ((h[0] & 0x80) != 0) { inbox.Add(Encoding.UTF8.GetString(message.ToArray())); message.SetLength(0); }
                }
            }
            catch (Exception) { }
            inbox.CompleteAdding();
        }

        byte[] Read(int n)
        {
            var b = new byte[n];
            for (int got = 0; got < n;)
            {
                int r = stream.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
            return b;
        }

        public void Dispose() { try { tcp.Close(); } catch (Exception) { } }
    }
}
