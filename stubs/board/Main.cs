// Stand-in (emulated boards): starts the boards asked for, each on its own pseudo-terminal,
// recorded as a COM port the way Windows records a USB serial device (see Records.cs), with a
// link named COMn to its pseudo-terminal in --dir (Mono opens a port name as a path, so the program
// under test is run from that folder). Prints one line per board and runs until Ctrl+C or
// SIGTERM, then removes its records and links.
//   mono SelletecBoards.exe uno|nano|isp|esp32|bossa ... [--dir DIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace SelletecBoards
{
    public static class Program
    {
        static Board Make(string kind, int com)
        {
            switch (kind)
            {
                case "uno": return new Uno("2341", "0043", "Arduino Uno");
                case "nano": return new Uno("1A86", "7523", "USB-SERIAL CH340", 57600);
                case "isp": return new ArduinoIsp("2341", "0043", "Arduino Uno");
                // A real ESP32 reports the MAC address burned into it at the factory; here the
                // last two bytes are the COM number (high byte, then low byte), so each emulated
                // board on a different port reports a different one.
                case "esp32": return new Esp32("1A86", "55D4", "USB-Enhanced-SERIAL CH9102", new byte[] { 0x24, 0x0A, 0xC4, 0x5E, (byte)(com >> 8), (byte)com });
                case "bossa": return new SamBa("2341", "804D", "004D", "Arduino Zero");
                default: return null;
            }
        }

        public static int Main(string[] args)
        {
            string dir = Directory.GetCurrentDirectory();
            var kinds = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dir" && i + 1 < args.Length) dir = Path.GetFullPath(args[++i]);
                else if (Make(args[i], 0) != null) kinds.Add(args[i]);
                else { Console.Error.WriteLine("usage: start.sh uno|nano|isp|esp32|bossa ... [--dir DIR]  (unknown: " + args[i] + ")"); return 2; }
            }
            if (kinds.Count == 0) { Console.Error.WriteLine("usage: start.sh uno|nano|isp|esp32|bossa ... [--dir DIR]"); return 2; }

            var running = new List<KeyValuePair<Board, Pty>>();
            var links = new List<string>();
            bool stop = false;
            var threads = new List<Thread>();
            try
            {
                var used = Records.PortsInUse();
                int next = 3;
                foreach (var kind in kinds)
                {
                    while (used.Contains("COM" + next) || File.Exists(Path.Combine(dir, "COM" + next)) || Directory.Exists(Path.Combine(dir, "COM" + next))) next++;
                    used.Add("COM" + next);
                    var board = Make(kind, next);
                    var pty = new Pty();
                    board.Port = "COM" + next;
                    board.Output = pty.Write;
                    board.HostBaud = pty.Baud;
                    board.Reenumerated = (vid, pid) => Records.Move(board, vid, pid);
                    string link = Path.Combine(dir, board.Port);
                    if (Pty.symlink(pty.SlavePath, link) != 0) throw new IOException("can't make the link " + link);
                    links.Add(link);
                    Records.Add(board);
                    running.Add(new KeyValuePair<Board, Pty>(board, pty));
                    Console.WriteLine(board.Port.PadRight(6) + kind.PadRight(6) + board.Vid + ":" + board.Pid + "  " + board.Title + "  -> " + pty.SlavePath);
                    var t = new Thread(() =>
                    {
                        var buf = new byte[4096];
                        while (!Volatile.Read(ref stop))
                        {
                            // A real USB serial device hears of a baud change as the host makes
                            // it, while here the board only sees it when Poll runs after each
                            // read, which returns after at most 10 ms when no bytes come.
                            int n = pty.Read(buf, 10);
                            lock (board)
                            {
                                if (n > 0) { var data = new byte[n]; Array.Copy(buf, data, n); board.Input(data); }
                                board.Poll();
                            }
                        }
                    }) { IsBackground = true, Name = board.Port };
                    t.Start();
                    threads.Add(t);
                    next++;
                }
                Console.WriteLine("Boards running in " + dir + " - Ctrl+C stops them.");
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The boards couldn't start: " + e.Message);
                return 1;
            }
            finally
            {
                Volatile.Write(ref stop, true);
                foreach (var t in threads) t.Join(500);
                foreach (var r in running) { try { lock (r.Key) Records.Remove(r.Key); } catch (Exception) { } r.Value.Dispose(); }
                foreach (var l in links) File.Delete(l);
            }
        }
    }
}
