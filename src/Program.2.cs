using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BelneLix {
    static class Program {
        static void MoveLegacyFolders() {
            Environment.SpecialFolder[] bases = new Environment.SpecialFolder[] {
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData
            };
            foreach (Environment.SpecialFolder b in bases) {
                try {
                    string oldDir = System.IO.Path.Combine(Environment.GetFolderPath(b), "Selletec");
                    string newDir = System.IO.Path.Combine(Environment.GetFolderPath(b), "Selletec");
                    if (System.IO.Directory.Exists(oldDir) && !System.IO.Directory.Exists(newDir))
                        System.IO.Directory.Move(oldDir, newDir);
                } catch (Exception) {
                }
            }
        }

        [STAThread]
        static int Main(string[] args) {
            MoveLegacyFolders();
            // Command-line mode runs before the mutex is taken, so it works while the tray copy is
            // running.
            bool cli = Cli.IsCli(args);
            if (cli)
                return Cli.Run(args);

            bool created;
            // The using block keeps the mutex held for as long as Application.Run lasts.
            using (new Mutex(true, "ObdaVik", out created)) {
                if (!created || LegacyCopyRunning()) {
                    // If the studio request cannot be handed over, this falls through to the
                    // message box.
                    if (args.Contains("--studio") && StudioPipe.Signal(2000))
                        return 0;
                    MessageBox.Show("Selletec is already running - look for its icon next to the clock.",
                        "Selletec");
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                CrashReporter.Install();
                Application.Run(new MainForm(args.Contains("--tray"), args.Contains("--studio")));
            }
            return 0;
        }

        static bool LegacyCopyRunning() {
            foreach (string base_ in new[] { "BelneLix" }) {
                try {
                    using (Mutex.OpenExisting(base_)) return true;
                } catch (WaitHandleCannotBeOpenedException) {
                    // not there - try the next name
                } catch (UnauthorizedAccessException) {
                    // Access denied means the named mutex exists.
                    return true;
                } catch (Exception) {
                }
            }
            return false;
        }

    }

    // ---- serial crypto ---------------------------------------------------------
    // Encrypt-then-MAC envelope built from the SHA-256, AES and HMAC the .NET BCL
    // ships with.
    public static class SerialCrypto {
        /// <summary>
        /// SHA-256 over the ASCII label followed by the shared secret. Distinct labels give
        /// separate 32-byte encryption and MAC keys.
        /// </summary>
        static byte[] Derive(byte[] shared, string label) {
            using (SHA256 s = SHA256.Create()) {
                byte[] l = Encoding.ASCII.GetBytes(label);
                byte[] m = new byte[l.Length + shared.Length];
                Buffer.BlockCopy(l, 0, m, 0, l.Length);
                Buffer.BlockCopy(shared, 0, m, l.Length, shared.Length);
                return s.ComputeHash(m);
            }
        }

        // AES-CTR, hand-rolled on top of ECB with a 128-bit big-endian counter
        static byte[] AesCtr(byte[] data, byte[] key, byte[] iv) {
            byte[] output = new byte[data.Length];
            // The counter works on a copy because Seal still needs the unchanged nonce for the tag
            // and the output prefix.
            byte[] ctr = (byte[])iv.Clone();
            byte[] block = new byte[16];
            using (Aes aes = Aes.Create()) {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (ICryptoTransform enc = aes.CreateEncryptor(key, null)) {
                    for (int off = 0; off < data.Length; off += 16) {
                        enc.TransformBlock(ctr, 0, 16, block, 0);
                        // The last block may be partial. For 20 bytes, the second pass uses only 4
                        // bytes of keystream.
                        int n = Math.Min(16, data.Length - off);
                        for (int i = 0; i < n; i++)
                            output[off + i] = (byte)(data[off + i] ^ block[i]);
                        // Big-endian increment with carry. A last byte of 0xFF wraps to 0x00 and
                        // carries into byte 14.
                        for (int i = 15; i >= 0 && ++ctr[i] == 0; i--) { }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// The MAC covers the nonce as well as the ciphertext, so changing either one makes Open
        /// return null.
        /// </summary>
        static byte[] Tag(byte[] macKey, byte[] nonce, byte[] ct) {
            using (HMACSHA256 h = new HMACSHA256(macKey)) {
                byte[] m = new byte[nonce.Length + ct.Length];
                Buffer.BlockCopy(nonce, 0, m, 0, nonce.Length);
                Buffer.BlockCopy(ct, 0, m, nonce.Length, ct.Length);
                return h.ComputeHash(m);
            }
        }

        public static byte[] Seal(byte[] plain, byte[] shared) {
            byte[] nonce = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            return Seal(plain, shared, nonce);
        }

        /// <summary>
        /// The nonce must not repeat for the same shared secret, or the same keystream is reused.
        /// </summary>
        internal static byte[] Seal(byte[] plain, byte[] shared, byte[] nonce) {
            byte[] encKey = Derive(shared, "selletec-serial-enc");
            byte[] macKey = Derive(shared, "selletec-serial-mac");
            byte[] ct = AesCtr(plain, encKey, nonce);
            return nonce.Concat(ct).Concat(Tag(macKey, nonce, ct)).ToArray();
        }

        // null on a bad tag - fails closed, never decrypts to garbage
        public static byte[] Open(byte[] blob, byte[] shared) {
            // The blob is a 16-byte nonce, then the ciphertext, then a 32-byte tag, so 48 bytes is
            // the shortest valid input and holds an empty message. A 10-byte message travels as 58
            // bytes.
            if (blob == null || blob.Length < 48) return null;
            byte[] nonce = blob.Take(16).ToArray();
            byte[] gotMac = blob.Skip(blob.Length - 32).ToArray();
            byte[] ct = blob.Skip(16).Take(blob.Length - 48).ToArray();
            byte[] wantMac = Tag(Derive(shared, "selletec-serial-mac"), nonce, ct);
            // Every byte is compared with no early exit, so the time taken does not depend on
            // where the tags first differ.
            bool same = wantMac.Length == gotMac.Length;
            for (int i = 0; i < gotMac.Length && i < wantMac.Length; i++)
                same &= gotMac[i] == wantMac[i];
            // Decryption happens only after the tag matches.
            return same ? AesCtr(ct, Derive(shared, "selletec-serial-enc"), nonce) : null;
        }
    }

    // ---- Serial monitor --------------------------------------------------------
    // Owns its link and a background reader thread that hands received bytes
    // out in buffered chunks.
    public class PortMonitor : IDisposable {
        public const int ChunkMax = 4096;
        public const long ChunkFlushMs = 20;

        readonly ISerialLink link;
        readonly Thread reader;
        volatile bool stopping;

        public readonly string Name;
        public event Action<byte[]> Chunk;
        public event Action<string> Died;

        public PortMonitor(string name, ISerialLink link, int baud, bool dtr, bool rts) {
            Name = name;
            this.link = link;
            link.SetBaudRate(baud);
            link.SetDtrRts(dtr, rts);
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "serial-monitor-" + name };
            reader.Start();
        }

        void ReadLoop() {
            var buffer = new System.IO.MemoryStream();
            byte[] scratch = new byte[ChunkMax];
            long flushAt = Clock.Now;

            Action flush = () => {
                if (buffer.Length == 0) return;
                var data = buffer.ToArray();
                buffer.SetLength(0);
                flushAt = Clock.Now;
                var sink = Chunk;
                if (sink != null) sink(data);
            };

            while (!stopping) {
                int n = 0;
                // The read timeout lets the loop recheck stopping and the flush deadline even when
                // no data arrives.
                try { n = link.Read(scratch, 50); }
                catch (Exception ex) {
                    // Died is suppressed while stopping, because Dispose closing the link can make
                    // Read throw.
                    var sink = Died; if (sink != null && !stopping) sink(ex.Message);
                    break;
                }
                if (n > 0) buffer.Write(scratch, 0, n);
                // A chunk is flushed at 4096 buffered bytes or 20 after the last flush, whichever
                // comes first.
                if (buffer.Length > 0 && (buffer.Length >= ChunkMax || Clock.Now - flushAt >= ChunkFlushMs))
                    flush();
            }
        }

        public void Send(byte[] data) { link.Write(data); }

        public void Configure(int baud, bool dtr, bool rts) {
            link.SetBaudRate(baud);
            link.SetDtrRts(dtr, rts);
        }

        public void Dispose() {
            // stopping is set before the link is disposed, so the reader treats the resulting
            // failure as shutdown.
            stopping = true;
            var d = link as IDisposable;
            if (d != null) d.Dispose();
        }
    }
}
