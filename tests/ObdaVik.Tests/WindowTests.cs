/*
 * Exercises MainForm and the objects it hands work to: launcher flag parsing, AdminState's reading
 * of the server's health JSON, signed update and installer offers, Updater and InstallerRepair
 * downloads, PhoneHub, IspBurner, ServerLink and the tool lookup. Each test gets its own temp
 * folder; the constructor points Settings.DirOverride and XDG_DATA_HOME into it, and Dispose quits
 * the window and then restores both. FakeServer plays the server over HttpListener on loopback.
 * Window starts the form as a tray start on free phone ports, Field reads its private parts by
 * reflection, and Until and Wait poll background work up to a deadline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using SelletecBoards;
using Xunit;

namespace BelneLix.Tests
{
    // The settings folder, the app data folder, the phone ports and Application.Exit are
    // process-wide, so these tests run alone.
    [CollectionDefinition("window", DisableParallelization = true)]
    public class WindowCollection { }

    // What the window hands on: the launcher flags, the admin state it shows,
    // and the update and installer downloads it starts; then the window's own jobs, through
    // MainForm and the parts it owns, joined as it joins them.
    [Collection("window")]
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance, and xUnit builds one instance per test, so no two tests share
        /// a folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "selletec-window-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can put the variable back as it was, including unset.
        /// </summary>
        readonly string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// Set by Window and cleared by Quit, so Dispose only quits a window that a test actually
        /// started.
        /// </summary>
        MainForm form;

        public WindowTests()
        {
            // Points settings at a folder under dir, which Dispose deletes with the rest.
            Settings.DirOverride = Path.Combine(dir, "settings");
            // Updater's flag, the logs and the board cache go to this test's own folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
        }

        public void Dispose()
        {
            // Quit runs first so the window's background work has stopped before the overrides are
            // undone and the folder is removed.
            Quit();
            Settings.DirOverride = null;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            // An IOException from a file still held open leaves the folder behind instead of
            // failing the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public void UpdatedRestartStartsTheWindow()
        {
            // --updated on its own, or with --tray, still opens the window; only a real command
            // such as list after it makes a CLI run.
            Assert.False(Cli.IsCli(new[] { "--updated" }));
            Assert.False(Cli.IsCli(new[] { "--tray", "--updated" }));
            Assert.True(Cli.IsCli(new[] { "--updated", "list" }));
        }

        static Dictionary<string, object> Json(string text)
        {
            // The serializer returns a JSON object as Dictionary<string, object>, which is the
            // shape ApplyHealth and the offer parsers take.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
        }

        [Fact]
        public void HealthSetsNoticeBrandMaintenanceAndVersions()
        {
            var admin = new AdminState();
            // Every field is valid here except some that must be normalised: the 70-character app
            // name is cut to 60, the plain-http website becomes empty, the unknown level "loud"
            // falls back to "info", and the notice text is trimmed. With minSupported 12, the
            // running app counts as unsupported.
            admin.ApplyHealth(Json(@"{""maintenance"":true,""maintenanceMessage"":""Back at noon"",""maintenanceIn"":120,
                ""notice"":{""id"":""n1"",""text"":"" Read me "",""level"":""loud"",""platforms"":[""web"",""desktop""]},
                ""brand"":{""appName"":""" + new string('B', 70) + @""",""website"":""http://plain.example""},
                ""appVersions"":{""desktop"":{""latest"":14,""latestName"":""1.0.13"",""minSupported"":12}}}"));
            Assert.True(admin.Maintenance);
            Assert.Equal("Back at noon", admin.MaintenanceMessage);
            // A range rather than 120 exactly, since the countdown may have run a little between
            // ApplyHealth and this read.
            Assert.InRange(admin.MaintenanceIn.Value, 118, 120);
            Assert.Equal("n1", admin.Notice.Id);
            Assert.Equal("Read me", admin.Notice.Text);
            Assert.Equal("info", admin.Notice.Level);
            Assert.Equal(60, admin.Brand.AppName.Length);
            Assert.Equal("", admin.Brand.Website);
            Assert.True(admin.AppUnsupported);

            // A notice for other platforms, "true" as text and a bad countdown are not taken.
            admin.ApplyHealth(Json(@"{""maintenance"":""true"",""maintenanceIn"":-5,
                ""notice"":{""id"":""n2"",""text"":""web only"",""platforms"":[""web""]},
                ""appVersions"":{""desktop"":{""latest"":12}}}"));
            Assert.False(admin.Maintenance);
            Assert.Null(admin.MaintenanceIn);
            Assert.Null(admin.Notice);
            Assert.Equal(AdminBrand.DefaultName, admin.Brand.AppName);
            // latest 12 with no minSupported makes the app outdated but no longer unsupported.
            Assert.True(admin.AppOutdated);
            Assert.False(admin.AppUnsupported);
        }

        [Fact]
        public void OffersWithoutAValidSignatureAreRefused()
        {
            // A 256-byte signature that doesn't match the offer, so both parsers refuse an offer
            // whose other fields (a 64-character sha256, a size, a version) are all well formed.
            var sig = Convert.ToBase64String(new byte[256]);
            var offer = Json(@"{""versionCode"":12,""versionName"":""1.0.11"",""sha256"":""" + new string('a', 64) +
                @""",""sizeBytes"":10,""required"":true,""sig"":""" + sig + @"""}");
            Assert.Null(AdminState.ParseUpdate(offer));
            Assert.Null(AdminState.ParseInstaller(offer));
        }

        // A Selletec server played on loopback: it registers the desktop, checks it
        // in and serves one download.
        sealed class FakeServer : IDisposable
        {
            readonly HttpListener http = new HttpListener();
            public readonly string Url;
            /// <summary>
            /// Swapped by tests between downloads; served as-is for app-download.php.
            /// </summary>
            public byte[] Download = new byte[0];
            /// <summary>
            /// Set on every request, whatever the path, so a test can wait for or rule out any
            /// contact at all.
            /// </summary>
            public readonly AutoResetEvent Asked = new AutoResetEvent(false);

            public FakeServer()
            {
                // HttpListener needs a concrete port, so a TcpListener on port 0 finds a free one
                // and releases it just before the prefix is registered.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/api/";
                http.Prefixes.Add(Url);
                http.Start();
                // A background thread, so a listener still blocked in GetContext can't keep the
                // test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, which ends this loop.
                    try { c = http.GetContext(); } catch (Exception) { return; }
                    string path = c.Request.Url.AbsolutePath;
                    Asked.Set();
                    byte[] body;
                    // register.php answers 201 with a device key; session.php reports features and
                    // a device, and no user; any other path gets a plain ok.
                    if (path.EndsWith("/register.php")) { c.Response.StatusCode = 201; body = Encoding.UTF8.GetBytes("{\"key\":\"k1\"}"); }
                    else if (path.EndsWith("/session.php"))
                        body = Encoding.UTF8.GetBytes("{\"features\":{\"builds\":true,\"ai\":true},\"device\":{\"name\":\"pc\"},\"user\":null}");
                    else if (path.EndsWith("/app-download.php")) body = Download;
                    else body = Encoding.UTF8.GetBytes("{\"ok\":true}");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }

            public void Dispose() { http.Close(); }
        }

        /// <summary>
        /// Points a freshly loaded Settings at the fake server without saving it, starts the link,
        /// and polls every 100 ms for up to 10 s until it reports Online.
        /// </summary>
        static ServerLink Online(FakeServer fake)
        {
            var settings = Settings.Load();
            settings.ServerUrl = fake.Url;
            var link = new ServerLink(settings);
            link.Start();
            for (int i = 0; i < 100 && link.State != ServerState.Online; i++) Thread.Sleep(100);
            Assert.Equal(ServerState.Online, link.State);
            return link;
        }

        /// <summary>
        /// Every entry holds the two bytes "MZ", which a Windows executable begins with. leaveOpen
        /// keeps ms usable, and disposing the archive writes its directory before ToArray copies
        /// the bytes.
        /// </summary>
        static byte[] Zip(params string[] names)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var n in names)
                    using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write("MZ");
            return ms.ToArray();
        }

        /// <summary>
        /// Lowercase hex with no dashes, 64 characters, the form an offer's Sha256 takes.
        /// </summary>
        static string Sha(byte[] b)
        {
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Polls up to 10 s while the phase is "downloading", then requires "failed" and returns
        /// the error text for the caller to match.
        /// </summary>
        static string Wait(Func<Dictionary<string, object>> snapshot)
        {
            for (int i = 0; i < 100 && (string)snapshot()["phase"] == "downloading"; i++) Thread.Sleep(100);
            Assert.Equal("failed", snapshot()["phase"]);
            return (string)snapshot()["error"];
        }

        [Fact]
        public void DownloadsThatFailTheirChecksAreRefused()
        {
            using (var fake = new FakeServer())
            {
                var link = Online(fake);
                var updater = new Updater(link);
                // Serves the given zip, starts an update with the given checksum, and expects the
                // failure text to contain why.
                Action<byte[], string, string> update = (zip, sha, why) =>
                {
                    fake.Download = zip;
                    updater.Start(new UpdateOffer { VersionCode = 12, Sha256 = sha, Url = "app-download.php?v=12" });
                    Assert.Contains(why, Wait(updater.Snapshot));
                };
                // A checksum that isn't the zip's, so the download is refused before it is opened.
                update(Zip("ObdaVik.exe"), new string('0', 64), "didn't match its checksum");
                // The checksum is right here, so only the entry whose path climbs out with ../ can
                // cause the refusal.
                var unsafeZip = Zip("ObdaVik.exe", "../evil.dll");
                update(unsafeZip, Sha(unsafeZip), "would land outside the app folder");
                // ObdaVik.exe sits only in a subfolder, and the test expects that to count as
                // missing.
                var noExe = Zip("sub/ObdaVik.exe");
                update(noExe, Sha(noExe), "doesn't contain ObdaVik.exe");

                var repair = new InstallerRepair(link);
                // A shell script with a correct checksum passes the hash check and must still be
                // refused as an installer.
                fake.Download = Encoding.ASCII.GetBytes("#!/bin/sh");
                repair.Start(new UpdateOffer { VersionCode = 3, Sha256 = Sha(fake.Download), Url = "app-download.php?app=setup&v=3" });
                Assert.Contains("not a Windows program", Wait(repair.Snapshot));
                link.Stop();
            }
        }

        // An accepted update is staged, and its helper script names the folders as cmd.exe reads
        // them (in the OEM code page), an accented user name included.
        [Fact]
        public void AnAcceptedUpdateIsStagedWithAScriptThatNamesItsFolders()
        {
            // Moves the data folder under a name with an accented letter, so Updater.Dir and the
            // staging path contain a character outside ASCII.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "Jürgen"));
            using (var fake = new FakeServer())
            {
                var link = Online(fake);
                var updater = new Updater(link);
                fake.Download = Zip("ObdaVik.exe");
                updater.Start(new UpdateOffer { VersionCode = 12, Sha256 = Sha(fake.Download), Url = "app-download.php?v=12" });
                // Polls up to 10 s for the download to leave Downloading; it must end Ready, not
                // Failed.
                for (int i = 0; i < 100 && updater.State == Updater.Phase.Downloading; i++) Thread.Sleep(100);
                Assert.Equal(Updater.Phase.Ready, updater.State);
                // The script is read back in the console's OEM code page, so the quoted staging
                // path only matches if the script was written in that encoding.
                var oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                Assert.Contains("\"" + Path.Combine(Updater.Dir, "staging-12") + "\"", File.ReadAllText(Path.Combine(Updater.Dir, "apply-update.cmd"), oem));
                link.Stop();
            }
        }

        // ---- the window's jobs ----

        // Program's --tray start, then the tray's Open: WinForms raises Load again on that first
        // Show, and the start (heartbeat, phone hub, the last update's failure) must not run twice.
        [Fact]
        public void ATrayStartRunsTheStartOnce()
        {
            using (var fake = new FakeServer())
            {
                // The failure flag is written before the window starts, so the start finds it,
                // deletes it and keeps its message in lastFailure.
                Directory.CreateDirectory(Path.GetDirectoryName(Updater.FailedFlag));
                File.WriteAllText(Updater.FailedFlag, "x");
                var window = Window(fake.Url);
                Assert.False(window.Visible);
                Assert.False(File.Exists(Updater.FailedFlag));
                // This Show is the tray's Open, which raises Load a second time.
                window.Show();
                Assert.Contains("The last update could not replace every file", Field<string>("lastFailure"));
                Assert.True(window.Visible);
            }
        }

        // The Phones page's buttons on a paired phone: trust uploads on, off, then forget it.
        [Fact]
        public void TrustUploadsOnAndOffThenForgetThePhone()
        {
            var settings = Settings.Load();
            settings.Phones.Add(new PairedPhone { Id = "p1", Name = "Pixel", SecretHash = Settings.Hash("s3cret"), PairedAt = "2024-05-01 10:00" });
            settings.Save();
            var hub = new PhoneHub(settings, new ServerLink(settings));
            hub.SetTrust("p1", true);
            // A fresh Load reads the file back, showing SetTrust saved the change and didn't only
            // change it in memory.
            Assert.True(Settings.Load().Phones.Single().TrustUploads);
            hub.SetTrust("p1", false);
            Assert.False(Settings.Load().Phones.Single().TrustUploads);
            hub.Forget("p1");
            // Forget empties both the Settings object the hub was given and the saved copy.
            Assert.Empty(settings.Phones);
            Assert.Empty(Settings.Load().Phones);
        }

        // The Programmers page: the ArduinoISP's port picked, then the Uno bootloader the server
        // serves burned onto the ATmega328P behind it.
        [Fact]
        public void BurnThroughTheProgrammerPickedInTheWindow()
        {
            // end is one past the image's last address; the final check expects the byte there, at
            // end - 1, to be 1479 & 0xFF (0xC7).
            string loader = DeviceJobsTests.Hex(1480, 0x7800);
            int end = 0x7800 + 1480;
            var isp = new ArduinoIsp("2341", "0043", "Arduino Uno");
            using (var server = new DeviceJobsTests.MiniServer(loader, end))
            using (new DeviceJobsTests.PtyPort(isp, 241))
            {
                Window(server.Url);
                var hub = Field<PhoneHub>("hub");
                // Up to 30 s for the link to unlock and for the pseudo-terminal's board to appear
                // as COM241.
                Until(() => Field<ServerLink>("server").Unlocked && hub.Boards.Snapshot().Any(b => b.Port == "COM241"));
                hub.Isp.Pick("COM241");
                hub.Isp.Burn("COM241", "uno");
                Until(() => (string)hub.Isp.Snapshot()["status"] != "running");
                Assert.Equal("done", hub.Isp.Snapshot()["status"]);
            }
            // The fuses and lock byte the burn must leave on the target.
            Assert.Equal(new[] { 0xFF, 0xDA, 0xFD, 0xCF }, new[] { isp.Low, isp.High, isp.Ext, isp.Lock });
            Assert.Equal(1479 & 0xFF, isp.Flash[end - 1]);
        }

        // A picked programmer whose board list comes back unreadable shows that as the pick's
        // error; thrown on the fetch's pool thread, it would end the app.
        [Fact]
        public void AnUnreadableBoardListIsThePicksError()
        {
            // The fetch answers 200 with an HTML page instead of JSON, the board list is empty and
            // the log callback ignores everything.
            var isp = new IspBurner((action, fields) => new ApiResult { Status = 200, Body = "<html>Sign in</html>" },
                                    () => new List<PcBoard>(), (who, what, ok, ms, error) => { });
            isp.Pick("COM241");
            // Pick fetches on a pool thread, so the test waits for the error to show up in the
            // snapshot.
            Until(() => isp.Snapshot()["error"] != null);
            Assert.Equal("Can't fetch the board list from the server.", isp.Snapshot()["error"]);
        }

        // The Settings page's Test and Change buttons.
        [Fact]
        public void AnAddressIsTestedThenChangedTo()
        {
            // One server answers with the JSON it expects, the other with an HTML page, as a
            // router's login might.
            using (var good = new ServerJobsTests.FakeServer((path, key) => new KeyValuePair<int, string>(200, "{\"ok\":true}")))
            using (var other = new ServerJobsTests.FakeServer((path, key) => new KeyValuePair<int, string>(200, "<html>Router login</html>")))
            {
                var link = new ServerLink(Settings.Load());
                // TestServer returns a message for a server that doesn't look right and null for
                // one that does.
                Assert.Contains("not like a Obdavik", link.TestServer(other.Url));
                Assert.Null(link.TestServer(good.Url));
                link.ChangeServer(good.Url);
                // ChangeServer's new address must already be saved once the link has stopped.
                link.Stop();
                Assert.Equal(good.Url, Settings.Load().ServerUrl);
            }
        }

        // The Settings page's tool paths: what is saved is what the flashers' tool lookup finds
        // once VendorTools has forgotten the last lookup.
        [Fact]
        public void ASavedToolPathIsUsedAfterForget()
        {
            var bossac = BossacAdapter.ForUnoR4WiFi();
            var settings = Settings.Load();
            settings.ToolPaths = new Dictionary<string, string> { { "bossac", Path.Combine(dir, "old", "bossac.exe") } };
            settings.Save();
            // The first lookup finds the saved path.
            Assert.Equal(Path.Combine(dir, "old", "bossac.exe"), bossac.ToolState().Path);
            settings.ToolPaths["bossac"] = Path.Combine(dir, "new", "bossac.exe");
            settings.Save();
            // Without Forget the lookup may keep its last result; after it, the newly saved path
            // is found.
            VendorTools.Forget();
            Assert.Equal(Path.Combine(dir, "new", "bossac.exe"), bossac.ToolState().Path);
        }

        // Quit from the tray lets go of the phone hub, the serial page's port and the server link.
        [Fact]
        public void QuitReleasesTheHubTheWatchedPortAndTheServerLink()
        {
            var uno = new Uno("2341", "0043", "Arduino Uno") { Port = "COM242" };
            // Registers a board on COM242 for the board list; finally removes it, since this list
            // is shared across the process.
            Records.Add(uno);
            try
            {
                using (var fake = new FakeServer())
                {
                    Window(fake.Url);
                    var hub = Field<PhoneHub>("hub");
                    var server = Field<ServerLink>("server");
                    var port = new ScriptLink();
                    // Opening the serial page's port returns this ScriptLink, so the test can see
                    // Quit dispose it.
                    hub.Serial.OpenLink = (name, baud) => port;
                    Until(() => hub.Boards.Snapshot().Any(b => b.Port == "COM242"));
                    hub.Serial.UiOpen(new Dictionary<string, object> { { "port", "COM242" }, { "baud", 115200 } });
                    Assert.True(hub.Serial.IsWatched("COM242"));
                    Quit();
                    Assert.True(port.Disposed);
                    Assert.False(hub.Serial.IsWatched("COM242"));
                    // Once the hub is released, nothing listens on its WebSocket port any more, so
                    // connecting fails.
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", PhoneHub.WsPortOverride).Close());
                    // No check reaches the server any more, not even one asked for.
                    fake.Asked.Reset();
                    server.CheckNow();
                    // CheckNow after Quit must not reach the server within 2 s.
                    Assert.False(fake.Asked.WaitOne(2000));
                }
            }
            finally { Records.Remove(uno); }
        }

        // The window as Program starts it with --tray, on a server of the test's: Application.Run's
        // Show makes it and runs its Load, and it stays hidden.
        MainForm Window(string serverUrl)
        {
            // Saves the server address where the form's own Settings.Load will read it.
            var s = Settings.Load();
            s.ServerUrl = serverUrl;
            s.Save();
            // Free ports for the phone WebSocket and both discovery listeners, so the window never
            // binds the app's usual ports.
            PhoneHub.WsPortOverride = PhoneTests.FreeTcp();
            PhoneHub.DiscoveryPortOverride = PhoneTests.FreeUdp();
            PhoneHub.ServerDiscoveryPortOverride = PhoneTests.FreeUdp();
            // Kept in form so Field can read it and Quit or Dispose can shut it down.
            form = new MainForm(true, false);
            form.Show();
            return form;
        }

        T Field<T>(string name)
        {
            // GetField returns null for a name MainForm lacks, which makes GetValue throw here.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // The tray's Quit.
        void Quit()
        {
            if (form == null) return;
            // MainForm's Quit is private, so it is invoked by reflection before the form is
            // disposed; clearing form makes a later call do nothing.
            typeof(MainForm).GetMethod("Quit", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            form.Dispose();
            form = null;
        }

        static void Until(Func<bool> done)
        {
            // Polls every 100 ms for up to 30 s; the final assertion checks the condition once
            // more, so a timeout fails the test.
            for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }
    }
}
