using System;
using System.Collections.Generic;
using System.Linq;
using BelneLix;

namespace BelneLix
{
    /// <summary>
    /// Boards that flash over a 1200-baud USB-CDC bootloader, through bossac. One adapter type
    /// serves each board by its own target description: the same tool, a different bootloader
    /// entry, no per-board carve-out.
    ///
    /// Flags used: <c>--port</c> (no space), <c>-U</c>, the board's extra flags, then
    /// <c>-e -w FILE -R</c>.
    /// </summary>
    public class BossacAdapter : ExternalToolAdapter
    {
        private readonly string id;
        private readonly Target target;
        private readonly ToolSpec tool;

        /// <summary>
        /// Each call builds a new spec, so one adapter setting a member can't change another
        /// adapter's tool.
        /// </summary>
        public static ToolSpec Bossac191Arduino5()
        {
            return new ToolSpec
            {
                Name = "bossac",
                Exe = "bossac.exe",
                Packager = "arduino",
                PreferredVersions = new[] { "1.9.1-arduino5" },
                // bossac has no version flag; with no arguments it prints its help and exits
                // nonzero. -V is a harmless argument.
                VersionArgs = new[] { "-V" },
                VersionPattern = @"Version (\S+)",
                AcceptedVersions = new[] { "1.9.1-arduino2-3-g37600d1" },
                AcceptedSha256 = new[] { "4efa0e974ac7f5f218f118ef3b0770e9bcaaed0e298e7af26a3aae9c3a77c593" },
            };
        }

        public static ToolSpec Bossac191Arduino2()
        {
            return new ToolSpec
            {
                Name = "bossac",
                Exe = "bossac.exe",
                Packager = "arduino",
                PreferredVersions = new[] { "1.9.1-arduino2" },
                VersionArgs = new[] { "-V" },
                VersionPattern = @"Version (\S+)",
                AcceptedVersions = new[] { "1.9.1-17-g89f3556" },
                AcceptedSha256 = new[] { "a510b5a37b7110d6fd2baa527e7087880c63611ee8defdad3631b6794b1cb873" },
            };
        }

        public static BossacAdapter ForUnoR4WiFi()
        {
            // The board is paired with a specific bossac build: the R4 WiFi with the arduino5
            // spec, the Nano 33 BLE with the arduino2 spec.
            return new BossacAdapter("bossac-r4wifi", UnoR4WiFi, Bossac191Arduino5());
        }

        public static BossacAdapter ForNano33Ble()
        {
            return new BossacAdapter("bossac-nano33ble", Nano33Ble, Bossac191Arduino2());
        }

        public BossacAdapter(string adapterId, Target target, ToolSpec tool)
        {
            id = adapterId;
            this.target = target;
            this.tool = tool;
        }

        /// <summary>The board this adapter flashes.</summary>
        public Target Board { get { return target; } }
        public override string AdapterId { get { return id; } }
        public override string Version { get { return "1.0.0"; } }
        public override string[] Protocols { get { return new[] { "bossac" }; } }
        public override ToolSpec Tool { get { return tool; } }
        /// <summary>
        /// This is 180 s rather than the base 120 s. It also covers the bootloader wait in
        /// ResolveUploadPort, which runs before the timer starts.
        /// </summary>
        public override int TimeoutMs { get { return 180000; } }

        public override bool Handles(BoardSpec board)
        {
            // Protocol alone is not enough, since many boards use bossac. This adapter takes only
            // the one FQBN its Target names, compared exactly.
            return base.Handles(board) && board.Id == target.Fqbn;
        }

        protected override string ValidateFirmware(BoardSpec board, byte[] firmware)
        {
            return ArmImage.Problem(board.Name, firmware, target.ImageStart, target.FlashEnd, target.RamStart, target.RamEnd);
        }

        protected override IList<string> Arguments(BoardSpec board, FlashTarget flash, string firmwarePath)
        {
            // Resolving the port may 1200-baud touch the board, so it happens here, right before
            // the tool runs, not during Check.
            var port = ResolveUploadPort(target, flash.Port);
            var args = new List<string>
            {
                "--port=" + port,
                "-U",
            };
            // The board's extra flags go before -e -w FILE -R. The Nano 33 BLE's "-i" lands there.
            args.AddRange(target.ExtraArgs);
            args.AddRange(new[] { "-e", "-w", firmwarePath, "-R" });
            return args;
        }

