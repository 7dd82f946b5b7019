using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace BelneLix.Tests
{
    // What the window hands on: the launcher flags, the admin state it shows,
    // and the update and installer downloads it starts.
    public class WindowTests
    {
        [Fact]
        public void UpdatedRestartStartsTheWindow()
        {
            Assert.False(Cli.IsCli(new[] { "--updated" }));
            Assert.False(Cli.IsCli(new[] { "--tray", "--updated" }));
            Assert.True(Cli.IsCli(new[] { "--updated", "list" }));
        }

        static Dictionary<string, object> Json(string text)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
        }

        [Fact]
        public void HealthSetsNoticeBrandMaintenanceAndVersions()
        {
            var admin = new AdminState();
            admin.ApplyHealth(Json(@"{""maintenance"":true,""maintenanceMessage"":""Back at noon"",""maintenanceIn"":120,
                ""notice"":{""id"":""n1"",""text"":"" Read me "",""level"":""loud"",""platforms"":[""web"",""desktop""]},
                ""brand"":{""appName"":""" + new string('B', 70) + @""",""website"":""http://plain.example""},
                ""appVersions"":{""desktop"":{""latest"":14,""latestName"":""1.0.13"",""minSupported"":12}}}"));
            Assert.True(admin.Maintenance);
            Assert.Equal("Back at noon", admin.MaintenanceMessage);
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
            Assert.True(admin.AppOutdated);
            Assert.False(admin.AppUnsupported);
        }

        [Fact]
        public void OffersWithoutAValidSignatureAreRefused()
        {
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
            public byte[] Download = new byte[0];

            public FakeServer()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/api/";
                http.Prefixes.Add(Url);
                http.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch (Exception) { return; }
                    string path = c.Request.Url.AbsolutePath;
                    byte[] body;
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

        static ServerLink Online(FakeServer fake)
        {
            Settings.DirOverride = Path.Combine(Path.GetTempPath(), "selletec-window-" + Guid.NewGuid().ToString("N"));
            var settings = Settings.Load();
            settings.ServerUrl = fake.Url;
            var link = new ServerLink(settings);
            link.Start();
            for (int i = 0; i < 100 && link.State != ServerState.Online; i++) Thread.Sleep(100);
            Assert.Equal(ServerState.Online, link.State);
            return link;
        }

        static byte[] Zip(params string[] names)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var n in names)
                    using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write("MZ");
            return ms.ToArray();
        }

        static string Sha(byte[] b)
        {
            using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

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
                Action<byte[], string, string> update = (zip, sha, why) =>
                {
                    fake.Download = zip;
                    updater.Start(new UpdateOffer { VersionCode = 12, Sha256 = sha, Url = "app-download.php?v=12" });
                    Assert.Contains(why, Wait(updater.Snapshot));
                };
                update(Zip("ObdaVik.exe"), new string('0', 64), "didn't match its checksum");
                var unsafeZip = Zip("ObdaVik.exe", "../evil.dll");
                update(unsafeZip, Sha(unsafeZip), "would land outside the app folder");
                var noExe = Zip("sub/ObdaVik.exe");
                update(noExe, Sha(noExe), "doesn't contain ObdaVik.exe");

                var repair = new InstallerRepair(link);
                fake.Download = Encoding.ASCII.GetBytes("#!/bin/sh");
                repair.Start(new UpdateOffer { VersionCode = 3, Sha256 = Sha(fake.Download), Url = "app-download.php?app=setup&v=3" });
                Assert.Contains("not a Windows program", Wait(repair.Snapshot));
                link.Stop();
            }
        }
    }
}
