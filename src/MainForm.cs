using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelneLix
{
    // The desktop window and its tray icon. It owns the settings, the link to
    // the server and the phone hub for as long as the app runs; closing the
    // window only hides it, Quit ends the app.
    public class MainForm : Form
    {
        static readonly Color Back = Color.FromArgb(20, 25, 32);
        static readonly Color Fore = Color.FromArgb(231, 235, 241);
        static readonly Color Dim = Color.FromArgb(140, 150, 165);

        readonly Settings settings;
        readonly ServerLink server;
        readonly PhoneHub hub;
        readonly NotifyIcon tray = new NotifyIcon();
        readonly Icon icon = DrawIcon();
        readonly Label status = new Label();
        StudioForm studio;
        bool quitting;
        readonly bool startHidden;

        public MainForm(bool tray, bool studio)
        {
            startHidden = tray;
            Text = "Selletec";
            Icon = icon;
            BackColor = Back;
            ForeColor = Fore;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(720, 480);
            StartPosition = FormStartPosition.CenterScreen;

            status.Dock = DockStyle.Top;
            status.Height = 48;
            status.Padding = new Padding(16, 14, 16, 0);
            Controls.Add(status);

            settings = Settings.Load();
            server = new ServerLink(settings);
            hub = new PhoneHub(settings, server);
            // The flash manager asks and tells on pool threads; the dialog and the
            // balloon belong to this window's thread.
            hub.Flash.AskUser = req => (bool)Invoke(new Func<bool>(() => UploadConfirmDialog.Ask(req, FlashManager.ConfirmSeconds)));
            hub.Flash.Tell = (title, text) => OnUi(() => this.tray.ShowBalloonTip(5000, title, text, ToolTipIcon.Info));
            server.Changed += () => OnUi(ShowState);
            hub.Changed += () => OnUi(ShowState);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Selletec", null, (s, e) => ShowWindow());
            menu.Items.Add("Selletec Studio", null, (s, e) => OpenStudio());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit", null, (s, e) => Quit());
            this.tray.Icon = icon;
            this.tray.Text = "Selletec";
            this.tray.ContextMenuStrip = menu;
            this.tray.DoubleClick += (s, e) => ShowWindow();
            this.tray.Visible = true;

            Load += (s, e) =>
            {
                server.Start();
                hub.Start();
                StudioPipe.Listen(OnPipe);
                ShowState();
                if (studio) OpenStudio();
            };
        }

        protected override void SetVisibleCore(bool value)
        {
            // --tray: the window is made (so Load runs) but not shown until asked.
            if (startHidden && !IsHandleCreated)
            {
                CreateHandle();
                OnLoad(EventArgs.Empty);
                value = false;
            }
            base.SetVisibleCore(value);
        }

        void OnUi(Action a)
        {
            if (IsDisposed || quitting) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a); else a();
            }
            catch (InvalidOperationException) { }
        }

        void ShowState()
        {
            status.Text = "Server: " + server.State + (string.IsNullOrEmpty(server.Message) ? "" : " - " + server.Message);
        }

        // "open-studio", "serial-pause <PORT>" and "serial-resume <PORT>", on the
        // pipe's own thread.
        void OnPipe(string command)
        {
            if (command == "open-studio") OnUi(OpenStudio);
            else if (command.StartsWith("serial-pause ")) hub.Serial.SuspendWatch(command.Substring(13).Trim());
            else if (command.StartsWith("serial-resume ")) hub.Serial.ResumeWatch(command.Substring(14).Trim());
        }

        void ShowWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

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
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        void Quit()
        {
            quitting = true;
            if (studio != null && !studio.IsDisposed) studio.Close();
            tray.Visible = false;
            hub.Dispose();
            Application.Exit();
        }

        // The tray and window icon, drawn here: a rounded board with a chip.
        static Icon DrawIcon()
        {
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
                    using (var fill = new SolidBrush(Color.FromArgb(122, 180, 255))) g.FillPath(fill, path);
                    using (var chip = new SolidBrush(Color.FromArgb(15, 26, 43))) g.FillRectangle(chip, 10, 10, 12, 12);
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
