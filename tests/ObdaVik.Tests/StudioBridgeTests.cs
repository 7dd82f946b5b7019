/*
 * Drives StudioBridge end to end by passing JSON job strings to Handle and reading the messages it
 * posts back through a blocking queue. The constructor wires the bridge to a shared board list, a
 * SerialBridge whose OpenLink always returns one scripted link, a Working hook that records busy
 * and free calls, and a temporary toolchain folder. Each test sets the dialog and server delegates
 * it needs, then uses Ask or Wait to block for a reply of a given type. Every message taken on the
 * way is kept in seen for later checks. Dispose closes the bridge and any listeners started by
 * Serve, then deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using SelletecBoards;
using Xunit;

namespace BelneLix.Tests
{
    // Each Studio job through StudioBridge.Handle, as the page sends it; the
    // dialogs and the server are played by the test.
    public class StudioBridgeTests : IDisposable
    {
        /// <summary>
        /// Firmware text sent by every upload job; Upload base64-encodes its ASCII bytes, and the
        /// upload test reads the result back from the Uno stub's flash.
        /// </summary>
        const string Hex = ":0400000001020304F2\n:00000001FF\n";
        /// <summary>
        /// Only Wait takes from this queue, in order, so a message of another type taken during one
        /// Wait is never returned by a later Wait; it can only be found in seen.
        /// </summary>
        readonly Posts posts = new Posts();
        readonly List<Dictionary<string, object>> seen = new List<Dictionary<string, object>>();
        /// <summary>
        /// One list is handed to both the bridge and the SerialBridge, so when Plug rewrites Port
        /// in place both see the pseudo-terminal name without being wired again.
        /// </summary>
        readonly List<PcBoard> plugged = new List<PcBoard> {
            new PcBoard { Port = "COM7", Name = "Arduino Uno", Chip = "ATmega328P", Vid = "2341", Pid = "0043", Kind = "serial", BoardId = "uno" } };
        /// <summary>
        /// Holds one "True port" or "False port" entry per Working call; it is locked because the
        /// bridge calls Working on its own thread while tests read the list.
        /// </summary>
        readonly List<string> working = new List<string>();
        readonly ScriptLink link = new ScriptLink();
        /// <summary>
        /// A fresh GUID per test instance, so tests never share files; Dispose deletes the folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "studio-test-" + Guid.NewGuid().ToString("N"));
        readonly SerialBridge serial;
        readonly StudioBridge bridge;
        readonly List<HttpListener> listeners = new List<HttpListener>();

        public StudioBridgeTests()
        {
            Directory.CreateDirectory(dir);
            // No message sink, the shared board list and no port ever busy; OpenLink gives the
            // same ScriptLink for any port and baud, so a test can feed and read it directly.
            serial = new SerialBridge((p, m) => { }, () => plugged, p => false, null) { OpenLink = (p, b) => link };
            // posts.Add binds to the Add declared on Posts, so OnPost runs before each message is
            // queued; PickPort takes the first board, which is the only one here.
            bridge = new StudioBridge(posts.Add, serial)
            {
                Boards = () => plugged,
                PortInUse = p => false,
                Working = (busy, p) => { lock (working) working.Add(busy + " " + p); },
                PickPort = list => list[0],
                Toolchains = Path.Combine(dir, "toolchains"),
            };
        }

        public void Dispose()
        {
            // The catch means a folder that cannot be deleted does not fail the test.
            bridge.Closed();
            foreach (var l in listeners) l.Close();
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        // What the bridge posts; OnPost sees each message on the bridge's own thread first.
        class Posts : BlockingCollection<Dictionary<string, object>>
        {
            public Action<Dictionary<string, object>> OnPost;
            /// <summary>
            /// The handler is copied to a local before the null check, so a test that swaps OnPost
            /// meanwhile cannot null it between the check and the call.
            /// </summary>
            public new void Add(Dictionary<string, object> m) { var h = OnPost; if (h != null) h(m); base.Add(m); }
        }

        // The next message of that type; everything taken on the way is kept in seen.
        Dictionary<string, object> Wait(string type)
        {
            Dictionary<string, object> m;
            // The 10-second limit applies to each TryTake, not to the whole wait, so a steady flow
            // of other message types keeps the loop going.
            while (posts.TryTake(out m, 10000))
            {
                seen.Add(m);
                if ((string)m["type"] == type) return m;
            }
            throw new TimeoutException("no " + type + " message");
        }

        /// <summary>
        /// Replies are matched by type alone, not by id, so a test must not have two jobs of one
        /// type outstanding when it calls Ask.
        /// </summary>
        Dictionary<string, object> Ask(string json, string type)
        {
            bridge.Handle(json);
            return Wait(type);
        }

        [Fact]
        public void EnvAndBoardsArePushed()
        {
            bridge.Unlocked = () => true;
            // Only AdminState.Ai is denied, so the env reply's allows map should hold false for it
            // and true for Builds.
            bridge.Allows = f => f != AdminState.Ai;
            bridge.ServerUrl = () => "http://127.0.0.1:1/api";
            var env = Ask("{\"type\":\"env\"}", "env");
            Assert.Equal(true, env["unlocked"]);
            Assert.Equal("http://127.0.0.1:1/api", env["serverUrl"]);
            var allows = (Dictionary<string, object>)env["allows"];
            Assert.Equal(false, allows[AdminState.Ai]);
            Assert.Equal(true, allows[AdminState.Builds]);
            // The single row comes from plugged, so its port is COM7 until Plug changes it.
            var rows = (List<object>)Ask("{\"type\":\"boards\"}", "boards")["boards"];
            Assert.Equal("COM7", ((Dictionary<string, object>)rows.Single())["port"]);
        }

        [Fact]
        public void FolderOpensFromTheNewestRecentOneAndIsSaved()
        {
            string older = Path.Combine(dir, "older"), blink = Path.Combine(dir, "Blink");
            Directory.CreateDirectory(older);
            Directory.CreateDirectory(blink);
            File.WriteAllText(Path.Combine(blink, "Blink.ino"), "void setup(){}");
            File.WriteAllText(Path.Combine(blink, "pins.h"), "#define LED 13");
            File.WriteAllText(Path.Combine(blink, "README.md"), "notes");
            // recent has twelve entries: a folder that does not exist, older, then ten more that
            // do not exist either.
            var recent = new List<string> { Path.Combine(dir, "gone"), older };
            for (int i = 0; i < 10; i++) recent.Add(Path.Combine(dir, "r" + i));
            string root = null;
            List<string> saved = null;
            bridge.RecentLoad = () => recent;
            bridge.RecentSave = l => saved = l;
            bridge.PickFolder = r => { root = r; return blink; };

            var open = Ask("{\"type\":\"openFolder\",\"id\":1}", "openFolder");
            // The folder dialog is expected to start in older, the first recent entry that exists,
            // so gone is passed over.
            Assert.Equal(older, root);
            var files = (Dictionary<string, string>)open["files"];
            // Only Blink.ino and pins.h come back; README.md is left out of the files map.
            Assert.Equal(new[] { "Blink.ino", "pins.h" }, files.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(10, saved.Count);
            // blink goes to the front of the twelve old entries, making thirteen, and the list is
            // cut to ten, so gone and older keep places two and three while r7, r8 and r9 drop
            // off.
            Assert.Equal(new[] { blink, Path.Combine(dir, "gone"), older }, saved.Take(3).ToArray());

            // Save writes by name into the folder that was opened.
            Assert.Equal(true, Ask("{\"type\":\"save\",\"id\":2,\"files\":{\"Blink.ino\":\"void loop(){}\"}}", "save")["ok"]);
            Assert.Equal("void loop(){}", File.ReadAllText(Path.Combine(blink, "Blink.ino")));
        }

        [Fact]
        public void NoFileOutsideTheOpenFolder()
        {
            var sketch = Path.Combine(dir, "sketch");
            Directory.CreateDirectory(sketch);
            bool asked = false;
            bridge.RecentLoad = () => new List<string>();
            bridge.PickFolder = r => { asked = true; return sketch; };
            // A folder path given in the job is refused without showing the dialog; backslashes
            // are doubled so the path survives JSON escaping.
            Assert.Equal(false, Ask("{\"type\":\"openFolder\",\"id\":1,\"path\":\"" + dir.Replace("\\", "\\\\") + "\"}", "openFolder")["ok"]);
            Assert.False(asked);
            // Saving before any folder has been opened fails.
            Assert.Equal(false, Ask("{\"type\":\"save\",\"id\":2,\"files\":{\"a.ino\":\"x\"}}", "save")["ok"]);

            Ask("{\"type\":\"openFolder\",\"id\":3}", "openFolder");
            // One name that climbs out of the folder fails the whole save: a.ino is not written
            // either, as the empty sketch folder shows below.
            var bad = Ask("{\"type\":\"save\",\"id\":4,\"files\":{\"a.ino\":\"x\",\"../evil.ino\":\"x\"}}", "save");
            Assert.Equal(false, bad["ok"]);
            Assert.False(File.Exists(Path.Combine(dir, "evil.ino")));
            Assert.Empty(Directory.GetFiles(sketch));
        }

        [Fact]
        public void CallAnswersAndStreamPostsEachLineFirst()
        {
            const string Built = "{\"ok\":true,\"hex\":\"x\"}", Streamed = "{\"t\":1}\n{\"t\":2}\n";
            // The fake server answers key-1 on compile.php and ai.php; any other path or key goes
            // to ServerJobsTests.Online.
            using (var server = new ServerJobsTests.FakeServer((path, key) =>
                key == "key-1" && path == "compile.php" ? ServerJobsTests.Reply(200, Built)
                : key == "key-1" && path == "ai.php" ? ServerJobsTests.Reply(200, Streamed)
                : ServerJobsTests.Online(path, key)))
            {
                // The app's ServerLink, checked in, wired as StudioForm wires it. Its Settings are
                // its own, not a file: other tests move Settings.DirOverride meanwhile.
                var link = new ServerLink(new Settings { ServerUrl = server.Url, Key = "key-1" });
                Assert.True(link.CheckInNow());
                // GET calls get a 30-second timeout and POST calls 600 seconds.
                bridge.Call = (method, file, fields) => method == "GET" ? link.AppGet(file, 30000) : link.AppPost(file, fields, 600000);
                bridge.Stream = link.AppStream;
                Assert.Equal(Built, Ask("{\"type\":\"call\",\"id\":1,\"method\":\"POST\",\"path\":\"compile.php\",\"fields\":{\"board\":\"uno\"}}", "call")["body"]);
                Assert.Equal(Streamed, Ask("{\"type\":\"stream\",\"id\":2,\"path\":\"ai.php\",\"fields\":{}}", "stream")["body"]);
                // Each streamed line is posted as its own line message without the newline;
                // Wait("stream") collected them into seen before the final reply arrived.
                Assert.Equal(new object[] { "{\"t\":1}", "{\"t\":2}" }, seen.Where(m => (string)m["type"] == "line").Select(m => m["line"]).ToArray());
            }
        }

        // The Uno of stubs/board on a pseudo-terminal named COM243, as the board plugged in.
        DeviceJobsTests.PtyPort Plug(Uno uno)
        {
            // The caller disposes the returned port; setting plugged[0].Port sends pickPort and
            // the upload to the pseudo-terminal.
            var pty = new DeviceJobsTests.PtyPort(uno, 243);
            plugged[0].Port = uno.Port;
            return pty;
        }

        string Upload(int id)
        {
            return "{\"type\":\"upload\",\"id\":" + id + ",\"board\":\"uno\",\"binary\":\"" + Convert.ToBase64String(Encoding.ASCII.GetBytes(Hex)) + "\"}";
        }

        [Fact]
        public void UploadHoldsThePortAndPostsProgressAndResult()
        {
            var uno = new Uno("2341", "0043", "Arduino Uno");
            string[] atProgress = null;
            // Only the first progress message takes a snapshot (the ?? keeps it), and it runs on
            // the bridge's thread, so it shows the port marked busy before writing and not yet
            // released.
            posts.OnPost = m => { if ((string)m["type"] == "progress") lock (working) atProgress = atProgress ?? working.ToArray(); };
            using (Plug(uno))
            {
                // pickPort comes first because the upload goes to the chosen port.
                Assert.Equal(true, Ask("{\"type\":\"pickPort\",\"id\":1}", "pickPort")["ok"]);
                var done = Ask(Upload(2), "upload");
                Assert.Equal(true, done["ok"]);
                Assert.Equal(true, done["verified"]);
            }
            Assert.Equal(new[] { "True COM243" }, atProgress);
            Assert.Contains(seen, m => (string)m["type"] == "progress" && (string)m["stage"] == "Writing");
            // Exactly one busy and one free call, in that order, for the whole upload.
            Assert.Equal(new[] { "True COM243", "False COM243" }, working);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF }, uno.Flash.Take(5).ToArray());
        }

        [Fact]
        public void TakenPortIsRefused()
        {
            // The app reports COM7 as taken, so the upload must fail before Working is ever
            // called.
            bridge.PortInUse = p => p == "COM7";
            Ask("{\"type\":\"pickPort\",\"id\":1}", "pickPort");
            var r = Ask(Upload(2), "upload");
            Assert.Equal(false, r["ok"]);
            Assert.Contains("busy", (string)r["message"]);
            Assert.Empty(working);
        }

        [Fact]
        public void SerialMonitorUsesTheStudioSink()
        {
            Ask("{\"type\":\"serialOpen\",\"port\":\"COM7\"}", "serialState");
            // serialOpen before any port is chosen still answers with serialState but starts no
            // watch.
            Assert.False(serial.IsWatched("COM7"));   // not before the board is chosen
            Ask("{\"type\":\"pickPort\",\"id\":1}", "pickPort");
            // Bytes sent into the link before the monitor opens still reach the page after it
            // opens, as the serialData below shows.
            link.Send(Encoding.ASCII.GetBytes("hello"));
            Assert.Equal(true, Ask("{\"type\":\"serialOpen\",\"port\":\"COM7\",\"baud\":9600}", "serialState")["open"]);
            Assert.Equal("aGVsbG8=", Wait("serialData")["data"]);
            // serialSend data is base64; the link's Written list shows the text the bridge wrote
            // to it.
            bridge.Handle("{\"type\":\"serialSend\",\"port\":\"COM7\",\"data\":\"aGk=\"}");
            Assert.Equal(new[] { "hi" }, link.Written);
            Assert.Equal(false, Ask("{\"type\":\"serialClose\",\"port\":\"COM7\"}", "serialState")["open"]);
        }

        [Fact]
        public void ImagesComeAsBase64AndOnlyWebLinksOpen()
        {
            // The stub returns three bytes; the image reply should carry them as base64 together
            // with the stub's type.
            bridge.FetchStoreImage = (file, size) => new BinaryResult { Status = 200, Bytes = new byte[] { 1, 2, 3 }, Type = "image/png" };
            var opened = new List<string>();
            bridge.OpenInBrowser = opened.Add;
            var img = Ask("{\"type\":\"image\",\"id\":1,\"file\":\"0123456789abcdef0123456789abcdef.png\",\"size\":\"s\"}", "image");
            Assert.Equal("AQID", img["data"]);
            Assert.Equal("image/png", img["mime"]);
            // A file: URL is dropped; only the https link reaches OpenInBrowser.
            bridge.Handle("{\"type\":\"open\",\"url\":\"file:///C:/Windows/notepad.exe\"}");
            bridge.Handle("{\"type\":\"open\",\"url\":\"https://selletec.example/shop\"}");
            Assert.Equal(new[] { "https://selletec.example/shop" }, opened);
        }

        [Fact]
        public void GoogleSignInIsFinishedOnTheServer()
        {
            // Stops a real browser from opening; the test plays the browser by calling
            // redirect_uri itself.
            GoogleLogin.OpenBrowser = url => { };
            Dictionary<string, object> sent = null;
            bridge.Call = (method, path, fields) => { sent = fields; return new ApiResult { Status = 200, Body = path + ":ok" }; };
            var link = (string)Ask("{\"type\":\"signIn\",\"id\":1,\"clientId\":\"123-abc.apps.googleusercontent.com\"}", "signInLink")["url"];
            var q = GoogleLogin.ParseQuery(new Uri(link).Query.TrimStart('?'));
            // The state from the link must come back with the code, as a browser redirect would
            // bring it.
            new WebClient().DownloadString(q["redirect_uri"] + "?state=" + q["state"] + "&code=C0DE");
            // The bridge finishes the sign-in through Call on oauth.php and posts that body as the
            // signIn reply.
            Assert.Equal("oauth.php:ok", Wait("signIn")["body"]);
            Assert.Equal("C0DE", sent["code"]);
            Assert.Equal(q["redirect_uri"], sent["redirectUri"]);
            // PKCE check: the verifier sent to the server must hash to the code_challenge that was
            // in the sign-in link.
            Assert.Equal(GoogleLogin.Challenge((string)sent["verifier"]), q["code_challenge"]);
        }

        // An HTTP server on 127.0.0.1 for the test; gives "127.0.0.1:port".
        string Serve(Action<HttpListenerContext> handle)
        {
            // Port 0 lets the OS choose a free port; the TcpListener is stopped at once so
            // HttpListener can bind the same port.
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            listeners.Add(l);
            // A background thread, so a blocked GetContext does not keep the test process alive;
            // GetContext throws once Dispose closes the listener, which ends the loop.
            new Thread(() =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext c;
                    try { c = l.GetContext(); } catch (Exception) { return; }
                    handle(c);
                    // Closing the response after every handler sends the reply even if the handler
                    // wrote nothing.
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return "127.0.0.1:" + port;
        }

        static void Reply(HttpListenerContext c, byte[] body)
        {
            // The length is set before writing, so the response is sent with a fixed length rather
            // than chunked.
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }

        [Fact]
        public void NetworkBoardIsTrustedOncePerHostAndDriven()
        {
            int led = 0;
            var host = Serve(c =>
            {
                if (c.Request.HttpMethod == "POST") led = int.Parse(new StreamReader(c.Request.InputStream).ReadToEnd());
                Reply(c, Encoding.UTF8.GetBytes("{\"led\":" + led + "}"));
            });
            int asked = 0;
            // Counts every trust question and accepts only the host this test serves.
            bridge.WifiBoards.ConfirmTrust = h => { asked++; return h == host; };
            // Before wifiConnect, requests to the host are refused with 403 and no question is
            // asked.
            Assert.Equal(403, Ask("{\"type\":\"wifi\",\"id\":1,\"host\":\"" + host + "\",\"path\":\"/state\"}", "wifi")["status"]);
            Assert.Equal(true, Ask("{\"type\":\"wifiConnect\",\"id\":2,\"host\":\"" + host + "\"}", "wifiConnect")["ok"]);
            // A second connect to the same host is not asked again, so asked stays at 1.
            Assert.Equal(true, Ask("{\"type\":\"wifiConnect\",\"id\":3,\"host\":\"" + host + "\"}", "wifiConnect")["ok"]);
            Assert.Equal(1, asked);
            // The POST body sets led on the fake board, and its reply carries the new value.
            Assert.Equal("{\"led\":1}", Ask("{\"type\":\"wifi\",\"id\":4,\"host\":\"" + host + "\",\"method\":\"POST\",\"path\":\"/set\",\"body\":\"1\"}", "wifi")["body"]);
            // example.com is asked about and refused, which raises asked to 2.
            Assert.Equal(false, Ask("{\"type\":\"wifiConnect\",\"id\":5,\"host\":\"example.com\"}", "wifiConnect")["ok"]);
            Ask("{\"type\":\"wifiDisconnect\",\"id\":6,\"host\":\"" + host + "\"}", "wifiDisconnect");
            // After wifiDisconnect, trust in the host is gone and requests get 403 again.
            Assert.Equal(403, Ask("{\"type\":\"wifi\",\"id\":7,\"host\":\"" + host + "\",\"path\":\"/state\"}", "wifi")["status"]);
            // The person was asked about example.com too, and said no.
            Assert.Equal(2, asked);
        }

        // A pack of one zip holding bossac.exe, served on 127.0.0.1; sha null = the right one.
        string Pack(string sha, List<string> hits)
        {
            var zip = new MemoryStream();
            // leaveOpen is true so that the archive can be disposed, which finishes the zip, while
            // the stream stays readable for ToArray.
            using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(a.CreateEntry("bossac.exe").Open())) w.Write("tool");
            var bytes = zip.ToArray();
            var host = Serve(c => { lock (hits) hits.Add(c.Request.Url.AbsolutePath); Reply(c, bytes); });
            // A null sha is replaced by the real hash as uppercase hex without dashes; any other
            // value is sent as given.
            using (var s = SHA256.Create()) sha = sha ?? BitConverter.ToString(s.ComputeHash(bytes)).Replace("-", "");
            return "{\"type\":\"pack\",\"id\":1,\"pack\":{\"name\":\"sam-tools\",\"files\":[{\"name\":\"tools.zip\",\"url\":\"http://" + host +
                "/p/tools.zip\",\"sha256\":\"" + sha + "\",\"size\":" + bytes.Length + "}]}}";
        }

        [Fact]
        public void PackIsInstalledAfterYes()
        {
            var hits = new List<string>();
            var offer = Pack(null, hits);
            string asked = null;
            // The confirmation receives the pack name, its size and the hosts it will download
            // from.
            bridge.ConfirmDownload = (what, bytes, hosts) => { asked = what + " " + string.Join(",", hosts); return true; };
            Assert.Equal(true, Ask(offer, "pack")["ok"]);
            Assert.Equal("sam-tools 127.0.0.1", asked);
            Assert.Equal("tool", File.ReadAllText(Path.Combine(dir, "toolchains", "sam-tools", "bossac.exe")));
            // Only the sam-tools folder remains in toolchains, with nothing left over from the
            // download.
            Assert.Single(Directory.GetFileSystemEntries(Path.Combine(dir, "toolchains")));
        }

        [Fact]
        public void PackIsNotFetchedWithoutYesNorKeptWithAWrongSha()
        {
            var hits = new List<string>();
            var offer = Pack(new string('0', 64), hits);
            bridge.ConfirmDownload = (what, bytes, hosts) => false;
            // Declining gives cancelled, and the served host gets no request at all.
            Assert.Equal(true, Ask(offer, "pack")["cancelled"]);
            Assert.Empty(hits);
            bridge.ConfirmDownload = (what, bytes, hosts) => true;
            var r = Ask(offer, "pack");
            Assert.Equal(false, r["ok"]);
            // With a wrong hash the file is downloaded once, rejected with a SHA-256 message, and
            // nothing is kept under toolchains.
            Assert.Contains("SHA-256", (string)r["message"]);
            Assert.Single(hits);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(dir, "toolchains")));
        }

        [Fact]
        public void ClosedReleasesThePortTheSerialShareAndTheSignIn()
        {
            GoogleLogin.OpenBrowser = url => { };
            var flashing = new ManualResetEventSlim();
            var finish = new ManualResetEventSlim();
            // The upload is held at its first progress, the Uno's port open.
            posts.OnPost = m => { if ((string)m["type"] == "progress" && !flashing.IsSet) { flashing.Set(); finish.Wait(10000); } };
            using (Plug(new Uno("2341", "0043", "Arduino Uno")))
            {
                Ask("{\"type\":\"pickPort\",\"id\":1}", "pickPort");
                Ask("{\"type\":\"serialOpen\",\"port\":\"COM243\"}", "serialState");
                Ask("{\"type\":\"signIn\",\"id\":2,\"clientId\":\"123-abc.apps.googleusercontent.com\"}", "signInLink");
                bridge.Handle(Upload(3));
                Assert.True(flashing.Wait(10000));

                // Closed is called while the upload is still held.
                bridge.Closed();
                // The port stays held until the upload itself ends.
                Assert.Equal(new[] { "True COM243" }, working);
                // Closed drops the serial watch held under "studio".
                Assert.False(serial.IsWatchedBy("studio", "COM243"));
                // The pending sign-in is answered as cancelled.
                Assert.Equal(true, Wait("signIn")["cancelled"]);
                // Releasing the hold lets the upload end and post its reply.
                finish.Set();
                Wait("upload");
            }
            // The free call came only after the upload ended.
            Assert.Equal(new[] { "True COM243", "False COM243" }, working);
        }
    }
}
