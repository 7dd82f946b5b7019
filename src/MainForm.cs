/*
 * Main desktop window and tray icon for the app. The constructor builds the settings, server link,
 * phone hub, updater and installer repair once, wires their change events through OnUi onto the
 * window thread, and starts them on the first Load, which can happen without the window ever being
 * shown. Each Show method re-reads state from those parts and rebuilds its tab's controls, keeping
 * the user's current selection. Closing the window only hides it; Quit closes the studio window,
 * disposes the hub, stops the server and exits. Commands from the pipe are routed through
 * HandOver.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using QRCoder;

namespace BelneLix
{
    // The desktop window and its tray icon. It owns the settings, the link to
    // the server and the phone hub for as long as the app runs; closing the
    // window only hides it, Quit ends the app. Every event from the parts below
    // arrives on their own threads and is marshalled here before it is shown.
    public class MainForm : Form
    {
        /// <summary>
        /// Dark palette shared by the window, tab pages and the Btn, Combo and List helpers below.
        /// </summary>
        static readonly Color Back = Color.FromArgb(20, 25, 32);
        static readonly Color Panel = Color.FromArgb(37, 45, 56);
        static readonly Color Fore = Color.FromArgb(231, 235, 241);
        static readonly Color Dim = Color.FromArgb(140, 150, 165);
        static readonly Color Accent = Color.FromArgb(122, 180, 255);

        readonly Settings settings;
        readonly ServerLink server;
        readonly PhoneHub hub;
        readonly Updater updater;
        readonly InstallerRepair installer;
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Drawn once and reused for the window, the tray and the studio window.
        /// </summary>
        readonly Icon icon = DrawIcon();
        /// <summary>
        /// Set from the constructor's tray flag and read by SetVisibleCore on the first show.
        /// </summary>
        readonly bool startHidden;
        /// <summary>
        /// At most one studio window; its FormClosed handler resets this to null.
        /// </summary>
        StudioForm studio;
        /// <summary>
        /// quitting makes OnUi drop callbacks and lets OnFormClosing really close; started keeps
        /// the Load handler to a single run.
        /// </summary>
        bool quitting, started;
        /// <summary>
        /// Taken from the updater once, at the first Load, then shown on Home on every refresh.
        /// </summary>
        string lastFailure;

        // Home: server state, notice, maintenance, versions, updates.
        readonly Label status = new Label();
        readonly Label notice = new Label();
        readonly Button dismiss = Btn("Dismiss");
        readonly Label updateText = new Label();
        readonly Button updateNow = Btn("Update now");
        readonly Button repair = Btn("Repair install");
        // Phones: pairing, the paired list, who is connected and what they did.
        readonly TabPage phonesPage = new TabPage("Phones");
        readonly Label pairText = new Label();
        /// <summary>
        /// Read-only, so the link can be selected and copied but not edited.
        /// </summary>
        readonly TextBox pairLink = new TextBox();
        readonly PictureBox qr = new PictureBox();
        readonly Button pair = Btn("Pair a phone");
        /// <summary>
        /// Each row's Tag holds its PairedPhone, which SelectedPhone reads back.
        /// </summary>
        readonly ListView phones = List("Phone", "Paired", "Trusted uploads");
        readonly Button trust = Btn("Trust uploads on/off");
        readonly Button forget = Btn("Forget");
        readonly ListView connected = List("Connected", "Address", "Since");
        readonly ListView activity = List("Time", "Phone", "What", "Result");
        // Programmers: bootloaders through an ArduinoISP.
        readonly TabPage ispPage = new TabPage("Programmers");
        /// <summary>
        /// Editable drop-downs, so a port that isn't listed can still be typed in.
        /// </summary>
        readonly ComboBox ispPort = Combo();
        readonly ComboBox ispBoard = Combo();
        readonly Button ispPick = Btn("Use this programmer");
        readonly Button ispBurn = Btn("Burn bootloader");
        readonly Button ispClear = Btn("Clear");
        readonly Label ispState = new Label();
        // Serial monitor.
        readonly TabPage serialPage = new TabPage("Serial");
        readonly ComboBox serialPort = Combo();
        /// <summary>
        /// Free text; SerialFields parses it and falls back when it isn't a number.
        /// </summary>
        readonly ComboBox baud = Combo();
        readonly CheckBox dtr = new CheckBox { Text = "DTR", Checked = true, AutoSize = true };
        readonly CheckBox rts = new CheckBox { Text = "RTS", Checked = true, AutoSize = true };
        readonly Button serialOpen = Btn("Open");
        readonly Button serialClose = Btn("Close");
        readonly TextBox serialLine = new TextBox();
        readonly Button serialSend = Btn("Send");
        /// <summary>
        /// Output pane for the serial monitor; UiData appends decoded bytes to it.
        /// </summary>
        readonly TextBox serialOut = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Panel, ForeColor = Fore };
        readonly Label serialState = new Label();
        // Settings.
        readonly TextBox serverUrl = new TextBox();
        readonly Button testServer = Btn("Test");
        /// <summary>
        /// Stays disabled until a test of the exact text in serverUrl passes.
        /// </summary>
        readonly Button changeServer = Btn("Change");
        readonly Label serverTest = new Label();
        readonly TextBox toolPaths = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };
        readonly Button saveTools = Btn("Save tool paths");
        readonly CheckBox plainSerial = new CheckBox { Text = "Plain serial to phones (no LAN encryption)", AutoSize = true };
        readonly CheckBox crashReports = new CheckBox { Text = "Send crash reports to Selletec", AutoSize = true };
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };

        /// <summary>
        /// The tray parameter shadows the tray field, so the field has to be reached as this.tray
        /// inside the constructor.
        /// </summary>
        public MainForm(bool tray, bool studio)
        {
            startHidden = tray;
            Text = "Selletec";
            Icon = icon;
            BackColor = Back;
            ForeColor = Fore;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(820, 560);
            StartPosition = FormStartPosition.CenterScreen;

            // Loaded once here and shared with every part created below.
            settings = Settings.Load();
            // One copy of the settings, so the crash dialog's answer isn't saved over.
            CrashReporter.Settings = settings;
            server = new ServerLink(settings);
            hub = new PhoneHub(settings, server);
            updater = new Updater(server);
            installer = new InstallerRepair(server);
            // The flash manager asks and tells on pool threads; the dialog and the
            // balloon belong to this window's thread.
            hub.Flash.AskUser = req => (bool)Invoke(new Func<bool>(() => UploadConfirmDialog.Ask(req, FlashManager.ConfirmSeconds)));
            // BeginInvoke through OnUi, so the caller doesn't wait for the balloon.
            hub.Flash.Tell = (title, text) => OnUi(() => this.tray.ShowBalloonTip(5000, title, text, ToolTipIcon.Info));

            BuildPages();
            BuildTray();

            server.Changed += () => OnUi(ShowAll);
            server.Admin.Changed += () => OnUi(ShowAll);
            hub.Changed += () => OnUi(ShowPhones);
            hub.Flash.Changed += () => OnUi(ShowPhones);
            hub.Isp.Changed += () => OnUi(ShowIsp);
            hub.Boards.Changed += () => OnUi(ShowPorts);
            hub.Serial.Changed += () => OnUi(ShowSerial);
            // "\r\n" is first collapsed to "\n" and then every "\n" is expanded, so "a\r\nb\n"
            // becomes "a\r\nb\r\n" with no doubled carriage returns; the TextBox needs CRLF to
            // break lines.
            hub.Serial.UiData += (port, data) => OnUi(() => serialOut.AppendText(Encoding.UTF8.GetString(data).Replace("\r\n", "\n").Replace("\n", "\r\n")));
            hub.Serial.UiState += (port, open, message) => OnUi(() =>
                serialState.Text = port + (open ? " open" : " closed") + (message == null ? "" : ": " + message));
            updater.Changed += () => OnUi(ShowHome);
            // The app quits only if LaunchScript reports that the script started; otherwise it
            // keeps running.
            updater.ReadyToRestart += () => OnUi(() => { if (updater.LaunchScript()) Quit(); });
            installer.Changed += () => OnUi(ShowHome);

            // Load runs twice after a --tray start: SetVisibleCore raises it, then the first Show.
            Load += (s, e) =>
            {
                // Guards against the second Load described above, so nothing is started twice.
                if (started) return;
                started = true;
                lastFailure = Updater.TakeLastFailure();
                server.Start();
                hub.Start();
                // Pipe commands arrive on the pipe's own thread and are handled in OnPipe.
                StudioPipe.Listen(OnPipe);
                ShowAll();
                // Only the ports' own changes redraw the serial line after this, so a
                // trouble shown there isn't wiped by the next check-in.
                ShowSerial();
                // Set from the constructor's studio flag, so the studio window opens after
                // everything above has started.
                if (studio) OpenStudio();
            };
        }

        /// <summary>
        /// Lays out every tab with fixed pixel bounds on the 820 by 560 client area and wires each
        /// control to the hub, server, updater or settings.
        /// </summary>
        void BuildPages()
        {
            var home = new TabPage("Home");
            status.SetBounds(16, 14, 760, 72);
            notice.SetBounds(16, 94, 640, 60);
            dismiss.SetBounds(670, 94, 110, 32);
            updateText.SetBounds(16, 164, 640, 60);
            updateNow.SetBounds(670, 164, 110, 32);
            repair.SetBounds(670, 204, 110, 32);
            // Stores the current notice's Id, so ShowHome hides it until a notice with a different
            // Id arrives.
            dismiss.Click += (s, e) => { var n = server.Admin.Notice; if (n != null) { settings.DismissedNotice = n.Id; settings.Save(); } ShowHome(); };
            updateNow.Click += (s, e) => updater.Start(server.Admin.Update);
            repair.Click += (s, e) => installer.Start(server.Admin.Installer);
            home.Controls.AddRange(new Control[] { status, notice, dismiss, updateText, updateNow, repair });

            pairText.SetBounds(16, 12, 560, 40);
            pair.SetBounds(600, 12, 180, 32);
            pairLink.SetBounds(16, 56, 560, 26);
            pairLink.ReadOnly = true;
            qr.SetBounds(600, 52, 180, 180);
            qr.SizeMode = PictureBoxSizeMode.Zoom;
            phones.SetBounds(16, 90, 560, 110);
            trust.SetBounds(16, 204, 180, 30);
            forget.SetBounds(204, 204, 100, 30);
            connected.SetBounds(16, 240, 370, 200);
            activity.SetBounds(396, 240, 384, 200);
            pair.Click += (s, e) => NewPairing();
            trust.Click += (s, e) => { var p = SelectedPhone(); if (p != null) hub.SetTrust(p.Id, !p.TrustUploads); };
            forget.Click += (s, e) => { var p = SelectedPhone(); if (p != null) hub.Forget(p.Id); };
            phonesPage.Controls.AddRange(new Control[] { pairText, pair, pairLink, qr, phones, trust, forget, connected, activity });

            var ispHelp = new Label { Text = "Burn a bootloader with an Arduino running ArduinoISP: pick its port, then the board to burn.",
                ForeColor = Dim };
            ispHelp.SetBounds(16, 12, 760, 24);
            ispPort.SetBounds(16, 44, 200, 28);
            ispPick.SetBounds(226, 42, 180, 32);
            ispBoard.SetBounds(16, 84, 390, 28);
            ispBurn.SetBounds(416, 82, 160, 32);
            ispClear.SetBounds(586, 82, 100, 32);
            ispState.SetBounds(16, 124, 760, 60);
            // Uses the typed or chosen port text, which may be a port that isn't in the list.
            ispPick.Click += (s, e) => hub.Isp.Pick(ispPort.Text);
            ispBurn.Click += (s, e) =>
            {
                var b = ispBoard.SelectedItem as Choice;
                // With no board selected the click does nothing.
                if (b != null) hub.Isp.Burn(ispPort.Text, b.Id);
            };
            ispClear.Click += (s, e) => hub.Isp.Clear();
            ispPage.Controls.AddRange(new Control[] { ispHelp, ispPort, ispPick, ispBoard, ispBurn, ispClear, ispState });

            serialPort.SetBounds(16, 12, 140, 28);
            baud.SetBounds(166, 12, 110, 28);
            baud.DropDownStyle = ComboBoxStyle.DropDown;
            baud.Items.AddRange(new object[] { "9600", "19200", "57600", "115200", "230400", "921600" });
            baud.Text = "115200";
            dtr.Location = new Point(286, 16);
            rts.Location = new Point(346, 16);
            serialOpen.SetBounds(410, 10, 90, 32);
            serialClose.SetBounds(506, 10, 90, 32);
            serialState.SetBounds(16, 48, 760, 24);
            serialOut.SetBounds(16, 76, 764, 320);
            serialLine.SetBounds(16, 406, 664, 28);
            serialSend.SetBounds(690, 404, 90, 32);
            serialOpen.Click += (s, e) => hub.Serial.UiOpen(SerialFields());
            // Each toggle sends the whole field set, not just the value that changed.
            dtr.CheckedChanged += (s, e) => hub.Serial.UiSet(SerialFields());
            rts.CheckedChanged += (s, e) => hub.Serial.UiSet(SerialFields());
            baud.SelectedIndexChanged += (s, e) => hub.Serial.UiSet(SerialFields());
            serialClose.Click += (s, e) => hub.Serial.UiClose(serialPort.Text);
            serialSend.Click += (s, e) => SendLine();
            // SuppressKeyPress keeps Enter from reaching the single-line box, so it doesn't beep.
            serialLine.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SendLine(); } };
            serialPage.Controls.AddRange(new Control[] { serialPort, baud, dtr, rts, serialOpen, serialClose, serialState, serialOut, serialLine, serialSend });

            var settingsPage = new TabPage("Settings");
            var urlLabel = new Label { Text = "Server address", ForeColor = Dim };
            urlLabel.SetBounds(16, 12, 300, 22);
            serverUrl.SetBounds(16, 36, 560, 26);
            serverUrl.Text = settings.ServerUrl;
            testServer.SetBounds(586, 34, 90, 30);
            changeServer.SetBounds(686, 34, 90, 30);
            changeServer.Enabled = false;
            serverTest.SetBounds(16, 66, 760, 24);
            var toolLabel = new Label { Text = "Tool paths, one per line as name=full path (bossac, dfu-util, openocd)", ForeColor = Dim };
            toolLabel.SetBounds(16, 100, 760, 22);
            toolPaths.SetBounds(16, 124, 560, 90);
            // Shown as one name=path line per tool; with no saved paths the box starts empty.
            toolPaths.Text = string.Join("\r\n", (settings.ToolPaths ?? new Dictionary<string, string>()).Select(kv => kv.Key + "=" + kv.Value));
            saveTools.SetBounds(586, 124, 190, 30);
            plainSerial.Location = new Point(16, 226);
            plainSerial.Checked = settings.PlainSerial;
            crashReports.Location = new Point(16, 256);
            // "== true" shows an unanswered setting (null) as unchecked.
            crashReports.Checked = settings.SendCrashReports == true;
            testServer.Click += (s, e) => TestAddress();
            // Any edit after a test disables Change, so an address that hasn't been tested can't
            // be applied.
            serverUrl.TextChanged += (s, e) => changeServer.Enabled = false;
            // Applies the trimmed text, which is the same form TestAddress tested.
            changeServer.Click += (s, e) => { server.ChangeServer(serverUrl.Text.Trim()); changeServer.Enabled = false; serverTest.Text = "Changed."; };
            saveTools.Click += (s, e) => SaveTools();
            plainSerial.CheckedChanged += (s, e) => { settings.PlainSerial = plainSerial.Checked; settings.Save(); };
            crashReports.CheckedChanged += (s, e) => { settings.SendCrashReports = crashReports.Checked; settings.Save(); };
            settingsPage.Controls.AddRange(new Control[] { urlLabel, serverUrl, testServer, changeServer, serverTest, toolLabel, toolPaths, saveTools, plainSerial, crashReports });

            // The crash dialog may have answered since the page was built.
            tabs.SelectedIndexChanged += (s, e) => crashReports.Checked = settings.SendCrashReports == true;
            // Each page gets the dark colours; pages are added in the order the tabs appear.
            foreach (var page in new[] { home, phonesPage, ispPage, serialPage, settingsPage })
            {
                page.BackColor = Back;
                page.ForeColor = Fore;
                tabs.TabPages.Add(page);
            }
            Controls.Add(tabs);
        }

        /// <summary>
        /// The tray icon is shown at once, even when the window starts hidden, so the app can
        /// always be reached from its menu.
        /// </summary>
        void BuildTray()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Selletec", null, (s, e) => ShowWindow());
            menu.Items.Add("Selletec Studio", null, (s, e) => OpenStudio());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit", null, (s, e) => Quit());
            tray.Icon = icon;
            tray.Text = "Selletec";
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => ShowWindow();
            tray.Visible = true;
        }

        protected override void SetVisibleCore(bool value)
        {
            // --tray: the window is made (so Load runs) but not shown until asked.
            if (startHidden && !IsHandleCreated)
            {
                // Creating the handle lets Invoke and BeginInvoke work before the window is ever
                // shown; Load is raised by hand because it would otherwise wait until the window
                // is first shown.
                CreateHandle();
                OnLoad(EventArgs.Empty);
                // Forced hidden only on this first call; later calls find the handle created and
                // pass the requested value through.
                value = false;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Runs the action on the window thread, queuing it with BeginInvoke so the calling thread
        /// doesn't wait. Calls after dispose or Quit are dropped, and an InvalidOperationException
        /// from a handle that went away between the check and the call is swallowed.
        /// </summary>
        void OnUi(Action a)
        {
            if (IsDisposed || quitting) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a); else a();
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// ShowSerial is left out on purpose, as explained where Load calls it.
        /// </summary>
        void ShowAll()
        {
            ShowHome();
            ShowPhones();
            ShowPorts();
            ShowIsp();
        }

        void ShowHome()
        {
            var admin = server.Admin;
            // The window title follows the server's brand name.
            string name = admin.Brand.AppName;
            Text = name;
            string state = server.State == ServerState.Online ? "Online" + (server.DeviceName == null ? "" : " as " + server.DeviceName)
                : server.State == ServerState.SignupsClosed ? "sign-ups are closed" : server.State.ToString();
            status.Text = name + " - " + state + (string.IsNullOrEmpty(server.Message) ? "" : "\r\n" + server.Message);
            if (admin.Maintenance) status.Text += "\r\nMaintenance: " + (admin.MaintenanceMessage ?? "the server is being worked on.");
            else if (admin.MaintenanceIn.HasValue) status.Text += "\r\nMaintenance starts in " + Math.Max(1, admin.MaintenanceIn.Value / 60) + " min.";

            var n = admin.Notice;
            // Hidden once this notice's Id has been dismissed.
            bool showNotice = n != null && n.Id != settings.DismissedNotice;
            notice.Text = showNotice ? (n.Level == "urgent" ? "Important: " : "") + n.Text : "";
            // Any level other than "info" gets the warning colour; an "urgent" notice also gets a
            // prefix.
            notice.ForeColor = showNotice && n.Level != "info" ? Color.FromArgb(255, 200, 120) : Fore;
            dismiss.Visible = showNotice;

            var lines = new List<string>();
            if (lastFailure != null) lines.Add(lastFailure);
            if (admin.AppUnsupported) lines.Add("This version is no longer supported - update to " + (admin.AppLatestName ?? "the latest") + ".");
            else if (admin.AppOutdated) lines.Add("A newer version is out: " + admin.AppLatestName + ".");
            var u = admin.Update;
            var us = updater.Snapshot();
            if (u != null) lines.Add("Update " + u.VersionName + (u.Required ? " (required)" : "") + ": " + us["phase"] +
                (Convert.ToString(us["error"]) == "" ? "" : " - " + us["error"]));
            var inst = installer.Snapshot();
            if (admin.Installer != null) lines.Add("Installer " + admin.Installer.VersionName + ": " + inst["phase"] +
                (inst["error"] == null ? "" : " - " + inst["error"]));
            if (server.Unlocked) lines.Add("Builds " + (server.Builds ? "on" : "off") + ", AI " + (server.Ai ? "on" : "off") + ".");
            updateText.Text = string.Join("\r\n", lines);
            // Hidden while a download runs, so the update can't be started twice.
            updateNow.Visible = u != null && updater.State != Updater.Phase.Downloading;
            repair.Visible = admin.Installer != null && installer.State != InstallerRepair.Phase.Downloading;

            // Each page is greyed out unless the server's admin state allows its feature.
            phonesPage.Enabled = admin.Allows(AdminState.Pairing);
            serialPage.Enabled = admin.Allows(AdminState.Terminal);
            // A greyed page can't close its port, so it is let go here.
            if (!serialPage.Enabled) hub.Serial.DropLocal(SerialBridge.Window);
            ispPage.Enabled = admin.Allows(AdminState.Programmers);
            // Clears a QR code that is left over from a pairing window that has closed.
            if (!hub.PairingOpen) { qr.Image = null; pairLink.Text = ""; }
            pair.Enabled = server.Unlocked && admin.Allows(AdminState.Pairing);
        }

        /// <summary>
        /// Asks the hub for a link. When it returns null, the reason is chosen in order: not
        /// online, pairing switched off, then no reachable private address.
        /// </summary>
        void NewPairing()
        {
            int secs;
            string link = hub.NewPairingLink(out secs);
            if (link == null)
            {
                pairLink.Text = "";
                qr.Image = null;
                pairText.Text = !server.Unlocked ? "Pairing needs this PC online with Selletec." :
                    !server.Admin.Allows(AdminState.Pairing) ? "Connecting phones to this PC is switched off." :
                    "This PC has no home-network (private IPv4) address a phone could reach.";
                return;
            }
            pairLink.Text = link;
            // secs / 60 is integer division, so 600 shows 10 minutes and 90 shows 1.
            pairText.Text = "Scan this with the Selletec app. The link works for " + secs / 60 + " minutes, until " +
                DateTime.Now.AddSeconds(secs).ToShortTimeString() + ".";
            // Error correction level M with 6 pixels per module; the MemoryStream is left open
            // because Image.FromStream needs it for the image's lifetime.
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(link, QRCodeGenerator.ECCLevel.M))
                qr.Image = Image.FromStream(new MemoryStream(new PngByteQRCode(data).GetGraphic(6)));
        }

        PairedPhone SelectedPhone()
        {
            // With MultiSelect off there is at most one selected row.
            return phones.SelectedItems.Count == 0 ? null : phones.SelectedItems[0].Tag as PairedPhone;
        }

        /// <summary>
        /// pairText is overwritten in order: expired link, then last paired, then the listen error,
        /// which wins when it is set. Rows are rebuilt and the selection is restored by phone Id.
        /// </summary>
        void ShowPhones()
        {
            if (!hub.PairingOpen && qr.Image != null) { qr.Image = null; pairLink.Text = ""; pairText.Text = "The pairing link has expired."; }
            if (hub.LastPairedName != null && !hub.PairingOpen)
                pairText.Text = "Last paired: " + hub.LastPairedName + " at " + hub.LastPairedAt.ToShortTimeString() + ".";
            if (hub.ListenError != null) pairText.Text = hub.ListenError;
            string picked = SelectedPhone() == null ? null : SelectedPhone().Id;
            phones.Items.Clear();
            // Iterates a copy of the list taken with ToList.
            foreach (var p in settings.Phones.ToList())
                phones.Items.Add(new ListViewItem(new[] { p.Name, p.PairedAt, p.TrustUploads ? "yes" : "no" }) { Tag = p, Selected = p.Id == picked });
            connected.Items.Clear();
            foreach (var s in hub.Snapshot())
                connected.Items.Add(new ListViewItem(new[] { s.Name + (s.Sealed ? " (sealed)" : ""), s.Address, s.ConnectedAt.ToShortTimeString() }));
            activity.Items.Clear();
            foreach (var a in hub.Activity())
                activity.Items.Add(new ListViewItem(new[] { a.Time.ToShortTimeString(), a.Phone, a.What, (a.Ok ? "" : "failed: ") + a.Result }));
        }

        void ShowPorts()
        {
            // Boot drives are left out, since they can't be opened as serial ports.
            var ports = hub.Boards.Snapshot().Where(b => b.Kind != "drive").Select(b => b.Port).ToArray();
            foreach (var box in new[] { ispPort, serialPort })
            {
                string was = box.Text;
                box.Items.Clear();
                box.Items.AddRange(ports);
                // Text the user already typed is kept; an empty box takes the first port if there
                // is one.
                box.Text = was != "" || ports.Length == 0 ? was : ports[0];
            }
        }

        void ShowIsp()
        {
            var snap = hub.Isp.Snapshot();
            // Kept so the same board can be reselected by Id after the list is rebuilt.
            var picked = ispBoard.SelectedItem as Choice;
            ispBoard.Items.Clear();
            foreach (var b in hub.Isp.BoardsForUi())
                ispBoard.Items.Add(new Choice { Id = Convert.ToString(b["id"]), Text = b["name"] + " (" + b["chipName"] + ")" });
            foreach (Choice c in ispBoard.Items) if (picked != null && c.Id == picked.Id) ispBoard.SelectedItem = c;
            // With nothing reselected, the first board becomes the default.
            if (ispBoard.SelectedIndex < 0 && ispBoard.Items.Count > 0) ispBoard.SelectedIndex = 0;
            // Entries with null values are left out, and the rest show as "key: value" separated
            // by two spaces.
            ispState.Text = snap == null ? "" : string.Join("  ", snap.Where(kv => kv.Value != null).Select(kv => kv.Key + ": " + kv.Value));
            ispBurn.Enabled = ispBoard.Items.Count > 0;
        }

        void ShowSerial()
        {
            var open = hub.Serial.Snapshot();
            serialState.Text = open.Count == 0 ? "No port open." : "Open: " + string.Join(", ", open.Keys);
        }

        /// <summary>
        /// A baud that doesn't parse, such as "abc", falls back to 115200.
        /// </summary>
        Dictionary<string, object> SerialFields()
        {
            int b;
            return new Dictionary<string, object> {
                { "port", serialPort.Text }, { "baud", int.TryParse(baud.Text, out b) ? b : 115200 },
                { "dtr", dtr.Checked }, { "rts", rts.Checked } };
        }

        void SendLine()
        {
            // Appends "\n" to the typed text; the box is cleared even when the hub reports a
            // problem.
            string problem = hub.Serial.UiSend(serialPort.Text, Encoding.UTF8.GetBytes(serialLine.Text + "\n"));
            if (problem != null) serialState.Text = problem;
            serialLine.Clear();
        }

        /// <summary>
        /// Runs the test on a pool thread. The result is ignored if the address was edited in the
        /// meantime, and only a passing test enables Change.
        /// </summary>
        void TestAddress()
        {
            string url = serverUrl.Text.Trim();
            serverTest.Text = "Testing...";
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string problem = server.TestServer(url);
                OnUi(() =>
                {
                    if (serverUrl.Text.Trim() != url) return;
                    serverTest.Text = problem ?? "That is a Selletec server - Change to use it.";
                    changeServer.Enabled = problem == null;
                });
            });
        }

        /// <summary>
        /// Lines without '=', with '=' first or with an empty value are dropped, and a repeated
        /// name keeps its last path; " bossac = C:\b.exe " saves bossac as "C:\b.exe".
        /// </summary>
        void SaveTools()
        {
            var paths = new Dictionary<string, string>();
            foreach (var line in toolPaths.Lines)
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && line.Substring(eq + 1).Trim() != "") paths[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            settings.ToolPaths = paths;
            settings.Save();
            VendorTools.Forget();
        }

        // "open-studio", "serial-pause <PORT>" and "serial-resume <PORT>", on the
        // pipe's own thread.
        void OnPipe(string command)
        {
            // Only open-studio is marshalled to the window thread; the serial commands run on the
            // pipe thread.
            HandOver(command, hub.Serial, () => OnUi(OpenStudio));
        }

        /// <summary>
        /// Takes the bridge and the studio action as arguments, so it has no dependence on the
        /// form. Substring(13) and Substring(14) skip the lengths of "serial-pause " and
        /// "serial-resume "; other commands are ignored.
        /// </summary>
        internal static void HandOver(string command, SerialBridge serial, Action openStudio)
        {
            if (command == "open-studio") openStudio();
            else if (command.StartsWith("serial-pause ")) serial.SuspendWatch(command.Substring(13).Trim());
            else if (command.StartsWith("serial-resume ")) serial.ResumeWatch(command.Substring(14).Trim());
        }

        /// <summary>
        /// Brings the window back from the tray and restores it if it was minimized.
        /// </summary>
        void ShowWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Reuses the open studio window, or makes a new one when there is none or it has been
        /// closed.
        /// </summary>
        void OpenStudio()
        {
            if (studio == null || studio.IsDisposed)
            {
                studio = new StudioForm(server, hub, settings, icon);
                studio.FormClosed += (s, e) => studio = null;
                studio.Show();
            }
            studio.Raise();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window keeps the app in the tray.
            if (!quitting && e.CloseReason == CloseReason.UserClosing)
            {
                // Only a user close is cancelled; other reasons, such as Windows shutting down, go
                // on to base.
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// quitting is set first, so OnUi drops late events and OnFormClosing lets the window
        /// close. The tray icon is hidden before exiting, then the hub and server are shut down.
        /// </summary>
        void Quit()
        {
            quitting = true;
            if (studio != null && !studio.IsDisposed) studio.Close();
            tray.Visible = false;
            hub.Dispose();
            server.Stop();
            Application.Exit();
        }

        /// <summary>
        /// Combo box item whose ToString supplies the displayed text, while Id carries the board
        /// id.
        /// </summary>
        class Choice
        {
            public string Id, Text;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Flat, borderless button in the dark palette.
        /// </summary>
        static Button Btn(string text)
        {
            var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Panel, ForeColor = Fore };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        static ComboBox Combo()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, BackColor = Panel, ForeColor = Fore };
        }

        /// <summary>
        /// Single-select, full-row details view with each column 130 pixels wide; the selection
        /// stays visible when the list loses focus.
        /// </summary>
        static ListView List(params string[] columns)
        {
            var l = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                BackColor = Panel, ForeColor = Fore };
            foreach (var c in columns) l.Columns.Add(c, 130);
            return l;
        }

        // The tray and window icon, drawn here: a rounded board with a chip.
        static Icon DrawIcon()
        {
            // Four 10-pixel corner arcs make a rounded square spanning 2 to 30, and a 12 by 12
            // chip is filled at its centre.
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var path = new GraphicsPath())
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    path.AddArc(2, 2, 10, 10, 180, 90);
                    path.AddArc(20, 2, 10, 10, 270, 90);
                    path.AddArc(20, 20, 10, 10, 0, 90);
                    path.AddArc(2, 20, 10, 10, 90, 90);
                    path.CloseFigure();
                    using (var fill = new SolidBrush(Accent)) g.FillPath(fill, path);
                    using (var chip = new SolidBrush(Color.FromArgb(15, 26, 43))) g.FillRectangle(chip, 10, 10, 12, 12);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
