/*
 * Flashes RA4M1 boards of the UNO R4 family through dfu-util, but only for the FQBNs listed in
 * Targets and the "dfu" protocol. Before the tool runs, Arguments calls CheckDevice, which reads
 * USB devices with vendor id 2341 through WMI, requires exactly one matching board, checks that a
 * picked serial port belongs to it and requires WinUSB with no error on its DFU interface. Each
 * refusal is thrown as a ToolRefusal, which the base Flash turns into a failed result, so dfu-util
 * never starts. Firmware is held to the RA4M1 image span by ArmImage.Problem, and Interpret maps
 * known dfu-util messages to specific codes before falling back to the base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace BelneLix
{
    /// <summary>
    /// Renesas RA4M1 boards with the Arduino runtime (UNO R4 family) flash through dfu-util.
    /// Before the tool runs, the policy below demands exactly one such board on the bus, its
    /// DFU interface present, and a working WinUSB driver bound to that interface.
    /// </summary>
    public class RenesasDfuAdapter : ExternalToolAdapter
    {
        public class Target
        {
            public string Name;
            public string Vid;
            public string RuntimePid;
            public string DfuPid;
        }

        /// <summary>
        /// Keyed by FQBN and matched against board.Id; each board pairs its sketch-mode PID with
        /// its bootloader PID, for example 0069 and 0369 for the Minima.
        /// </summary>
        public static readonly Dictionary<string, Target> Targets = new Dictionary<string, Target>
        {
            { "arduino:renesas_uno:minima", new Target { Name = "Arduino UNO R4 Minima", Vid = "2341", RuntimePid = "0069", DfuPid = "0369" } },
            { "arduino:renesas_uno:nanor4", new Target { Name = "Arduino Nano R4", Vid = "2341", RuntimePid = "0074", DfuPid = "0374" } },
        };

        private readonly ToolSpec tool;

        /// <summary>
        /// Each default instance gets its own ToolSpec object, though the arrays inside are the
        /// same instances that DfuUtil holds.
        /// </summary>
        public RenesasDfuAdapter() : this(DfuUtilSpec()) { }
        public RenesasDfuAdapter(ToolSpec tool) { this.tool = tool; }

        private static readonly ToolSpec DfuUtil = new ToolSpec
        {
            Name = "dfu-util",
            Exe = "dfu-util.exe",
            Packager = "arduino",
            PreferredVersions = new[] { "0.11.0-arduino5" },
            VersionArgs = new[] { "-V" },
            VersionPattern = @"^dfu-util (\S+)",
            AcceptedVersions = new[] { "0.11-arduino4" },
            AcceptedSha256 = new[] { "b37f56750291cee4baa33c5d03426160d03a67d622561905adcc4247e2c1a01f" },
        };

        public static ToolSpec DfuUtilSpec()
        {
            return new ToolSpec
            {
                Name = DfuUtil.Name,
                Exe = DfuUtil.Exe,
                Packager = DfuUtil.Packager,
                PreferredVersions = DfuUtil.PreferredVersions,
                VersionArgs = DfuUtil.VersionArgs,
                VersionPattern = DfuUtil.VersionPattern,
                AcceptedVersions = DfuUtil.AcceptedVersions,
                AcceptedSha256 = DfuUtil.AcceptedSha256,
            };
        }

        public override string AdapterId { get { return "dfu-util"; } }
        public override string Version { get { return "1.0.0"; } }
        public override string[] Protocols { get { return new[] { "dfu" }; } }
        public override ToolSpec Tool { get { return tool; } }

        public override bool Handles(BoardSpec board)
        {
            // The base check runs first and short-circuits, so board is non-null before its Id is
            // used as a key.
            return base.Handles(board) && Targets.ContainsKey(board.Id);
        }

        /// <summary>The image span and RAM the firmware check holds an RA4M1 sketch to.</summary>
        public const int ImageStart = 0x4000;
        /// <summary>
        /// The image may occupy 0x4000 up to 0x40000, which is 245760 bytes, and its initial stack
        /// pointer must lie above 0x20000000 and at most 0x20008000.
        /// </summary>
        public const int FlashEnd = 0x40000;
        public const uint RamStart = 0x20000000;
        public const uint RamEnd = 0x20008000;

        protected override string ValidateFirmware(BoardSpec board, byte[] firmware)
        {
            return ArmImage.Problem(board.Name, firmware, ImageStart, FlashEnd, RamStart, RamEnd);
        }

        protected override IList<string> Arguments(BoardSpec board, FlashTarget target, string firmwarePath)
        {
            // Cannot miss, because Flash only gets here after Handles required this key.
            var t = Targets[board.Id];
            // Runs before any argument is built, so a refusal stops the upload before dfu-util is
            // launched.
            CheckDevice(t, target.Port);
            // Runtime and DFU-mode IDs, so dfu-util finds the board in either mode.
            return new List<string>
            {
                "--device", "0x" + t.Vid + ":0x" + t.RuntimePid + ",:0x" + t.DfuPid,
                "-D", firmwarePath, "-a0", "-Q"
            };
        }

        /// <summary>
        /// Refuses unless there is exactly one such board on the bus, its DFU interface is present,
        /// and Windows has bound WinUSB to that interface.
        /// </summary>
        public static void CheckDevice(Target t, string port)
        {
            List<UsbEntity> entities;
            try { entities = UsbEntities(); }
            catch (Exception e) { throw new ToolRefusal("list_failed", "Can't list the USB devices: " + e.Message); }

            // Only rows without an MI part count, so one board's interface rows aren't counted as
            // extra boards. Parse uppercases, and the target ids are digits only, so plain
            // equality matches.
            var ours = entities.Select(e => new { Entity = e, Id = Parse(e.DeviceId) })
                .Where(x => x.Id != null && x.Id.Mi == null && x.Id.Vid == t.Vid && (x.Id.Pid == t.RuntimePid || x.Id.Pid == t.DfuPid)).ToList();
            if (ours.Count == 0)
                throw new ToolRefusal("device_not_found", "No " + t.Name + " is plugged in. Plug it in; if it still isn't found, double-press its RESET button to start the bootloader.");
            // Two boards, one in sketch mode and one in its bootloader, are also refused, because
            // the --device argument covers both PIDs.
            if (ours.Count > 1)
                throw new ToolRefusal("ambiguous_device", ours.Count + " boards that dfu-util can't tell apart are plugged in (" + t.Name + ", in sketch or bootloader mode). Unplug all but the one to flash.");
            var onBus = ours[0];
            var inBootloader = onBus.Id.Pid == t.DfuPid;

            // When a port was picked and the board runs its sketch, that port must belong to
            // the board being targeted, or dfu-util could flash a board the user didn't pick.
            if (port != null && !inBootloader)
            {
                PcBoard serialBoard = null;
                // A failure to list the ports is swallowed, so it surfaces as port_not_found
                // rather than list_failed.
                try { serialBoard = Ports().FirstOrDefault(p => string.Equals(p.Port, port, StringComparison.OrdinalIgnoreCase)); }
                catch (Exception) { }
                if (serialBoard == null)
                    throw new ToolRefusal("port_not_found", "Nothing is plugged into " + port + " any more.");
                // The port must show the sketch-mode PID; a board of another model, or the same
                // VID with another PID, is refused.
                if (!string.Equals(serialBoard.Vid, t.Vid, StringComparison.OrdinalIgnoreCase) || !string.Equals(serialBoard.Pid, t.RuntimePid, StringComparison.OrdinalIgnoreCase))
                    throw new ToolRefusal("wrong_device", "The device on " + port + " isn't the " + t.Name + " (it is " + (serialBoard.Vid ?? "?") + ":" + (serialBoard.Pid ?? "?") + ") - dfu-util would flash the " + t.Name + " that is plugged in elsewhere. Pick its port.");
            }

            // Running its sketch, the board offers its DFU runtime on interface MI_02.
            var iface = inBootloader ? onBus.Entity : entities.FirstOrDefault(e => { var id = Parse(e.DeviceId); return id != null && id.Vid == t.Vid && id.Pid == t.RuntimePid && id.Mi == "02"; });
            if (iface == null)
                throw new ToolRefusal("dfu_interface_missing", "The " + t.Name + "'s sketch doesn't offer the DFU interface the upload uses. Double-press its RESET button to start the bootloader, then flash again.");
            // Both conditions must hold, so a WinUSB binding with a nonzero error code is refused
            // as well; a null Service is reported as "no driver".
            if (!string.Equals(iface.Service, "WinUSB", StringComparison.OrdinalIgnoreCase) || iface.ErrorCode != 0)
                throw new ToolRefusal("driver_missing", "Windows has no working WinUSB driver on the " + t.Name + "'s DFU interface (" + (string.IsNullOrEmpty(iface.Service) ? "no driver" : iface.Service) + "). Install \"Arduino UNO R4 Boards\" in the Arduino IDE's Boards Manager - it installs the driver - then plug the board in again.");
        }

        protected override OperationResult Interpret(BoardSpec board, ToolRun run)
        {
            // Only a nonzero exit that wasn't a timeout is looked at for known messages; anything
            // else goes to the base mapping.
            if (!run.TimedOut && run.ExitCode != 0)
            {
                var output = run.StdOut + "\n" + run.StdErr;
                if (output.Contains("More than one DFU capable USB device found"))
                    return OperationResult.Failed("ambiguous_device", "dfu-util found more than one board it could flash. Unplug all but the " + board.Name + " and try again.");
                if (output.Contains("No DFU capable USB device available"))
                    return OperationResult.Failed("device_not_found", "dfu-util couldn't reach the " + board.Name + ". Check the driver (\"doctor\"), or double-press RESET to start the bootloader and try again.");
                // Checked after the two device messages, so output that contains both gets the
                // device code.
                if (output.Contains("can't detach"))
                    return OperationResult.Failed("detach_failed", "The firmware was sent, but the " + board.Name + " didn't accept the final request to leave its bootloader. Press RESET once; if the sketch doesn't start, flash it again.");
            }
            return base.Interpret(board, run);
        }

        public class UsbId
        {
            public string Vid;
            public string Pid;
            public string Mi;
        }

        /// <summary>Reads the VID, PID and interface number from a USB instance id.</summary>
        /// <returns>null for anything that is not a USB instance id.</returns>
        public static UsbId Parse(string deviceId)
        {
            if (deviceId == null)
                return null;
            // For example, "USB\VID_2341&PID_0069&MI_02\..." gives 2341, 0069 and 02, and
            // "USB\VID_2341&PID_0369\..." gives no Mi. A backslash must follow the ids, so a bare
            // "USB\VID_2341&PID_0069" doesn't match.
            var m = Regex.Match(deviceId.ToUpperInvariant(), @"^USB\\VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?:&MI_([0-9A-F]{2}))?\\");
            return m.Success ? new UsbId { Vid = m.Groups[1].Value, Pid = m.Groups[2].Value, Mi = m.Groups[3].Success ? m.Groups[3].Value : null } : null;
        }

        private static List<UsbEntity> QueryUsbEntities()
        {
            var list = new List<UsbEntity>();
            // The C# literal puts two backslashes into the query, which WQL's LIKE reads as one
            // literal backslash; only devices with vendor id 2341 are returned.
            using (var s = new ManagementObjectSearcher("SELECT DeviceID, Service, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID_2341%'"))
            using (var rows = s.Get())
            {
                foreach (ManagementBaseObject o in rows)
                {
                    int err = 0;
                    // A missing or unconvertible code is read as 0, which the driver check treats
                    // as working.
                    try { err = Convert.ToInt32(o["ConfigManagerErrorCode"]); } catch (Exception) { }
                    // Service stays null, not empty, when WMI has none, so the driver message can
                    // say "no driver".
                    list.Add(new UsbEntity { DeviceId = Convert.ToString(o["DeviceID"]), Service = o["Service"] == null ? null : Convert.ToString(o["Service"]), ErrorCode = err });
                }
            }
            return list;
        }

        /// <summary>
        /// A seam a test swaps in place of the WMI query; CheckDevice reads the machine through it.
        /// </summary>
        public static Func<List<UsbEntity>> UsbEntities = QueryUsbEntities;

        /// <summary>The board list the port check reads; a test swaps it.</summary>
        public static Func<List<PcBoard>> Ports = BoardWatcher.Query;
    }
}
