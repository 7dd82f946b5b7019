using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Management;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Runtime;

namespace BelneLix {
  // The installer repair offer. It only downloads the account's own installer,
  // checks it, and runs it.
  public class InstallerRepair {
    public event Action Changed;

    public enum Phase { Idle, Downloading, Launched, Failed }
    private readonly object gate = new object();
    private readonly ServerLink server;
    private Phase phase = Phase.Idle;
    private string error;
    private int percent;
    private string file;

    public InstallerRepair(ServerLink server) { this.server = server; }
    public Phase State { get { lock (gate) return phase; } }

    public Dictionary<string, object> Snapshot() {
      lock (gate) {
        return new Dictionary<string, object> {
          { "phase", phase.ToString().ToLowerInvariant() },
          { "percent", percent }, { "error", error }, { "file", file } };
      }
    }

    public void Start(UpdateOffer offer) {
      if (offer == null) return;
      lock (gate) {
        // A download in progress or an installer already started ignores further offers. Only Idle
        // or Failed can start again, and starting clears the last error and file.
        if (phase == Phase.Downloading || phase == Phase.Launched) return;
        phase = Phase.Downloading; percent = 0; error = null; file = null;
      }
      Raise();
      ThreadPool.QueueUserWorkItem(_ => Run(offer));
    }

    private void Run(UpdateOffer offer) {
      try {
        Directory.CreateDirectory(Updater.Dir);
        var dest = Path.Combine(Updater.Dir, "setup-" + offer.VersionCode + ".exe");
        var why = server.DownloadTo(offer.Url, dest, p => {
          // Progress is reported from the pool thread, so Changed handlers run off the UI thread.
          lock (gate) percent = p;
          Raise();
        });
        if (why != null) { Fail(why); return; }

        // A file that fails the checksum is deleted, so a later attempt cannot run it.
        if (UpdatePackage.Sha256File(dest) != offer.Sha256) {
          File.Delete(dest);
          Fail("The downloaded installer didn't match its checksum, so it was not run. Try again.");
          return;
        }
        // Refuse anything that isn't a Windows program. The checksum was taken
        // at the source, so this is not the defence against a tampered offer —
        // it is what stops a download gone wrong from being run at all.
        using (var f = File.OpenRead(dest)) {
          // A file shorter than two bytes reads -1 here and is refused.
          int a = f.ReadByte(), b = f.ReadByte();
          if (a != 0x4D || b != 0x5A) {
            File.Delete(dest);
            Fail("The downloaded file is not a Windows program, so it was not run.");
            return;
          }
        }
        Process.Start(new ProcessStartInfo(dest) { UseShellExecute = true });
        // Launched is recorded only after the process starts. If the start throws, the catch
        // reports Failed instead.
        lock (gate) { phase = Phase.Launched; percent = 100; file = dest; }
        Raise();
      } catch (Exception e) {
        Fail("The installer could not be started: " + e.Message);
      }
    }

    private void Fail(string why) {
      lock (gate) { phase = Phase.Failed; error = why; }
      Raise();
    }
    private void Raise() { var h = Changed; if (h != null) h(); }
  }

