/*
 * Builds the list of boards plugged into this PC from the Windows registry and keeps it current in
 * the background. Query reads the port names in SERIALCOMM, joins each one by PortName to a USB or
 * FTDIBUS device record for its vendor and product ids and friendly name, and then appends every
 * UF2 boot drive. After Start, a thread-pool timer runs Poll every two seconds, compares the new
 * list with the stored one field by field, and swaps it in under the lock. Changed fires, outside
 * the lock, only when something differs. Pause and Resume count writers, and Snapshot hands out
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace BelneLix
{
    // One device plugged into this PC: a USB serial port ("COM5") or a UF2
    // boot drive ("E:"). Port, Vid and Pid are upper-case; Name and Chip are
    // never null.
    public class PcBoard
    {
        public string Port;
        public string Name;
        public string Chip;
        public string Vid;
        public string Pid;
        public string Kind;     // "serial" or "drive"
        public string BoardId;  // the board its USB ids name, or null

        /// <summary>
        /// Keys are camelCase and every field is passed through as it is, so BoardId can be null in
        /// the result.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object> {
                { "port", Port }, { "name", Name }, { "chip", Chip }, { "vid", Vid }, { "pid", Pid },
                { "kind", Kind }, { "boardId", BoardId } };
        }
    }

    // Lists the boards plugged in, as Windows records them, and watches for
    // changes in the background.
    public class BoardWatcher
    {
        /// <summary>
        /// Period of the poll timer; Start also passes a due time of zero, so the first poll runs
        /// at once.
        /// </summary>
        const int PollMs = 2000;
        // USB\VID_2341&PID_0043\... and FTDIBUS\VID_0403+PID_6001+A50285BIA\...
        static readonly Regex UsbIds = new Regex(@"VID_([0-9A-F]{4})[&+]PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        /// <summary>
        /// Strips a trailing " (COM5)" style suffix from a friendly name, so "USB Serial Device
        /// (COM5)" becomes "USB Serial Device" and the port isn't shown twice; it is anchored at
        /// the end and ignores case.
        /// </summary>
        static readonly Regex PortSuffix = new Regex(@"\s*\(COM\d+\)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Guards last, timer and disposed between the timer thread and callers of Start, Snapshot
        /// and Dispose.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Starts empty, so the first poll that finds any board raises Changed; it is replaced,
        /// never edited, which lets Snapshot copy it under the lock.
        /// </summary>
        List<PcBoard> last = new List<PcBoard>();
        Timer timer;
        /// <summary>
        /// Number of Pause calls without a matching Resume; the timer thread reads it with
        /// VolatileRead.
        /// </summary>
        int paused;
        bool disposed;

        /// <summary>
        /// Raised on a timer thread with no arguments; handlers read the new list through Snapshot.
        /// </summary>
        public event Action Changed;

        // Every COM port in SERIALCOMM with the USB ids and friendly name of the
        // device whose PortName it is, then every UF2 boot drive. Throws when the
        // registry can't be read.
        public static List<PcBoard> Query()
        {
            var found = new List<PcBoard>();
            // Upper-cased and de-duplicated in registry order; that order matters because Same
            // compares lists position by position.
            var ports = new List<string>();
            using (var comm = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
            {
                // A missing SERIALCOMM key means no serial ports, but boot drives are still listed
                // below.
                if (comm != null)
                    foreach (var name in comm.GetValueNames())
                    {
                        // Values that aren't strings become null through "as" and are skipped.
                        var port = comm.GetValue(name) as string;
                        if (!string.IsNullOrEmpty(port) && !ports.Contains(port.ToUpperInvariant())) ports.Add(port.ToUpperInvariant());
                    }
            }
            // Built once per query and keyed by upper-case port name, so the lookup below matches
            // the upper-cased ports.
            var devices = UsbDevices();
            foreach (var port in ports)
            {
                PcBoard b;
                // A port with no USB record gets a generic entry with empty ids; its Name is
                // already set, so the fallback below leaves it alone.
                if (!devices.TryGetValue(port, out b))
                    b = new PcBoard { Port = port, Name = "Serial port", Vid = "", Pid = "" };
                b.Kind = "serial";
                // An empty Vid skips the catalog lookup and leaves BoardId null.
                b.BoardId = b.Vid == "" ? null : BoardCatalog.IdForUsb(b.Vid, b.Pid);
                var spec = BoardSpecs.Get(b.BoardId);
                var listed = BoardCatalog.Get(b.BoardId);
                // Name is null only when the USB record had no FriendlyName; the board spec's name
                // is used if there is one.
                if (b.Name == null) b.Name = spec != null ? spec.Name : "USB serial device";
                // The spec's MCU is preferred, then the catalog's, then an empty string, which
                // keeps Chip non-null.
                b.Chip = (spec != null ? spec.Mcu : null) ?? (listed != null ? listed.Mcu : null) ?? "";
                found.Add(b);
            }
            // Drives come after all serial ports, so a list always starts with its serial ports.
            foreach (var root in Uf2Flasher.FindDrives())
            {
                // The port is the drive root without its trailing slash and upper-cased, so "e:\"
                // becomes "E:"; the ids are fixed per variant, and only the non-2350 drive gets a
                // board id.
                bool rp2350 = Uf2Flasher.Is2350Drive(root);
                found.Add(new PcBoard {
                    Port = root.TrimEnd('\\', '/').ToUpperInvariant(), Kind = "drive",
                    Name = rp2350 ? "RP2350 boot drive" : "RP2040 boot drive",
                    Chip = rp2350 ? "RP2350" : "RP2040", Vid = "2E8A", Pid = rp2350 ? "000F" : "0003",
                    BoardId = rp2350 ? null : "pico" });
            }
            return found;
        }

        // port -> the USB device (ids and friendly name) whose Device Parameters name it
        static Dictionary<string, PcBoard> UsbDevices()
        {
            // When two device instances name the same port, the one enumerated later overwrites
            // the earlier one.
            var map = new Dictionary<string, PcBoard>();
            // FTDIBUS key names join the ids with '+' instead of '&', which is why UsbIds accepts
            // both.
            foreach (var bus in new[] { "USB", "FTDIBUS" })
                using (var busKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + bus))
                {
                    if (busKey == null) continue;
                    foreach (var devName in busKey.GetSubKeyNames())
                    {
                        // Subkeys whose names carry no VID and PID pair are skipped.
                        var ids = UsbIds.Match(devName);
                        if (!ids.Success) continue;
                        using (var dev = busKey.OpenSubKey(devName))
                            foreach (var inst in dev.GetSubKeyNames())
                                using (var instKey = dev.OpenSubKey(inst))
                                using (var prm = instKey.OpenSubKey("Device Parameters"))
                                {
                                    // Instances without a Device Parameters key, or without a
                                    // PortName in it, don't map to a port and are skipped.
                                    var port = prm == null ? null : prm.GetValue("PortName") as string;
                                    if (string.IsNullOrEmpty(port)) continue;
                                    var friendly = instKey.GetValue("FriendlyName") as string;
                                    // Name is left null when there is no friendly name, so Query
                                    // can fill it in from the board spec.
                                    map[port.ToUpperInvariant()] = new PcBoard {
                                        Port = port.ToUpperInvariant(),
                                        Vid = ids.Groups[1].Value.ToUpperInvariant(),
                                        Pid = ids.Groups[2].Value.ToUpperInvariant(),
                                        Name = string.IsNullOrEmpty(friendly) ? null : PortSuffix.Replace(friendly, "") };
                                }
                    }
                }
            return map;
        }

        /// <summary>
        /// Calling this again is harmless, and it does nothing after Dispose, so a disposed watcher
        /// can't be restarted.
        /// </summary>
        public void Start()
        {
            lock (gate)
                if (timer == null && !disposed) timer = new Timer(_ => Poll(), null, 0, PollMs);
        }

        /// <summary>
        /// Skipped entirely while paused. A failed registry read keeps the previous list and raises
        /// nothing, so one bad read doesn't look like all boards unplugged.
        /// </summary>
        void Poll()
        {
            if (Thread.VolatileRead(ref paused) > 0) return;
            List<PcBoard> now;
            try { now = Query(); }
            catch (Exception) { return; }
            bool differs;
            lock (gate)
            {
                differs = !Same(last, now);
                if (differs) last = now;
            }
            // Copied to a local so that an unsubscribe between the null check and the call can't
            // leave a null delegate to invoke.
            var changed = Changed;
            if (differs && changed != null) changed();
        }

        /// <summary>
        /// Compares by position, so the same boards in a different order count as a change; Kind is
        /// not compared.
        /// </summary>
        static bool Same(List<PcBoard> a, List<PcBoard> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].Port != b[i].Port || a[i].Vid != b[i].Vid || a[i].Pid != b[i].Pid || a[i].Name != b[i].Name
                    || a[i].BoardId != b[i].BoardId || a[i].Chip != b[i].Chip)
                    return false;
            return true;
        }

        // The latest list (a copy, never null).
        public List<PcBoard> Snapshot()
        {
            // A shallow copy: callers can change the list but share the PcBoard objects with the
            // watcher.
            lock (gate) return new List<PcBoard>(last);
        }

        // Counted: polling stops while any job that writes to a board runs.
        public void Pause() { Interlocked.Increment(ref paused); }

        /// <summary>
        /// A surplus Resume is clamped back to zero, so the next Pause still stops polling instead
        /// of only cancelling out a negative count.
        /// </summary>
        public void Resume()
        {
            if (Interlocked.Decrement(ref paused) < 0) Interlocked.Exchange(ref paused, 0);
        }

        /// <summary>
        /// Setting disposed under the lock stops a later Start from creating a new timer.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
                if (timer != null) timer.Dispose();
                timer = null;
            }
        }
    }
}
