using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BelneLix
{
    // Keeps a report of every crash of the window under
    // %LOCALAPPDATA%\Selletec\crashes, and sends it to the server only after
    // the person said yes, once (Settings.SendCrashReports).
    public static class CrashReporter
    {
        static int reporting;
        // The window's settings, when it runs: its copy is the one saved.
        internal static Settings Settings;

        public static void Install()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Report(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Report(e.ExceptionObject as Exception);
        }

        static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selletec", "crashes"); }
        }

        // The report file, or null when it couldn't be written.
        internal static string Write(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string path = Path.Combine(Dir, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
                File.WriteAllText(path, "Selletec " + ServerLink.Version + "\r\n" + DateTime.Now.ToString("o") + "\r\n" +
                    Environment.OSVersion + "\r\n\r\n" + ex, Encoding.UTF8);
                return path;
            }
            catch (Exception) { return null; }
        }

        static void Report(Exception ex)
        {
            if (ex == null) return;
            // A crash while a report is being made is only written down.
            if (Interlocked.Exchange(ref reporting, 1) == 1) { Write(ex); return; }
            try
            {
                string path = Write(ex);
                var settings = Settings ?? BelneLix.Settings.Load();
                if (settings.SendCrashReports == null)
                {
                    settings.SendCrashReports = MessageBox.Show(
                        "Selletec ran into a problem and kept a report of it" + (path == null ? "" : " in\n" + path) +
                        ".\n\nMay Selletec send crash reports like this one to help fix it? You will not be asked again.",
                        "Selletec", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
                    try { settings.Save(); } catch (Exception) { }
                }
                if (settings.SendCrashReports == true) Send(settings, ex);
            }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref reporting, 0); }
        }

        // Its own call rather than ServerLink's: a crashing app may never have
        // been unlocked, and the report is the last thing it does.
        static void Send(Settings settings, Exception ex)
        {
            var body = new JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, object> {
                { "appVersion", ServerLink.Version }, { "os", Environment.OSVersion.ToString() },
                { "type", ex.GetType().FullName }, { "message", ex.Message }, { "stack", ex.ToString() } });
            var req = (HttpWebRequest)WebRequest.Create(settings.ServerUrl.TrimEnd('/') + "/crash.php");
            req.Method = "POST";
            req.Timeout = 10000;
            req.ContentType = "application/json";
            req.UserAgent = "Selletec-Desktop/" + ServerLink.Version;
            string key = settings.Key;
            if (key != null) req.Headers["X-Bridge-Key"] = key;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            using (req.GetResponse()) { }
        }
    }
}