  // Asks the account owner before anything is written to their device. A
  // thread that uploads without asking turns the account into a way to brick
  // a board: this is the boundary that decides which phone may drive the PC.
  public class UploadConfirmDialog : Form {
	    private readonly FlashRequest req;
	    private readonly Label countdown = new Label();
	    /// <summary>
	    /// Ticks every 400 ms, so the seconds shown never lag by a full second.
	    /// </summary>
	    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 400 };
	    private readonly DateTime deadline;
    private UploadConfirmDialog(FlashRequest req, int seconds) {
      this.req = req;
      deadline = DateTime.UtcNow.AddSeconds(seconds);
      Text = "Selletec - upload to a board";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      // A confirmation nobody can get to is a dialog that flashes and hangs,
      // which is how a desktop can end up "already being asked for a flash".
	      ShowInTaskbar = true;
	      TopMost = true;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new System.Drawing.Size(470, 214);
      BackColor = System.Drawing.Color.FromArgb(20, 25, 32);
      ForeColor = System.Drawing.Color.FromArgb(231, 235, 241);
      Font = new System.Drawing.Font("Segoe UI", 10f);

      string what = string.IsNullOrEmpty(req.Project) ? "a program" : "“" + req.Project + "”";
      var title = new Label { Text = "Upload to the board on this PC?",
        Font = new System.Drawing.Font("Segoe UI", 13f, System.Drawing.FontStyle.Bold),
        Left = 20, Top = 16, Width = 430, Height = 28 };
      var body = new Label { Text = req.PhoneName + " wants to upload " + what +
          " to the " + req.Board.Name + " on " + req.Port + ".\r\n\r\nThis replaces the program that is on the board.",
        Left = 20, Top = 52, Width = 430, Height = 76, ForeColor = System.Drawing.Color.FromArgb(190, 200, 214) };
      countdown.Left = 20; countdown.Top = 132; countdown.Width = 430; countdown.Height = 22;
      countdown.ForeColor = System.Drawing.Color.FromArgb(140, 150, 165);
      countdown.Font = new System.Drawing.Font("Segoe UI", 9f);

      var ok = new Button { Text = "Upload", DialogResult = DialogResult.Yes,
        Left = 250, Top = 164, Width = 96, Height = 34,
        FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(122, 180, 255),
        ForeColor = System.Drawing.Color.FromArgb(15, 26, 43) };
      var no = new Button { Text = "Cancel", DialogResult = DialogResult.No,
        Left = 354, Top = 164, Width = 96, Height = 34,
        FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(37, 45, 56),
        ForeColor = System.Drawing.Color.FromArgb(231, 235, 241) };
      ok.FlatAppearance.BorderSize = 0; no.FlatAppearance.BorderSize = 0;

      // Enter cancels, and the Cancel button gets focus on Shown, so a stray keypress never
      // uploads.
      AcceptButton = no; CancelButton = no;
	      Controls.AddRange(new Control[] { title, body, countdown, ok, no });

      timer.Tick += (s, a) => {
        // Abort, a timeout and closing the window all differ from Yes, so Ask returns false for
        // each. Only the Upload button answers true.
        if (req.Cancelled) { DialogResult = DialogResult.Abort; return; }
        // Rounding up shows 0.3 s left as 1 s. The dialog closes only once the deadline has
        // passed.
        int left = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalSeconds);
        if (left <= 0) { DialogResult = DialogResult.No; return; }
        countdown.Text = "Cancels itself in " + left + " s if nobody answers.";
      };
	      Shown += (s, a) => { Activate(); no.Focus(); };
	      timer.Start();
    }

    protected override void Dispose(bool disposing) {
      // A Windows Forms timer is not a control on the form, so it is disposed here.
      if (disposing) timer.Dispose();
      base.Dispose(disposing);
    }

    public static bool Ask(FlashRequest req, int seconds) {
      using (var d = new UploadConfirmDialog(req, seconds))
        return d.ShowDialog() == DialogResult.Yes;
    }
  }

// Serves the boards on this PC to phones that reach it over the internet.
//
// The desktop long-polls the server for serial sessions rather than listening
// for them, because by the time a session exists the request is sitting on a
// server: there is nothing to listen to. Claiming a session is what ties it to
// one desktop.
//
// This thread is independent of the LAN bridge - a desktop with LAN sign-in
// off still serves a board to a phone that is on the internet.
public class WanSerial : IDisposable {
  public event Action Changed;

  public int PollSeconds = 15;
  public int BoardsSeconds = 30;
  // How long buffered-up serial bytes sit before they leave, so one sketch's
  // burst of output is one request rather than thirty.
  public TimeSpan IoEvery = TimeSpan.FromSeconds(5);

  // How the port is opened is a seam: production uses a real SerialPort, and a
  // test substitutes one so what happens over the internet can be asserted
  // without a board.
  public Func<string, int, ISerialLink> OpenLink = delegate(string port, int baud) {
    return new PortLink(port, baud);
  };

  private readonly Func<string, Dictionary<string, object>, ApiResult> api;
  private readonly Func<bool> unlocked;
  private readonly Func<List<PcBoard>> detected;
  private readonly Func<string, bool> portBusy;
  private readonly Func<string, byte[]> lanKey;
  private readonly Action<string, string, bool, int, string> log;
  private readonly Thread worker;
  private readonly JavaScriptSerializer json = new JavaScriptSerializer();
  private readonly object gate = new object();
  private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
  private DateTime nextPoll = DateTime.MinValue, nextBoards = DateTime.MinValue;
  private volatile bool stopping;

