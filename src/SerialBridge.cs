using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace BelneLix
{
  /// <summary>
  /// Watches serial ports on behalf of one of the apps connected to the desktop app. These
  /// sinks can also be the desktop app itself, so "watch COM3" works even when the host UI is
  /// the computer you're using.
  /// </summary>
  /// <remarks>
  /// The desktop app opens the port on behalf of a phone and forwards bytes in each direction.
  /// The page asks to watch a port; nothing connects automatically.
  ///
  /// One reader per port. Keep reading until the last app watching that port closes it.
  /// </remarks>
  public class SerialBridge : IDisposable
  {
    /// <summary>
    /// Raised after the set of watched ports, or who holds them, may have changed.
    /// </summary>
    public event Action Changed;

    /// <summary>Bytes from a port for this window's own page, unsealed.</summary>
    public event Action<string, byte[]> UiData;
    public event Action<string, bool, string> UiState;
    public event Action<string, string, byte[]> LocalData;
    public event Action<string, string, bool, string> LocalState;

    public const string Window = "window";
    public const string Studio = "studio";

    /// <summary>
    /// Only these two local sink names are accepted. Any other is ignored.
    /// </summary>
    private static bool IsSink(string sink) { return sink == Window || sink == Studio; }

    private readonly object gate = new object();
    /// <summary>
    /// Keys are stored upper-cased. The comparer ignores case as well.
    /// </summary>
    private readonly Dictionary<string, Watch> watches = new Dictionary<string, Watch>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The largest single write accepted.</summary>
    private const int MaxWrite = 8192;
    /// <summary>
    /// COM followed by one to three digits, so COM3 and COM255 pass but COM1000 does not.
    /// </summary>
    private static readonly Regex PortRx = new Regex(@"^COM\d{1,3}$", RegexOptions.IgnoreCase);

    /// <summary>How the read handle is opened.</summary>
    public Func<string, int, ISerialLink> OpenLink = (port, baud) => new PortLink(port, baud);

    /// <summary>
    /// The room key for a phone, or null if they haven't given one. When both ends have
    /// one, the bytes to and from that phone are sealed.
    /// </summary>
    public Func<string, byte[]> SharedKey;

    private readonly Action<string, Dictionary<string, object>> send;
    private readonly Func<List<PcBoard>> detected;
    private readonly Func<string, bool> portBusy;
    private readonly Action<string, string, bool, int, string> log;

    public SerialBridge(Action<string, Dictionary<string, object>> send, Func<List<PcBoard>> detected, Func<string, bool> portBusy, Action<string, string, bool, int, string> log)
    {
      this.send = send;
      this.detected = detected;
      this.portBusy = portBusy;
      this.log = log;
    }

    /// <summary>Is this port open, so a burn has to be told to leave it alone?</summary>
    public bool IsWatched(string port) { lock (gate) return port != null && watches.ContainsKey(port.ToUpperInvariant()); }

    /// <summary>What the panel shows: each open port, who is sharing it and with what settings.</summary>
    public Dictionary<string, object> Snapshot()
    {
      var o = new Dictionary<string, object>();
      // Reported keys: "phones" is a count, "ui" is the window's share and "studio" is Studio's.
      lock (gate) foreach (var kv in watches) o[kv.Key] = new Dictionary<string, object> {
        { "phones", kv.Value.Phones.Count }, { "ui", kv.Value.Locals.Contains(Window) }, { Studio, kv.Value.Locals.Contains(Studio) }, { "baud", kv.Value.Baud }
      };
      return o;
    }

    /// <summary>Is this sink watching that port?</summary>
    public bool IsWatchedBy(string sink, string port) { lock (gate) { Watch w; return port != null && watches.TryGetValue(port.ToUpperInvariant(), out w) && w.Locals.Contains(sink); } }

    /// <summary>
    /// Stop holding the port, WITHOUT ending the watch, so an upload can use it. The watch
    /// waits until <see cref="ResumeWatch"/> opens the port again. Returns false if the port
    /// wasn't open, so there is nothing to get back.
    /// </summary>
    public bool SuspendWatch(string port)
    {
      lock (gate)
      {
        Watch w;
        if (!watches.TryGetValue((port ?? "").ToUpperInvariant(), out w)) return false;
        // Errors from Dispose are ignored so the pause still takes effect.
        try { if (w.Monitor != null) w.Monitor.Dispose(); } catch (Exception) { }
        // Paused is the flag ResumeWatch checks before reopening.
        w.Monitor = null; w.Paused = true; return true;
      }
    }

    /// <summary>
    /// Re-open the ports <see cref="SuspendWatch"/> gave up, the way they were being watched.
    /// The screens that were open get told whether it worked.
    /// </summary>
    public void ResumeWatch(string port) { ResumeWatch(port, 0); }

    /// <summary>How long after a flash the serial port is expected to be back, tried in turn.</summary>
    public static int[] ResumeRetryMs = { 300, 900, 2000, 4000, 6000 };

    /// <summary>
    /// Retries run one index behind the table: attempt 0 is tried at once, and each failure waits
    /// ResumeRetryMs[attempt] before the next try. With the five delays that makes six tries over
    /// about 13.2 s (300+900+2000+4000+6000 ms) before the watchers are told the port is lost.
    /// </summary>
    private void ResumeWatch(string port, int attempt)
    {
      port = (port ?? "").ToUpperInvariant();
      string error = null;
      List<string> phones, locals;
      Watch w;
      lock (gate)
      {
        // A watch that was closed, or already resumed, during the wait stops the retry chain here.
        if (!watches.TryGetValue(port, out w) || !w.Paused) return;
        try
        {
          var mon = new PortMonitor(port, OpenLink(port, w.Baud), w.Baud, w.Dtr, w.Rts);
          mon.Chunk += data => OnChunk(port, data);
          mon.Died += err => OnDied(port, err);
          w.Monitor = mon; w.Paused = false;
        }
        catch (Exception ex) { error = ex.Message; }
        // The lists are copied under the gate so the notices below can go out without holding it.
        phones = w.Phones.ToList(); locals = w.Locals.ToList();
      }
      if (error != null)
      {
        if (attempt < ResumeRetryMs.Length)
        {
          int wait = ResumeRetryMs[attempt];
          // The wait runs on a pool thread without the gate held, so the caller and other ports
          // are not blocked while the device comes back.
          ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(wait); ResumeWatch(port, attempt + 1); });
        }
        else OnDied(port, "the port didn't come back after the upload: " + error);
        return;
      }
      foreach (var p in phones) State(p, port, true, null, w);
      foreach (var sink in locals) LocalStateNow(sink, port, true, null);
    }

    // ---- phones ---- //

    public void Open(string phoneId, string phoneName, Dictionary<string, object> m) { OpenFor(phoneId, phoneName, m, null); }

    private void OpenFor(string phoneId, string phoneName, Dictionary<string, object> m, string sink)
    {
      string port = (Str(m, "port") ?? "").ToUpperInvariant();
      // A missing or unparsable baud falls back to 115200.
      int baud = Int(m, "baud", 115200);
      // Bool needs a real boxed true, so the string "true" reads as false.
      bool dtr = Bool(m, "dtr"), rts = Bool(m, "rts");
      Action<bool, string, Watch> reply = (open, err, at) =>
      {
        // A null phone means a local sink. A null sink means the window.
        if (phoneId == null) LocalStateNow(sink ?? Window, port, open, err); else State(phoneId, port, open, err, at);
      };
      Watch w; lock (gate) { watches.TryGetValue(port, out w); }
      // This is worked out before validation, so a refused re-open still tells a sink that already
      // holds the port that it is open, along with the current settings.
      bool alreadyHeld = w != null && (phoneId != null ? w.Phones.Contains(phoneId) : w.Locals.Contains(sink ?? Window));

      string problem = CheckPort(port);
      // Accepted speeds run from 300 to 4,000,000 inclusive.
      if (problem == null && (baud < 300 || baud > 4000000)) problem = baud + " baud isn't a speed this app supports.";
      if (problem != null) { reply(alreadyHeld, problem, alreadyHeld ? w : null); return; }

      lock (gate)
      {
        // Looked up again under the gate: another open, or the last close, may have come since.
        watches.TryGetValue(port, out w);
        if (w == null)
        {
          PortMonitor mon;
          try { mon = new PortMonitor(port, OpenLink(port, baud), baud, dtr, rts); }
          catch (Exception ex) { reply(false, ex.Message, null); return; }
          mon.Chunk += data => OnChunk(port, data);
          mon.Died += why => OnDied(port, why);
          w = new Watch { Monitor = mon };
          watches[port] = w;
          if (this.log != null) this.log(phoneName ?? "This PC", "Watching " + port, true, 0, null);
        }
        // A re-open the port refuses adds no share and leaves the settings the port runs with.
        else if (w.Monitor != null)
        {
          try { w.Monitor.Configure(baud, dtr, rts); }
          catch (Exception ex) { reply(alreadyHeld, ex.Message, alreadyHeld ? w : null); return; }
        }
        // Phones is a list, so it is kept free of duplicates by hand. Locals is a set.
        if (phoneId != null && !w.Phones.Contains(phoneId)) w.Phones.Add(phoneId);
        if (phoneId == null) w.Locals.Add((sink ?? Window));
        // Sealing is decided again on every open. It needs the phone to ask for it and a room key
        // to exist for that phone.
        if (phoneId != null) w.Enc[phoneId] = Bool(m, "enc") && SharedKey != null && SharedKey(phoneId) != null;
        // The settings are shared by everyone on the port, so the last open wins for all of them.
        w.Baud = baud; w.Dtr = dtr; w.Rts = rts;
        // A paused watch has no monitor. The new settings are only stored here, and ResumeWatch
        // opens the port with them.
        if (w.Monitor == null) { reply(true, null, w); return; } // watching a port that is off the air - see SuspendWatch
      }
      reply(true, null, w);
      Raise();
    }

    public void Data(string phoneId, Dictionary<string, object> m)
    {
      string port = (Str(m, "port") ?? "").ToUpperInvariant();
      Watch w;
      lock (gate) { watches.TryGetValue(port, out w); }
      if (w == null || !w.Phones.Contains(phoneId)) { State(phoneId, port, false, "That port isn't open - open it first.", null); return; }

      byte[] data;
      // "edata" wins over "data". With neither key, this decodes to zero bytes.
      try { data = Convert.FromBase64String(Str(m, "edata") ?? Str(m, "data") ?? ""); }
      catch (FormatException) { State(phoneId, port, true, "The data wasn't readable.", w); return; }

      if (m.ContainsKey("edata"))
      {
        var k = SharedKey == null ? null : SharedKey(phoneId);
        data = k == null ? null : SerialCrypto.Open(data, k);
        // A null from Open means the key was missing or the seal did not check out. Both get the
        // same reply.
        if (data == null) { State(phoneId, port, true, "The sealed data couldn't be read.", w); return; }
      }
      // The size limit applies after unsealing, so it counts plain bytes.
      if (data.Length > MaxWrite) { State(phoneId, port, true, "One write is at most " + MaxWrite + " bytes.", w); return; }

      // A null monitor means the watch is paused for an upload.
      if (w.Monitor == null) { State(phoneId, port, true, port + " is busy with an upload right now.", w); return; }
      try { w.Monitor.Send(data); }
      catch (Exception ex) { State(phoneId, port, true, ex.Message, w); return; }
    }

    public void Set(string phoneId, Dictionary<string, object> m)
    {
      string port = (Str(m, "port") ?? "").ToUpperInvariant();
      Watch w;
      lock (gate) { watches.TryGetValue(port, out w); }
      if (w == null || !w.Phones.Contains(phoneId)) { State(phoneId, port, false, "That port isn't open - open it first.", null); return; }
      if (w.Monitor == null) { State(phoneId, port, true, port + " is busy with an upload right now.", w); return; }

      // Fields left out of the message keep the port's current values.
      int baud = Int(m, "baud", w.Baud);
      if (baud < 300 || baud > 4000000) { State(phoneId, port, true, baud + " baud isn't a speed this app supports.", w); return; }
      bool dtr = m.ContainsKey("dtr") ? Bool(m, "dtr") : w.Dtr;
      bool rts = m.ContainsKey("rts") ? Bool(m, "rts") : w.Rts;
      try { w.Monitor.Configure(baud, dtr, rts); }
      catch (Exception ex) { State(phoneId, port, true, ex.Message, w); return; }
      // Settings are recorded only after Configure succeeds, so what is stored matches what the
      // port was set to.
      lock (gate) { w.Baud = baud; w.Dtr = dtr; w.Rts = rts; }
      State(phoneId, port, true, null, w);
    }

    public void Close(string phoneId, Dictionary<string, object> m)
    {
      // Passing false means the phone gets a "closed" reply.
      Unwatch(phoneId, (Str(m, "port") ?? "").ToUpperInvariant(), false);
    }

    /// <summary>An app went away - release everything it held, so the port isn't left hung.</summary>
    public void DropPhone(string phoneId)
    {
      List<string> held;
      lock (gate) held = watches.Where(kv => kv.Value.Phones.Contains(phoneId)).Select(kv => kv.Key).ToList();
      // Passing true means nothing is sent to a phone that is gone.
      foreach (var port in held) Unwatch(phoneId, port, true);
    }

    // ---- This PC ---- //

    /// <summary>The pages on this machine, each holding the ports it has open.</summary>
    public void UiOpen(Dictionary<string, object> m) { LocalOpen(Window, m); }
    public void UiSet(Dictionary<string, object> m) { LocalSet(Window, m); }
    public string UiSend(string port, byte[] data) { return LocalSend(Window, port, data); }
    public void UiClose(string port) { LocalClose(Window, port); }

    public void LocalOpen(string sink, Dictionary<string, object> m)
    {
      if (!IsSink(sink)) return;
      // The name is used only in the log line.
      OpenFor(null, sink == Studio ? "Selletec Studio" : "This PC", m, sink);
    }

    public void LocalSet(string sink, Dictionary<string, object> m)
    {
      if (!IsSink(sink)) return;
      string port = (Str(m, "port") ?? "").ToUpperInvariant();
      Watch w;
      lock (gate) { watches.TryGetValue(port, out w); }
      if (w == null || !w.Locals.Contains(sink)) { LocalStateNow(sink, port, false, "That port isn't open - open it first."); return; }
      if (w.Monitor == null) { LocalStateNow(sink, port, true, port + " is busy with an upload right now."); return; }

      int baud = Int(m, "baud", w.Baud);
      if (baud < 300 || baud > 4000000) { LocalStateNow(sink, port, true, baud + " baud isn't a speed this app supports."); return; }
      bool dtr = m.ContainsKey("dtr") ? Bool(m, "dtr") : w.Dtr;
      bool rts = m.ContainsKey("rts") ? Bool(m, "rts") : w.Rts;
      try { w.Monitor.Configure(baud, dtr, rts); }
      catch (Exception ex) { LocalStateNow(sink, port, true, ex.Message); return; }
      lock (gate) { w.Baud = baud; w.Dtr = dtr; w.Rts = rts; }
      LocalStateNow(sink, port, true, null);
    }

    /// <summary>Feed bytes in from this window's text box or Studio's UART terminal. Returns the trouble, or null.</summary>
    public string LocalSend(string sink, string port, byte[] data)
    {
      Watch w; lock (gate) { watches.TryGetValue((port ?? "").ToUpperInvariant(), out w); }
      if (w == null || !w.Locals.Contains(sink)) return "That port isn't open - open it first.";
      // Null data is refused with the same size message.
      if (data == null || data.Length > MaxWrite) return "One write is at most " + MaxWrite + " bytes.";
      if (w.Monitor == null) return port + " is busy with an upload right now.";
      try { w.Monitor.Send(data); return null; }
      catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Let go this sink's share of a port and tell it the port is closed.</summary>
    public void LocalClose(string sink, string port)
    {
      port = (port ?? "").ToUpperInvariant();
      bool mine = false, dropped = false;
      Watch w;
      lock (gate)
      {
        if (watches.TryGetValue(port, out w))
        {
          mine = w.Locals.Remove(sink);
          dropped = w.Phones.Count == 0 && w.Locals.Count == 0;
          // Only the last watcher disposes the monitor. A paused watch has none to dispose.
          if (dropped) { watches.Remove(port); if (w.Monitor != null) w.Monitor.Dispose(); }
        }
      }
      // The window is told "closed" even when it held no share, so its page can reset. Other sinks
      // are told only if they had a share.
      if (w != null && (mine || sink == Window)) LocalStateNow(sink, port, false, null);
      if (dropped) Raise();
    }

    public void DropLocal(string sink)
    {
      List<string> held;
      lock (gate) held = watches.Where(kv => kv.Value.Locals.Contains(sink)).Select(kv => kv.Key).ToList();
      foreach (var port in held) LocalClose(sink, port);
    }

    // ---- watching ---- //

    /// <summary>The trouble a port has that would stop it being watched, or null if it's fine.</summary>
    private string CheckPort(string port)
    {
      if (!PortRx.IsMatch(port ?? "")) return "\"" + port + "\" isn't a serial port this app can watch.";
      // The board list is fetched fresh on each check. The port must match a detected board's name
      // exactly, after upper-casing.
      var board = detected().FirstOrDefault(b => b.Port == port);
      if (board == null) return "Nothing is plugged into " + port + " on this computer.";
      if (board.Kind == "drive") return port + " is a drive in boot mode - it has no serial port.";
      if (portBusy != null && portBusy(port)) return port + " is busy - an upload or burn is using it right now.";
      return null;
    }

    private void Unwatch(string phoneId, string port, bool dropped)
    {
      Watch w;
      bool emptied = false;
      lock (gate)
      {
        if (!watches.TryGetValue(port, out w)) return;
        // Removing a phone that held no share is harmless. It still gets the "closed" reply below.
        w.Phones.Remove(phoneId); w.Enc.Remove(phoneId);
        emptied = w.Phones.Count == 0 && w.Locals.Count == 0;
        if (emptied) { watches.Remove(port); if (w.Monitor != null) w.Monitor.Dispose(); }
      }
      if (emptied && log != null) log("This PC", "Stopped watching " + port, true, 0, null);
      // A phone that went away (dropped) is not sent a reply.
      if (!dropped) State(phoneId, port, false, null);
      // Raised even when the port stays watched by others.
      Raise();
    }

    // ----- from the port ----- //

    /// <summary>
    /// A chunk off the port. Each phone gets it, sealed under its room key when it asked for
    /// that, and the local sinks get it as it is.
    /// </summary>
    private void OnChunk(string port, byte[] data)
    {
      List<string> phones, locals;
      Dictionary<string, bool> seal;
      Watch w;
      // The watchers, and whether each phone is sealed to, are copied under the gate. Sending
      // happens outside it, so a slow sink cannot hold up opens and closes.
      lock (gate) { if (!watches.TryGetValue(port, out w)) return; phones = w.Phones.ToList(); locals = w.Locals.ToList(); seal = new Dictionary<string, bool>(w.Enc); }
      // The plain message is built once and shared by every phone that is not sealed.
      var plain = new Dictionary<string, object> { { "t", "serialData" }, { "port", port }, { "data", Convert.ToBase64String(data) } };
      foreach (var p in phones)
      {
        bool enc; seal.TryGetValue(p, out enc);
        var k = enc && SharedKey != null ? SharedKey(p) : null;
        send(p, k == null ? plain : new Dictionary<string, object> { { "t", "serialData" }, { "port", port }, { "edata", Convert.ToBase64String(SerialCrypto.Seal(data, k)) } });
      }
      foreach (var sink in locals)
      {
        if (sink == Window) { var ev = UiData; if (ev != null) ev(port, data); }
        else { var ev = LocalData; if (ev != null) ev(sink, port, data); }
      }
    }

    /// <summary>The port went away under us. Everyone watching gets to know.</summary>
    private void OnDied(string port, string why)
    {
      Watch w;
      lock (gate)
      {
        if (!watches.TryGetValue(port, out w)) return;
        // Removing the watch before disposing makes a second Died report for the same port return
        // early.
        watches.Remove(port);
        if (w.Monitor != null) w.Monitor.Dispose();
      }
      // The same message object goes to every phone.
      var msg = new Dictionary<string, object> { { "t", "serialState" }, { "port", port }, { "open", false }, { "error", "The connection to " + port + " was lost: " + why } };
      foreach (var p in w.Phones) send(p, msg);
      foreach (var sink in w.Locals.ToList()) LocalStateNow(sink, port, false, "The connection to " + port + " was lost: " + why);
      Raise();
    }

    private void State(string phoneId, string port, bool open, string error, Watch w = null)
    {
      var m = new Dictionary<string, object> { { "t", "serialState" }, { "port", port }, { "open", open } };
      if (error != null) m["error"] = error;
      // Settings and the seal flag are only included when reporting an open port with a known
      // watch.
      if (open && w != null) { m["baud"] = w.Baud; m["dtr"] = w.Dtr; m["rts"] = w.Rts; bool enc; m["enc"] = w.Enc.TryGetValue(phoneId, out enc) && enc; }
      send(phoneId, m);
    }

    private void LocalStateNow(string sink, string port, bool open, string error)
    {
      try
      {
        // Handler exceptions are swallowed so one sink cannot stop the others from being notified.
        if (sink == Window) { var ev = UiState; if (ev != null) ev(port, open, error); }
        else { var ev = LocalState; if (ev != null) ev(sink, port, open, error); }
      }
      catch (Exception) { }
    }

    private void Raise() { var ev = Changed; if (ev != null) ev(); }

    // ---- small helpers ---- //

    private static string Str(Dictionary<string, object> m, string k) { object o; return m.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : null; }
    /// <summary>
    /// The value is parsed from its string form, so "9600" and 9600 both work, while 9600.5 falls
    /// back.
    /// </summary>
    private static int Int(Dictionary<string, object> m, string k, int otherwise) { object o; int v; return m.TryGetValue(k, out o) && o != null && int.TryParse(Convert.ToString(o), out v) ? v : otherwise; }
    /// <summary>
    /// Only a boxed bool true counts. Strings and numbers read as false.
    /// </summary>
    private static bool Bool(Dictionary<string, object> m, string k) { object o; return m.TryGetValue(k, out o) && true.Equals(o); }

    public void Dispose()
    {
      List<Watch> all;
      // The map is emptied under the gate, and the monitors are disposed after the gate is
      // released.
      lock (gate) { all = watches.Values.ToList(); watches.Clear(); }
      foreach (var w in all) if (w.Monitor != null) w.Monitor.Dispose();
    }

    /// <summary>
    /// One per port. It lives while any phone or local sink holds it, or until the port dies.
    /// </summary>
    private class Watch
    {
      public PortMonitor Monitor;
      public int Baud;
      public bool Dtr, Rts, Paused;
      public readonly List<string> Phones = new List<string>();
      public readonly Dictionary<string, bool> Enc = new Dictionary<string, bool>(); // per phone: seal to it
      public readonly HashSet<string> Locals = new HashSet<string>(); // local sinks subscribed here
    }
  }
}