        private static bool Matches(PcBoard p, string vid, string[] pids)
        {
            // VID and PID are compared case-insensitively. A null device never matches.
            return p != null
                && string.Equals(p.Vid, vid, StringComparison.OrdinalIgnoreCase)
                && pids.Any(x => string.Equals(x, p.Pid, StringComparison.OrdinalIgnoreCase));
        }

        private static List<PcBoard> ListPorts()
        {
            // A null port list is treated as no ports. Any listing failure becomes a list_failed
            // refusal instead of escaping.
            try { return Ports() ?? new List<PcBoard>(); }
            catch (Exception e) { throw new ToolRefusal("list_failed", "Can't list the COM ports: " + e.Message); }
        }

        /// <summary>
        /// Resolves the port bossac is given. The port the caller picked must still be the
        /// target board; if it is the sketch's port it is 1200-baud touched and, where the
        /// bootloader comes up elsewhere, its new port is chosen from what appeared.
        /// </summary>
        public static string ResolveUploadPort(Target t, string port)
        {
            if (string.IsNullOrEmpty(port))
                throw new ToolRefusal("port_required", "Pick the " + t.Name + "'s COM port - bossac uploads through it.");
            var before = ListPorts();
            var picked = before.FirstOrDefault(p => string.Equals(p.Port, port, StringComparison.OrdinalIgnoreCase));
            if (picked == null)
                throw new ToolRefusal("port_not_found", "Nothing is plugged into " + port + " any more.");
            // A board already in its bootloader is used as it is, with no touch.
            var inBootloader = Matches(picked, t.Vid, t.BootPids);
            // Anything not showing this target's VID with a boot or sketch PID is refused, even a
            // board with the same VID.
            if (!inBootloader && !Matches(picked, t.Vid, t.SketchPids))
                throw new ToolRefusal("wrong_device", "The device on " + port + " isn't an " + t.Name + " (it is " + (picked.Vid ?? "?") + ":" + (picked.Pid ?? "?") + "). Its bootloader looks the same to bossac as other boards', so the port has to be right. Pick the " + t.Name + "'s port.");
            if (inBootloader)
                return port;
            try { Touch(port); }
            catch (UploadException e) { throw new ToolRefusal("port_busy", e.Message); }
            catch (Exception e) { throw new ToolRefusal("port_busy", "Can't open " + port + " at 1200 baud: " + e.Message); }
            Sleep(500);
            // Here the bootloader stays on the touched port, so that port is passed on unchanged.
            // This is the UNO R4 WiFi case.
            if (!t.NewPortAfterTouch)
                return port;
            // The bootloader re-enumerates as a new USB-CDC port a few hundred ms later. Take
            // the one that appeared; demand a unique answer.
            for (var waited = 0; waited <= 10000; waited += 250)
            {
                var now = ListPorts();
                // A port counts as new if it now shows a boot PID and did not show one under the
                // same name before the touch. A bootloader reusing the sketch's port name still
                // counts.
                Func<PcBoard, bool> boot = p => Matches(p, t.Vid, t.BootPids)
                    && !before.Any(x => string.Equals(x.Port, p.Port, StringComparison.OrdinalIgnoreCase) && Matches(x, t.Vid, t.BootPids));
                var fresh = now.Where(boot).ToList();
                // Two new bootloaders are refused rather than guessed between, since bossac can't
                // tell them apart.
                if (fresh.Count > 1)
                    throw new ToolRefusal("ambiguous_device", "More than one " + t.Name + " bootloader appeared (" + string.Join(", ", fresh.Select(p => p.Port).ToArray()) + "). Unplug all but one and try again.");
                if (fresh.Count == 1)
                {
                    // Let the new port settle before bossac opens it.
                    Sleep(1000);
                    // the chosen port must still be on the air after settling - a cable can drop in between
                    var afterSettle = ListPorts();
                    // If the port vanished while settling, polling continues rather than failing
                    // at once.
                    if (afterSettle.Any(p => string.Equals(p.Port, fresh[0].Port, StringComparison.OrdinalIgnoreCase) && Matches(p, t.Vid, t.BootPids)))
                        return fresh[0].Port;
                }
                Sleep(250);
            }
            throw new ToolRefusal("no_bootloader", "The " + t.Name + " didn't restart into its bootloader. Double-press its RESET button (the LED pulses), pick the new port, and upload again.");
        }