  public WanSerial(Func<string, Dictionary<string, object>, ApiResult> api, Func<bool> unlocked,
      Func<List<PcBoard>> detected, Func<string, bool> portBusy, Func<string, byte[]> lanKey,
      Action<string, string, bool, int, string> log) {
    this.api = api;
    this.unlocked = unlocked;
    this.detected = detected;
    this.portBusy = portBusy;
    this.lanKey = lanKey;
    this.log = log;
    worker = new Thread(Loop) { IsBackground = true, Name = "wan-serial" };
  }

  public void Start() { worker.Start(); }

  private void Loop() {
    while (!stopping) {
      // Any exception ends only this pass, so one bad response cannot stop the thread.
      try { Step(); } catch { }
      // About one step a second; the poll and the boards upload keep their
      // own cadence inside Step.
      for (int i = 0; i < 10 && !stopping; i++) Thread.Sleep(100);
    }
  }

  // One pass. Public so a test can drive it.
  public void Step() {
    // While locked, nothing is polled and open sessions move no bytes.
    if (stopping || !unlocked.Invoke()) return;

    var now = DateTime.UtcNow;
    if (now >= nextBoards) {
      nextBoards = now.AddSeconds(BoardsSeconds);
      // Drives are left out and at most 10 boards are reported.
      var list = detected.Invoke().Where(b => b.Kind != "drive").Take(10)
        .Select(b => (object)new Dictionary<string, object> {
          { "port", b.Port }, { "name", b.Name }, { "boardId", b.BoardId } }).ToList();
      var ups = api.Invoke("boards",
        new Dictionary<string, object> { { "boards", list } });
      // The server could not be reached - skip the rest of this pass.
      if (ups.Status == 0) return;
    }

    if (now >= nextPoll) {
      nextPoll = now.AddSeconds(PollSeconds);
      var r = api.Invoke("serial_sessions", null);
      if (r.Status == 200) {
        foreach (var s in ListOf(r.Body, "sessions")) Take(s);
      }
    }

    Session[] all;
    lock (gate) all = sessions.Values.ToArray();
    foreach (var s in all) {
      if (s.Dead) { End(s, "The port was lost."); continue; }
      if (now < s.NextIo) continue;
      s.NextIo = now + IoEvery;
      Io(s);
    }
  }

  // One session the phone has claimed: write down the port, then move bytes.
  private void Take(Dictionary<string, object> s) {
    string reference = Str(s, "reference"), port = Str(s, "port");
    if (reference == "" || port == "") return;
    string phone = Str(s, "from");

    // Sessions already on this port get their pending bytes moved first.
    Session[] taken;
    lock (gate) taken = sessions.Values
      .Where(x => string.Equals(x.Port, port, StringComparison.OrdinalIgnoreCase)).ToArray();
    foreach (var x in taken) Io(x);

    string refuse = null;
    // The port is checked against the list given before the claim. Baud and every setting below
    // come from the claimed session instead.
    if (detected.Invoke().All(b => !string.Equals(b.Port, port, StringComparison.OrdinalIgnoreCase)))
      refuse = "That port isn't there any more.";
    else if (portBusy.Invoke(port))
      refuse = "That port is busy with an upload.";
    if (refuse == null && IsWatched(port))
      refuse = "That port is already being watched.";

    // Claim regardless: a port that is busy, or already being watched from
    // this desktop, still has someone pending on it, and a flat answer has to
    // reach them rather than leaving their fetch to time out.
    var claim = api.Invoke("serial_claim",
      new Dictionary<string, object> { { "reference", reference } });
    if (claim.Status != 200) return;
    var j = Obj(claim.Body, "session");
    if (j == null) return;

    port = Str(j, "port");
    // Anything outside 300 to 4000000 is refused after the claim, so the phone is told why. A
    // missing baud is 115200.
    int baud = Int(j, "baud", 115200);
    // Refused answers on the session rather than in a fetch error: a phone
    // that has already gone to connect then sees why.
    if (refuse != null || baud < 300 || baud > 4000000) {
      api.Invoke("serial_close", new Dictionary<string, object> {
        { "reference", reference },
        { "message", refuse ?? "That baud rate isn't supported." } });
      return;
    }
    var key = SessionKey(j);
    if (key == null) {
      api.Invoke("serial_close", new Dictionary<string, object> {
        { "reference", reference }, { "message", "The session key couldn't be read." } });
      return;
    }

    ISerialLink link;
    try { link = OpenLink(port, baud); } catch (Exception e) {
      api.Invoke("serial_close", new Dictionary<string, object> {
        { "reference", reference }, { "message", "Couldn't open " + port + ": " + e.Message } });
      return;
    }

    var sess = new Session { Ref = reference, Port = port, PhoneName = phone,
      Key = key, Baud = baud, Dtr = Bool(j, "dtr"), Rts = Bool(j, "rts") };
    try {
      sess.Monitor = new PortMonitor(port, link, baud, sess.Dtr, sess.Rts);
    } catch (Exception e) {
      // The link is disposed here because no session owns it yet.
      var disp = link as IDisposable;
      if (disp != null) disp.Dispose();
      api.Invoke("serial_close", new Dictionary<string, object> {
        { "reference", reference }, { "message", "Couldn't open " + port + ": " + e.Message } });
      return;
    }
    // The reader thread pushes out of the box, so sealing has to happen there.
    sess.Monitor.Chunk += delegate(byte[] data) { Enqueue(sess, data); };
    // Death is only flagged here on the reader thread. The session is ended on the worker in Step,
    // where the server calls are made.
    sess.Monitor.Died += delegate(string _) { sess.Dead = true; };
    lock (gate) sessions[reference] = sess;
    log("Serial", "watched " + port + " over the internet for " +
      (phone == "" ? "a phone" : phone), true, 0, "open");
    var h = Changed; if (h != null) h();
  }

