// A stand-in for the Selletec server: the work it does through Debian's packages (arduino-builder,
// gcc-avr, avr-libc, arduino-core-avr, simavr) - the board catalogue, compile.php, simulate.php,
// libraries.php, the bootloaders relay.php serves - and ai.php's plain stand-in, which answers from
// the request it got (its prompt, mode, board and files) and never with a fixed text.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelletecStandIn
{
    // One board of the catalogue boards.php hands out, and how this server builds for it.
    public class BoardRow
    {
        public string Id, Name, Protocol, Signature, Output = "hex", Mcu, Fqbn, FCpu, BootFile;
        public int UploadBaud;
        public Dictionary<string, string> Fuses;
        public List<string[]> Usb = new List<string[]>();

        public Dictionary<string, object> Json()
        {
            return Server.D("id", Id, "name", Name, "protocol", Protocol, "uploadBaud", UploadBaud, "signature", Signature,
                "output", Output, "mcu", Mcu, "usb", Usb.Select(u => (object)Server.D("vid", u[0], "pid", u[1])).ToList());
        }
    }

    public class Library
    {
        public string Name, Version, Author, Sentence, Paragraph, Category, Url, Dir;
    }

    public class Built
    {
        public bool Ok, TimedOut;
        public string Dir, HexPath, Message;
        public byte[] Hex;
        public double Seconds;
        public List<object> Errors = new List<object>();
        public Dictionary<string, object> Sizes;
    }

    public static class Work
    {
        public const string Avr = "/usr/share/arduino/hardware/arduino/avr";
        const int BuildTimeoutMs = 120000;
        static readonly object gate = new object();
        static List<BoardRow> catalogue;
        static Dictionary<string, string> boardsTxt;

        // The flash size of the chips the app burns bootloaders onto (IspChips).
        static readonly Dictionary<string, int> FlashBytes = new Dictionary<string, int> {
            { "1E950F", 32768 }, { "1E9587", 32768 }, { "1E9801", 262144 }, { "1E9703", 131072 } };

        // The chips a signature is known for; the app checks these against what the board reports.
        static readonly Dictionary<string, string> Signatures = new Dictionary<string, string> {
            { "atmega328p", "1E950F" }, { "atmega328", "1E9514" }, { "atmega168", "1E9406" }, { "atmega8", "1E9307" },
            { "atmega2560", "1E9801" }, { "atmega1280", "1E9703" }, { "atmega32u4", "1E9587" }, { "atmega4809", "1E9651" } };

        // The app's built-in ids: where boards.txt describes them (board, cpu menu option), and the USB
        // ids of the serial chips boards.txt doesn't list.
        static readonly string[][] Builtins = {
            new[] { "uno", "Arduino Uno", "uno", null, null },
            new[] { "nano", "Arduino Nano", "nano", "atmega328", "0403:6001" },
            new[] { "nano_old", "Arduino Nano (old bootloader)", "nano", "atmega328old", "1A86:7523" },
            new[] { "mega", "Arduino Mega 2560", "mega", "atmega2560", null },
            new[] { "leonardo", "Arduino Leonardo", "leonardo", null, null },
            new[] { "micro", "Arduino Micro", "micro", null, null } };

        public static List<BoardRow> Catalogue()
        {
            lock (gate)
            {
                if (catalogue != null) return catalogue;
                var list = new List<BoardRow>();
                var txt = BoardsTxt();
                foreach (var b in Builtins)
                {
                    var row = FromBoardsTxt(txt, b[2], b[3]);
                    row.Id = b[0];
                    row.Name = b[1];
                    if (b[4] != null) row.Usb.Add(b[4].Split(':'));
                    list.Add(row);
                }
                // The built-ins this server has no toolchain for, with the USB ids their boards carry.
                list.Add(Plain("esp32", "ESP32 Dev Module", "esptool", 921600, null, "bin", "esp32", "1A86:55D4", "303A:1001"));
                list.Add(Plain("esp8266", "ESP8266 NodeMCU", "esptool", 115200, null, "bin", "esp8266", "10C4:EA60"));
                list.Add(Plain("pico", "Raspberry Pi Pico", "uf2", 0, null, "uf2", "rp2040", "2E8A:000A", "2E8A:0003"));
                list.Add(Plain("picow", "Raspberry Pi Pico W", "uf2", 0, null, "uf2", "rp2040", "2E8A:F00A"));
                // Every other AVR board Debian's core describes with a serial upload, under its FQBN
                // (the first cpu option for a board with a cpu menu).
                var shadowed = new HashSet<string>(Builtins.Select(b => b[2]));
                foreach (string key in txt.Keys.Where(k => Regex.IsMatch(k, @"^[A-Za-z0-9_]+\.name$")).ToList())
                {
                    string board = key.Substring(0, key.Length - 5);
                    if (shadowed.Contains(board)) continue;
                    string cpu = txt.Keys.Where(k => k.StartsWith(board + ".menu.cpu.") && k.Split('.').Length == 4)
                        .Select(k => k.Split('.')[3]).FirstOrDefault();
                    var row = FromBoardsTxt(txt, board, cpu);
                    row.Id = "arduino:avr:" + board;
                    // A board written only through a programmer (the Gemma) has no upload for the app.
                    if (row.Protocol != null) list.Add(row);
                }
                // One board for each protocol only the catalogue reaches (Flasher.cs). The SAMD and
                // megaAVR boards have no toolchain here; the Selletec MB1 board is an ATmega328P at
                // 16 MHz, built with the Uno's core.
                list.Add(Plain("arduino:samd:arduino_zero_native", "Arduino Zero (Native USB Port)", "bossa", 115200, null, "bin", "samd21g18a", "2341:804D", "2341:004D"));
                list.Add(Plain("arduino:megaavr:nona4809", "Arduino Nano Every", "jtag2updi", 115200, "1E9651", "hex", "atmega4809", "2341:0058"));
                var mb1 = Plain("selletec:avr:mb1", "Selletec MB1 (ATmega328P)", "mb1", 115200, "1E950F", "hex", "atmega328p");
                mb1.Fqbn = "arduino:avr:uno";
                mb1.FCpu = "16000000";
                list.Add(mb1);
                return catalogue = list;
            }
        }

        public static BoardRow Find(string id) { return Catalogue().FirstOrDefault(b => b.Id == id); }

        static BoardRow Plain(string id, string name, string protocol, int baud, string signature, string output, string mcu, params string[] usb)
        {
            var row = new BoardRow { Id = id, Name = name, Protocol = protocol, UploadBaud = baud, Signature = signature, Output = output, Mcu = mcu };
            foreach (string u in usb) row.Usb.Add(u.Split(':'));
            return row;
        }

        static BoardRow FromBoardsTxt(Dictionary<string, string> txt, string board, string cpu)
        {
            Func<string, string> get = k =>
            {
                string v;
                if (cpu != null && txt.TryGetValue(board + ".menu.cpu." + cpu + "." + k, out v)) return v;
                return txt.TryGetValue(board + "." + k, out v) ? v : null;
            };
            string protocol = get("upload.protocol");
            int baud;
            int.TryParse(get("upload.speed"), out baud);
            string mcu = get("build.mcu");
            var row = new BoardRow
            {
                Name = get("name") + (cpu != null && txt.ContainsKey(board + ".menu.cpu." + cpu) ? " (" + txt[board + ".menu.cpu." + cpu] + ")" : ""),
                Protocol = protocol == "arduino" ? "stk500v1" : protocol == "wiring" || protocol == "stk500v2" ? "stk500v2" : protocol,
                UploadBaud = baud, Mcu = mcu, Signature = mcu != null && Signatures.ContainsKey(mcu) ? Signatures[mcu] : null,
                Fqbn = "arduino:avr:" + board + (cpu != null ? ":cpu=" + cpu : ""),
                FCpu = (get("build.f_cpu") ?? "16000000L").TrimEnd('L'),
                BootFile = get("bootloader.file"),
                Fuses = new Dictionary<string, string>()
            };
            foreach (var f in new[] { "lfuse:low_fuses", "hfuse:high_fuses", "efuse:extended_fuses", "lock:lock_bits", "unlock:unlock_bits" })
            {
                string v = get("bootloader." + f.Split(':')[1]);
                if (v != null) row.Fuses[f.Split(':')[0]] = v.Replace("0x", "").Replace("0X", "").ToUpperInvariant().PadLeft(2, '0');
            }
            for (int i = 0; get("vid." + i) != null; i++)
            {
                var pair = new[] { get("vid." + i).Substring(2).ToUpperInvariant(), (get("pid." + i) ?? "0x").Substring(2).ToUpperInvariant() };
                if (!row.Usb.Any(u => u[0] == pair[0] && u[1] == pair[1])) row.Usb.Add(pair);
            }
            return row;
        }

        static Dictionary<string, string> BoardsTxt()
        {
            if (boardsTxt != null) return boardsTxt;
            var d = new Dictionary<string, string>();
            if (File.Exists(Path.Combine(Avr, "boards.txt")))
                foreach (string line in File.ReadAllLines(Path.Combine(Avr, "boards.txt")))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.StartsWith("#") && !d.ContainsKey(line.Substring(0, eq))) d[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            return boardsTxt = d;
        }

        // ---- compile ----

        static readonly Regex FileNameRx = new Regex(@"^[A-Za-z0-9_\-]{1,40}\.(ino|h|hpp|c|cpp)$", RegexOptions.IgnoreCase);
        static readonly Regex DiagRx = new Regex(@"^(.+?):(\d+):(?:\d+:)? (fatal error|error): (.*)$", RegexOptions.Multiline);

        // The files of a request, checked as the app sends them, or the reason they can't be built.
        public static string Files(object value, out Dictionary<string, string> files)
        {
            files = new Dictionary<string, string>();
            var d = value as Dictionary<string, object>;
            if (d == null) return "files must be an object of file name to text.";
            if (d.Count > 20) return "At most 20 files can be built.";
            foreach (var kv in d)
            {
                if (!FileNameRx.IsMatch(kv.Key)) return "\"" + kv.Key + "\" isn't a file name this server builds.";
                files[kv.Key] = Convert.ToString(kv.Value) ?? "";
            }
            return files.ContainsKey("sketch.ino") ? null : "The main sketch must be sent as sketch.ino.";
        }

        // Builds the files for the board with arduino-builder into a fresh folder the caller deletes.
        public static Built Compile(BoardRow board, Dictionary<string, string> files)
        {
            var b = new Built { Dir = Path.Combine(Path.GetTempPath(), "selletec-build-" + Guid.NewGuid().ToString("N")) };
            string sketch = Path.Combine(b.Dir, "sketch"), build = Path.Combine(b.Dir, "build");
            Directory.CreateDirectory(sketch);
            Directory.CreateDirectory(build);
            foreach (var kv in files) File.WriteAllText(Path.Combine(sketch, kv.Key), kv.Value, new UTF8Encoding(false));
            var watch = Stopwatch.StartNew();
            string log;
            int rc = Run("arduino-builder", new[] { "-compile", "-hardware", "/usr/share/arduino/hardware", "-hardware", "/usr/share/arduino-builder",
                "-tools", "/usr/share/arduino-builder", "-fqbn", board.Fqbn, "-prefs=compiler.cpp.extra_flags=-DDECIMAL_DIG=__DECIMAL_DIG__",
                "-build-path", build, Path.Combine(sketch, "sketch.ino") }, BuildTimeoutMs, out log);
            b.Seconds = Math.Round(watch.Elapsed.TotalSeconds, 1);
            b.HexPath = Path.Combine(build, "sketch.ino.hex");
            if (rc == 0 && File.Exists(b.HexPath))
            {
                b.Ok = true;
                b.Hex = File.ReadAllBytes(b.HexPath);
                Match flash = Regex.Match(log, @"Sketch uses (\d+) bytes .*Maximum is (\d+) bytes"),
                      ram = Regex.Match(log, @"Global variables use (\d+) bytes .*Maximum is (\d+) bytes");
                b.Sizes = Server.D("flash", flash.Success ? (object)int.Parse(flash.Groups[1].Value) : null,
                    "flashMax", flash.Success ? (object)int.Parse(flash.Groups[2].Value) : null,
                    "ram", ram.Success ? (object)int.Parse(ram.Groups[1].Value) : null,
                    "ramMax", ram.Success ? (object)int.Parse(ram.Groups[2].Value) : null);
                return b;
            }
            b.TimedOut = rc == -1;
            foreach (Match m in DiagRx.Matches(log))
            {
                var e = Server.D("file", Path.GetFileName(m.Groups[1].Value), "line", int.Parse(m.Groups[2].Value),
                    "severity", "error", "message", m.Groups[4].Value.Trim());
                if (!b.Errors.Any(x => Server.Str((Dictionary<string, object>)x, "message") == (string)e["message"] && Equals(((Dictionary<string, object>)x)["line"], e["line"])))
                    b.Errors.Add(e);
            }
            b.Message = b.TimedOut ? "The build took too long (over " + BuildTimeoutMs / 1000 + " s) and was stopped."
                : b.Errors.Count > 0 ? "The sketch didn't compile (" + b.Errors.Count + " error" + (b.Errors.Count == 1 ? "" : "s") + ")."
                : "The build failed: " + LastLines(log, 3);
            return b;
        }

        // What the sketch printed on its UART in simavr's few seconds. simavr prints each UART line
        // in green, ended by its own newline, with every control character (the CR and LF) as '.'.
        public static string Simulate(BoardRow board, Built built, int seconds)
        {
            string log;
            Run("timeout", new[] { seconds.ToString(), "simavr", "-m", board.Mcu, "-f", board.FCpu, built.HexPath }, (seconds + 5) * 1000, out log);
            var lines = new List<string>();
            foreach (string line in log.Split('\n'))
            {
                int at = line.IndexOf("\u001b[32m");
                if (at < 0) continue;
                string text = Regex.Replace(line.Substring(at + 5), "\u001b\\[[0-9;]*m", "");
                if (text.EndsWith(".")) text = text.Substring(0, text.Length - 1);   // the LF
                if (text.EndsWith(".")) text = text.Substring(0, text.Length - 1);   // the CR println sends
                lines.Add(text);
            }
            return lines.Count == 0 ? "" : string.Join("\n", lines) + "\n";
        }

        // Runs a tool with its output (both streams) gathered; -1 when it ran past timeoutMs.
        public static int Run(string exe, string[] args, int timeoutMs, out string output)
        {
            var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(a => a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a)))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            // Plain quotes in gcc's messages, not the locale's.
            psi.EnvironmentVariables["LC_ALL"] = "C";
            var sb = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                DataReceivedEventHandler take = (s, e) => { if (e.Data != null) lock (sb) sb.Append(e.Data).Append('\n'); };
                p.OutputDataReceived += take;
                p.ErrorDataReceived += take;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                bool done = p.WaitForExit(timeoutMs);
                if (!done) try { p.Kill(); } catch (Exception) { }
                p.WaitForExit();
                lock (sb) output = sb.ToString();
                return done ? p.ExitCode : -1;
            }
        }

        static string LastLines(string log, int n)
        {
            var lines = log.Split('\n').Where(l => l.Trim().Length > 0).ToArray();
            return string.Join(" ", lines.Skip(Math.Max(0, lines.Length - n)).ToArray());
        }

        // ---- libraries ----

        public static List<Library> Libraries()
        {
            var list = new List<Library>();
            foreach (string root in new[] { Path.Combine(Avr, "libraries"), "/usr/share/arduino/libraries" })
            {
                if (!Directory.Exists(root)) continue;
                foreach (string dir in Directory.GetDirectories(root).OrderBy(x => x))
                {
                    var p = new Dictionary<string, string>();
                    string props = Path.Combine(dir, "library.properties");
                    if (File.Exists(props))
                        foreach (string line in File.ReadAllLines(props))
                            if (line.IndexOf('=') > 0) p[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1).Trim();
                    Func<string, string> get = k => p.ContainsKey(k) && p[k] != "" ? p[k] : null;
                    list.Add(new Library { Name = get("name") ?? Path.GetFileName(dir), Version = get("version"), Author = get("author"),
                        Sentence = get("sentence"), Paragraph = get("paragraph"), Category = get("category"), Url = get("url"), Dir = dir });
                }
            }
            return list;
        }

        // Each folder under the library's examples that holds a sketch; its main .ino is handed out as
        // sketch.ino, the name the app saves under the example's folder name.
        public static List<object> Examples(Library lib)
        {
            var list = new List<object>();
            string root = Path.Combine(lib.Dir, "examples");
            if (!Directory.Exists(root)) return list;
            foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories).OrderBy(x => x))
            {
                string name = Path.GetFileName(dir);
                if (!File.Exists(Path.Combine(dir, name + ".ino"))) continue;
                var files = new Dictionary<string, object>();
                foreach (string f in Directory.GetFiles(dir).OrderBy(x => x))
                    if (FileNameRx.IsMatch(Path.GetFileName(f)) || f.EndsWith(".txt"))
                        files[Path.GetFileName(f) == name + ".ino" ? "sketch.ino" : Path.GetFileName(f)] = File.ReadAllText(f);
                list.Add(Server.D("name", name, "path", "examples/" + dir.Substring(root.Length + 1), "files", files));
            }
            return list;
        }

        // ---- bootloaders ----

        // The bootloader image arduino-core-avr has for a built-in board, with where its data lies.
        public static Dictionary<string, object> Bootloader(BoardRow b, bool withHex)
        {
            string file = b.BootFile == null ? null : Path.Combine(Avr, "bootloaders", b.BootFile);
            if (file == null || !File.Exists(file) || b.Signature == null) return null;
            string hex = File.ReadAllText(file);
            int start = int.MaxValue, end = 0, size = 0, upper = 0;
            foreach (string raw in hex.Split('\n'))
            {
                string l = raw.Trim();
                if (l.Length < 11 || l[0] != ':') continue;
                int count = Convert.ToInt32(l.Substring(1, 2), 16), addr = Convert.ToInt32(l.Substring(3, 4), 16), type = Convert.ToInt32(l.Substring(7, 2), 16);
                if (type == 2) upper = Convert.ToInt32(l.Substring(9, 4), 16) << 4;
                else if (type == 4) upper = Convert.ToInt32(l.Substring(9, 4), 16) << 16;
                else if (type == 0 && count > 0)
                {
                    start = Math.Min(start, upper + addr);
                    end = Math.Max(end, upper + addr + count);
                    size += count;
                }
            }
            string chipName = b.Mcu.StartsWith("atmega") ? "ATmega" + b.Mcu.Substring(6).ToUpperInvariant() : b.Mcu;
            // Only the chips the app burns, and only an image that ends inside the chip's flash:
            // Debian builds optiboot with its own gcc-avr, and its optiboot_atmega328.hex comes out
            // at 534 bytes, running past the end of the ATmega328P (the app would refuse it too).
            int flash;
            bool fits = FlashBytes.TryGetValue(b.Signature, out flash) && end <= flash;
            var d = Server.D("id", b.Id, "board", b.Id, "name", b.Name, "chip", b.Signature, "chipName", chipName,
                "hint", Path.GetFileName(file) + ": " + size + " bytes at 0x" + start.ToString("X") +
                    (fits ? "" : flash > 0 ? ", ending at 0x" + end.ToString("X") + " - past the end of the " + chipName + "'s flash (0x" + flash.ToString("X") + ")" : " - a chip the app doesn't burn"),
                "file", b.BootFile, "size", size, "start", start, "end", end,
                "fuses", b.Fuses.ToDictionary(kv => kv.Key, kv => (object)kv.Value), "available", fits);
            if (withHex)
            {
                d["hex"] = hex;
                d["sha256"] = Server.Hash(hex);
                d["installer"] = "isp";
            }
            return d;
        }
    }

    public partial class Server
    {
        // The board a build is for, or why it can't be built here.
        Reply Buildable(Call c, out BoardRow board, out Dictionary<string, string> files)
        {
            files = null;
            board = Work.Find(Str(c.Body, "board"));
            if (board == null) return Error(400, "unknown_board", "This server doesn't know the board \"" + Str(c.Body, "board") + "\".");
            if (board.Fqbn == null)
                return Error(422, "no_toolchain", "This build server has no toolchain for " + board.Name + " (" + board.Id +
                    ") - it builds AVR boards only (arduino:avr, with Debian's gcc-avr).");
            string bad = Work.Files(c.Body.ContainsKey("files") ? c.Body["files"] : null, out files);
            return bad == null ? null : Error(400, "bad_request", bad);
        }

        Reply Compile(Call c, Dictionary<string, object> cfg)
        {
            BoardRow board; Dictionary<string, string> files;
            Reply refuse = Buildable(c, out board, out files) ?? FeatureOff(cfg, "builds");
            if (refuse != null) return refuse;
            int price = Int(Limits(cfg), "priceBuild", 1);
            refuse = Allow(c.Device, cfg, "build", price);
            if (refuse != null) return refuse;
            Built b = Work.Compile(board, files);
            try
            {
                if (!b.Ok)
                    return Ok(D("success", false, "errors", b.Errors, "message", b.Message, "seconds", b.Seconds, "charged", 0));
                return Ok(D("success", true, "format", "hex", "binary", Convert.ToBase64String(b.Hex), "sha256", Sha256(b.Hex),
                    "seconds", b.Seconds, "sizes", b.Sizes, "charged", Charge(c.Device, cfg, "build", price)));
            }
            finally { TryDelete(b.Dir); }
        }

        // Built, then run in simavr; it counts as a build, and one that doesn't build is not counted.
        Reply Simulate(Call c, Dictionary<string, object> cfg)
        {
            BoardRow board; Dictionary<string, string> files;
            Reply refuse = Buildable(c, out board, out files) ?? FeatureOff(cfg, "builds");
            if (refuse != null) return refuse;
            int price = Int(Limits(cfg), "priceBuild", 1);
            refuse = Allow(c.Device, cfg, "build", price);
            if (refuse != null) return refuse;
            Built b = Work.Compile(board, files);
            try
            {
                if (!b.Ok) return Ok(D("success", false, "errors", b.Errors, "message", b.Message + " Nothing was simulated.", "charged", 0));
                const int seconds = 5;
                string serial = Work.Simulate(board, b, seconds);
                return Ok(D("success", true, "serial", serial, "seconds", seconds, "sizes", b.Sizes, "charged", Charge(c.Device, cfg, "build", price)));
            }
            finally { TryDelete(b.Dir); }
        }

        Reply Libraries(Call c)
        {
            var libs = Work.Libraries();
            Func<Library, Dictionary<string, object>> row = l => D("name", l.Name, "version", l.Version, "author", l.Author, "sentence", l.Sentence,
                "category", l.Category, "website", l.Url, "installed", l.Version ?? "yes");
            switch (Str(c.Body, "action"))
            {
                case "search":
                    string q = (Str(c.Body, "q") ?? "").Trim();
                    if (q.Length < 2) return Error(400, "bad_request", "A search needs at least 2 characters.");
                    var words = q.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    return Ok(D("libraries", libs.Where(l => words.All(w =>
                        (l.Name + " " + l.Sentence + " " + l.Paragraph + " " + l.Category).ToLowerInvariant().Contains(w)))
                        .Take(40).Select(l => (object)row(l)).ToList()));
                case "installed":
                    return Ok(D("libraries", libs.Select(l => (object)row(l)).ToList()));
                case "examples":
                    var lib = libs.FirstOrDefault(l => string.Equals(l.Name, Str(c.Body, "name"), StringComparison.OrdinalIgnoreCase));
                    if (lib == null) return Error(404, "unknown_library", "No library named \"" + Str(c.Body, "name") + "\" is installed on this build server.");
                    return Ok(D("library", lib.Name, "examples", Work.Examples(lib)));
                default:
                    return Error(400, "bad_request", "libraries.php takes action search, installed or examples.");
            }
        }

        Reply FeatureOff(Dictionary<string, object> cfg, string feature)
        {
            var f = cfg.ContainsKey("features") ? cfg["features"] as Dictionary<string, object> : null;
            return f != null && false.Equals(f.ContainsKey(feature) ? f[feature] : null)
                ? Error(403, "not_allowed", (feature == "ai" ? "The AI" : "Building") + " is switched off on this server.") : null;
        }

        static void TryDelete(string dir) { try { Directory.Delete(dir, true); } catch (Exception) { } }

        // ---- ai.php: a plain stand-in, no AI ----

        Reply Ai(Call c, Dictionary<string, object> cfg)
        {
            Reply refuse = FeatureOff(cfg, "ai");
            if (refuse != null) return refuse;
            string mode = Str(c.Body, "mode") ?? "auto", prompt = (Str(c.Body, "prompt") ?? "").Trim();
            BoardRow board = Work.Find(Str(c.Body, "board"));
            if (board == null) return Error(400, "unknown_board", "This server doesn't know the board \"" + Str(c.Body, "board") + "\".");
            string modelId = Str(c.Body, "model") ?? DefaultModel(cfg);
            // The bare tail of a "provider:model" id names it too, when only one model has that tail.
            var models = Models(cfg).Cast<Dictionary<string, object>>().ToList();
            var tails = models.Where(m => (Str(m, "id") ?? "").EndsWith(":" + modelId)).ToList();
            var model = models.FirstOrDefault(m => Str(m, "id") == modelId) ?? (tails.Count == 1 ? tails[0] : null);
            if (model == null) return Error(400, "unknown_model", "This server offers no model \"" + modelId + "\".");
            modelId = Str(model, "id");
            if (Bool(model, "locked", false))
                return Error(403, "model_locked", Str(model, "name") + " needs the " + (Str(model, "requiredPlan") ?? "a higher") + " plan.");
            Dictionary<string, string> files = null;
            if (c.Body.ContainsKey("files"))
            {
                string bad = Work.Files(c.Body["files"], out files);
                if (bad != null) return Error(400, "bad_request", bad);
            }
            if (files == null && mode != "write" && mode != "chat" && mode != "auto")
                return Error(400, "bad_request", "Mode " + mode + " works on code: send the sketch's files.");
            int price = Int(model, "coins", Int(Limits(cfg), "priceAi", 3));
            refuse = Allow(c.Device, cfg, "ai", price);
            if (refuse != null) return refuse;

            var answer = new Dictionary<string, object>();
            string reply;
            if (mode == "write" || mode == "auto" && files == null) reply = WriteSketch(prompt, board, answer);
            else if (files == null) reply = "You asked: \"" + prompt + "\" about " + board.Name + ". This server's AI is a stand-in with no model behind it, " +
                "so it can only write a starting sketch (--mode write) or look over code you send.";
            else reply = LookAt(mode, prompt, board, files, answer);
            var baud = Regex.Match(string.Join("\n", answer.Values.Concat(files == null ? new object[0] : files.Values.Cast<object>())), @"Serial\.begin\((\d+)\)");
            var doc = D("reply", reply, "files", answer, "mode", mode, "model", modelId, "charged", Charge(c.Device, cfg, "ai", price));
            if (baud.Success) doc["baudRate"] = int.Parse(baud.Groups[1].Value);
            return Ok(doc);
        }

        // --mode write: a starting sketch whose comment and first line on Serial carry the prompt;
        // one that mentions blinking or an LED blinks the built-in LED at the interval it names.
        static string WriteSketch(string prompt, BoardRow board, Dictionary<string, object> answer)
        {
            var words = Regex.Matches(prompt.ToLowerInvariant(), "[a-z0-9]+").Cast<Match>().Select(m => m.Value).Take(3).ToArray();
            string name = (words.Length > 0 ? string.Join("_", words) : "sketch") + ".ino";
            bool blink = Regex.IsMatch(prompt, @"\b(blink\w*|led|flash\w*)\b", RegexOptions.IgnoreCase);
            var ms = Regex.Match(prompt, @"(\d+)\s*(ms|milli)", RegexOptions.IgnoreCase);
            var secs = Regex.Match(prompt, @"(\d+)\s*(s|sec|second)", RegexOptions.IgnoreCase);
            int interval = ms.Success ? int.Parse(ms.Groups[1].Value) : secs.Success ? int.Parse(secs.Groups[1].Value) * 1000 : 1000;
            string text = prompt.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
            var s = new StringBuilder();
            s.Append("// ").Append(prompt.Replace("\n", "\n// ")).Append("\n// For ").Append(board.Name).Append(" - a starting sketch from the Selletec server stand-in.\n\n");
            s.Append("void setup() {\n  Serial.begin(9600);\n");
            if (blink) s.Append("  pinMode(LED_BUILTIN, OUTPUT);\n");
            s.Append("  Serial.println(\"").Append(text).Append("\");\n}\n\nvoid loop() {\n");
            if (blink) s.Append("  digitalWrite(LED_BUILTIN, HIGH);\n  delay(").Append(interval).Append(");\n  digitalWrite(LED_BUILTIN, LOW);\n  delay(").Append(interval).Append(");\n");
            s.Append("}\n");
            answer[name] = s.ToString();
            return "Here is " + name + " for " + board.Name + ": it prints \"" + text + "\" on Serial at 9600 baud" +
                (blink ? " and blinks the built-in LED every " + interval + " ms" : "") + ". Fill in the loop with the rest of what you asked for.";
        }

        // The modes that work on the sent code: what the code holds, and, where this server can
        // build for the board, what the compiler says about it. optimize moves Serial strings to flash.
        static string LookAt(string mode, string prompt, BoardRow board, Dictionary<string, string> files, Dictionary<string, object> answer)
        {
            string all = string.Join("\n", files.Values);
            var funcs = Regex.Matches(all, @"^\s*(?:[A-Za-z_][\w:<>\*&]*\s+)+([A-Za-z_]\w*)\s*\([^;{]*\)\s*\{", RegexOptions.Multiline)
                .Cast<Match>().Select(m => m.Groups[1].Value).Where(f => f != "if" && f != "while" && f != "for" && f != "switch").Distinct().ToArray();
            var includes = Regex.Matches(all, @"#include\s*[<""]([^>""]+)[>""]").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToArray();
            var pins = Regex.Matches(all, @"pinMode\(\s*(\w+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToArray();
            int lines = files.Values.Sum(f => f.Split('\n').Length);
            var r = new StringBuilder();
            r.Append(files.Count).Append(" file(s), ").Append(lines).Append(" lines for ").Append(board.Name).Append(". ");
            r.Append("Functions: ").Append(funcs.Length > 0 ? string.Join(", ", funcs) : "none found").Append(". ");
            if (includes.Length > 0) r.Append("Includes: ").Append(string.Join(", ", includes)).Append(". ");
            if (pins.Length > 0) r.Append("Pins set up: ").Append(string.Join(", ", pins)).Append(". ");
            if (prompt.Length > 0) r.Append("You asked: \"").Append(prompt).Append("\". ");
            if (mode == "fix" || mode == "debug" || mode == "review" || mode == "optimize")
            {
                if (board.Fqbn == null) r.Append("This server can't build for ").Append(board.Name).Append(", so the compiler wasn't asked.");
                else
                {
                    Built b = Work.Compile(board, files);
                    TryDelete(b.Dir);
                    if (b.Ok) r.Append("It compiles for ").Append(board.Name).Append(": ").Append(Str(b.Sizes, "flash")).Append(" bytes of flash, ")
                        .Append(Str(b.Sizes, "ram")).Append(" bytes of RAM.");
                    else
                    {
                        r.Append(b.Message);
                        foreach (Dictionary<string, object> e in b.Errors.Take(10))
                            r.Append("\n").Append(e["file"]).Append(":").Append(e["line"]).Append(": ").Append(e["message"]);
                    }
                }
            }
            if (mode == "optimize")
            {
                string main = files["sketch.ino"];
                string moved = Regex.Replace(main, @"Serial\.(print|println)\(\s*(""(?:[^""\\]|\\.)*"")\s*\)", "Serial.$1(F($2))");
                if (moved != main)
                {
                    answer["sketch_optimized.ino"] = moved;
                    r.Append("\nsketch_optimized.ino keeps the Serial text in flash with F(), which saves RAM.");
                }
            }
            return r.ToString();
        }
    }
}
