using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace BelneLix
{
    // One Studio no matter how many times it is launched: the first launch owns a
    // named pipe, and a later one can hand it a command instead of starting a
    // second Studio.
    //
    // The pipe name carries the user's SID, so one account cannot reach another's
    // instance. NetworkSid is denied on top of that, so nothing connecting over
    // the network can talk to it.
    public static class StudioPipe
    {
        public const string OpenCommand = "open-studio";

        public static string Name
        {
            // The SID makes the name unique per account. Signal, Send and Listen all build it the
            // same way, so they meet only within one user.
            get { return "Selletec-Studio-" + WindowsIdentity.GetCurrent().User.Value; }
        }

        // Asks a running Studio to come forward. False when none is listening.
        public static bool Signal(int timeoutMs)
        {
            return Send(OpenCommand, timeoutMs);
        }

        public static bool Send(string line, int timeoutMs)
        {
            try
            {
                using (var c = new NamedPipeClientStream(".", Name, PipeDirection.Out))
                {
                    // When nothing is listening, Connect throws after timeoutMs, and that becomes
                    // false below.
                    c.Connect(timeoutMs);
                    var b = Encoding.ASCII.GetBytes(line + "\n");
                    c.Write(b, 0, b.Length);
                    c.Flush();
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Runs on a background thread, so it never keeps the process alive, and onCommand is
        /// called on that thread. After 5 failures in a row the listener stops for good. Each
        /// successful command resets the count. An exception thrown by onCommand counts as a
        /// failure too.
        /// </summary>
        public static void Listen(Action<string> onCommand)
        {
            var t = new Thread(() =>
            {
                int errors = 0;
                while (errors < 5)
                {
                    try
                    {
                        using (var p = Create())
                        {
                            p.WaitForConnection();
                            var buf = new byte[64];
                            int n = 0, r;
                            while (n < buf.Length && (r = p.Read(buf, n, buf.Length - n)) > 0) n += r;
                            onCommand(Encoding.ASCII.GetString(buf, 0, n).Trim());
                            errors = 0;
                        }
                    }
                    catch (Exception) { errors++; Thread.Sleep(1000); }
                }
            });
            t.IsBackground = true;
            t.Name = "studio-pipe";
            t.Start();
        }

        private static NamedPipeServerStream Create()
        {
            var sec = new PipeSecurity();
            // You and your own processes. CreateNewInstance is explicit because an
            // allow list REPLACES the default DACL rather than extending it.
            sec.AddAccessRule(new PipeAccessRule(
                WindowsIdentity.GetCurrent().User,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                System.Security.AccessControl.AccessControlType.Allow));
            // Everyone connected over the network, denied outright so no allow can
            // reach them.
            sec.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Deny));

            // Only one server instance may exist at a time. While another process holds this name,
            // Create throws, and that uses up the listener's 5 tries within about 5 seconds.
            return new NamedPipeServerStream(Name, PipeDirection.In,
                1, PipeTransmissionMode.Byte, PipeOptions.None, 256, 256, sec);
        }
    }
}
