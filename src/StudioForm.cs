using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelneLix
{
    /// <summary>Selletec Studio, the board workstation, opened in its own window.</summary>
    public class StudioForm : Form
    {
        /// <summary>The virtual name the web app is served under. Nothing real sits behind it.</summary>
        public const string Host = "studio.selletec";

        /// <summary>What the web app is allowed to call. Navigating anywhere else is blocked.</summary>
        private const string Origin = "https://" + Host + "/";

        private readonly ServerLink server;
        private readonly PhoneHub hub;
        private readonly WebView2 web = new WebView2();
        /// <summary>
        /// 32 * 1024 * 1024 = 33,554,432 characters at most per message.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        private readonly StudioBridge bridge;
        private readonly Action onServer;   // unsubscribed on close: the link outlives the window
        private readonly Action onBoards;

        public StudioForm(ServerLink server, PhoneHub hub, Settings settings, System.Drawing.Icon icon)
        {
            this.server = server;
            this.hub = hub;
            Text = "Selletec Studio";
            Icon = icon;
            BackColor = System.Drawing.Color.FromArgb(0x0b, 0x0e, 0x13);
            ClientSize = new System.Drawing.Size(1280, 820);
            MinimumSize = new System.Drawing.Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = BackColor;
            Controls.Add(web);

            bridge = new StudioBridge(Post, hub.Serial)
            {
                Unlocked = () => server.Unlocked,
                ServerMessage = () => server.Message,
                Allows = server.Admin.Allows,
                Call = (method, file, fields) => method == "GET"
                    ? server.AppGet(file, 30000)
                    : server.AppPost(file, fields, 600000),
                Stream = server.AppStream,
                Boards = hub.Boards.Snapshot,
                PortInUse = hub.PortInUse,
                Working = hub.LocalWork,

                // Every dialog is shown on the window's own thread, from whichever
                // thread the bridge happens to answer on.
                PickPort = list => OnUi(() => PortPicker.Pick(this, list)),
                PickFolder = root => OnUi(() => PickFolder(root)),

                RecentLoad = () => new List<string>(settings.RecentFolders ?? new List<string>()),
                RecentSave = list => { settings.RecentFolders = list; settings.Save(); },
                ConfirmDownload = (what, bytes, hosts) => OnUi(() =>
                    AskDownload(what, bytes, hosts) ? "yes" : null) == "yes",
                WebsiteUrl = () => server.WebsiteUrl,
                ServerUrl = () => server.ServerUrl,
                OpenInBrowser = url =>
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                },
                FetchStoreImage = server.AppImage,
            };
            bridge.WifiBoards.ConfirmTrust = host => OnUi(() =>
                AskTrust(host) ? "yes" : null) == "yes";

            // These are kept in fields so the same delegate instances can be removed in
            // OnFormClosed.
            onServer = () => bridge.EnvChanged();
            onBoards = () => bridge.BoardsChanged();
            server.Changed += onServer;
            hub.Boards.Changed += onBoards;

            Load += async delegate { await InitWeb(); };
        }

        private async Task InitWeb()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "studio");
            // Only index.html is checked; a partial folder that has it still loads.
            if (!File.Exists(Path.Combine(folder, "index.html")))
            {
                ShowProblem("Selletec Studio isn't installed next to Selletec.\n" +
                    "Rebuild with build.bat (it builds web\\ with \"npm run build:studio\"), or reinstall the app.");
                return;
            }

            CoreWebView2Environment env;
            try
            {
                // Keep our own profile so this window's storage never tangles with any page.
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Selletec", "StudioWebView");
                // Any failure from here to the Navigate call is reported below as a missing
                // WebView2 Runtime.
                env = await CoreWebView2Environment.CreateAsync(null, data);
                await web.EnsureCoreWebView2Async(env);

                var core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = true;

                // The app is served from disk under a virtual hostname.
                core.SetVirtualHostNameToFolderMapping(Host, folder, CoreWebView2HostResourceAccessKind.Deny);

                // Only the editing items of the right-click menu are kept.
                core.ContextMenuRequested += (s, e) =>
                {
                    var keep = new HashSet<string> { "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll", "undo", "redo" };
                    // This walks backwards because RemoveAt shifts every later item down one
                    // place.
                    for (int i = e.MenuItems.Count - 1; i >= 0; i--)
                        if (!keep.Contains(e.MenuItems[i].Name)) e.MenuItems.RemoveAt(i);
                };

                // Every permission the page asks for is denied without a prompt.
                core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;

                core.WebMessageReceived += (s, e) =>
                {
                    // Frames other than the page's own are not allowed to talk to Selletec.
                    if (e.Source == null || !e.Source.StartsWith(Origin, StringComparison.Ordinal)) return;
                    string text;
                    try { text = e.TryGetWebMessageAsString(); }
                    catch (ArgumentException) { return; }   // it was an object, not text
                    bridge.Handle(text);
                };

                core.NavigationStarting += (s, e) =>
                {
                    // The page cannot go anywhere else: following a link out of the studio
                    // would hand it a web origin with nothing controlling it.
                    if (!e.Uri.StartsWith(Origin, StringComparison.Ordinal)) e.Cancel = true;
                };
                // So can a frame it creates.
                core.FrameNavigationStarting += (s, e) =>
                {
                    // about:blank is let through for frames, since a frame with no address starts
                    // there.
                    if (!e.Uri.StartsWith(Origin, StringComparison.Ordinal) && e.Uri != "about:blank")
                        e.Cancel = true;
                };
                // Links that open a new window (target="_blank") would escape into a WebView
                // with no mapping behind it, so they are sent to the browser instead.
                core.NewWindowRequested += (s, e) =>
                {
                    // Handled is set before opening, so WebView2 never creates the new window,
                    // even when the link is refused.
                    e.Handled = true;
                    OpenOutside(e.Uri);
                };
                // Every completed load, including a reload, resends the current server state to
                // the page.
                core.NavigationCompleted += (s, e) => bridge.EnvChanged();

                core.Navigate(Origin + "index.html#/code");
            }
            catch (Exception ex)
            {
                ShowProblem("Selletec Studio needs the Microsoft WebView2 Runtime.\n" +
                    "Install it from Microsoft, then open Studio again.\n\n(" + ex.Message + ")");
            }
        }

        private void ShowProblem(string text)
        {
            // The problem label replaces the browser by filling the window while the WebView is
            // hidden.
            web.Visible = false;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                ForeColor = System.Drawing.Color.White,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Font = new System.Drawing.Font("Segoe UI", 11f),
            });
        }

        private static void OpenOutside(string uri)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
            // Only https links to somewhere other than the studio's own host are opened. Every
            // other scheme, and any text that doesn't parse, is dropped without a message.
            if (u.Scheme != Uri.UriSchemeHttps || u.Host == Host) return;
            // A failure to launch the browser is ignored, so a bad link never reaches the page as
            // an error.
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>Sends a message to the page. May be called from any thread.</summary>
        private void Post(Dictionary<string, object> m)
        {
            if (IsDisposed) return;
            string text;
            // Anything the serializer can't handle, including output over the 32 MB MaxJsonLength
            // limit, is dropped without a message.
            try { text = json.Serialize(m); } catch { return; }
            try
            {
                MethodInvoker send = () =>
                {
                    // This is checked again here because the window may have closed between
                    // queuing and running.
                    if (!IsDisposed && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(text);
                };
                // BeginInvoke doesn't wait, so a worker thread posting a message is never held up
                // by the UI thread.
                if (InvokeRequired) BeginInvoke(send);
                else send();
            }
            catch { }   // mid-close: the page no longer exists
        }

        /// <summary>Runs <paramref name="f"/> on the window's own thread and gives back its result.</summary>
        private T OnUi<T>(Func<T> f) where T : class
        {
            // OnUi only takes reference types, so yes/no answers travel as "yes" or null. A closed
            // window or a failed Invoke gives null, which every caller reads as "no".
            if (IsDisposed) return null;
            if (!InvokeRequired) return f();
            T result = null;
            try { Invoke((MethodInvoker)delegate { result = f(); }); }
            catch { return null; }
            return result;
        }

        private bool AskDownload(string what, long bytes, IList<string> hosts)
        {
            // Integer division rounds down and anything under 1 KB shows as 1 KB. For example,
            // 5,500,000 bytes reads "5 MB", 700,000 bytes reads "683 KB" and 300 bytes reads "1
            // KB".
            string size = bytes >= 1024 * 1024 ? (bytes / (1024 * 1024)) + " MB" : Math.Max(1, bytes / 1024) + " KB";
            string text =
                "Download the offline build pack \"" + what + "\"?\n\n" +
                "About " + size + " from " + string.Join(", ", hosts.ToArray()) + ". " +
                "Selletec checks every file against the SHA-256 fingerprint it ships with before " +
                "installing it, and keeps it in your own app data folder.\n\n" +
                "Afterwards Selletec Studio can build for these boards without the internet.";
            // Button2 is No, so pressing Enter declines the download.
            return MessageBox.Show(this, text, "Selletec Studio", MessageBoxButtons.YesNo,
                       MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private bool AskTrust(string host)
        {
            return MessageBox.Show(this,
                "Let Selletec Studio control the board at " + host + "?\n\n" +
                "Say Yes only if it is your board. Studio can then move its controls " +
                "(motors, lights, relays) and answer its questions, until you disconnect.",
                "Selletec Studio", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        private string PickFolder(string root)
        {
            using (var dlg = new FolderBrowserDialog
            {
                Description = "Open a project folder (a sketch folder works too)",
                SelectedPath = root,
                ShowNewFolderButton = false,
            })
            {
                // A cancelled dialog gives null.
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        /// <summary>Brings the window back to the front.</summary>
        public void Raise()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            // Setting TopMost on and then off lifts the window above others without leaving it
            // pinned on top.
            TopMost = true;
            TopMost = false;
            Activate();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            server.Changed -= onServer;
            hub.Boards.Changed -= onBoards;
            bridge.Closed();   // settle any download the page was waiting on
            base.OnFormClosed(e);
        }
    }
}
