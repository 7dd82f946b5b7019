/*
 * Runs whole commands in this process against boards played in memory or on a pseudo-terminal,
 * then checks what they print, their exit codes and what ends up in the board's flash. Tests swap
 * Cli's static hooks (board query, serial opener, flash runner, compile caller, settings and
 * checkers) for stubs. The constructor saves those hooks and Dispose restores them, and
 * XDG_DATA_HOME points at a private temp folder. Console2 redirects the process's file descriptors
 * 0–2 so one command's input and output can be captured. The burn test also brings up a loopback
 * HTTP server and a pty-backed programmer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using SelletecBoards;
using Xunit;

namespace BelneLix.Tests
{
    // The device jobs share the process's console, its environment and Cli's hooks, so they run
    // alone.
    [CollectionDefinition("device jobs", DisableParallelization = true)]
    public class DeviceJobsCollection { }

    // A board of stubs/board played in this process, as the link a flasher talks over: what is
    // written reaches the board at once, what it sends waits to be read, and the baud set is the
    // baud it hears.
    public class BoardLink : ISerialLink, IDisposable
    {
        /// <summary>
        /// The stubbed board; all calls into it happen under a lock on this object, so Write and
        /// Poll never run at once.
        /// </summary>
        readonly Board board;
        readonly Queue<byte> sent = new Queue<byte>();
        /// <summary>
        /// baud is what the host last set and HostBaud reports it. replies counts every Output
        /// call, including one that was dropped.
        /// </summary>
        int baud, replies;
        public readonly List<int> Bauds = new List<int>();
        public int DropReply = -1;       // the board's answer with this number (from 0) is lost
        public bool UnplugAfterAnswer;   // reading throws once the board has answered and it's all read
        bool answered;

        public BoardLink(Board board)
        {
            this.board = board;
            board.HostBaud = () => baud;
            // A reply is queued only if it isn't the dropped one; answered becomes true only when
            // bytes were actually queued.
            board.Output = data =>
            {
                // The post-increment compares before counting, so DropReply = 0 loses the first
                // answer and every later one still arrives.
                if (replies++ == DropReply) return;
                lock (sent) foreach (var b in data) sent.Enqueue(b);
                answered = true;
            };
        }

        public void SetBaudRate(int b) { baud = b; Bauds.Add(b); }
        public void SetDtrRts(bool dtr, bool rts) { }
        /// <summary>
        /// Bytes reach the board at once and synchronously, so any reply is queued before Write
        /// returns or on a later Poll.
        /// </summary>
        public void Write(byte[] data) { lock (board) board.Input(data); }
        public void Drain() { lock (sent) sent.Clear(); }
        /// <summary>
        /// Capped at 20 ms so the flasher's reset and settle waits don't slow the tests, while the
        /// order of steps stays the same.
        /// </summary>
        public void Sleep(int ms) { Thread.Sleep(Math.Min(ms, 20)); }
        public void Dispose() { }

        /// <summary>
        /// Polls until bytes are queued or the timeout passes, using Clock.Now in milliseconds. It
        /// returns 0 only on timeout and never blocks past it by more than about a millisecond plus
        /// one Poll.
        /// </summary>
        public int Read(byte[] buffer, int timeoutMs)
        {
            long end = Clock.Now + timeoutMs;
            while (true)
            {
                lock (sent)
                    if (sent.Count > 0)
                    {
                        int n = 0;
                        while (n < buffer.Length && sent.Count > 0) buffer[n++] = sent.Dequeue();
                        return n;
                    }
                // Checked only after the queue is empty, so the caller first gets everything the
                // board sent and then the IOException.
                if (UnplugAfterAnswer && answered) throw new IOException("The port is gone.");
                // Poll lets the board run its timed work, so a reply that is produced later still
                // turns up during this wait.
                lock (board) board.Poll();
                if (Clock.Now >= end) return 0;
                Thread.Sleep(1);
            }
        }
    }

    // Runs ObdaVik.exe's command line in this process as a console would: stdin from the given
    // text, stdout and stderr into one text.
    public static class Console2
    {
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int from, int to);
        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int close(int fd);

        /// <summary>
        /// Returns Cli.Run's exit code; output holds stdout and stderr interleaved in the order
        /// written, since both descriptors share one file.
        /// </summary>
        public static int Run(string stdin, out string output, params string[] args)
        {
            string outFile = Path.GetTempFileName(), inFile = Path.GetTempFileName();
            File.WriteAllText(inFile, stdin ?? "");
            // Keeps duplicates of the real descriptors so they can be put back after the run.
            int saveIn = dup(0), saveOut = dup(1), saveErr = dup(2);
            // Both temp files already exist, so no create flags are needed; the output file starts
            // empty, so it needs no truncation.
            int o = open(outFile, 1 /* O_WRONLY */, 0), i = open(inFile, 0 /* O_RDONLY */, 0);
            // Once dup2 has pointed 0, 1 and 2 at the files, the extra descriptors can be closed
            // without closing the files.
            dup2(i, 0); dup2(o, 1); dup2(o, 2); close(i); close(o);
            int rc;
            // Flushing while still redirected pushes Console's buffered text into the file rather
            // than into the restored console.
            try { rc = Cli.Run(args); Console.Out.Flush(); Console.Error.Flush(); }
            finally
            {
                // Restored in finally, so one command that throws doesn't leave later tests
                // writing into a deleted file.
                dup2(saveIn, 0); dup2(saveOut, 1); dup2(saveErr, 2);
                close(saveIn); close(saveOut); close(saveErr);
            }
            output = File.ReadAllText(outFile);
            File.Delete(outFile); File.Delete(inFile);
            return rc;
        }
    }

    [Collection("device jobs")]
    public class DeviceJobsTests : IDisposable
    {
        /// <summary>
        /// Captured at construction, before the test replaces them, so Dispose can put back what
        /// the next test expects.
        /// </summary>
        readonly Func<List<PcBoard>> query = Cli.QueryBoards;
        readonly Func<string, int, ISerialLink> opener = Cli.SerialOpener;
        readonly Func<BoardSpec, string, byte[], Action<FlashProgress>, OperationResult> runner = Cli.FlashRunner;
        readonly Func<Dictionary<string, object>, ApiResult> compile = Cli.CompileCaller;
        /// <summary>
        /// The previous value, which may be null; setting null in Dispose unsets the variable
        /// again.
        /// </summary>
        readonly string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string temp = Path.Combine(Path.GetTempPath(), "devjobs-" + Guid.NewGuid().ToString("N"));

        public DeviceJobsTests()
        {
            // The logs and the board cache go to a folder of this test's own.
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
        }

        public void Dispose()
        {
            Cli.QueryBoards = query;
            Cli.SerialOpener = opener;
            Cli.FlashRunner = runner;
            Cli.CompileCaller = compile;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            // Cleanup is best effort: a file still held open mustn't fail the test.
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }

        internal static PcBoard UsbBoard(string port, string vid, string pid, string boardId, string name)
        {
            // Chip is empty and Kind is "serial", so these rows describe USB serial boards
            // identified by VID/PID.
            return new PcBoard { Port = port, Vid = vid, Pid = pid, BoardId = boardId, Name = name, Chip = "", Kind = "serial" };
        }

        static Uno NewUno() { return new Uno("2341", "0043", "Arduino Uno"); }

        // Small firmware: count bytes from 0, as Intel HEX.
        internal static string Hex(int count, int at = 0)
        {
            var sb = new StringBuilder();
            // One Intel HEX data record per 16 bytes. For example, Hex(300) gives 18 full records
            // and a last record of 12 bytes at offset 288, then the end-of-file record.
            for (int off = 0; off < count; off += 16)
            {
                // Data byte k is (byte)k, so after a flash the byte at at + 299 must read 299 &
                // 0xFF = 43.
                int n = Math.Min(16, count - off), address = at + off;
                // Record header: length, 16-bit big-endian address, type 0 for data. The address
                // is cast to 16 bits, so at + count must stay within 64 KB.
                var rec = new List<byte> { (byte)n, (byte)(address >> 8), (byte)address, 0 };
                for (int i = 0; i < n; i++) rec.Add((byte)(off + i));
                // The checksum is the two's complement of the sum of all record bytes, so a reader
                // that sums the whole record, checksum included, gets 0 mod 256.
                sb.Append(':').Append(ByteTools.Hex(rec.ToArray())).Append(((-rec.Sum(b => b)) & 0xFF).ToString("X2")).Append('\n');
            }
            return sb.Append(":00000001FF\n").ToString();
        }

        /// <summary>
        /// Named File, so it shadows System.IO.File inside this class; the class spells out the
        /// full name where it means the framework type.
        /// </summary>
        string File(string name, string text) { var p = Path.Combine(temp, name); System.IO.File.WriteAllText(p, text); return p; }

        // The board in the port, flashed through the link a test hands the program.
        void Plug(Board board, params PcBoard[] present)
        {
            // The listing always returns exactly these rows, whatever port is asked about.
            Cli.QueryBoards = () => present.ToList();
            // The port argument is not used: every flash reaches the same board through a fresh
            // BoardLink. The refusal tests therefore prove that nothing was written by checking
            // that one board.
            Cli.FlashRunner = (spec, port, firmware, progress) =>
                FlashAdapters.For(spec).Flash(FlashTarget.OnLink(spec, new BoardLink(board)), firmware, progress);
        }

        [Fact]
        public void HelpAndVersionNameTheApp()
        {
            string help, version, json;
            Assert.Equal(0, Console2.Run(null, out help, "--help"));
            Assert.StartsWith("Selletec 1.0.10 - flash microcontrollers", help);
            Assert.Equal(0, Console2.Run(null, out version, "--version"));
            Assert.Equal("Selletec 1.0.10", version.Trim());
            Assert.Equal(0, Console2.Run(null, out json, "--version", "--format", "json"));
            // JSON output wraps its payload in a "data" object.
            var doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            Assert.Equal("1.0.10", ((Dictionary<string, object>)doc["data"])["version"]);
        }

        [Fact]
        public void ListShowsEachBoardWithTheIdItsUsbIdsName()
        {
            Cli.QueryBoards = () => new List<PcBoard> { UsbBoard("COM7", "2341", "0043", "uno", "Arduino Uno") };
            string text;
            Assert.Equal(0, Console2.Run(null, out text, "list", "--format", "json"));
            var doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            // JavaScriptSerializer turns JSON arrays into ArrayList and objects into
            // Dictionary<string, object>, hence the casts.
            var row = (Dictionary<string, object>)((System.Collections.ArrayList)((Dictionary<string, object>)doc["data"])["boards"])[0];
            Assert.Equal("COM7", row["port"]);
            Assert.Equal("uno", row["boardId"]);
        }

        // drivers reads WMI itself, not through Cli.DriverChecker; Mono has no WMI, so this is the
        // path it takes here: the failure is said and the listing never printed.
        [Fact]
        public void DriversSaysWhenTheDeviceListCantBeRead()
        {
            Cli.QueryBoards = () => new List<PcBoard> { UsbBoard("COM7", "2341", "0043", "uno", "Arduino Uno") };
            string text;
            Assert.Equal(1, Console2.Run(null, out text, "drivers"));
            Assert.StartsWith("Can't read the device list: ", text);
            Assert.DoesNotContain("COM7", text);
        }

        [Fact]
        public void BoardNamesItsProtocolAndAdapter()
        {
            string text;
            Assert.Equal(0, Console2.Run(null, out text, "board", "uno"));
            Assert.Contains("upload protocol: stk500v1 at 115200 baud", text);
            Assert.Contains("flashable by this app via serial-flash", text);
        }

        [Fact]
        public void AdaptersListTheBoardsEachCanFlash()
        {
            string text;
            Assert.Equal(0, Console2.Run(null, out text, "adapters", "--format", "json"));
            Assert.Contains("\"id\":\"serial-flash\"", text);
            Assert.Matches("\"boards\":\\[[^\\]]*\"uno\"", text);
        }

        [Fact]
        public void DoctorCountsTheBoardsPluggedIn()
        {
            Cli.QueryBoards = () => new List<PcBoard> { UsbBoard("COM7", "2341", "0043", "uno", "Arduino Uno"), UsbBoard("COM8", "10C4", "EA60", "esp32", "CP210x") };
            var settings = Cli.SettingsLoader; var checker = Cli.ServerChecker; var drivers = Cli.DriverChecker;
            // Port 1 on loopback and a null server answer keep doctor off the network; only the
            // device count is asserted.
            Cli.SettingsLoader = () => new Settings { ServerUrl = "http://127.0.0.1:1/" };
            Cli.ServerChecker = url => null;
            Cli.DriverChecker = () => new List<string>();
            try
            {
                string text;
                Assert.Equal(0, Console2.Run(null, out text, "doctor"));
                Assert.Contains("devices - 2 USB boards detected", text);
            }
            finally { Cli.SettingsLoader = settings; Cli.ServerChecker = checker; Cli.DriverChecker = drivers; }
        }

        [Fact]
        public void FlashWritesAndVerifiesAnUnoNamedByItsUsbIds()
        {
            var uno = NewUno();
            Plug(uno, UsbBoard("COM7", "2341", "0043", "uno", "Arduino Uno"));
            string text;
            Assert.Equal(0, Console2.Run(null, out text, "flash", File("fw.hex", Hex(300)), "--port", "COM7", "--yes"));
            Assert.Contains("Arduino Uno on COM7", text);
            Assert.Contains("Verifying 100% (3/3)", text);
            Assert.Contains("Done - uploaded and verified, chip 1E950F.", text);
            // Flash[299] shows that the last, partial record was written too.
            Assert.Equal(299 & 0xFF, uno.Flash[299]);
            Assert.False(uno.InBootloader);   // left programming mode: the sketch runs
        }

        [Fact]
        public void RunBuildsOnTheServerThenWritesAndVerifiesTheUno()
        {
            var uno = NewUno();
            Plug(uno, UsbBoard("COM7", "2341", "0043", "uno", "Arduino Uno"));
            byte[] firmware = Encoding.ASCII.GetBytes(Hex(300));
            Dictionary<string, object> sent = null;
            // Records the request fields and answers with the built image as base64 HEX text,
            // which the command then flashes.
            Cli.CompileCaller = fields =>
            {
                sent = fields;
                return new ApiResult { Status = 200, Body = new JavaScriptSerializer().Serialize(
                    new { ok = true, success = true, format = "hex", binary = Convert.ToBase64String(firmware), seconds = 2 }) };
            };
            string text;
            Assert.Equal(0, Console2.Run(null, out text, "run", File("blink.ino", "void setup(){}"), "--board", "uno", "--port", "COM7", "--yes"));
            // The sketch's contents are sent under the name sketch.ino, whatever the local file is
            // called.
            Assert.Equal("void setup(){}", ((Dictionary<string, string>)sent["files"])["sketch.ino"]);
            Assert.Contains("Built " + firmware.Length + " bytes of hex for Arduino Uno", text);
            Assert.Contains("Done - uploaded and verified, chip 1E950F.", text);
            Assert.Equal(299 & 0xFF, uno.Flash[299]);
        }

        // Every refusal comes before the board is written; the JSON error says which.
        [Theory]
        [InlineData("fw.hex", "--board esp32 --port COM7", "", "incompatible_board")]       // the Uno's ids say otherwise
        [InlineData("bad.hex", "--board uno --port COM7", "", "invalid_firmware")]           // refused before any prompt
        [InlineData("fw.hex", "--board uno --port COM7", "n\n", "cancelled")]                // "n" at the prompt
        [InlineData("fw.hex", "--board uno", "", "ambiguous_board")]                          // two Unos, no port
        [InlineData("fw.hex", "--port COM9", "", "unknown_board")]                            // ids name no board
        [InlineData("fw.hex", "--board uno --port COM4", "", "port_not_found")]
        [InlineData("fw.hex", "--board esp32 --port COM9", "", "invalid_firmware")]         // a .bin board given HEX
        [InlineData("fw.hex", "--board pico --port E:", "", "invalid_firmware")]            // not UF2 blocks
        public void FlashRefusesBeforeWriting(string file, string options, string answer, string code)
        {
            // Two Unos on COM7 and COM8, a CH340 with no board id on COM9, and a Pico boot drive
            // on E:. Together they cover every refusal case.
            var uno = NewUno();
            Plug(uno, UsbBoard("COM7", "2341", "0043", "uno", "Arduino Uno"), UsbBoard("COM8", "2341", "0043", "uno", "Arduino Uno"),
                 UsbBoard("COM9", "1A86", "7523", null, "USB-SERIAL CH340"),
                 new PcBoard { Port = "E:", Kind = "drive", Vid = "2E8A", Pid = "0003", Chip = "RP2040", BoardId = "pico", Name = "RP2040 boot drive" });
            File("fw.hex", Hex(300));
            // Moves one record from address 0x0020 to 0x0021 without updating its checksum, so the
            // file fails its checksum.
            File("bad.hex", Hex(300).Replace(":10002000", ":10002100"));
            string text;
            var args = new List<string> { "flash", Path.Combine(temp, file), "--format", "json" };
            args.AddRange(options.Split(' '));
            // Every refusal exits with 1; answer is fed to stdin and matters only for the prompt
            // case.
            Assert.Equal(1, Console2.Run(answer, out text, args.ToArray()));
            Assert.Contains("\"code\":\"" + code + "\"", text);
            // Only the cancelled case may reach the y/N prompt, so every other refusal must happen
            // before it.
            Assert.Equal(code == "cancelled", text.Contains("[y/N]"));
            // Erased flash reads 0xFF, while Hex puts 0 at byte 0, so any write at all would show
            // here.
            Assert.Equal(0xFF, uno.Flash[0]);
        }

        [Fact]
        public void FlashCheckPicksThePortWhenOneBoardFitsAndWritesNothing()
        {
            var uno = NewUno();
            // Only COM7 has the uno id, so --board uno without --port has a single match.
            Plug(uno, UsbBoard("COM7", "2341", "0043", "uno", "Arduino Uno"), UsbBoard("COM8", "10C4", "EA60", "esp32", "CP210x"));
            string text;
            Assert.Equal(0, Console2.Run(null, out text, "flash", File("fw.hex", Hex(300)), "--board", "uno", "--check"));
            Assert.Contains("Arduino Uno on COM7", text);
            Assert.Contains("Check only - nothing was written", text);
            Assert.Equal(0xFF, uno.Flash[0]);
        }

        [Fact]
        public void SerialShowsWhatTheBoardSendsBackUntilThePortGoes()
        {
            var link = new BoardLink(NewUno()) { UnplugAfterAnswer = true };
            // The test link ignores the port name; it takes whatever baud the command asks for.
            Cli.SerialOpener = (port, baud) => { link.SetBaudRate(baud); return link; };
            string text;
            // Stdin is written to the board, the Uno stub sends it back, and the simulated unplug
            // ends the session with exit code 1.
            Assert.Equal(1, Console2.Run("hello board\n", out text, "serial", "COM7"));
            Assert.Contains("Watching COM7 at 115200 baud", text);
            Assert.Contains("hello board\n", text);
            Assert.Contains("Serial stopped: The port is gone.", text);
        }

        [Fact]
        public void LogsListPrintTheNewestAndOneByName()
        {
            string dir = Path.Combine(temp, "data", "Selletec", "logs");
            Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(Path.Combine(dir, "upload-1-COM7.log"), "old trace\n");
            // Back-dated by an hour so that burn-2 is the newest by write time, whatever order the
            // files were created in.
            System.IO.File.SetLastWriteTimeUtc(Path.Combine(dir, "upload-1-COM7.log"), DateTime.UtcNow.AddHours(-1));
            System.IO.File.WriteAllText(Path.Combine(dir, "burn-2-COM7.log"), "FAILED: no answer\n");
            string list, latest, named, missing;
            Assert.Equal(0, Console2.Run(null, out list, "logs"));
            // The listing is newest first.
            Assert.True(list.IndexOf("burn-2-COM7.log") < list.IndexOf("upload-1-COM7.log"));
            Assert.Equal(0, Console2.Run(null, out latest, "logs", "latest"));
            Assert.Contains("FAILED: no answer", latest);
            // The name is matched without regard to case.
            Assert.Equal(0, Console2.Run(null, out named, "logs", "UPLOAD-1-com7.log"));
            Assert.Contains("old trace", named);
            // An unknown name exits with 1.
            Assert.Equal(1, Console2.Run(null, out missing, "logs", "nope.log"));
        }

        // The whole burn as a user runs it: the server's bootloader data, the port found in the
        // registry, an ArduinoISP programmer with an ATmega328P on a pseudo-terminal.
        [Fact]
        public void BurnPutsTheServersBootloaderOnTheTargetBehindArduinoIsp()
        {
            // the old Uno bootloader's place: 0x7800 up to its end, the 2 KB boot section's fuses
            string loader = Hex(1480, 0x7800);
            // One past the last loader byte; the server reports it as the image's end, and the
            // flash check below reads the byte just before it.
            int end = 0x7800 + 1480;
            var isp = new ArduinoIsp("2341", "0043", "Arduino Uno");
            string settingsDir = Settings.DirOverride;
            // Points settings at a folder of this test's own so desktop.json can name the loopback
            // server.
            Settings.DirOverride = Path.Combine(temp, "settings");
            try
            {
                using (var server = new MiniServer(loader, end))
                using (var port = new PtyPort(isp, 240))
                {
                    Directory.CreateDirectory(Settings.DirOverride);
                    // The command reads the server address from desktop.json, so it talks to
                    // MiniServer.
                    System.IO.File.WriteAllText(Path.Combine(Settings.DirOverride, "desktop.json"), "{\"ServerUrl\":\"" + server.Url + "\"}");
                    string text;
                    Assert.Equal(0, Console2.Run(null, out text, "burn", "uno", "--port", "COM240", "--yes"));
                    Assert.Contains("bootloader is on the chip (fuses set)", text);
                }
            }
            finally { Settings.DirOverride = settingsDir; }
            // Read after both usings have closed, once the server and pty are gone; by then the
            // burn has finished.
            Assert.Equal(new[] { 0xFF, 0xDA, 0xFD, 0xCF }, new[] { isp.Low, isp.High, isp.Ext, isp.Lock });
            // The last byte of the 1480-byte image (1479 & 0xFF = 199) shows that the whole
            // bootloader was written.
            Assert.Equal(1479 & 0xFF, isp.Flash[end - 1]);
        }

        // Just what ServerLink and IspBurner read, on 127.0.0.1.
        internal class MiniServer : IDisposable
        {
            readonly HttpListener http = new HttpListener();
            public readonly string Url;

            public MiniServer(string hex, int end)
            {
                // Binding port 0 makes the OS choose a free port; the probe is stopped so
                // HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                http.Prefixes.Add(Url);
                http.Start();
                string sha;
                // The digest covers the UTF-8 bytes of the HEX text exactly as served, turned into
                // text by ByteTools.Hex.
                using (var s = SHA256.Create()) sha = ByteTools.Hex(s.ComputeHash(Encoding.UTF8.GetBytes(hex)));
                var json = new JavaScriptSerializer();
                new Thread(() =>
                {
                    // Serves one request at a time until Stop. After Stop, GetContext throws and
                    // the thread returns.
                    while (http.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = http.GetContext(); } catch (Exception) { return; }
                        string path = c.Request.Url.AbsolutePath, body = new StreamReader(c.Request.InputStream).ReadToEnd();
                        int status = 200;
                        object answer;
                        // Routes by the end of the path. relay.php answers only when the body asks
                        // for bootloader_data; everything else gets a 404 error.
                        if (path.EndsWith("health.php")) answer = new { ok = true, serverId = "test", rev = 1 };
                        else if (path.EndsWith("register.php")) { status = 201; answer = new { key = "k1", id = "d1" }; }
                        else if (path.EndsWith("session.php")) answer = new { features = new { builds = true, ai = true }, device = new { name = "pc" }, user = (object)null };
                        else if (path.EndsWith("relay.php") && body.Contains("bootloader_data"))
                            answer = new { ok = true, board = "uno", name = "Arduino Uno", installer = "isp", chip = "1E950F", chipName = "ATmega328P",
                                           hex, sha256 = sha, start = 0x7800, end,
                                           fuses = new { lfuse = "FF", hfuse = "DA", efuse = "FD", @lock = "0F", unlock = "3F" } };
                        else { status = 404; answer = new { ok = false, error = "no" }; }
                        var bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
                        c.Response.StatusCode = status;
                        c.Response.ContentType = "application/json";
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Stopping the listener also ends the serving thread.
            /// </summary>
            public void Dispose() { http.Stop(); }
        }

        // A board on a pseudo-terminal, recorded as COMn in the registry and linked as ./COMn, the
        // way stubs/board runs it.
        internal class PtyPort : IDisposable
        {
            readonly Pty pty = new Pty();
            readonly Board board;
            volatile bool stop;
            readonly Thread pump;

            public PtyPort(Board board, int com)
            {
                this.board = board;
                // The board takes the name COMn; the same name is used for the link in the current
                // folder and for the registry record.
                board.Port = "COM" + com;
                board.Output = pty.Write;
                board.HostBaud = pty.Baud;
                // Removes a link left by an earlier run, since symlink fails if the name exists.
                System.IO.File.Delete(board.Port);
                Pty.symlink(pty.SlavePath, board.Port);
                Records.Add(board);
                // The pump feeds the pty's bytes to the board and polls it between reads. The 10
                // ms read timeout lets it see stop soon after it is set.
                pump = new Thread(() =>
                {
                    var buf = new byte[4096];
                    while (!stop)
                    {
                        int n = pty.Read(buf, 10);
                        if (n > 0) board.Input(buf.Take(n).ToArray());
                        board.Poll();
                    }
                }) { IsBackground = true };
                pump.Start();
            }

            public void Dispose()
            {
                // The pump is stopped and joined before the pty is disposed, so it never reads a
                // closed pty; Join waits for at most a second.
                stop = true;
                pump.Join(1000);
                Records.Remove(board);
                System.IO.File.Delete(board.Port);
                pty.Dispose();
            }
        }
    }
}
