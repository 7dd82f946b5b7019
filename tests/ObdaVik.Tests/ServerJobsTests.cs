/*
 * Runs the CLI's server-backed jobs one command line at a time. Cli's static *Caller seams are
 * swapped for lambdas that record the fields sent and return a canned ApiResult. The last JSON
 * line on the captured console is then read as the result envelope. The constructor points
 * Settings at a temporary folder, captures the console and sets a default account answer; Dispose
 * puts every seam, the console and the settings folder back. ServerLink tests run instead against
 * FakeServer, an HttpListener on a free loopback port that answers by path and key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace BelneLix.Tests
{
    // Console output and Cli's seams are process-wide, so these tests run alone.
    [CollectionDefinition("server-jobs", DisableParallelization = true)]
    public class ServerJobsCollection { }

    // The CLI's server jobs and the rules they rest on. The server is played by the test: the
    // Cli.*Caller seams answer as it would, and for ServerLink an HttpListener on 127.0.0.1 does.
    [Collection("server-jobs")]
    public class ServerJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "server-jobs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects standard output, which Envelope parses.
        /// </summary>
        readonly StringWriter output = new StringWriter();
        /// <summary>
        /// The original writers and seams are captured at construction, before any test replaces
        /// them, so Dispose can restore them.
        /// </summary>
        readonly TextWriter oldOut = Console.Out, oldErr = Console.Error;
        readonly Func<Dictionary<string, object>, ApiResult> compile = Cli.CompileCaller, simulate = Cli.SimulateCaller,
            ai = Cli.AiCaller, libraries = Cli.LibrariesCaller;
        readonly Func<ApiResult> models = Cli.ModelsCaller, account = Cli.AccountCaller;
        readonly Func<List<PcBoard>> query = Cli.QueryBoards;
        readonly Func<List<string>> drivers = Cli.DriverChecker;
        // What the last seam was sent.
        Dictionary<string, object> sent;

        /// <summary>
        /// Standard error goes to a writer nobody reads, so only standard output reaches Envelope.
        /// </summary>
        public ServerJobsTests()
        {
            Directory.CreateDirectory(dir);
            SettingsDir(Path.Combine(dir, "settings"));
            Console.SetOut(output);
            Console.SetError(new StringWriter());
            // Simulate and ai ask the allowance before spending it.
            Cli.AccountCaller = () => Answer(200, "{\"ok\":true,\"wallet\":{\"free\":{\"builds\":{\"used\":1,\"limit\":20},\"ai\":{\"used\":0,\"limit\":5}}}}");
        }

        public void Dispose()
        {
            // Every seam a test may replace is put back here, whether or not that test replaced
            // it.
            Cli.CompileCaller = compile; Cli.SimulateCaller = simulate; Cli.AiCaller = ai; Cli.LibrariesCaller = libraries;
            Cli.ModelsCaller = models; Cli.AccountCaller = account; Cli.QueryBoards = query; Cli.DriverChecker = drivers;
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
            SettingsDir(null);
            // A failed delete is swallowed, so cleanup never fails a test.
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }

        // ---- one test per job ----

        [Fact]
        public void DoctorFixRegistersThisDesktop()
        {
            using (var server = new FakeServer(Online))
            {
                var s = Settings.Load();
                s.ServerUrl = server.Url;
                s.Save();
                // No boards and no driver problems, so only the server and key checks decide the
                // outcome.
                Cli.QueryBoards = () => new List<PcBoard>();
                Cli.DriverChecker = () => new List<string>();
                Assert.Equal(0, Job("doctor", "--fix", "--format", "json"));
                // The checks list becomes a map from each check's name to its status.
                var checks = ((System.Collections.IList)Data()["checks"]).Cast<Dictionary<string, object>>().ToDictionary(c => (string)c["name"], c => (string)c["status"]);
                Assert.Equal("ok", checks["server"]);
                Assert.Equal("ok", checks["device key"]);
                // Seen holds request paths without their leading slash.
                Assert.Contains("register.php", server.Seen);
                Assert.Equal("key-1", Settings.Load().Key);
            }
        }

        // The server's list reaches "boards" as the program gets it: a check-in fetches boards.php
        // into the cache file the command line reads.
        [Fact]
        public void BoardsListsTheServersCatalogueWithEachAdapter()
        {
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The boards cache is written under XDG_DATA_HOME, so it is pointed inside dir and
            // restored in finally.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            try
            {
                // boards.php answers with two boards; every other path gets the Online answers.
                using (var server = new FakeServer((path, key) => path == "boards.php" ? Reply(200, "{\"ok\":true,\"boards\":[" +
                    "{\"id\":\"arduino:avr:yun\",\"name\":\"Arduino Yun\",\"protocol\":\"avr109\",\"uploadBaud\":57600,\"usb\":[{\"vid\":\"2341\",\"pid\":\"8041\"}]}," +
                    "{\"id\":\"arduino:avr:gemma\",\"name\":\"Arduino Gemma\",\"protocol\":\"usbtiny\"}]}") : Online(path, key)))
                    Assert.True(Link(server, "key-1").CheckInNow());
                // A command line started later has only this file to go by.
                Assert.True(File.Exists(Path.Combine(dir, "data", "Selletec", "boards.json")));
                string text;
                // Console2.Run is given no parsed command, only the arguments, so it reads the
                // boards from the cache file that the check-in wrote.
                Assert.Equal(0, Console2.Run(null, out text, "boards", "--format", "json"));
                // Maps each board id to its source and its flash adapter, with a null adapter
                // shown as "none".
                var boards = ((System.Collections.IList)((Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text)["data"])["boards"])
                    .Cast<Dictionary<string, object>>().ToDictionary(b => (string)b["id"], b => b["source"] + " " + (((Dictionary<string, object>)b["flash"])["adapter"] ?? "none"));
                // uno is built in, the yun's avr109 protocol gives it a serial-flash adapter, and
                // the gemma's usbtiny gives it none.
                Assert.Equal("built-in serial-flash", boards["uno"]);
                Assert.Equal("catalog serial-flash", boards["arduino:avr:yun"]);
                Assert.Equal("catalog none", boards["arduino:avr:gemma"]);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome); }
        }

        [Fact]
        public void BuildSendsTheFolderAndSavesTheFirmware()
        {
            // Each file holds its own name as content, which lets the check below tell which file
            // was sent under which name.
            string sketch = Files("blink", "blink.ino", "aaa.ino", "pins.h");
            byte[] firmware = Encoding.ASCII.GetBytes(":00000001FF\n");
            // Doc serializes the pairs into JSON; the firmware goes as base64 together with its
            // own correct SHA-256.
            Cli.CompileCaller = Server(200, Doc("ok", true, "success", true, "format", "hex", "binary", Convert.ToBase64String(firmware),
                "sha256", Sha(firmware), "seconds", 1.5));
            string target = Path.Combine(dir, "fw.hex");
            Assert.Equal(0, Job("build", sketch, "--board", "uno", "--out", target, "--format", "json"));
            Assert.Equal(firmware, File.ReadAllBytes(target));
            Assert.Equal("uno", sent["board"]);
            var files = (Dictionary<string, string>)sent["files"];
            // The folder's own .ino goes as sketch.ino; the others keep their names.
            Assert.Equal(new[] { "aaa.ino", "pins.h", "sketch.ino" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // sketch.ino holds the text "blink.ino", so the folder-named sketch was the one
            // renamed.
            Assert.Equal("blink.ino", files["sketch.ino"]);
            Assert.Equal(Sha(firmware), ((Dictionary<string, object>)Data()["artifact"])["sha256"]);
        }

        [Fact]
        public void ModelListShowsTheServersModels()
        {
            Cli.ModelsCaller = () => Answer(200, Models);
            Assert.Equal(0, Job("ai", "model", "list", "--format", "json"));
            // The third model has no id and is left out of the list.
            Assert.Equal(new[] { "openai:gpt-4.1", "openai:gpt-4.1-mini" },
                ((System.Collections.IList)Data()["models"]).Cast<Dictionary<string, object>>().Select(m => (string)m["id"]));
            Assert.Equal("openai:gpt-4.1-mini", Data()["defaultId"]);
        }

        [Fact]
        public void ModelInfoFindsAProviderIdByItsTail()
        {
            Cli.ModelsCaller = () => Answer(200, Models);
            // "gpt-4.1" matches the part after the colon in "openai:gpt-4.1"; it does not match
            // "openai:gpt-4.1-mini".
            Assert.Equal(0, Job("ai", "model", "info", "gpt-4.1", "--format", "json"));
            Assert.Equal("openai:gpt-4.1", Data()["id"]);
            Assert.Equal(false, Data()["isDefault"]);
        }

        [Theory]
        [InlineData("search", " wire ", "wire")]
        [InlineData("installed", null, null)]
        public void LibrariesAskTheServersIndex(string action, string arg, string query)
        {
            // Each call stores its fields in sent, so the checks below see what the job asked for.
            Cli.LibrariesCaller = Server(200, "{\"ok\":true,\"libraries\":[{\"name\":\"Wire\",\"version\":\"1.0\",\"installed\":\"1.0\"}]}");
            var args = new List<string> { "libraries", action };
            if (arg != null) args.Add(arg);
            args.AddRange(new[] { "--format", "json" });
            Assert.Equal(0, Job(args.ToArray()));
            Assert.Equal(action, sent["action"]);
            // A search sends its query trimmed (" wire " goes as "wire"); installed sends no q at
            // all.
            Assert.Equal(query, sent.ContainsKey("q") ? sent["q"] : null);
            Assert.Equal("Wire", ((Dictionary<string, object>)((System.Collections.IList)Data()["libraries"])[0])["name"]);
        }

        [Fact]
        public void UsageWindowsReadsTheMeters()
        {
            Cli.AccountCaller = () => Answer(200, "{\"ok\":true,\"signedIn\":false,\"wallet\":{\"coins\":0,\"usage\":{\"session\":{\"used\":4,\"limit\":40,\"full\":false}," +
                "\"week\":{\"used\":40,\"limit\":40,\"full\":true}}}}");
            // Without --format the job prints plain text, which the checks below search.
            Assert.Equal(0, Job("usage", "windows"));
            Assert.Contains("(4 of 40 points", output.ToString());
            // The week meter is at 40 of 40 with full set, so its line carries FULL.
            Assert.Contains("FULL", output.ToString().Split('\n').Single(l => l.StartsWith("Week")));
        }

        [Fact]
        public void SimulatePrintsWhatTheSketchPrinted()
        {
            Cli.SimulateCaller = Server(200, "{\"ok\":true,\"success\":true,\"serial\":\"Hello\\ncount 0\\n\",\"seconds\":5,\"charged\":0}");
            Assert.Equal(0, Job("simulate", Files("hello", "hello.ino"), "--board", "uno", "--yes"));
            // The serial text is printed verbatim after "Serial output:" and a newline, its own \n
            // line breaks included.
            Assert.Contains("Serial output:" + Environment.NewLine + "Hello\ncount 0", output.ToString());
            Assert.StartsWith("cli", (string)sent["opId"]);
        }

        [Fact]
        public void AiWriteSavesTheAnswersFiles()
        {
            Cli.AiCaller = Server(200, "{\"ok\":true,\"reply\":\"Here it is.\",\"files\":{\"blink.ino\":\"void setup(){}\"},\"model\":\"m\",\"charged\":0}");
            string outDir = Path.Combine(dir, "out");
            Assert.Equal(0, Job("ai", "--mode", "write", "--board", "uno", "--out", outDir, "--yes", "blink"));
            Assert.Equal("void setup(){}", File.ReadAllText(Path.Combine(outDir, "blink.ino")));
            Assert.Equal("write", sent["mode"]);
            Assert.Equal("blink", sent["prompt"]);
            // In write mode the request carries verify as false.
            Assert.Equal(false, sent["verify"]);
        }

        // ---- the rules the jobs rest on ----

        [Theory]
        [InlineData(200, "{\"ok\":true,\"success\":true,\"format\":\"hex\",\"binary\":\"AAEC\",\"sha256\":\"deadbeef\"}", "invalid_artifact", "checksum")]
        [InlineData(200, "{\"ok\":true,\"success\":true,\"format\":\"bin\",\"binary\":\"AAEC\"}", "invalid_artifact", "takes \"hex\"")]
        [InlineData(200, "{\"ok\":true,\"success\":false,\"errors\":[{\"file\":\"sketch.ino\",\"line\":3}],\"message\":\"2 errors\"}", "compile_error", "2 errors")]
        [InlineData(200, "{\"ok\":true,\"success\":false,\"errors\":[],\"message\":\"The build took TOO LONG\"}", "timeout", "TOO LONG")]
        [InlineData(200, "{\"ok\":true,\"success\":false,\"message\":\"The linker failed\"}", "compile_failed", "linker")]
        [InlineData(429, "{\"ok\":false,\"code\":\"limit_reached\",\"error\":\"Session full\"}", "limit_reached", "Session full")]
        [InlineData(502, "<html>bad gateway</html>", "server_error", "(502)")]
        public void CompileAnswersThatAreRefused(int status, string body, string code, string message)
        {
            // Every case exits with 1 and leaves no file at the target. For example, the first
            // body's sha256 doesn't match the hash of the bytes decoded from its binary, so it is
            // refused as invalid_artifact.
            Cli.CompileCaller = Server(status, body);
            string target = Path.Combine(dir, "fw.hex");
            Assert.Equal(1, Job("build", Files("s", "s.ino"), "--board", "uno", "--out", target, "--format", "json"));
            Assert.Equal(code, Error()["code"]);
            Assert.Contains(message, (string)Error()["message"]);
            Assert.False(File.Exists(target));
        }

        [Theory]
        [InlineData("README.md", "isn't a file name the build server accepts")]
        [InlineData("only.h", "No .ino sketch file")]
        [InlineData("21", "Too many files")]
        [InlineData("file:notes.h", "must be a .ino")]
        [InlineData("missing", "Can't find")]
        public void SketchFoldersTheBuildRefuses(string content, string error)
        {
            string path;
            // "21" makes a folder of 21 .ino files. "file:" passes the path of a single .h file.
            // "missing" passes a path that doesn't exist. Any other value makes a folder holding
            // that file plus x.h.
            if (content == "21") path = Files("big", Enumerable.Range(0, 21).Select(i => "f" + i + ".ino").ToArray());
            else if (content.StartsWith("file:")) path = Path.Combine(Files("one", content.Substring(5)), content.Substring(5));
            else if (content == "missing") path = Path.Combine(dir, "nothing-here");
            else path = Files("sk", content, "x.h");
            Cli.CompileCaller = Server(200, "{}");
            Assert.Equal(1, Job("build", path, "--board", "uno", "--format", "json"));
            Assert.Equal("file_error", Error()["code"]);
            Assert.Contains(error, (string)Error()["message"]);
            // sent is still null, so the refusal came before any server call.
            Assert.Null(sent);
        }

        [Fact]
        public void AiFilesNeverOverwriteOrLeaveTheFolder()
        {
            // keep.ino already exists in the folder and holds its own name.
            string outDir = Files("out", "keep.ino");
            // Of the five files only fresh.h is new, a plain name and inside the folder; the other
            // four are refused, giving skipped 4.
            Cli.AiCaller = Server(200, "{\"ok\":true,\"reply\":\"r\",\"files\":{\"keep.ino\":\"new\",\"../escape.ino\":\"x\",\"a..b.ino\":\"x\"," +
                "\"sub/deep.h\":\"x\",\"fresh.h\":\"y\"}}");
            Assert.Equal(0, Job("ai", "--mode", "write", "--board", "uno", "--out", outDir, "--yes", "--format", "json", "go"));
            Assert.Equal("keep.ino", File.ReadAllText(Path.Combine(outDir, "keep.ino")));
            // Written paths are reported in full form under the output folder.
            Assert.Equal(new[] { Path.Combine(Path.GetFullPath(outDir), "fresh.h") }, ((System.Collections.IList)Data()["written"]).Cast<string>());
            Assert.Equal(4, Data()["skipped"]);
            Assert.False(File.Exists(Path.Combine(dir, "escape.ino")));
        }

        [Fact]
        public void ExamplesNeverOverwriteOrLeaveTheFolder()
        {
            string outDir = Path.Combine(dir, "ex");
            // A Blink folder with its own sketch is already there before the job runs.
            Directory.CreateDirectory(Path.Combine(outDir, "Blink"));
            File.WriteAllText(Path.Combine(outDir, "Blink", "Blink.ino"), "mine");
            Cli.LibrariesCaller = Server(200, "{\"ok\":true,\"examples\":[" +
                "{\"name\":\"../Up\",\"files\":{\"sketch.ino\":\"a\",\"../evil.h\":\"b\"}}," +
                "{\"name\":\"Blink\",\"files\":{\"sketch.ino\":\"c\",\"extra.h\":\"d\"}}]}");
            Assert.Equal(0, Job("libraries", "examples", "Wire", "--out", outDir, "--format", "json"));
            // The example named "../Up" is written as Up inside outDir, and its sketch takes the
            // folder's name.
            Assert.Equal("a", File.ReadAllText(Path.Combine(outDir, "Up", "Up.ino")));
            // Blink's folder already exists, so none of its files are written, extra.h included.
            Assert.Equal("mine", File.ReadAllText(Path.Combine(outDir, "Blink", "Blink.ino")));
            Assert.False(File.Exists(Path.Combine(outDir, "Blink", "extra.h")));
            Assert.False(File.Exists(Path.Combine(dir, "Up", "Up.ino")));
            Assert.False(File.Exists(Path.Combine(outDir, "evil.h")));
            Assert.Equal(1, Data()["skipped"]);
        }

        [Theory]
        [InlineData(402, "{\"ok\":false,\"error\":\"No coins left.\"}", "no_coins", "No coins left.")]
        [InlineData(429, "{\"ok\":false,\"error\":\"Week is full.\"}", "limit_reached", "Week is full.")]
        [InlineData(503, "{\"ok\":false,\"error\":\"Down.\"}", "unavailable", "Down.")]
        [InlineData(403, "{\"ok\":false,\"error\":\"Off here.\"}", "not_allowed", "Off here.")]
        [InlineData(500, "not json", "server_error", "(500)")]
        [InlineData(402, "{\"ok\":false,\"code\":\"model_locked\",\"error\":\"Needs Pro.\"}", "model_locked", "Needs Pro.")]
        [InlineData(200, "{\"ok\":false,\"error\":\"Refused.\"}", "server_error", "Refused.")]
        public void ServerRefusalsKeepTheirCode(int status, string body, string code, string message)
        {
            Cli.AiCaller = Server(status, body);
            Assert.Equal(1, Job("ai", "--mode", "chat", "--board", "uno", "--yes", "--format", "json", "hello"));
            Assert.Equal(code, Error()["code"]);
            // A message given in parentheses is expected wrapped, for example "The server answered
            // with an error (500)."
            Assert.Equal(message.StartsWith("(") ? "The server answered with an error " + message + "." : message, Error()["message"]);
        }

        [Fact]
        public void RegistersAndChecksInOnline()
        {
            using (var server = new FakeServer(Online))
            {
                // With no key the first check-in has to register, which saves key-1.
                var link = Link(server, null);
                Assert.True(link.CheckInNow());
                Assert.Equal(ServerState.Online, link.State);
                Assert.Equal("test-pc", link.DeviceName);
                Assert.True(link.Builds);
                Assert.Equal("key-1", Settings.Load().Key);
            }
        }

        [Fact]
        public void ClosedSignUpsAreTheirOwnState()
        {
            // A 403 from register.php gives the SignupsClosed state with the server's text, and no
            // key is saved.
            using (var server = new FakeServer((path, key) => path == "register.php" ? Reply(403, "{\"ok\":false,\"error\":\"Sign-ups are paused.\"}") : Online(path, key)))
            {
                var link = Link(server, null);
                Assert.False(link.CheckInNow());
                Assert.Equal(ServerState.SignupsClosed, link.State);
                Assert.Equal("Sign-ups are paused.", link.Message);
                Assert.Null(Settings.Load().Key);
            }
        }

        [Fact]
        public void AnUnknownKeyIsRevoked()
        {
            // A 401 on session.php revokes the key without trying to register again.
            using (var server = new FakeServer((path, key) => path == "session.php" ? Reply(401, "{\"ok\":false}") : Online(path, key)))
            {
                var link = Link(server, "old-key");
                Assert.False(link.CheckInNow());
                Assert.Equal(ServerState.Revoked, link.State);
                Assert.DoesNotContain("register.php", server.Seen);
            }
        }

        // Three missed checks take it offline; a 503 at once, with the server's message; a 200 that
        // isn't JSON (a login page on the way) is a missed check too.
        [Theory]
        [InlineData(500, "{}", 3, "(500)")]
        [InlineData(200, "<html>Sign in to the hotel Wi-Fi</html>", 3, "(200)")]
        [InlineData(503, "{\"ok\":false,\"error\":\"Maintenance until 22:00.\"}", 1, "Maintenance until 22:00.")]
        public void MissedChecksTakeItOffline(int status, string body, int misses, string message)
        {
            // down is flipped only after one good check-in, so the link starts out Online.
            bool down = false;
            using (var server = new FakeServer((path, key) => down && path == "session.php" ? Reply(status, body) : Online(path, key)))
            {
                var link = Link(server, "key-1");
                Assert.True(link.CheckInNow());
                down = true;
                // misses-1 failures leave the link Online and the next one takes it Offline. With
                // misses 3, the loop fails twice and the third check-in returns false.
                for (int i = 1; i < misses; i++) link.CheckInNow();
                Assert.Equal(ServerState.Online, link.State);
                Assert.False(link.CheckInNow());
                Assert.Equal(ServerState.Offline, link.State);
                Assert.Contains(message, link.Message);
            }
        }

        // ---- helpers ----

        const string Models = "{\"ok\":true,\"defaultId\":\"openai:gpt-4.1-mini\",\"models\":[{\"id\":\"openai:gpt-4.1\",\"name\":\"GPT-4.1\"}," +
            "{\"id\":\"openai:gpt-4.1-mini\",\"name\":\"GPT-4.1 mini\",\"free\":true},{\"name\":\"no id\"}]}";

        // A server that registers, checks in and answers health; anything else is 404.
        internal static KeyValuePair<int, string> Online(string path, string key)
        {
            // The key is ignored; only the path decides the answer.
            switch (path)
            {
                case "health.php": return Reply(200, "{\"ok\":true}");
                case "register.php": return Reply(201, "{\"ok\":true,\"key\":\"key-1\"}");
                case "session.php": return Reply(200, "{\"ok\":true,\"features\":{\"builds\":true,\"ai\":true},\"device\":{\"name\":\"test-pc\"},\"user\":null}");
                default: return Reply(404, "{\"ok\":false}");
            }
        }

        internal static KeyValuePair<int, string> Reply(int status, string body) { return new KeyValuePair<int, string>(status, body); }

        /// <summary>
        /// The URL and key are saved before ServerLink reads them from the settings it is given.
        /// </summary>
        ServerLink Link(FakeServer server, string key)
        {
            var s = Settings.Load();
            s.ServerUrl = server.Url;
            s.Key = key;
            s.Save();
            return new ServerLink(s);
        }

        // Runs one command line through its job, as Cli.Run would after parsing.
        int Job(params string[] args)
        {
            // Parsing has to succeed; a parse error fails the test before any job runs.
            var cmd = Cli.Parse(args);
            Assert.Null(cmd.Error);
            // Maps each verb to the name of a private static Cli method that takes a CliCommand; a
            // verb missing from this map throws KeyNotFoundException.
            var names = new Dictionary<string, string> { { "build", "Build" }, { "models", "Models" }, { "model", "Model" }, { "libraries", "Libraries" },
                { "usage", "UsageWindows" }, { "simulate", "Simulate" }, { "ai", "Ask" }, { "doctor", "Doctor" } };
            var method = typeof(Cli).GetMethod(names[cmd.Verb], BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(CliCommand) }, null);
            // An exception thrown inside the job arrives wrapped in a TargetInvocationException.
            return (int)method.Invoke(null, new object[] { cmd });
        }

        static void SettingsDir(string folder)
        {
            // null clears the override, so Settings goes back to its usual folder.
            Settings.DirOverride = folder;
        }

        Func<Dictionary<string, object>, ApiResult> Server(int status, string body)
        {
            // The closure stores the fields of every call in sent, so the last call wins; sent
            // stays null if no call is made.
            return fields => { sent = fields; return Answer(status, body); };
        }

        static ApiResult Answer(int status, string body) { return new ApiResult { Status = status, Body = body }; }

        static string Doc(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Arguments are read as key, value pairs; an odd count runs past the end of the array
            // and throws.
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return new JavaScriptSerializer().Serialize(d);
        }

        // A folder under the test's own with the named files, each holding its own name.
        string Files(string folder, params string[] names)
        {
            string path = Path.Combine(dir, folder);
            Directory.CreateDirectory(path);
            foreach (string n in names) File.WriteAllText(Path.Combine(path, n), n);
            return path;
        }

        Dictionary<string, object> Envelope()
        {
            // The JSON envelope is the last line printed, so any text lines before it are skipped.
            string last = output.ToString().Trim().Split('\n').Last();
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(last);
        }

        Dictionary<string, object> Data() { return (Dictionary<string, object>)Envelope()["data"]; }

        Dictionary<string, object> Error() { return (Dictionary<string, object>)Envelope()["error"]; }

        static string Sha(byte[] b)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }

        // The Selletec server, as far as a test needs it: each request answered by a function of
        // its file name and key. An answer of several lines is streamed, as ndjson.
        internal sealed class FakeServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly Func<string, string, KeyValuePair<int, string>> answer;
            public readonly string Url;
            public readonly List<string> Seen = new List<string>();

            public FakeServer(Func<string, string, KeyValuePair<int, string>> answer)
            {
                this.answer = answer;
                // Port 0 lets the OS pick a free port; the probe is stopped so that HttpListener
                // can bind that same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                // A background thread, so it doesn't keep the process alive after the tests end.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                while (true)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, and that ends the loop.
                    try { c = listener.GetContext(); } catch (Exception) { return; }
                    string path = c.Request.Url.AbsolutePath.TrimStart('/');
                    lock (Seen) Seen.Add(path);
                    // The request body is read to its end and thrown away before the answer is
                    // written.
                    using (var body = new StreamReader(c.Request.InputStream)) body.ReadToEnd();
                    // The answer function gets the path and the X-Bridge-Key header, which is null
                    // when the request has none.
                    var r = answer(path, c.Request.Headers["X-Bridge-Key"]);
                    byte[] b = Encoding.UTF8.GetBytes(r.Value);
                    c.Response.StatusCode = r.Key;
                    // A body containing a newline is sent as ndjson and any other body as plain
                    // JSON.
                    c.Response.ContentType = r.Value.Contains("\n") ? "application/x-ndjson" : "application/json";
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }

            public void Dispose() { listener.Close(); }
        }
    }
}
