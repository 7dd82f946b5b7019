// Stand-in (emulated boards): records an emulated board's COM port where Windows does, in the
// registry Mono reads from MONO_REGISTRY_PATH (one folder per key, lower-case, values in
// values.xml):
//   HKLM\HARDWARE\DEVICEMAP\SERIALCOMM            "\Device\SelletecN" = "COMn"
//   HKLM\SYSTEM\CurrentControlSet\Enum\USB\VID_v&PID_p\<instance>   FriendlyName "<name> (COMn)"
//                                 ...\<instance>\Device Parameters    PortName = "COMn"
// The files are written here rather than through Microsoft.Win32.Registry so each change appears
// whole (a reader that caches a half-written key would never see its PortName).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;

namespace SelletecBoards
{
    public static class Records
    {
        static readonly object gate = new object();

        static string Root
        {
            get
            {
                var reg = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
                if (string.IsNullOrEmpty(reg)) throw new InvalidOperationException("MONO_REGISTRY_PATH isn't set - source stubs/env.sh first");
                return Path.Combine(reg, "LocalMachine");
            }
        }

        static string SerialComm { get { return Path.Combine(Root, "hardware", "devicemap", "serialcomm"); } }
        static string UsbBus { get { return Path.Combine(Root, "system", "currentcontrolset", "enum", "usb"); } }

        // The COM numbers already recorded.
        public static HashSet<string> PortsInUse()
        {
            lock (gate) return new HashSet<string>(ReadValues(SerialComm).Values, StringComparer.OrdinalIgnoreCase);
        }

        public static void Add(Board b)
        {
            lock (gate)
            {
                var values = ReadValues(SerialComm);
                // Windows names each SERIALCOMM value after the driver's device object; this stub
                // always uses "\Device\Selletec" followed by the port's number, so COM7 is
                // recorded as "\Device\Selletec7" = "COM7".
                values[@"\Device\Selletec" + b.Port.Substring(3)] = b.Port;
                WriteValues(SerialComm, values);
                AddDevice(b);
            }
        }

        // The board came back with other USB ids (a bootloader enumerates under its own PID).
        public static void Move(Board b, string oldVid, string oldPid)
        {
            lock (gate)
            {
                AddDevice(b);
                RemoveDevice(b, oldVid, oldPid);
            }
        }

        public static void Remove(Board b)
        {
            lock (gate)
            {
                var values = ReadValues(SerialComm);
                values.Remove(@"\Device\Selletec" + b.Port.Substring(3));
                WriteValues(SerialComm, values);
                RemoveDevice(b, b.Vid, b.Pid);
            }
        }

        static string Instance(Board b) { return "selletec" + b.Port.Substring(3); }

        static void AddDevice(Board b)
        {
            string idsName = "VID_" + b.Vid + "&PID_" + b.Pid, dir = Path.Combine(UsbBus, idsName.ToLowerInvariant());
            // Built aside and moved into place whole.
            string stage = Path.Combine(Path.GetDirectoryName(Root), ".stage-" + Instance(b));
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            WriteValues(stage, new Dictionary<string, string> { { "FriendlyName", b.Title + " (" + b.Port + ")" } });
            WriteValues(Path.Combine(stage, "device parameters"), new Dictionary<string, string> { { "PortName", b.Port } });
            Directory.CreateDirectory(dir);
            string inst = Path.Combine(dir, Instance(b));
            if (Directory.Exists(inst)) Directory.Delete(inst, true);
            Directory.Move(stage, inst);
        }

        /// <summary>
        /// Windows keeps a device's Enum\USB instance key after the device goes away and removes
        /// only its SERIALCOMM value; this stub deletes the instance key, and the VID/PID key too
        /// once it has no instances left.
        /// </summary>
        static void RemoveDevice(Board b, string vid, string pid)
        {
            string idsName = "VID_" + vid + "&PID_" + pid, dir = Path.Combine(UsbBus, idsName.ToLowerInvariant());
            string inst = Path.Combine(dir, Instance(b));
            if (Directory.Exists(inst)) Directory.Delete(inst, true);
            if (Directory.Exists(dir) && Directory.GetDirectories(dir).Length == 0) Directory.Delete(dir, true);
        }

        static readonly Regex ValueRx = new Regex("<value name=\"([^\"]*)\"\\s+type=\"string\">([^<]*)</value>");

        static Dictionary<string, string> ReadValues(string dir)
        {
            var map = new Dictionary<string, string>();
            string file = Path.Combine(dir, "values.xml");
            if (File.Exists(file))
                foreach (Match m in ValueRx.Matches(File.ReadAllText(file)))
                    map[Unescape(m.Groups[1].Value)] = Unescape(m.Groups[2].Value);
            return map;
        }

        static void WriteValues(string dir, Dictionary<string, string> values)
        {
            Directory.CreateDirectory(dir);
            var text = "<values>\n";
            foreach (var v in values)
                text += "<value name=\"" + SecurityElement.Escape(v.Key) + "\"\ntype=\"string\">" + SecurityElement.Escape(v.Value) + "</value>\n";
            string file = Path.Combine(dir, "values.xml"), temp = file + ".new";
            File.WriteAllText(temp, text + "</values>\n");
            Pty.rename(temp, file);
        }

        static string Unescape(string s)
        {
            return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }
    }
}