        protected override OperationResult Interpret(BoardSpec board, ToolRun run)
        {
            // Timeouts fall through to the base class, so its partial-write message wins.
            if (!run.TimedOut && run.ExitCode != 0)
            {
                // Both streams are searched for these phrases. Text that matches none falls back
                // to the generic exit-code failure.
                var output = run.StdOut + "\n" + run.StdErr;
                if (output.Contains("No device found on"))
                    return OperationResult.Failed("device_not_found", "The " + board.Name + "'s bootloader didn't answer. Double-press its RESET button and upload again.");
                if (output.Contains("Device unsupported"))
                    return OperationResult.Failed("unsupported_chip", "bossac didn't recognise the bootloader on that port as an Arduino SAM-BA bootloader. Nothing was written.");
                if (output.Contains("Failed to open port"))
                    return OperationResult.Failed("port_busy", "bossac couldn't open the port - close the Arduino IDE and any serial monitor, then try again.");
            }
            return base.Interpret(board, run);
        }

        /// <summary>What bossac is shown to do. A per-PID fact: it never grows to cover nearby PIDs.</summary>
        public class Target
        {
            /// <summary>
            /// Fqbn is compared with BoardSpec.Id in Handles.
            /// </summary>
            public string Fqbn;
            public string Name;
            public string Vid;
            /// <summary>The sketch's 1200-baud USB-CDC port PIDs.</summary>
            public string[] SketchPids;
            /// <summary>
            /// An empty BootPids means the board is never seen as already in its bootloader, and no
            /// new bootloader port can be found.
            /// </summary>
            public string[] BootPids;
            /// <summary>True if the bootloader comes up on a different port than the sketch did.</summary>
            public bool NewPortAfterTouch;
            /// <summary>Extra bossac flags for the board's bootloader.</summary>
            public string[] ExtraArgs;
            public int ImageStart;
            public int FlashEnd;
            public uint RamStart;
            public uint RamEnd;
        }

        public static readonly Target UnoR4WiFi = new Target
        {
            Fqbn = "arduino:renesas_uno:unor4wifi",
            Name = "Arduino UNO R4 WiFi",
            Vid = "2341",
            SketchPids = new[] { "1002" },
            BootPids = new string[0],
            NewPortAfterTouch = false,
            ExtraArgs = new string[0],
            // R4 WiFi main flash: the image starts just past its 16 KB bootloader
            ImageStart = 0x4000,
            FlashEnd = 0x40000,
            RamStart = 0x20000000,
            RamEnd = 0x20008000,
        };

        public static readonly Target Nano33Ble = new Target
        {
            Fqbn = "arduino:mbed_nano:nano33ble",
            Name = "Arduino Nano 33 BLE",
            Vid = "2341",
            SketchPids = new[] { "805A", "015A", "025A" },
            BootPids = new[] { "005A" },
            NewPortAfterTouch = true,
            ExtraArgs = new[] { "-i" },
            ImageStart = 0x10000,
            FlashEnd = 0x100000,
            RamStart = 0x20000000,
            RamEnd = 0x20040000,
        };

        /// <summary>Seams a test swaps; production always reads the machine and really delays.</summary>
        public static Func<List<PcBoard>> Ports = BoardWatcher.Query;
        public static Action<string> Touch = PortFlasher.Touch1200;
        public static Action<int> Sleep = System.Threading.Thread.Sleep;
    }

    /// <summary>A refusal whose message is the honest answer shown to the user rather than an exception to hide.</summary>
    public class ToolRefusal : Exception
    {
        /// <summary>
        /// Flash uses this as the result code, so it must be one of the codes the UI expects.
        /// </summary>
        public readonly string Code;
        public ToolRefusal(string code, string message) : base(message) { Code = code; }
    }
}
