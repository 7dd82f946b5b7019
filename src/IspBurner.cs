/*
 * Drives one bootloader burn at a time, from a port pick to a finished or failed record. Pick
 * records the chosen port and, when the cached board list is stale, fetches that list on a pool
 * thread. Burn checks the port and board against the detected PCs and that list, then runs the
 * burn on a pool thread. The burn fetches the loader data and hands it either to Runner or to the
 * external tool the server names. Every change to the shared pick, job and list state happens
 * under gate and is followed by Changed, so pages repaint through Snapshot and BoardsForUi.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Text;

namespace BelneLix
{
  // Burns a board's bootloader through an in-system programmer that sits on
  // one of the PC's COM ports, or hands the loader image to the external tool
  // the server names for that board.
  //
  // One burn at a time: while a burn is running, further requests are ignored.
  public class IspBurner
  {
    // The state of one burn, as the pages see it.
    public class BurnState
    {
      public string Port;
      public string Board;
      public string Name;
      public string Status = "running";   // running | done | failed
      public int Percent;
      public string Message = "Starting...";
    }

    /// <summary>
    /// Matches COM1 through COM999 in any case, so "com3" passes. The burn record stores the port
    /// uppercased, and Validate compares detected ports against the uppercased form.
    /// </summary>
    private static readonly Regex PortRx = new Regex(@"^COM\d{1,3}$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Board ids must be 1 to 32 letters, digits or underscores; anything else is refused before
    /// the server is asked.
    /// </summary>
    private static readonly Regex BoardRx = new Regex(@"^[A-Za-z0-9_]{1,32}$");
    /// <summary>
    /// A fetched board list is reused for this long; Pick refetches only once the list is older.
    /// </summary>
    private static readonly TimeSpan ListFreshFor = TimeSpan.FromMinutes(10);

    /// <summary>
    /// One serializer is shared by list, loader and error parsing; the raised length limit leaves
    /// room for a loader image that arrives as hex text in the response.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
    private readonly object gate = new object();
    private readonly Func<string, Dictionary<string, object>, ApiResult> api;
    private readonly Func<List<PcBoard>> detected;
    private readonly Action<string, string, bool, int, string> log;

    private List<Dictionary<string, object>> boardList;
    /// <summary>
    /// MinValue makes the first Pick always fetch. Only a successful fetch moves this value, so a
    /// failed fetch is retried on the next Pick.
    /// </summary>
    private DateTime listAt = DateTime.MinValue;
    /// <summary>
    /// Set by a failed fetch and cleared by a successful one; Snapshot shows it alongside the pick.
    /// </summary>
    private string listError;
    /// <summary>
    /// Holds 1 while a fetch is queued or running and 0 otherwise. It is swapped with Interlocked
    /// so that two quick picks start only one fetch.
    /// </summary>
    private int fetching;

    // The picked port and the burn record cleared together or not at all.
    private string pickPort;
    private BurnState job;

    // Runs the actual ISP exchange. Separate from RunOnPort so a test can give
    // the burner a fake target.
    public Func<string, Dictionary<string, object>, Action<IspProgress>, string> Runner;

    // Told true while a chip is being programmed and false once that is over.
    public Action<bool> Working;

    /// <summary>
    /// Raised after every state change, from whichever thread made it: the caller's thread for
    /// Pick, Clear and a refused Burn, and a pool thread for fetches and burn steps.
    /// </summary>
    public event Action Changed;

    public IspBurner(Func<string, Dictionary<string, object>, ApiResult> api,
                     Func<List<PcBoard>> detected,
                     Action<string, string, bool, int, string> log)
    {
      this.api = api;
      this.detected = detected;
      this.log = log;
      // RunOnPort is the default; the field can be replaced before a burn, because Run reads it on
      // each burn.
      Runner = RunOnPort;
    }

    // The port row was clicked. Cheap and non-blocking: the board list is a
    // background fetch followed by a Changed notification.
    public void Pick(string port)
    {
      if (port == null) return;
      port = port.ToUpperInvariant();
      lock (gate)
      {
        // A pick made during a running burn is dropped without raising Changed, so the burn's
        // progress stays on screen.
        if (job != null && job.Status == "running") return;
        pickPort = port;
        // Clearing job here keeps pickPort and job from both being set; Burn and Clear keep the
        // same rule, and Snapshot relies on it.
        job = null;
      }
      Raise();
      // The age check runs outside the lock; the compare-exchange alone decides which caller
      // queues the fetch.
      if (DateTime.UtcNow - listAt > ListFreshFor &&
          Interlocked.CompareExchange(ref fetching, 1, 0) == 0)
      {
        ThreadPool.QueueUserWorkItem(delegate { FetchBoards(); });
      }
    }

    // The user confirmed. Validates, records, and starts the burn off the UI
    // thread; Changed fires at every step so both pages just repaint.
    public void Burn(string port, string board)
    {
      string refuse = Validate(port, board);
      lock (gate)
      {
        // This running check under the lock, not Validate, is what stops a second Burn from
        // starting while one is under way.
        if (job != null && job.Status == "running") return;
        pickPort = null;
        // A refusal still becomes a job, marked failed, so the page shows the reason until Clear
        // or the next Pick.
        if (refuse != null)
        {
          job = new BurnState { Port = port, Board = board, Status = "failed", Message = refuse };
          Raise();
          return;
        }
        job = new BurnState { Port = port.ToUpperInvariant(), Board = board };
      }
      // The burn runs on a pool thread so Burn returns at once; each of its steps reports back
      // through Update.
      ThreadPool.QueueUserWorkItem(delegate { Run(job); });
    }

    // Cancel, dismiss or "clear". Ignored while a burn is running.
    public void Clear()
    {
      lock (gate)
      {
        if (job != null && job.Status == "running") return;
        pickPort = null;
        job = null;
      }
      Raise();
    }

    /// <summary>
    /// Copies the fetched list into page-ready entries. Only boards that are available and whose
    /// chip signature IspChips knows are kept; missing text keys become null and missing or
    /// unreadable numbers become 0. Before the first successful fetch the result is an empty list.
    /// </summary>
    public List<Dictionary<string, object>> BoardsForUi()
    {
      List<Dictionary<string, object>> boards;
      // FetchBoards replaces the list reference and never edits the list, so reading the reference
      // once under the lock and iterating outside it is enough.
      lock (gate) { boards = boardList; }
      var outList = new List<Dictionary<string, object>>();
      if (boards == null) return outList;
      foreach (Dictionary<string, object> b in boards)
      {
        // true.Equals matches only a boxed boolean true; a string "true" or the number 1 counts as
        // not available.
        bool available = true.Equals(b.ContainsKey("available") ? b["available"] : null);
        // A bootloader for a chip this app can't drive isn't offered.
        if (!available || IspChips.BySignature(Str(b, "chip")) == null) continue;
        outList.Add(new Dictionary<string, object>
        {
          { "id", Str(b, "id") },
          { "name", Str(b, "name") },
          { "chipName", Str(b, "chipName") },
          { "hint", Str(b, "hint") },
          { "file", Str(b, "file") },
          { "size", Num(b, "size") },
          { "start", Num(b, "start") },
          { "end", Num(b, "end") },
          { "fuses", b.ContainsKey("fuses") ? b["fuses"] : null }
        });
      }
      return outList;
    }

    /// <summary>
    /// Returns what the pages draw: the job's full state if there is one, otherwise the pick with
    /// any list error, otherwise null for nothing to show. The values are copied under the lock so
    /// a burn step can't change them mid-read.
    /// </summary>
    public Dictionary<string, object> Snapshot()
    {
      lock (gate)
      {
        if (job != null)
        {
          return new Dictionary<string, object>
          {
            { "port", job.Port }, { "board", job.Board }, { "name", job.Name },
            { "status", job.Status }, { "percent", job.Percent }, { "message", job.Message }
          };
        }
        if (pickPort != null)
        {
          return new Dictionary<string, object>
          {
            { "pick", true }, { "port", pickPort }, { "error", listError }
          };
        }
        return null;
      }
    }

    /// <summary>
    /// Returns the message for a refused burn, or null when the burn may start. The checks run in
    /// order: port shape, a detected PC on that port, not a drive, board id shape, then the
    /// server's list.
    /// </summary>
    private string Validate(string port, string board)
    {
      // The message echoes at most 20 characters of the bad value through Clip.
      if (port == null || !PortRx.IsMatch(port)) return "\"" + Clip(port, 20) + "\" isn't a valid port.";
      // detected() is called on every Burn, so a board unplugged since the pick is refused here.
      PcBoard pc = detected().FirstOrDefault(b => b.Port == port.ToUpperInvariant());
      if (pc == null) return "Nothing is plugged into " + port.ToUpperInvariant() + " on this computer.";
      // A drive is not a programmer.
      if (pc.Kind == "drive") return "The drive on " + port + " isn't an ISP programmer.";
      if (board == null || !BoardRx.IsMatch(board)) return "Pick which board's bootloader to burn.";
      lock (gate)
      {
        // With no list fetched yet, this check is skipped and the server's answer to
        // bootloader_data decides instead.
        if (boardList != null &&
            !boardList.Any(b => Str(b, "id") == board && true.Equals(b.ContainsKey("available") ? b["available"] : null)))
        {
          return "The server has no bootloader for that board.";
        }
      }
      return null;
    }

    /// <summary>
    /// Steps a job from fetching the loader data to done, reporting each step through Update. Any
    /// exception ends the job as failed at the percent last reached. UploadException messages are
    /// shown as they are; other exceptions get a generic prefix.
    /// </summary>
    private void Run(BurnState j)
    {
      long startedMs = Clock.Now;
      string what = "Bootloader burn on " + j.Port;
      try
      {
        Update(j, "running", 1, "Fetching the bootloader data...");
        ApiResult fetched = api("bootloader_data", new Dictionary<string, object> { { "board", j.Board } });
        // A non-200 answer shows the server's own error text when the body has one; otherwise it
        // shows the status, e.g. "The server didn't answer (503)."
        if (fetched.Status != 200) throw new UploadException(ServerError(fetched) ?? ("The server didn't answer (" + fetched.Status + ")."));
        var data = json.Deserialize<Dictionary<string, object>>(fetched.Body);
        // A 200 answer still fails unless the body has ok set to the boolean true.
        if (data == null || !(true.Equals(data.ContainsKey("ok") ? data["ok"] : null)))
          throw new UploadException(ServerError(fetched) ?? "The server refused the request.");
        j.Name = Str(data, "name");
        // what becomes the log entry's title and uses the server's name for the board when one was
        // sent.
        what = "Bootloader: " + (j.Name ?? j.Board) + " on " + j.Port;

        // Whoever listens is told while the chip is being programmed, and
        // only then.
        Action<bool> working = Working;
        if (working != null) working(true);
        try
        {
          string installer = Str(data, "installer");
          // A missing installer and "isp" both mean the ISP exchange through Runner.
          if (installer != null && installer != "isp")
          {
            // The server names another installer for this board: the loader
            // is written with that tool instead of the ISP exchange.
            RunExternal(j.Port, installer, data, delegate(IspProgress p) { Progress(j, p); });
          }
          else
          {
            // Runner's returned string is not used; only an exception marks the burn as failed.
            Runner(j.Port, data, delegate(IspProgress p) { Progress(j, p); });
          }
        }
        finally { if (working != null) working(false); }

        // Reached only when the installer step returned without throwing; the elapsed time is
        // logged in milliseconds.
        Update(j, "done", 100, "The " + (j.Name ?? j.Board) + " bootloader is on the chip (fuses set).");
        log("This PC", what, true, (int)(Clock.Now - startedMs), null);
      }
      catch (UploadException ex) { Fail(j, what, startedMs, ex.Message); }
      catch (Exception ex) { Fail(j, what, startedMs, "The burn stopped unexpectedly: " + ex.Message); }
    }

    /// <summary>
    /// Keeps j.Percent so the bar stays where the burn stopped.
    /// </summary>
    private void Fail(BurnState j, string what, long started, string message)
    {
      Update(j, "failed", j.Percent, message);
      log("This PC", what, false, (int)(Clock.Now - started), message);
    }

    private void Progress(BurnState j, IspProgress p)
    {
      Update(j, "running", Percent(p), Describe(p));
    }

    // Stage boundaries, not page counters: erase+program+verify is one bar.
    private static int Percent(IspProgress p)
    {
      // frac is the share of the stage that is done, capped at 1, and 0 when Total is 0. Each
      // stage fills its own band. Writing page 27 of 54 gives frac 0.5 and a bar of 16 + 27 = 43.
      // Verifying 54 of 54 gives 70 + 28 = 98, meeting Locking.
      double frac = p.Total > 0 ? Math.Min(1.0, (double)p.Done / p.Total) : 0;
      switch (p.Stage)
      {
        case IspStage.Connecting: return 2;
        case IspStage.Entering: return 5;
        case IspStage.Erasing: return 8;
        case IspStage.Fuses: return 12 + (int)(4 * frac);
        case IspStage.Writing: return 16 + (int)(54 * frac);
        case IspStage.Verifying: return 70 + (int)(28 * frac);
        case IspStage.Locking: return 98;
        // Any other stage shows 99, so only Run's done step reaches 100.
        default: return 99;
      }
    }

    private static string Describe(IspProgress p)
    {
      switch (p.Stage)
      {
        case IspStage.Connecting: return "Connecting to the programmer...";
        case IspStage.Entering: return "Putting the target into programming mode...";
        case IspStage.Erasing: return "Erasing the chip...";
        case IspStage.Fuses: return "Writing the fuses...";
        // Shows the counts exactly as the progress report gives them, e.g. "Writing page 3 of 54".
        case IspStage.Writing: return "Writing page " + p.Done + " of " + p.Total;
        case IspStage.Verifying: return "Verifying page " + p.Done + " of " + p.Total;
        case IspStage.Locking: return "Setting the lock bits...";
        default: return "Finishing...";
      }
    }

  // Boards the server marks for another installer: their loader image is
  // written with the matching external tool or flasher rather than through
  // the ISP exchange.
  private static void RunExternal(string port, string installer, Dictionary<string, object> data, Action<IspProgress> progress)
  {
    // Every case first reports one Writing step, so the bar jumps to 16 before the tool starts.
    // The case label is the server's installer string, and an unknown string ends in the default's
    // failure.
    switch (installer)
    {
      case "bossac":
        progress(new IspProgress(IspStage.Writing, 0, 1));
        string loader = TempLoaderPath(data, ".bin");
        File.WriteAllBytes(loader, HexToBin(Str(data, "hex")));
        // The write offset is data's start printed in hex, e.g. 8192 becomes "0x2000". The flat
        // image itself begins at the lowest address found in the hex text.
        ToolRun written = ToolRunner.Run(BossacExe(), new List<string>
        {
          "--port=" + port, "-U", "-e", "-w", "-o",
          "0x" + Num(data, "start").ToString("X"), loader, "-R"
        }, 60000, null, null);
        // The temp file is removed before the result is checked, so it is gone whether the tool
        // succeeded or failed.
        TryDelete(loader);
        if (written.TimedOut) throw new UploadException("bossac timed out writing the Selletec loader.");
        if (written.ExitCode != 0) throw new UploadException("bossac didn't write the Selletec loader: " + written.Tail(2));
        break;

      case "uf2":
        // RP2040: the loader goes onto the ROM's UF2 drive.
        progress(new IspProgress(IspStage.Writing, 0, 1));
        // The port is not used in this case; the first drive found receives the image.
        List<string> roms = Uf2Flasher.FindDrives();
        if (roms.Count == 0) throw new UploadException("Hold BOOTSEL and plug the board in - its RPI-RP2 drive didn't show up.");
        byte[] uf2 = HexToUf2(Str(data, "hex"), Uf2.FamilyRp2040);
        Uf2.Validate(uf2, Uf2.FamilyRp2040);
        new Uf2Flasher().Upload(uf2, roms[0], null);
        break;

      case "dfu":
        progress(new IspProgress(IspStage.Writing, 0, 1));
        // Uses the same temp-file pattern as the "bossac" case, but the tool's arguments never
        // include data's start value.
        string dfuImage = TempLoaderPath(data, ".bin");
        File.WriteAllBytes(dfuImage, HexToBin(Str(data, "hex")));
        ToolRun flashed = ToolRunner.Run(DfuUtilExe(), new List<string>
        {
          "--device", "2341:0069,:2341:0369", "-D", dfuImage, "-a", "0", "-Q"
        }, 60000, null, null);
        TryDelete(dfuImage);
        if (flashed.TimedOut) throw new UploadException("dfu-util timed out writing the Selletec loader.");
        if (flashed.ExitCode != 0) throw new UploadException("dfu-util didn't write the Selletec loader: " + flashed.Tail(2));
        break;

      case "stlink":
        progress(new IspProgress(IspStage.Writing, 0, 1));
        string hexFile = TempLoaderPath(data, ".hex");
        // This case writes the hex text itself rather than a flat image, so the tool takes
        // addresses from the records. Backslashes in the path become forward slashes inside the -c
        // command string.
        File.WriteAllText(hexFile, Str(data, "hex"));
        ToolRun programmed = ToolRunner.Run(StLinkExe(), new List<string>
        {
          "-f", "interface/stlink.cfg", "-f", "target/stm32f1x.cfg",
          "-c", "program " + hexFile.Replace("\\", "/") + " verify reset exit 0x08000000"
        }, 60000, null, null);
        TryDelete(hexFile);
        if (programmed.TimedOut) throw new UploadException("ST-Link timed out writing the Selletec loader.");
        if (programmed.ExitCode != 0) throw new UploadException("The ST-Link didn't write the Selletec loader - is the probe connected? " + programmed.Tail(2));
        break;

      case "esptool":
        progress(new IspProgress(IspStage.Writing, 0, 1));
        byte[] image = HexToBin(Str(data, "hex"));
        int offset = Num(data, "start");
        // The link is opened here and disposed when the upload ends or throws. Its byte progress
        // is passed on as Writing progress, so the bar moves through the 16 to 70 band.
        using (var espLink = new PortLink(port, 921600))
        {
          new EspFlasher(espLink).Upload(image, default(EspFlasher.Chip),
            delegate(FlashProgress f) { progress(new IspProgress(IspStage.Writing, f.Done, f.Total)); }, offset);
        }
        break;

      default:
        throw new UploadException(
          "The \"" + installer + "\" installer for this chip isn't wired in this app yet.");
    }
  }

  // The loader image's file in the temp folder, named after the board.
  private static string TempLoaderPath(Dictionary<string, object> data, string ext)
  {
    // Both the temp folder and the candidate path are made absolute before they are compared. A
    // board value that adds a folder, e.g. "a\b", gives the parent temp\mb1-a, which isn't temp,
    // so it is refused.
    string temp = Path.GetFullPath(Path.GetTempPath());
    string path = Path.GetFullPath(Path.Combine(temp, "mb1-" + Str(data, "board") + ext));
    string parent = Path.GetDirectoryName(path);
    // Trailing separators are trimmed from both sides because the temp path ends with one and the
    // directory name does not.
    if (parent == null || !string.Equals(parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                         temp.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                         StringComparison.OrdinalIgnoreCase))
      throw new UploadException("The server sent a board name that can't be used as a file name.");
    return path;
  }

  /// <summary>
  /// Flattens Intel HEX text into one image running from the lowest data address to the end of the
  /// highest record. Only data (00), extended linear address (04) and end-of-file (01) records are
  /// acted on. Other record types and lines not starting with ':' are skipped.
  /// </summary>
  private static byte[] HexToBin(string hex)
  {
    var records = new List<KeyValuePair<uint, byte[]>>();
    uint upperBase = 0;
    uint lo = uint.MaxValue;
    foreach (string line in hex.Split('\n'))
    {
      string ln = line.Trim();
      if (!ln.StartsWith(":")) continue;
      // Fields are read at fixed offsets: the count at 1, the address at 3, the type at 7 and the
      // data from 9. The checksum is never read.
      int n = Convert.ToInt32(ln.Substring(1, 2), 16);
      int type = Convert.ToInt32(ln.Substring(7, 2), 16);
      if (type == 1) break;
      // A type 04 record sets the upper 16 address bits for the data records after it; e.g. 0001
      // followed by a record at 0100 lands at 0x00010100.
      if (type == 4) { upperBase = (uint)(Convert.ToInt32(ln.Substring(9, 4), 16) << 16); continue; }
      if (type != 0) continue;
      uint addr = upperBase + (uint)Convert.ToInt32(ln.Substring(3, 4), 16);
      var data = new byte[n];
      for (int i = 0; i < n; i++) data[i] = (byte)Convert.ToInt32(ln.Substring(9 + i * 2, 2), 16);
      records.Add(new KeyValuePair<uint, byte[]>(addr, data));
      if (addr < lo) lo = addr;
    }
    if (records.Count == 0) throw new UploadException("The loader image is empty.");
    uint hi = 0;
    foreach (var r in records) hi = Math.Max(hi, r.Key + (uint)r.Value.Length);
    // Gaps between records stay 0xFF. For example, 16-byte records at 0x100 and 0x200 give 0x110
    // bytes, with 0x110 to 0x1FF filled.
    var bin = new byte[hi - lo];
    for (int i = 0; i < bin.Length; i++) bin[i] = 0xFF;
    foreach (var r in records) Array.Copy(r.Value, 0, bin, (int)(r.Key - lo), r.Value.Length);
    return bin;
  }

  /// <summary>
  /// Parses the same record types as HexToBin but keeps the records apart. Each record gets its own
  /// blocks with 256-byte payloads instead of being merged into one image.
  /// </summary>
  private static byte[] HexToUf2(string hex, uint family)
  {
    var records = new List<KeyValuePair<uint, byte[]>>();
    uint upperBase = 0;
    foreach (string line in hex.Split('\n'))
    {
      string ln = line.Trim();
      if (!ln.StartsWith(":")) continue;
      int n = Convert.ToInt32(ln.Substring(1, 2), 16);
      int type = Convert.ToInt32(ln.Substring(7, 2), 16);
      if (type == 1) break;
      if (type == 4) { upperBase = (uint)(Convert.ToInt32(ln.Substring(9, 4), 16) << 16); continue; }
      if (type != 0) continue;
      uint addr = upperBase + (uint)Convert.ToInt32(ln.Substring(3, 4), 16);
      var data = new byte[n];
      for (int i = 0; i < n; i++) data[i] = (byte)Convert.ToInt32(ln.Substring(9 + i * 2, 2), 16);
      records.Add(new KeyValuePair<uint, byte[]>(addr, data));
    }
    if (records.Count == 0) throw new UploadException("The loader image is empty.");
    int total = 0;
    // Blocks per record round up: a 16-byte record takes one block and a 300-byte record takes
    // two.
    foreach (var r in records) total += (r.Value.Length + 255) / 256;
    var uf2 = new byte[total * Uf2.BlockSize];
    int idx = 0;
    foreach (var r in records)
      for (int off = 0; off < r.Value.Length; off += 256)
      {
        int o = idx * Uf2.BlockSize;
        int n = Math.Min(256, r.Value.Length - off);
        // Offsets 12 to 28 hold the target address, a payload size of 256, the block index, the
        // block total and the family; the payload starts at 32.
        BitConverter.GetBytes(Uf2.MagicStart0).CopyTo(uf2, o + 0);
        BitConverter.GetBytes(Uf2.MagicStart1).CopyTo(uf2, o + 4);
        BitConverter.GetBytes(Uf2.FlagFamilyId).CopyTo(uf2, o + 8);
        BitConverter.GetBytes(r.Key + (uint)off).CopyTo(uf2, o + 12);
        BitConverter.GetBytes(256u).CopyTo(uf2, o + 16);
        BitConverter.GetBytes((uint)idx).CopyTo(uf2, o + 20);
        BitConverter.GetBytes((uint)total).CopyTo(uf2, o + 24);
        BitConverter.GetBytes(family).CopyTo(uf2, o + 28);
        Array.Copy(r.Value, off, uf2, o + 32, n);
        // A short last chunk is padded with 0xFF to a full 256 bytes, while the size field still
        // says 256.
        for (int k = n; k < 256; k++) uf2[o + 32 + k] = 0xFF;
        BitConverter.GetBytes(Uf2.MagicEnd).CopyTo(uf2, o + 508);
        idx++;
      }
    return uf2;
  }

  private static string BossacExe()
  {
    // Looked for in the app's toolchain folders first; otherwise the bare
    // command name is left for the system to resolve.
    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "selletec", "toolchains");
    // The first toolchains subfolder that holds the executable wins; DfuUtilExe and StLinkExe
    // search the same way.
    if (Directory.Exists(dir))
      foreach (string d in Directory.GetDirectories(dir))
      {
        string exe = Path.Combine(d, "bossac.exe");
        if (File.Exists(exe)) return exe;
      }
    return "bossac";
  }

  private static string DfuUtilExe()
  {
    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "selletec", "toolchains");
    if (Directory.Exists(dir))
      foreach (string d in Directory.GetDirectories(dir))
      {
        string exe = Path.Combine(d, "dfu-util.exe");
        if (File.Exists(exe)) return exe;
      }
    return "dfu-util";
  }

  private static string StLinkExe()
  {
    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "selletec", "toolchains");
    if (Directory.Exists(dir))
      foreach (string d in Directory.GetDirectories(dir))
      {
        // Each toolchain folder is tried with these four names in order before the next folder is
        // searched; if none is found, the bare "openocd" is used.
        foreach (string name in new[] { "bin\\openocd.exe", "openocd.exe", "stlink.exe", "ST-LINK_CLI.exe" })
        {
          string exe = Path.Combine(d, name);
          if (File.Exists(exe)) return exe;
        }
      }
    return "openocd";
  }

    private static void TryDelete(string path)
    {
      // A failed delete is ignored, so cleanup never replaces the tool's own result.
      try { File.Delete(path); } catch { }
    }

    // The actual ISP exchange. The exchange as it went over the cable is
    // traced and, only when the burn fails, saved next to the other burn
    // logs; the 20 most recent are kept.
    private static string RunOnPort(string port, Dictionary<string, object> data, Action<IspProgress> progress)
    {
      // The exchange is collected in memory and reaches disk only through the catch below.
      var trace = new StringWriter();
      trace.WriteLine("ISP burn on " + port + ": board " + Str(data, "board") + " (" + Str(data, "name") + "), " + DateTime.Now.ToString("s"));
      try
      {
        IspChip chip = IspChips.BySignature(Str(data, "chip"));
        if (chip == null) throw new UploadException("The " + (Str(data, "name") ?? "picked board") + "'s chip (" + Str(data, "chipName") + ") isn't one this app can burn a bootloader onto.");
        IspFuses fuses = FusesOf(data);

        // The port is opened at StkIsp.Baud and disposed on return or throw; TraceLink wraps it so
        // the exchange is written to trace.
        using (var link = new PortLink(port, StkIsp.Baud))
        {
          return new StkIsp(new TraceLink(link, trace)).Burn(chip,
            Str(data, "hex"), Str(data, "sha256"), Num(data, "start"), Num(data, "end"), fuses, progress);
        }
      }
      catch (Exception ex)
      {
        trace.WriteLine("FAILED: " + ex.Message);
        SaveTrace(trace.ToString(), port);
        // throw; rethrows the same exception, so Run can still tell an UploadException from other
        // errors.
        throw;
      }
    }

    private static IspFuses FusesOf(Dictionary<string, object> data)
    {
      // The fuses must arrive as a JSON object with all five keys. Any missing or unreadable key
      // fails the burn before the port is opened.
      var f = data.ContainsKey("fuses") ? data["fuses"] as Dictionary<string, object> : null;
      if (f == null) throw new UploadException("The server sent no fuse values.");
      return new IspFuses(Hex(f, "lfuse"), Hex(f, "hfuse"), Hex(f, "efuse"), Hex(f, "lock"), Hex(f, "unlock"));
    }

    private static int Hex(Dictionary<string, object> d, string key)
    {
      object v = d.ContainsKey(key) ? d[key] : null;
      if (v == null) throw new UploadException("The server sent no " + key + " value.");
      string s = Convert.ToString(v);
      int value;
      // Values are always read as hex text without a 0x prefix: "FF" gives 255, "0xFF" is refused,
      // and a JSON number 62 is read as 0x62, which is 98.
      if (!int.TryParse(s, NumberStyles.HexNumber, null, out value))
        throw new UploadException("The server's " + key + " value isn't readable.");
      return value;
    }

    // Named by date, time and port, so a report can say exactly which
    // exchange it's about.
    private static void SaveTrace(string text, string port)
    {
      // Any error while saving is swallowed, so the burn's own failure is what reaches the user.
      try
      {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selletec", "logs");
        Directory.CreateDirectory(dir);
        // Two failures on one port within the same second share a file name, so the later trace
        // replaces the earlier one.
        File.WriteAllText(Path.Combine(dir, "burn-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + port + ".log"), text);
        // Sorted newest first by write time, every file past the 20th is deleted; a file that
        // can't be deleted is left in place.
        foreach (FileInfo old in new DirectoryInfo(dir).GetFiles("burn-*.log")
                                   .OrderByDescending(f => f.LastWriteTimeUtc).Skip(20))
        {
          try { old.Delete(); } catch (Exception) { }
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Fetches the board list on a pool thread. A good list replaces the cache and clears the
    /// error; any failure keeps the old list and sets listError instead.
    /// </summary>
    private void FetchBoards()
    {
      try
      {
        ApiResult r = api("bootloaders", null);
        string fail = null;
        List<Dictionary<string, object>> list = null;
        if (r.Status == 200)
        {
          var obj = json.Deserialize<Dictionary<string, object>>(r.Body);
          var arr = obj != null && obj.ContainsKey("boards") ? obj["boards"] as System.Collections.ArrayList : null;
          // JavaScriptSerializer returns JSON arrays as ArrayList and objects as Dictionary. An
          // entry that isn't an object makes Cast throw, which lands in the catch below.
          if (arr != null) list = arr.Cast<Dictionary<string, object>>().ToList();
        }
        // A 200 answer without a boards array counts as a failed fetch too.
        if (list == null) fail = ServerError(r) ?? "Can't fetch the board list from the server.";
        lock (gate)
        {
          if (list != null) { boardList = list; listAt = DateTime.UtcNow; listError = null; }
          else listError = fail;
        }
        Raise();
      }
      catch (Exception)
      {
        // A list that can't be read (a failed call, or a 200 that isn't the list) is a failed
        // fetch too; on this pool thread it would otherwise end the app.
        lock (gate) listError = "Can't fetch the board list from the server.";
        Raise();
      }
      finally { Interlocked.Exchange(ref fetching, 0); }
    }

    /// <summary>
    /// Sets the three fields together under the lock, so Snapshot never pairs a new status with an
    /// old message. Changed is raised only after the lock is released.
    /// </summary>
    private void Update(BurnState j, string status, int percent, string message)
    {
      lock (gate)
      {
        j.Status = status;
        j.Percent = percent;
        j.Message = message;
      }
      Raise();
    }

    /// <summary>
    /// The handler is copied first, so one removed between the check and the call can't be invoked
    /// as null.
    /// </summary>
    private void Raise() { var h = Changed; if (h != null) h(); }

    /// <summary>
    /// Returns the body's error text, or null for a body that can't be parsed or has no error, so
    /// callers fall back to their own message.
    /// </summary>
    private string ServerError(ApiResult r)
    {
      try
      {
        var obj = json.Deserialize<Dictionary<string, object>>(r.Body);
        return obj != null && obj.ContainsKey("error") ? Convert.ToString(obj["error"]) : null;
      }
      catch { return null; }
    }

    private static string Str(Dictionary<string, object> d, string key)
    {
      // Returns null for a missing key or dictionary; a key whose value is null gives the empty
      // string through Convert.ToString.
      if (d == null || !d.ContainsKey(key)) return null;
      return Convert.ToString(d[key]);
    }

    private static int Num(Dictionary<string, object> d, string key)
    {
      object v = d != null && d.ContainsKey(key) ? d[key] : null;
      int n;
      // Parses decimal only: a missing value, or text such as "0x2000" or "1.5", gives 0.
      return v == null || !int.TryParse(Convert.ToString(v), out n) ? 0 : n;
    }

    private static string Clip(string s, int max)
    {
      if (s == null) return "";
      // Longer input is cut to max characters followed by "...", and null shows as empty.
      return s.Length <= max ? s : s.Substring(0, max) + "...";
    }
  }
}
