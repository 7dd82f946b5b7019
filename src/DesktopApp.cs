/*
 * Uploads a firmware image to a board over a serial link using a framed request/reply protocol,
 * and defines the result, session and activity records around it, plus a snapshot of the host PC's
 * state. Mb1.Upload drives the flash: Probe identifies the board and reads its page size, then the
 * image is erased, written page by page, checked by CRC-32 and started, with each step going
 * through Request. Request and Expect share the single link, so only one exchange can be in flight
 * at a time. PcInfo.Collect gathers machine, CPU, memory and disk figures into a dictionary,
 * caching the CPU name, core count and load counter in static fields between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelneLix
{
    public class Mb1
    {
        /// <summary>
        /// Every frame in both directions starts with SOH; in a reply status byte, the ERR bit
        /// marks a failure and the low seven bits hold the error code.
        /// </summary>
        const byte SOH = 0x4D, OK = 0x00, ERR = 0x80;
        const byte CMD_PROBE = 0x3F, CMD_INFO = 0x49, CMD_ERASE = 0x45, CMD_WRITE = 0x57;
        const byte CMD_VERIFY = 0x56, CMD_RUN = 0x52, CMD_QUIT = 0x51;

        readonly ISerialLink link;
        public string Chip, Board;
        /// <summary>
        /// Used for all paging in Upload; Probe replaces it when the board reports a positive page
        /// size.
        /// </summary>
        public int PageSize = 128;

        public Mb1(ISerialLink link) { this.link = link; }

        public bool Probe()
        {
            try
            {
                // Both control lines are pulsed high and then low with short pauses before the
                // probe is sent.
                link.SetDtrRts(true, true);
                link.Sleep(60);
                link.SetDtrRts(false, false);
                link.Sleep(50);
                // Discards any bytes already waiting, so leftovers are not read as the probe
                // reply.
                link.Drain();
                byte[] data = Request(CMD_PROBE, new byte[0], 300);
                string s = Encoding.ASCII.GetString(data);
                if (!s.StartsWith("SELLETEC1 ")) return false;
                // The fields follow the ten-character prefix: chip, board, page size.
                string[] parts = s.Substring(10).Split(' ');
                // A page size that is missing, unparsable or not positive keeps the current value,
                // which is 128 by default. A reply with fewer than three fields still counts as a
                // successful probe.
                if (parts.Length >= 3) { Chip = parts[0]; Board = parts[1]; int ps; if (int.TryParse(parts[2], out ps) && ps > 0) PageSize = ps; }
                return true;
            }
            catch (UploadException) { return false; }
        }

        /// <summary>
        /// Reports progress through every stage and throws UploadException on any failure; on
        /// success it returns the chip name that Probe read. A null expectedChip skips the chip
        /// check.
        /// </summary>
        public string Upload(FlashImage image, string expectedChip, Action<FlashProgress> onProgress)
        {
            onProgress(new FlashProgress(FlashStage.Syncing, 0, 1));
            if (!Probe()) throw new UploadException("The board didn't answer the Selletec bootloader - is it a Selletec board? (selletec burn puts one on)");
            onProgress(new FlashProgress(FlashStage.CheckingChip, 0, 1));
            // The comparison ignores case, and a board that reported no chip compares as an empty
            // string.
            if (expectedChip != null && !string.Equals(Chip ?? "", expectedChip, StringComparison.OrdinalIgnoreCase))
                throw new UploadException("This board's chip is " + Chip + ", but the code was built for " + expectedChip + ".");
            onProgress(new FlashProgress(FlashStage.Writing, 0, 1));
            byte[] data = image.Bytes;
            int size = image.Size;
            // The erase covers the whole image size and gets a longer timeout than page writes.
            Request(CMD_ERASE, Pack32(0, (uint)size), 5000);
            // Rounds up, so for example a 300-byte image with 128-byte pages gives 3 pages, and
            // the last one holds 44 bytes.
            int pages = (size + PageSize - 1) / PageSize;
            for (int p = 0; p < pages; p++)
            {
                int off = p * PageSize;
                int n = Math.Min(PageSize, size - off);
                byte[] page = new byte[PageSize];
                // Any part of the final page past the image end is padded with 0xFF.
                for (int i = 0; i < PageSize; i++) page[i] = 0xFF;
                Array.Copy(data, off, page, 0, n);
                // The write body is a 4-byte little-endian offset, then the full page, then that
                // page's CRC-32, also little-endian.
                byte[] body = new byte[4 + PageSize + 4];
                Array.Copy(Pack32(0, (uint)off), 0, body, 0, 4);
                Array.Copy(page, 0, body, 4, PageSize);
                Array.Copy(Pack32(0, Crc32(page)), 0, body, 4 + PageSize, 4);
                Request(CMD_WRITE, body, 500);
                onProgress(new FlashProgress(FlashStage.Writing, p + 1, pages));
            }
            onProgress(new FlashProgress(FlashStage.Verifying, 0, 1));
            byte[] v = Request(CMD_VERIFY, Pack32(0, (uint)size), 5000);
            if (v.Length < 4) throw new UploadException("The board answered the verify with too little data");
            // The board's checksum over the first size bytes must match the local CRC-32 over
            // exactly those bytes, not over any padding.
            uint want = Crc32(ByteTools.Slice(data, 0, size));
            uint got = (uint)(v[0] | v[1] << 8 | v[2] << 16 | v[3] << 24);
            if (got != want) throw new UploadException("Verification failed - the firmware on the board doesn't match what was sent");
            // The board is told to run the new firmware only after verification has passed.
            Request(CMD_RUN, new byte[0], 500);
            onProgress(new FlashProgress(FlashStage.Done, 1, 1));
            return Chip;
        }

        /// <summary>
        /// Sends SOH, the command, the payload and a big-endian CRC-16 taken over the command and
        /// payload (not SOH). It then reads SOH, a status byte, a one-byte length (so at most 255
        /// data bytes), the data and a big-endian CRC-16 over status, length and data. A CRC
        /// mismatch or a set ERR bit throws, and otherwise the data is returned.
        /// </summary>
        byte[] Request(byte cmd, byte[] payload, int timeoutMs)
        {
            byte[] f = new byte[2 + payload.Length + 2];
            f[0] = SOH; f[1] = cmd;
            Array.Copy(payload, 0, f, 2, payload.Length);
            ushort c = Crc16(f, 1, 1 + payload.Length);
            f[2 + payload.Length] = (byte)(c >> 8); f[3 + payload.Length] = (byte)c;
            link.Write(f);
            Expect(SOH, "the reply", timeoutMs);
            byte[] hd = link.ReadExactly(2, timeoutMs, "the reply");
            byte status = hd[0]; int len = hd[1];
            byte[] data = link.ReadExactly(len, timeoutMs, "the reply data");
            byte[] tail = link.ReadExactly(2, timeoutMs, "the reply CRC");
            ushort got = (ushort)(tail[0] << 8 | tail[1]);
            ushort want = Crc16(ByteTools.Concat(new[] { new[] { status, (byte)len }, data }), 0, 2 + data.Length);
            if (got != want) throw new UploadException("The board's reply failed its CRC");
            // For example a status of 0x83 gives code 3, which is reported as a bad page CRC.
            if ((status & ERR) != 0) { int code = status & 0x7F; throw new UploadException("The bootloader said ERR " + code + " (" + ErrName(code) + ")"); }
            return data;
        }

        static string ErrName(int code)
        {
            switch (code)
            {
                case 1: return "unknown command";
                case 2: return "bad frame";
                case 3: return "bad page CRC";
                case 4: return "image not verified";
                case 5: return "bad address";
                case 6: return "flash fault";
                case 7: return "locked";
                default: return "bootloader error";
            }
        }

        void Expect(byte b, string what, int timeoutMs)
        {
            byte[] r = link.ReadExactly(1, timeoutMs, what);
            if (r[0] != b) throw new UploadException("Unexpected reply 0x" + r[0].ToString("X2") + " while " + what);
        }

        /// <summary>
        /// Encodes v as four little-endian bytes.
        /// </summary>
        static byte[] Pack32(uint hi, uint v)
        {
            return new byte[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) };
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and start value 0xFFFF, processed most significant bit
        /// first, with no final inversion.
        /// </summary>
        static ushort Crc16(byte[] d, int off, int n)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < n; i++)
            {
                crc ^= (ushort)(d[off + i] << 8);
                for (int b = 0; b < 8; b++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>
        /// The standard reflected CRC-32 (polynomial 0xEDB88320), starting from all ones and
        /// inverted at the end.
        /// </summary>
        static uint Crc32(byte[] d)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < d.Length; i++)
            {
                crc ^= d[i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }

    public class OperationDiagnostic
    {
        public string Severity, Code, Message;
    }

    public class OperationResult
    {
        public readonly List<OperationDiagnostic> Diagnostics = new List<OperationDiagnostic>();
        public bool Ok;
        public string Status, Code, Message;
        public string Adapter, Chip, Verification;
        public bool Verified;
        public FlashProgress Progress;

        /// <summary>
        /// Ok is true only here, and Verified is true only for the verification names "read-back",
        /// "md5" and "crc16".
        /// </summary>
        public static OperationResult Done(string chip, string verification)
        {
            return new OperationResult
            {
                Ok = true,
                Status = "done",
                Code = "done",
                Message = "Done.",
                Chip = chip,
                Verification = verification,
                Verified = verification == "read-back" || verification == "md5" || verification == "crc16"
            };
        }

        /// <summary>
        /// Failed, Unsupported and Cancelled leave Ok false and differ only in Status and Code.
        /// </summary>
        public static OperationResult Failed(string code, string message)
        {
            return new OperationResult { Status = "failed", Code = code, Message = message };
        }

        public static OperationResult Unsupported(string code, string message)
        {
            return new OperationResult { Status = "unsupported", Code = code, Message = message };
        }

        public static OperationResult Cancelled(string message)
        {
            return new OperationResult { Status = "cancelled", Code = "cancelled", Message = message };
        }

        /// <summary>
        /// Appends the other result's diagnostics after this one's, and a null source is ignored.
        /// </summary>
        public void AddDiagnostics(OperationResult from)
        {
            if (from != null) Diagnostics.AddRange(from.Diagnostics);
        }
    }

    public static class PcInfo
    {
        static string cpuName;
        static int cores;
        static PerformanceCounter cpuCounter;

        /// <summary>
        /// Each section has its own try, so one failing query does not stop the rest. A CPU failure
        /// sets cpu to null and a load failure sets cpuLoad to null, but memory or disk failures
        /// leave their keys out entirely.
        /// </summary>
        public static Dictionary<string, object> Collect()
        {
            Dictionary<string, object> j = new Dictionary<string, object>();
            j["name"] = Environment.MachineName;
            j["os"] = WindowsName();
            try
            {
                // The processor query runs only until cpuName is set; the name comes from the last
                // processor returned, and logical processors are summed across all of them.
                if (cpuName == null)
                {
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name, NumberOfLogicalProcessors FROM Win32_Processor"))
                        foreach (ManagementObject p in s.Get())
                        {
                            cpuName = Convert.ToString(p["Name"]).Trim();
                            cores += Convert.ToInt32(p["NumberOfLogicalProcessors"]);
                        }
                }
                j["cpu"] = cpuName;
                j["cores"] = cores;
            }
            catch { j["cpu"] = null; }
            try
            {
                // A new counter is read once right away because a performance counter's first
                // sample reads zero, so the value stored here comes from a real interval.
                if (cpuCounter == null) { cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total"); cpuCounter.NextValue(); }
                j["cpuLoad"] = (int)Math.Round(cpuCounter.NextValue());
            }
            catch { j["cpuLoad"] = null; }
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory, LastBootUpTime FROM Win32_OperatingSystem"))
                    foreach (ManagementObject o in s.Get())
                    {
                        // WMI reports these sizes in kilobytes, so they are scaled to bytes.
                        long total = Convert.ToInt64(o["TotalVisibleMemorySize"]) * 1024, free = Convert.ToInt64(o["FreePhysicalMemory"]) * 1024;
                        j["ramTotal"] = total;
                        j["ramUsed"] = total - free;
                        DateTime boot = ManagementDateTimeConverter.ToDateTime(Convert.ToString(o["LastBootUpTime"]));
                        // Uptime is local time now minus the converted boot time, truncated to
                        // whole minutes.
                        j["uptimeMinutes"] = (int)(DateTime.Now - boot).TotalMinutes;
                    }
            }
            catch { }
            try
            {
                // Measures the drive that holds the Windows system directory.
                DriveInfo d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                j["diskTotal"] = d.TotalSize;
                j["diskUsed"] = d.TotalSize - d.AvailableFreeSpace;
            }
            catch { }
            j["addresses"] = PhoneHub.LanAddresses();
            j["desktopVersion"] = ServerLink.Version;
            return j;
        }

        static string WindowsName()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string name = Convert.ToString(k.GetValue("ProductName"));
                    int build; int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out build);
                    // On build 22000 or later, "Windows 10" in the product name is replaced with
                    // "Windows 11".
                    if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    string ver = Convert.ToString(k.GetValue("DisplayVersion"));
                    // For example a product name plus a display version gives both joined by a
                    // space, and the version is left off when it is empty.
                    return name + (string.IsNullOrEmpty(ver) ? "" : " " + ver);
                }
            }
            catch { return "Windows"; }
        }
    }

    public class PhoneSession
    {
        public string Id, Name, Address;
        public DateTime ConnectedAt;
        public Dictionary<string, object> Status = new Dictionary<string, object>();
        public WebSocketConn Socket;
        public bool Sealed;
    }

    public class ActivityItem
    {
        public DateTime Time;
        public string Phone, What, Result;
        public int Ms;
        public bool Ok;
    }
}