  // The key the phone sealed this session under. When it arrives sealed, it is
  // opened under the LAN shared key, which is why this end needs that key at
  // all; otherwise it is carried as base64 of 32 bytes.
  private byte[] SessionKey(Dictionary<string, object> j) {
    string blob = Str(j, "key");
    // A sealed key with no LAN shared key for that phone is unreadable, and the session is closed.
    if (Str(j, "keyMode") == "sealed") {
      var shared = lanKey == null ? null : lanKey(Str(j, "phoneId"));
      if (shared == null) return null;
      byte[] box;
      try { box = Convert.FromBase64String(blob); } catch { return null; }
      return SerialCrypto.Open(box, shared);
    }
    try {
      var k = Convert.FromBase64String(blob);
      // A plain key is accepted only when it decodes to exactly 32 bytes.
      return k.Length == 32 ? k : null;
    } catch { return null; }
  }

  // Bytes off the port, sealed and numbered, waiting for the next Io.
  private void Enqueue(Session s, byte[] data) {
    // The sequence number is taken inside the same lock as the enqueue, so numbers in the queue
    // always rise in queue order. Requeue can then restore that order.
    lock (s.Outbound) s.Outbound.Enqueue(
      new KeyValuePair<int, byte[]>(s.DownSeq++, SerialCrypto.Seal(data, s.Key)));
  }

  // A request that went nowhere cannot keep bytes off the port: they would
  // arrive out of order when the next one lands. Their groups go back to the
  // head of the queue, ahead of anything that arrived since.
  private static void Requeue(Session s, List<KeyValuePair<int, byte[]>> taken, int from) {
    if (from >= taken.Count) return;
    lock (s.Outbound) {
      var later = s.Outbound.ToArray();
      s.Outbound.Clear();
      for (int i = from; i < taken.Count; i++) s.Outbound.Enqueue(taken[i]);
      foreach (var g in later) s.Outbound.Enqueue(g);
    }
  }

  // One request: what the port has had since, and every group the phone sent.
  private void Io(Session s) {
    var take = new List<KeyValuePair<int, byte[]>>();
    lock (s.Outbound)
      while (s.Outbound.Count > 0 && take.Count < 12) take.Add(s.Outbound.Dequeue());

    var body = new Dictionary<string, object> { { "reference", s.Ref }, { "ack", s.UpAck } };
    if (take.Count > 0)
      body["push"] = take.Select(b => (object)new Dictionary<string, object> {
        { "seq", b.Key }, { "blob", Convert.ToBase64String(b.Value) } }).ToList();

    var r = api.Invoke("serial_io", body);
    // Any status other than 200 or 404, including 0 for an unreachable server, keeps every taken
    // group for the next request.
    if (r.Status != 200 && r.Status != 404) { Requeue(s, take, 0); return; }
    if (r.Status == 404) { End(s, null); return; }

    var j = json.Deserialize<Dictionary<string, object>>(r.Body);
    string status = Str(j, "status");
    if (status != "open") {
      // The groups go back before End so nothing is lost from the queue while the session is torn
      // down.
      Requeue(s, take, 0);
      End(s, Str(j, "message"));
      return;
    }
    // What the server holds is what it took, not what was asked for.
    Requeue(s, take, Int(j, "stored", take.Count));

    int baud = Int(j, "baud", s.Baud);
    bool dtr = Bool(j, "dtr"), rts = Bool(j, "rts");
    if (baud != s.Baud || dtr != s.Dtr || rts != s.Rts) {
      // The stored settings change only once Configure succeeds. A failed reconfigure therefore
      // still differs from the server's values and is retried on the next Io.
      try { s.Monitor.Configure(baud, dtr, rts); s.Baud = baud; s.Dtr = dtr; s.Rts = rts; }
      catch (Exception e) { log("Serial", "reconfigure " + s.Port, false, 0, e.Message); }
    }

    foreach (var p in ListOf(r.Body, "chunks")) {
      int seq = Int(p, "seq", -1);
      byte[] box; try { box = Convert.FromBase64String(Str(p, "blob")); } catch { continue; }
      var data = SerialCrypto.Open(box, s.Key);
      // UpAck starts at -1, so the first group, 0, is accepted. A missing seq reads as -1 and is
      // always dropped. A repeated or older seq is skipped, so a group sent again is written to
      // the port only once.
      if (data == null || seq <= s.UpAck) continue;
      // UpAck moves only after a successful write. A group that fails to open or to send never
      // advances it.
      try { s.Monitor.Send(data); s.UpAck = seq; }
      catch { End(s, "Couldn't write to " + s.Port + "."); return; }
    }
  }

  private void End(Session s, string message) {
    Session rec;
    // Removing the session under the lock makes End run once per session. A second call, such as a
    // dead port met again in Step, returns before closing or logging twice.
    lock (gate) { if (!sessions.TryGetValue(s.Ref, out rec)) return; sessions.Remove(s.Ref); }
    // The monitor is disposed outside the lock, so the reader thread's callbacks never wait on
    // gate while it stops.
    if (rec.Monitor != null) rec.Monitor.Dispose();
    var body = new Dictionary<string, object> { { "reference", s.Ref } };
    if (message != null) body["message"] = message;
    api.Invoke("serial_close", body);
    log("Serial", "internet watch of " + s.Port + " ended" +
      (message == null ? "" : " - " + message), message == null, 0, "");
    var h = Changed; if (h != null) h();
  }

  public bool IsWatched(string port) {
    lock (gate) return sessions.Values.Any(
      s => string.Equals(s.Port, port, StringComparison.OrdinalIgnoreCase));
  }

  // Closing the desktop stops the loop and releases every port.
  public void Dispose() {
    // Set first so a Step already running returns at its next check.
    stopping = true;
    Session[] all;
    lock (gate) { all = sessions.Values.ToArray(); sessions.Clear(); }
    foreach (var s in all)
      if (s.Monitor != null) s.Monitor.Dispose();
  }

  private class Session {
    public string Ref, Port, PhoneName;
    public PortMonitor Monitor;
    public byte[] Key;
    public readonly Queue<KeyValuePair<int, byte[]>> Outbound = new Queue<KeyValuePair<int, byte[]>>();
    public int DownSeq, UpAck = -1, Baud;
    public bool Dtr, Rts;
    public DateTime NextIo = DateTime.MinValue;
    public volatile bool Dead;
  }

  private static string Str(Dictionary<string, object> d, string k) {
    object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) ?? "" : "";
  }
  private static int Int(Dictionary<string, object> d, string k, int def) {
    object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
    try { return Convert.ToInt32(v); } catch { return def; }
  }
  private static bool Bool(Dictionary<string, object> d, string k) {
    object v; return d != null && d.TryGetValue(k, out v) && Equals(v, true);
  }
  private Dictionary<string, object> Obj(string body, string key) {
    try { var j = json.Deserialize<Dictionary<string, object>>(body);
      object v; return j != null && j.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
    } catch { return null; }
  }
  private List<Dictionary<string, object>> ListOf(string body, string key) {
    var result = new List<Dictionary<string, object>>();
    try {
      var j = json.Deserialize<Dictionary<string, object>>(body);
      object v;
      var list = j != null && j.TryGetValue(key, out v) ? v as IEnumerable : null;
      if (list != null) foreach (var e in list) { var d = e as Dictionary<string, object>; if (d != null) result.Add(d); }
    } catch { }
    return result;
  }
}
}
