/*
 * Runs the program's command-line mode. Parse turns the argument array into a CliCommand, checking
 * each option against the command it belongs to. Run then attaches a console, answers help,
 * version or the parse error, and hands the command to one handler per verb. Handlers share the
 * output helpers Envelope, JsonOk, Fail and FailAt, so under --format json each command prints one
 * {schema, command, ok, data, error} document while exit codes stay 0 done, 1 failed, 2 bad
 * command line. Most outside work (device listing, flashing, settings and server requests) goes
 * through the public static delegates at the end of the class, which can be replaced before Run is
 * called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelneLix
{
    // Command-line mode of ObdaVik.exe. A .NET Framework (WinForms)
    // GUI program has no console by default, so the first thing Run does in
    // CLI mode is attach (or allocate) one: anything left there (PowerShell,
    // cmd, a CI job) can script the same walkers the desktop app uses. No
    // command opens the window. Without command-line arguments the launcher
    // keeps opening the tray/studio exactly as before.
    public static class Cli
    {
        // Schema name of the one JSON document --format json prints on stdout
        // (prompts and progress go to stderr), with exit status still 0/1/2.
        public const string JsonSchema = "selletec-cli.v1";
        /// <summary>
        /// Passed to AttachConsole to mean the console of the process that started this one, rather
        /// than a specific process id.
        /// </summary>
        const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(uint process);
        /// <summary>
        /// Creates a fresh console for the process; EnsureConsole calls it only when there is no
        /// parent console to attach to.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        // Set by the window running in this process: frees a port it is
        // watching before a flash (true when it did) and takes it back after.
        public static Func<string, bool> PortSuspend;
        /// <summary>
        /// Both hooks are read once per write by FlashRunner. When PortSuspend is null or returns
        /// false, the port is asked for over StudioPipe instead. PortResume is called only after
        /// PortSuspend itself returned true, so the window never gets a resume it didn't ask for.
        /// </summary>
        public static Action<string> PortResume;

        // True when any argument other than --tray, --studio or --updated (the
        // update script's restart) is given: a program launched with CLI
        // arguments behaves like a CLI.
        public static bool IsCli(string[] args)
        {
            // Null or empty arguments, or only the launcher flags, keep the desktop launcher. Any
            // other argument, even one Parse will refuse, makes this a CLI run.
            return args != null && args.Any(a => a != "--tray" && a != "--studio" && a != "--updated");
        }

        /// <summary>
        /// A port is COM followed by one to three digits, or one drive letter with a colon, in any
        /// case. COM5, com12 and E: pass; COM1234 and E:\ do not. Parse checks it once, after the
        /// per-verb checks.
        /// </summary>
        static readonly Regex PortRx = new Regex(@"^(COM\d{1,3}|[A-Za-z]:)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Board ids are 1 to 160 letters, digits or _ . : - characters. Parse uses this for the id
        /// of board and burn and for --board of build, run, simulate and ai. flash's --board is
        /// only looked up in BoardSpecs.
        /// </summary>
        static readonly Regex BoardRx = new Regex(@"^[A-Za-z0-9_.:-]{1,160}$");
        /// <summary>
        /// Model ids are 1 to 80 characters and, unlike board ids, may contain '/'. Used for the id
        /// of "ai model info" and for ai's --model.
        /// </summary>
        static readonly Regex ModelRx = new Regex(@"^[A-Za-z0-9._:/-]{1,80}$");

        /// <summary>
        /// Works in two passes. The loop consumes options: each value-taking option advances i past
        /// its value and stops with an Error if the arguments run out, and every other word is
        /// collected in rest. After the loop, rest[0] becomes the verb, aliases are folded, each
        /// verb's required and forbidden arguments are checked, and cross-option rules run last.
        /// Bad input is reported by setting Error on the returned command, never by touching files
        /// or the network; Run turns any Error into exit 2.
        /// </summary>
        public static CliCommand Parse(string[] args)
        {
            var c = new CliCommand();
            // Positional words in the order given: the verb first, then at most two more once the
            // alias folding below is done.
            var rest = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                var a = args[i];
                switch (a)
                {
                    case "--tray":
                    case "--studio": // launcher flags: nothing to do in CLI mode
                        break;
                    // Boolean flags may repeat; setting one true twice is the same as once.
                    case "--yes": case "-y": c.Yes = true; break;
                    case "--check": c.Check = true; break;
                    case "--fix": c.Fix = true; break;
                    // --mode is lower-cased here so CheckAsk can compare it with AiModes exactly.
                    // --file and --model keep the case they were typed in.
                    case "--mode":
                        if (++i >= args.Length) { c.Error = "--mode needs a value after it (e.g. --mode explain)."; return c; }
                        c.Mode = args[i].ToLowerInvariant(); break;
                    case "--file":
                        if (++i >= args.Length) { c.Error = "--file needs a sketch file or folder after it."; return c; }
                        c.File = args[i]; break;
                    case "--model":
                        if (++i >= args.Length) { c.Error = "--model needs a model id after it (\"ai model list\" shows them)."; return c; }
                        c.Model = args[i]; break;
                    // A repeated value option keeps its last value: "--board uno --board mega"
                    // leaves Board = mega. Only --format refuses a repeat, and only when the
                    // values conflict. No value option is checked here beyond being present; the
                    // checks after the loop judge it.
                    case "--board": case "-b":
                        if (++i >= args.Length) { c.Error = "--board needs a board id after it (e.g. --board uno)."; return c; }
                        c.Board = args[i]; break;
                    // The port keeps its typed case here. PortRx matches it in any case, and
                    // FlashBytes, Run and Burn upper-case it before comparing with the device
                    // list.
                    case "--port": case "-p":
                        if (++i >= args.Length) { c.Error = "--port needs a port after it (e.g. --port COM5)."; return c; }
                        c.Port = args[i]; break;
                    case "--out": case "-o":
                        if (++i >= args.Length) { c.Error = "--out needs a file path after it."; return c; }
                        c.Out = args[i]; break;
                    case "--baud":
                        if (++i >= args.Length) { c.Error = "--baud needs a speed after it (e.g. --baud 115200)."; return c; }
                        int baud;
                        // The accepted range is 300 to 4000000 inclusive. "9600" passes; "250",
                        // "fast" or a number past int range (TryParse returns false) all fail with
                        // the same message.
                        if (!int.TryParse(args[i], out baud) || baud < 300 || baud > 4000000) { c.Error = "--baud needs a number like 9600 or 115200."; return c; }
                        c.Baud = baud; break;
                    // Machine-readable output for the commands that offer it
                    // (CheckFormat lists them).
                    case "--format":
                        // --format takes its value either as the next argument, as here, or joined
                        // as --format=json in the default branch. Both forms go through SetFormat.
                        if (++i >= args.Length) { c.Error = "--format needs a value after it: json or text."; return c; }
                        if (!SetFormat(c, args[i])) return c;
                        break;
                    // --help and --version set the verb directly. If a positional word is also
                    // given, the check after the loop refuses the mix; an error found later in the
                    // loop leaves the verb set, and Run answers help or version first.
                    case "--help": case "-h": case "/?": c.Verb = "help"; break;
                    case "--version": case "-v": c.Verb = "version"; break;
                    default:
                        // The joined form has to be tested before the generic dash check below,
                        // otherwise "--format=json" would be reported as an unknown option.
                        if (a.StartsWith("--format="))
                        {
                            if (!SetFormat(c, a.Substring("--format=".Length))) return c;
                            break;
                        }
                        // Any other word starting with '-' is an error, so a file or prompt that
                        // begins with a dash can't be passed positionally.
                        if (a.StartsWith("-")) { c.Error = "Unknown option " + a + "."; return c; }
                        rest.Add(a);
                        break;
                }
            }
            // No positional word at all: either help or version was asked for, and then only the
            // --format check applies, or nothing was, which is an error.
            if (rest.Count == 0)
            {
                if (c.Verb == null) c.Error = "Say what to do: list, drivers, boards, board, adapters, doctor, flash, burn, build, run, simulate, serial, logs or upload.";
                else CheckFormat(c);
                return c;
            }
            if (c.Verb != null) { c.Error = "Give either a command or --help/--version, not both."; return c; }
            // The verb is matched case-insensitively, so LIST works the same as list; the words
            // after it keep their case.
            c.Verb = rest[0].ToLowerInvariant();
            if (rest.Count > 1) c.What = rest[1];
            // "ai" with --mode/--file/--model takes its prompt as a QUOTED
            // argument (`ai "what you want"`). Otherwise only the read-only
            // "ai model list" and "ai model info <id>" words are accepted.
            if (c.Verb == "ai" && (c.Mode != null || c.File != null || c.Model != null))
            {
                // With --mode, --file or --model the prompt must arrive as a single argument. ai
                // --mode chat --board uno "hi there" gives rest = [ai, "hi there"]; the same words
                // unquoted would give three or more entries and stop here.
                if (rest.Count > 2) { c.Error = "Put the prompt in quotes: ai --mode explain --file sketch --board uno \"what you want\"."; return c; }
                c.What = rest.Count > 1 ? rest[1] : null;
            }
            else if (c.Verb == "ai")
            {
                // sub is set only when the second word is exactly "model" (case-sensitive) and a
                // third word exists. "ai model list" becomes verb models, and "ai model info x"
                // becomes verb model with What = x, so the rest of Parse treats them as ordinary
                // verbs.
                var sub = rest.Count > 2 && rest[1] == "model" ? rest[2] : null;
                if (sub == "list" && rest.Count == 3) { c.Verb = "models"; c.What = null; }
                else if (sub == "info" && rest.Count == 4) { c.Verb = "model"; c.What = rest[3]; }
                else
                {
                    // "ai model info" with no id gets its own message. Any other shape, such as
                    // "ai hello" without --mode, gets the generic list of the read-only ai forms.
                    if (sub == "info" && rest.Count == 3) { c.Error = "ai model info needs a model id: ObdaVik.exe ai model info <id> (\"ai model list\" shows them)."; return c; }
                    c.Error = "The ai commands here are \"ai model list\" and \"ai model info <id>\" (read-only).";
                    return c;
                }
                // rest is rebuilt from the mapped verb so the argument-count checks below see
                // [models] or [model, id] instead of the original three or four words.
                rest = new List<string> { c.Verb }; if (c.What != null) rest.Add(c.What);
            }
            // At most the verb plus two words remain. A third word is allowed only for "board info
            // <id>" and "libraries <action> <arg>"; every other verb stops at two.
            if (rest.Count > 3) { c.Error = "Too many arguments."; return c; }
            // "board info uno" is rewritten to "board uno", and "board info" alone is an error.
            // "board" followed by any other single word takes that word as the id.
            if (c.Verb == "board" && c.What == "info")
            {
                if (rest.Count < 3) { c.Error = "board info needs a board id: ObdaVik.exe board info uno"; return c; }
                c.What = rest[2];
            }
            else if (c.Verb == "libraries" && rest.Count == 3) c.Arg = rest[2];
            else if (rest.Count > 2) { c.Error = "Too many arguments."; return c; }
            // Aliases are folded before the per-verb switch: "boards list" becomes "boards" and
            // "upload" becomes "run", so both spellings are checked and dispatched the same way.
            if (c.Verb == "boards" && c.What == "list") c.What = null;
            if (c.Verb == "upload") c.Verb = "run";
            // Each branch sets Error from its first failing condition only. The cross-option
            // checks after the switch run only while Error is still null, so the user always sees
            // a single message.
            switch (c.Verb)
            {
                case "list": case "drivers": case "boards": case "adapters": case "doctor": case "models": case "studio":
                    // These verbs refuse a positional word, --board and --port. Other options such
                    // as --out, --check or --mode are refused by the shared checks further down.
                    if (c.What != null || c.Board != null || c.Port != null) c.Error = "\"" + c.Verb + "\" takes no arguments.";
                    break;
                case "model": if (c.What == null) c.Error = "model needs a model id: ObdaVik.exe ai model info <id>"; else if (!ModelRx.IsMatch(c.What)) c.Error = "\"" + c.What + "\" isn't a model id."; else if (c.Board != null || c.Port != null) c.Error = "\"ai model info\" takes a model id, not --board or --port."; break;
                case "board": if (c.What == null) c.Error = "board needs a board id: ObdaVik.exe board uno"; else if (!BoardRx.IsMatch(c.What)) c.Error = "\"" + c.What + "\" isn't a board id."; else if (c.Board != null || c.Port != null) c.Error = "\"board\" takes a board id, not --board or --port."; break;
                // flash needs the file and at least one of --board or --port. The missing one is
                // worked out later in FlashBytes, from the device's USB ids or from the only
                // device that fits.
                case "flash":
                    if (c.What == null) c.Error = "flash needs the firmware file: ObdaVik.exe flash firmware.hex --board uno --port COM5";
                    else if (c.Board == null && c.Port == null) c.Error = "Say which board (--board uno) or which port (--port COM5) - or both.";
                    break;
                case "burn":
                    if (c.What == null) c.Error = "burn needs the target board id: ObdaVik.exe burn uno --port COM5";
                    else if (!BoardRx.IsMatch(c.What)) c.Error = "\"" + c.What + "\" isn't a board id.";
                    else if (c.Port == null) c.Error = "burn needs --port: the port of the Arduino running the ArduinoISP sketch.";
                    break;
                // build only compiles and saves a local file, so --port and --yes are refused
                // rather than silently ignored.
                case "build":
                    if (c.What == null) c.Error = "build needs the sketch file or folder: ObdaVik.exe build mysketch --board uno";
                    else if (c.Board == null) c.Error = "build needs --board: the target to compile for (e.g. --board uno). \"boards\" lists the targets.";
                    else if (!BoardRx.IsMatch(c.Board)) c.Error = "\"" + c.Board + "\" isn't a board id.";
                    else if (c.Port != null) c.Error = "build doesn't take --port - it only compiles. Use flash to write a board.";
                    else if (c.Yes) c.Error = "build doesn't take --yes - nothing is written to a device.";
                    break;
                // Unlike flash, run needs both --board, as the compile target, and --port, because
                // Run takes the device only from the port and never infers it.
                case "run":
                    if (c.What == null) c.Error = "run needs the sketch file or folder: ObdaVik.exe run mysketch --board uno --port COM5";
                    else if (c.Board == null) c.Error = "run needs --board: the target to compile for (e.g. --board uno). \"boards\" lists the targets.";
                    else if (!BoardRx.IsMatch(c.Board)) c.Error = "\"" + c.Board + "\" isn't a board id.";
                    else if (c.Port == null) c.Error = "run needs --port: it writes to a device, so say which one (e.g. --port COM5). \"list\" shows what's plugged in.";
                    break;
                // libraries, simulate and ai keep their checks in separate methods that return an
                // error text, or null when the arguments are fine.
                case "libraries": c.Error = CheckLibraries(c); break;
                case "simulate": c.Error = CheckSimulate(c); break;
                // The port may be given positionally or with --port, but not both. Once the checks
                // pass, the positional form is copied into Port so the shared PortRx check below
                // covers both spellings.
                case "serial":
                    if (c.What == null && c.Port == null) c.Error = "serial needs the port: ObdaVik.exe serial COM5 [--baud 115200]";
                    else if (c.What != null && c.Port != null) c.Error = "serial takes the port once - as the argument or with --port, not both.";
                    else if (c.Board != null) c.Error = "\"serial\" takes a port, not --board.";
                    if (c.Error == null && c.What != null) c.Port = c.What;
                    break;
                // The name must be "latest" or match LogFileRx. A value with a path separator,
                // such as ..\x.log, is refused here, before Logs looks in the folder.
                case "logs":
                    if (c.Board != null || c.Port != null) c.Error = "\"logs\" takes no --board or --port.";
                    else if (c.What != null && c.What != "latest" && !LogFileRx.IsMatch(c.What)) c.Error = "\"" + c.What + "\" isn't a log file name - \"logs\" lists them, \"logs latest\" prints the newest.";
                    break;
                case "ai": c.Error = CheckAsk(c); break;
                // Only the exact word "windows" is accepted, case-sensitive; "usage" alone or
                // "usage WINDOWS" is an error.
                case "usage":
                    if (c.What != "windows") c.Error = "usage needs \"windows\": ObdaVik.exe usage windows";
                    else if (c.Board != null || c.Port != null) c.Error = "\"usage windows\" takes no --board or --port.";
                    break;
                // The plain words "help" and "version" are accepted as commands, with the same
                // effect as the flags.
                case "help": case "--help": c.Verb = "help"; break;
                case "version": case "--version": c.Verb = "version"; break;
                default: c.Error = "Unknown command \"" + c.Verb + "\"."; break;
            }
            // Port format is checked once here for every verb that accepted a port. A verb that
            // refuses --port has already set its own error, so this check is skipped for it.
            if (c.Error == null && c.Port != null && !PortRx.IsMatch(c.Port))
            {
                c.Error = "\"" + c.Port + "\" isn't a port - use a COM port (COM5) or a Pico boot drive letter (E:).";
            }
            // These cross-option rules run in a fixed order, each only while no error is set.
            // "flash x --check --yes" stops at the --check/--yes rule, and "doctor --check" stops
            // at "--check is only for flash".
            if (c.Error == null && (c.Mode != null || c.File != null || c.Model != null) && c.Verb != "ai")
            {
                c.Error = "--mode, --file and --model are only for ai.";
            }
            if (c.Error == null && c.Check && c.Verb != "flash")
            {
                c.Error = "--check is only for flash: it validates a write without doing it.";
            }
            if (c.Error == null && c.Fix && c.Verb != "doctor")
            {
                c.Error = "--fix is only for doctor: it retries what can repair itself.";
            }
            if (c.Error == null && c.Check && c.Yes)
            {
                c.Error = "--check never writes or asks, so --yes means nothing with it.";
            }
            // --out passes this check for build, run, libraries and ai. CheckLibraries narrows
            // libraries further to the examples action, and CheckSimulate already refused it for
            // simulate.
            if (c.Error == null && c.Out != null && c.Verb != "build" && c.Verb != "run" && c.Verb != "libraries" && c.Verb != "ai")
            {
                c.Error = "--out is only for build and run.";
            }
            // CheckFormat runs last and returns at once when an error is set, so the error
            // reported is the earliest one found.
            CheckFormat(c);
            return c;
        }

        /// <summary>
        /// Accepts json or text in any case and stores the value lower-cased. A repeat with the
        /// same value (--format json --format=JSON) is accepted; a conflicting one is an error.
        /// Returning false after setting Error lets the caller stop parsing at once.
        /// </summary>
        static bool SetFormat(CliCommand cmd, string value)
        {
            var f = (value ?? "").ToLowerInvariant();
            if (f != "json" && f != "text") { cmd.Error = "--format can be \"json\" or \"text\", not \"" + value + "\"."; return false; }
            if (cmd.Format != null && cmd.Format != f) { cmd.Error = "--format was given twice with different values."; return false; }
            cmd.Format = f;
            return true;
        }

        // A command that offers no JSON form refuses the flag rather than
        // silently ignoring it - a script must never read the wrong shape.
        static void CheckFormat(CliCommand cmd)
        {
            // Only json needs checking: --format text is accepted for every verb, and a command
            // with an earlier error keeps that error. Verbs missing from the list below (drivers,
            // burn, serial, logs, studio, help) get a usage error instead of text output.
            if (cmd.Error != null || cmd.Format == null || cmd.Format == "text") return;
            switch (cmd.Verb)
            {
                case "list": case "boards": case "board": case "adapters": case "doctor": case "version":
                case "flash": case "build": case "run": case "models": case "model": case "libraries": case "usage":
                case "simulate": case "ai":
                    break;
                default: cmd.Error = "\"" + (cmd.Verb ?? "?") + "\" doesn't offer --format json."; break;
            }
        }

        /// <summary>
        /// Parse runs before the console exists, but nothing is printed until EnsureConsole
        /// succeeds; a console that can't be set up ends the run with 1 and no message. Help and
        /// version are answered before Error is looked at, and --format json is honoured for
        /// version only when parsing found no error.
        /// </summary>
        public static int Run(string[] args)
        {
            var cmd = Parse(args);
            if (!EnsureConsole()) return 1;
            if (cmd.Verb == "help") { Usage(); return 0; }
            if (cmd.Verb == "version")
            {
                // The JSON form takes the version from ServerLink.Version; the text line below
                // prints a fixed string.
                if (cmd.Format == "json" && cmd.Error == null)
                    return JsonOk("version", new Dictionary<string, object> { { "app", "Selletec" }, { "version", ServerLink.Version } });
                Console.WriteLine("Selletec 1.0.10");
                return 0;
            }
            // A parse error prints either a usage_error envelope, whose command is "" when no verb
            // was found, or the message followed by a blank line and the full usage text. Both end
            // with exit 2.
            if (cmd.Error != null)
            {
                if (cmd.Format == "json")
                    Console.WriteLine(Envelope(cmd.Verb ?? "", false, null, Err("usage_error", cmd.Error)));
                else
                {
                    Console.WriteLine(cmd.Error);
                    Console.WriteLine();
                    Usage();
                }
                return 2;
            }
            // The catalog is loaded once, before any handler runs and after the help, version and
            // error exits have been taken, so those never read it.
            BoardCatalog.LoadCached(); // target names/USB ids
            // Each verb Parse can leave without an error has a case here; help and version never
            // reach this switch. The default returns 2 like any other bad command line.
            switch (cmd.Verb)
            {
                case "list": return List(cmd);
                case "drivers": return Drivers();
                case "boards": return Boards(cmd);
                case "board": return Board(cmd);
                case "adapters": return Adapters(cmd);
                case "doctor": return Doctor(cmd);
                case "flash": return Flash(cmd);
                case "burn": return Burn(cmd);
                case "build": return Build(cmd);
                // This is the run/upload overload that takes a CliCommand, not a recursive call to
                // this method.
                case "run": return Run(cmd);
                case "models": return Models(cmd);
                case "model": return Model(cmd);
                case "libraries": return Libraries(cmd);
                case "usage": return UsageWindows(cmd);
                case "simulate": return Simulate(cmd);
                case "serial": return Serial(cmd);
                case "logs": return Logs(cmd);
                case "ai": return Ask(cmd);
                case "studio": return Studio(cmd);
                default: return 2;
            }
        }

        // "studio": open Selletec Studio, the window where code is written. If
        // the app is already running it is told to surface its window,
        // otherwise the app is started as the Studio window.
        static int Studio(CliCommand cmd)
        {
            // A true result from StudioPipe.Signal is taken to mean a running instance surfaced
            // its window, so no second process is started.
            if (StudioPipe.Signal(2000))
            {
                Console.WriteLine("Opened Selletec Studio.");
                return 0;
            }
            // Not running - start this same executable with "--studio".
            try
            {
                // The path of the running executable is reused so the new process is this same
                // program, started with only --studio, which IsCli treats as a desktop launch.
                // UseShellExecute = false starts it directly rather than through the shell. The
                // command returns 0 as soon as the process starts, without waiting for the window.
                var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                var psi = new System.Diagnostics.ProcessStartInfo(exe, "--studio") { UseShellExecute = false };
                System.Diagnostics.Process.Start(psi);
                Console.WriteLine("Starting Selletec Studio…");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not start Selletec Studio: " + e.Message);
                return 1;
            }
        }

        // "serial": print what the board sends and send what is typed.
        static int Serial(CliCommand cmd)
        {
            // SerialOpener may throw, for example for a port that can't be opened. Its message is
            // printed and the command ends with 1 before any thread is started.
            ISerialLink link;
            try { link = SerialOpener(cmd.Port, cmd.Baud); }
            catch (Exception e) { Console.WriteLine(e.Message); return 1; }
            // The using disposes the link on every exit from the watch, the error return included.
            // A link that isn't IDisposable makes the cast null, and a using over null does
            // nothing.
            using (var disposable = link as IDisposable)
            {
                Console.WriteLine("Watching " + cmd.Port + " at " + cmd.Baud + " baud - Ctrl+C to stop. Type a line and press Enter to send it.");
                var stop = new ManualResetEventSlim(false);
                // Setting e.Cancel keeps the process alive on Ctrl+C, so the loop can end, the
                // link be disposed and 0 be returned. Without it the process would end at once.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                // Typing into the window sends each line to the board (Enter
                // included), so the sketch can be poked from the console while
                // it is being watched. Reading the console on its own thread
                // keeps the ReadLine from holding up the serial display.
                var input = new Thread(() =>
                {
                    try
                    {
                        string line;
                        // The reader stops at end of input (ReadLine returns null, e.g. when piped
                        // input runs out) or when stop is set. A ReadLine already waiting stays
                        // blocked until a line comes, but as a background thread it doesn't keep
                        // the process alive after Serial returns.
                        while (!stop.IsSet && (line = Console.In.ReadLine()) != null)
                        {
                            // Each line goes out as UTF-8 with a single "\n" ending. A write
                            // failure ends only the input thread; the display loop keeps showing
                            // what the board sends.
                            try { link.Write(Encoding.UTF8.GetBytes(line + "\n")); }
                            catch { break; }
                        }
                    }
                    catch { }
                }) { IsBackground = true };
                input.Start();
                var buf = new byte[4096];
                // Received bytes are written raw to the standard output stream, not through
                // Console.Out, so they reach the screen as they arrive without passing through a
                // text writer. Flushing after each chunk shows partial lines immediately.
                var screen = Console.OpenStandardOutput();
                try
                {
                    while (!stop.IsSet)
                    {
                        // Read is given 200 as its wait, and a return of 0 just loops, so the stop
                        // flag is looked at again after every read whether data came or not.
                        int n = link.Read(buf, 200);
                        if (n > 0) { screen.Write(buf, 0, n); screen.Flush(); }
                    }
                }
                catch (Exception e)
                {
                    // Any exception from Read ends the watch with exit 1. The message starts on a
                    // new line because the board's output may have stopped mid-line.
                    Console.WriteLine();
                    Console.WriteLine("Serial stopped: " + e.Message);
                    return 1;
                }
                return 0;
            }
        }

        // The upload/burn traces - one .log per operation under
        // %LOCALAPPDATA%\Selletec\logs. "logs" lists them newest first; "logs
        // latest" prints the newest; "logs <name>" prints one.
        internal static string LogsDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selletec", "logs"); }
        }

        /// <summary>
        /// A log name starts with a letter or digit, continues with up to 120 letters, digits, '.',
        /// '_' or '-', and ends in .log. With no path separator allowed, it can only name a file
        /// directly in LogsDir.
        /// </summary>
        static readonly Regex LogFileRx = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,120}\.log$");

        static int Logs(CliCommand cmd)
        {
            // The folder is read on every call. A missing folder or one without .log files still
            // exits 0 with a message; only an unknown name is a failure.
            if (!Directory.Exists(LogsDir)) { Console.WriteLine("No logs yet - they appear here when an upload or burn runs on this PC."); return 0; }
            // Sorted by last write time in UTC, newest first, so files[0] is what "logs latest"
            // prints.
            var files = new DirectoryInfo(LogsDir).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            if (files.Count == 0) { Console.WriteLine("The logs folder is empty."); return 0; }
            if (cmd.What == null)
            {
                Console.WriteLine("Upload and burn logs on this PC (newest first):");
                // The listing shows only the 20 newest files. An older one can still be printed by
                // name, because the lookup below searches the whole list.
                foreach (var f in files.Take(20)) Console.WriteLine("  " + f.Name.PadRight(42) + f.Length.ToString("n0").PadLeft(10) + "  " + f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));
                Console.WriteLine("  selletec logs latest - print the newest; selletec logs <name> - print one.");
                return 0;
            }
            FileInfo file;
            if (cmd.What == "latest") file = files[0];
            else
            {
                // Names match case-insensitively, so "logs Upload.LOG" finds upload.log.
                file = files.FirstOrDefault(f => f.Name.Equals(cmd.What, StringComparison.OrdinalIgnoreCase));
                if (file == null) { Console.WriteLine("No log named \"" + cmd.What + "\" - \"logs\" lists them."); return 1; }
            }
            var lines = File.ReadAllLines(file.FullName);
            Console.WriteLine(file.Name + " (" + file.Length.ToString("n0") + " bytes, " + file.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + ")");
            // Only the last 400 lines are printed. A 1000-line log skips its first 600 and the
            // note below reports them; Math.Max keeps the skip at 0 for shorter logs.
            foreach (var l in lines.Skip(Math.Max(0, lines.Length - 400))) Console.WriteLine(l);
            if (lines.Length > 400) Console.WriteLine("... (" + (lines.Length - 400) + " earlier lines not shown)");
            return 0;
        }

        // Attach to the parent's console (or open one) and point the
        // process's own streams at it explicitly.
        static bool EnsureConsole()
        {
            try
            {
                // AttachConsole fails when the parent has no console to share, for example when
                // the program is started from a shortcut. A new console is then opened so prompts
                // and output still have somewhere to go.
                if (!AttachConsole(ATTACH_PARENT_PROCESS)) AllocConsole();
                // Fresh writers are opened over the now-current standard handles and installed, so
                // Console.Out and Console.Error write to this console whatever they were bound to
                // before. AutoFlush makes each write appear at once, which the confirm prompts and
                // progress lines depend on.
                var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                var stderr = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
                Console.SetOut(stdout);
                Console.SetError(stderr);
                // An input that can't be opened is tolerated. A command that later reads input
                // fails there instead, and Confirm treats such a failure as No.
                try { Console.SetIn(new StreamReader(Console.OpenStandardInput())); } catch (IOException) { }
                return true;
            }
            catch (Exception)
            {
                // The console streams couldn't be set up.
                return false;
            }
        }

        /// <summary>
        /// Prints the full help to Console.Out. Run calls it for --help and after a parse error in
        /// text mode.
        /// </summary>
        static void Usage()
        {
            Console.WriteLine(
@"Selletec 1.0.10 - flash microcontrollers plugged into this PC.

  ObdaVik.exe list                                  the boards detected right now
  ObdaVik.exe drivers                               USB/serial devices with driver problems
  ObdaVik.exe boards                                the board targets this app knows
  ObdaVik.exe board <id>                            one target: protocol, format, adapter
  ObdaVik.exe adapters                              the upload protocols built into it
  ObdaVik.exe doctor                                self-check: server, boards, drivers
  ObdaVik.exe doctor --fix                          self-check after retrying what can repair itself
  ObdaVik.exe flash <file> --board <id> --port <p>  write firmware to a board
  ObdaVik.exe flash <file> ... --check              dry run: validate the file, board and port, write nothing
  ObdaVik.exe burn <board-id> --port <p>            burn a bootloader (needs a spare
                                                       Arduino running ArduinoISP on the port)
  ObdaVik.exe build <sketch|folder> --board <id>     compile on the server and save the
                                                        firmware (--out picks the file)
  ObdaVik.exe run <sketch|folder> --board <id> --port <p>   build, then write the
                                                        firmware straight to the board
  ObdaVik.exe ai model list                         the AI models the server offers (read-only)
  ObdaVik.exe ai model info <id>                    one model: provider, price, plan
  ObdaVik.exe libraries search <text>               library names on the build server's index
  ObdaVik.exe libraries installed                   libraries installed on the build server
  ObdaVik.exe libraries examples <name> [--out <folder>]   an installed library's examples
  ObdaVik.exe usage windows                         this desktop's session/week allowance
  ObdaVik.exe simulate <sketch|folder> --board uno  run it in the simulator, print its serial output
                                                       (uses this desktop's allowance: counts as a build)
  ObdaVik.exe serial <port> [--baud 115200]         watch a board's serial output; type a line + Enter
                                                       to send it (Ctrl+C stops; not billed)
  ObdaVik.exe logs [latest|<name>]                 the upload/burn traces this PC keeps
  ObdaVik.exe studio                              open Selletec Studio (the code editor inside the app)
  ObdaVik.exe ai --mode <m> [--file <sketch|folder>] --board <id> [--model <id>] [--out <folder>] ""<prompt>""
                                                       ask the AI (uses this desktop's AI allowance); modes: auto, write,
                                                       fix, debug, explain, chat, review, optimize
  ObdaVik.exe --version | --help

  Aliases: ""upload"" is ""run""; ""boards list"" is ""boards""; ""board info <id>"" is
  ""board <id>"" - the same commands under the selletec-style spelling.

Options: --yes (-y) skips the confirm prompt. --format json gives machine-
readable output for list, boards, adapters, flash, build, run, ai model and --version (one JSON
document; prompts and progress go to stderr). --board may be left out when the
board's USB ids name it (an Uno, a Mega); --port may be left out when only one
plugged-in board fits. Board ids: uno, nano, nano_old, mega, leonardo, micro,
esp32, esp8266, pico, picow - plus the server's list (""list"" shows each detected
board's id).

Firmware files: .hex for AVR boards, .bin for ESP32/ESP8266 (the file the server
builds, flashed from address 0), .uf2 for Raspberry Pi Pico.
Exit codes: 0 done, 1 failed, 2 bad command line. No command opens the window.");
        }

        /// <summary>
        /// cmd is null when Drivers calls this, which means text output; Fail also handles a null
        /// command by printing the plain message.
        /// </summary>
        static int List(CliCommand cmd)
        {
            List<PcBoard> boards;
            try { boards = QueryBoards(); }
            catch (Exception e) { return Fail(cmd, "list_failed", "Can't list the USB devices: " + e.Message); }
            // With --format json, nothing plugged in gives an empty boards array rather than the
            // text hint below.
            if (cmd != null && cmd.Format == "json")
            {
                var rows = boards.Select(b => b.ToJson()).ToList();
                return JsonOk("list", new Dictionary<string, object> { { "boards", rows } });
            }
            if (boards.Count == 0)
            {
                Console.WriteLine("No board detected on this PC. Plug an Arduino or ESP board into a USB port.");
                return 0;
            }
            foreach (var b in boards)
            {
                // Columns come from PadRight, which never cuts a value, so a long name pushes the
                // later columns right. The "--board <id>" hint is shown only when the USB ids
                // matched a known target.
                Console.WriteLine(b.Port.PadRight(6) + b.Name.PadRight(32) + b.Chip.PadRight(14) +
                                  "VID " + b.Vid + " PID " + b.Pid +
                                  (b.BoardId != null ? "  --board " + b.BoardId : ""));
            }
            return 0;
        }

        // "drivers": devices whose ConfigManager error code isn't 0 (e.g. 10 =
        // "cannot start"), usually a missing CH340/CP210x/FTDI driver.
        static List<string> DriverProblems()
        {
            var found = new List<string>();
            // The query returns every Plug and Play device with a non-zero error code, not just
            // serial ones. Each result object is disposed right after its line is built.
            using (var search = new System.Management.ManagementObjectSearcher(
                       "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity " +
                       "WHERE ConfigManagerErrorCode <> 0"))
            using (var all = search.Get())
            {
                foreach (System.Management.ManagementBaseObject d in all)
                {
                    using (d)
                    {
                        found.Add("PROBLEM (code " + Convert.ToString(d["ConfigManagerErrorCode"]) + "): " +
                                  Convert.ToString(d["Name"]) + "  [" + Convert.ToString(d["PNPDeviceID"]) + "]");
                    }
                }
            }
            return found;
        }

        // Console "drivers" - problems only; no problem means an empty list and
        // a human line. The USB listing follows.
        static int Drivers()
        {
            List<string> lines;
            // Calls DriverProblems directly, not the DriverChecker delegate that doctor uses.
            try { lines = DriverProblems(); }
            catch (Exception e) { Console.WriteLine("Can't read the device list: " + e.Message); return 1; }
            foreach (var l in lines) Console.WriteLine(l);
            if (lines.Count == 0) Console.WriteLine("No device with a driver problem.");
            else Console.WriteLine(lines.Count + " device" + (lines.Count == 1 ? "" : "s") + " with a driver problem (code 10 = \"cannot start\": usually a missing CH340/CP210x/FTDI driver).");
            // Ends with the same text listing as "list". The exit status is List's, so a failed
            // USB listing returns 1 even after the driver lines were printed.
            return List(null);
        }

        // {schema, command, ok, data, error}: the one success/error shape the
        // machine-readable commands print on stdout.
        public static string Envelope(string command, bool ok, object data, object error)
        {
            var doc = new Dictionary<string, object>
            {
                { "schema", JsonSchema },
                { "command", command },
                { "ok", ok },
                { "data", data },
                { "error", error }
            };
            return new JavaScriptSerializer().Serialize(doc);
        }

        /// <summary>
        /// The error object is a stable machine code plus the human message. FailAt and the flash
        /// and build paths add keys such as stage, build or diagnostics to it.
        /// </summary>
        public static Dictionary<string, object> Err(string code, string message)
        {
            return new Dictionary<string, object> { { "code", code }, { "message", message } };
        }

        /// <summary>
        /// Prints the success envelope for command and returns exit code 0.
        /// </summary>
        static int JsonOk(string command, object data)
        {
            Console.WriteLine(Envelope(command, true, data, null));
            return 0;
        }

        /// <summary>
        /// The common failure exit: under JSON the envelope names cmd.Verb as the command,
        /// otherwise just the message is printed. Always returns 1; a null cmd means text.
        /// </summary>
        static int Fail(CliCommand cmd, string code, string message)
        {
            if (cmd != null && cmd.Format == "json")
                Console.WriteLine(Envelope(cmd.Verb, false, null, Err(code, message)));
            else
                Console.WriteLine(message);
            return 1;
        }

        /// <summary>
        /// Like Fail, but also records which step of "run" failed, "build" or "flash", in the error
        /// object so a script can tell them apart. The text form prints only the message.
        /// </summary>
        static int FailAt(CliCommand cmd, string stage, string code, string message)
        {
            if (cmd != null && cmd.Format == "json")
            {
                var err = Err(code, message);
                err["stage"] = stage;
                Console.WriteLine(Envelope(cmd.Verb, false, null, err));
            }
            else Console.WriteLine(message);
            return 1;
        }

        // "boards": the board targets this app knows - built in plus the
        // server's list.
        static int Boards(CliCommand cmd)
        {
            List<BoardSpec> known;
            try { known = BoardSpecs.Known(); }
            catch (Exception e) { return Fail(cmd, "boards_failed", "Can't read the board list: " + e.Message); }
            // The JSON form is built from the list already read, so the text and JSON outputs
            // describe the same targets.
            if (cmd.Format == "json")
                return JsonOk("boards", new Dictionary<string, object> { { "boards", BoardsData(known) } });
            foreach (var b in known)
            {
                // AdapterId "none" marks a target this app can't flash; BoardsData, Board and
                // Doctor test for it the same way.
                var adapter = FlashAdapters.For(b);
                // The baud column shows "-" when the board has no upload baud. The [from the
                // server's list] note marks targets that aren't built in.
                Console.WriteLine(
                    b.Id.PadRight(12) + b.Name.PadRight(28) + b.Protocol.PadRight(10) +
                    b.Output.PadRight(5) + (b.UploadBaud > 0 ? b.UploadBaud.ToString() : "-").PadRight(7) +
                    (adapter.AdapterId != "none" ? "flashable via " + adapter.AdapterId : "not flashable by this app") +
                    (BoardSpecs.IsBuiltin(b.Id) ? "" : "  [from the server's list]"));
            }
            if (known.Count == 0) Console.WriteLine("No boards are known.");
            return 0;
        }

        // Each target with its `usb` ids from the cached board catalog and
        // whether this app can flash it.
        public static List<Dictionary<string, object>> BoardsData()
        {
            // The public overload reads the known list itself on each call; the CLI path passes
            // the list Boards already read so it isn't read twice.
            return BoardsData(BoardSpecs.Known());
        }

        /// <summary>
        /// flash.adapter is null when flashing isn't supported, so a reader can rely on
        /// flash.supported alone. uploadBaud and signature appear only when the board has them,
        /// while the "board" command's JSON always writes both keys.
        /// </summary>
        static List<Dictionary<string, object>> BoardsData(List<BoardSpec> known)
        {
            var arr = new List<Dictionary<string, object>>();
            foreach (var b in known)
            {
                var adapter = FlashAdapters.For(b);
                var flashable = adapter.AdapterId != "none";
                var doc = new Dictionary<string, object>
                {
                    { "id", b.Id },
                    { "name", b.Name },
                    { "protocol", b.Protocol },
                    { "output", b.Output },
                    { "source", BoardSpecs.IsBuiltin(b.Id) ? "built-in" : "catalog" },
                    { "usb", BoardCatalog.UsbFor(b.Id) },
                    { "flash", new Dictionary<string, object>
                        {
                            { "supported", flashable },
                            { "adapter", flashable ? adapter.AdapterId : null }
                        }
                    }
                };
                if (b.UploadBaud > 0) doc["uploadBaud"] = b.UploadBaud;
                if (b.Signature != null) doc["signature"] = b.Signature;
                arr.Add(doc);
            }
            return arr;
        }

        // "adapters": the upload protocols built into this desktop, plus which
        // known boards each one can flash.
        static int Adapters(CliCommand cmd)
        {
            Dictionary<string, object> doc;
            try { doc = AdaptersData(); }
            catch (Exception e) { return Fail(cmd, "adapters_failed", "Can't read the adapter list: " + e.Message); }
            if (cmd.Format == "json")
                return JsonOk("adapters", doc);
            // The text form reads back the lists AdaptersData put into the document; the casts
            // hold because it builds exactly these List types.
            var arr = (List<Dictionary<string, object>>)doc["adapters"];
            if (arr.Count == 0)
                Console.WriteLine("No flash adapters are registered - this shouldn't happen; the desktop installs one.");
            foreach (var a in arr)
            {
                var boards = (List<string>)a["boards"];
                // Each row shows the id, version, protocols and how many known boards the adapter
                // covers, e.g. "2 boards" or "1 board".
                Console.WriteLine(((string)a["id"]).PadRight(14) + ((string)a["version"]).PadRight(8) +
                                  string.Join(", ", ((List<string>)a["protocols"]).ToArray()) +
                                  "  (" + boards.Count + " board" + (boards.Count == 1 ? "" : "s") + ")");
            }
            return 0;
        }

        /// <summary>
        /// For each registered adapter, every known board is tried with CanFlash. A board whose
        /// check throws counts as not covered instead of failing the whole listing. A
        /// BoardSpecs.Known() failure isn't caught here; it reaches the catch in Adapters.
        /// </summary>
        public static Dictionary<string, object> AdaptersData()
        {
            var adapters = new List<Dictionary<string, object>>();
            var known = BoardSpecs.Known();
            foreach (var a in FlashAdapters.Registered())
            {
                var covered = new List<string>();
                foreach (var b in known)
                {
                    try { if (a.CanFlash(b)) covered.Add(b.Id); } catch (Exception) { }
                }
                var doc = new Dictionary<string, object>
                {
                    { "id", a.AdapterId },
                    { "version", a.Version },
                    { "protocols", new List<string>(a.Protocols) },
                    { "boards", covered },
                    { "runsOn", "desktop" }
                };
                // The external tool behind the adapter: where this PC takes it
                // from and whether it runs.
                var external = a as ExternalToolAdapter;
                if (external != null) doc["tool"] = external.ToolState().ToDoc();
                adapters.Add(doc);
            }
            return new Dictionary<string, object>
            {
                { "adapters", adapters },
                { "phoneOnly", new List<string>(PhoneOnly) }
            };
        }

        // Protocols this app can't flash because only the phone app does.
        // Empty: every known protocol has an adapter here.
        static readonly List<string> PhoneOnly = new List<string>();

        /// <summary>
        /// Looks the id up in BoardSpecs and reports it as text or JSON; an unknown id exits 1. The
        /// tool shown is the flashing adapter's own external tool or, for a board that can't be
        /// flashed, whatever FlashAdapters.BlockedBy returns, so the output can say what stands in
        /// the way.
        /// </summary>
        internal static int Board(CliCommand cmd)
        {
            var spec = BoardSpecs.Get(cmd.What);
            if (spec == null) return Fail(cmd, "unknown_board", "This app doesn't know the board \"" + cmd.What + "\" - \"boards\" lists the targets it can name.");
            var adapter = FlashAdapters.For(spec);
            var flashable = adapter.AdapterId != "none";
            var phoneOnly = spec.Protocol != null && PhoneOnly.Contains(spec.Protocol);
            var usb = BoardCatalog.UsbFor(spec.Id);
            var builtin = BoardSpecs.IsBuiltin(spec.Id);
            // The ?? only falls through to BlockedBy when the adapter isn't an external tool and
            // the board isn't flashable. A flashable adapter that isn't an external tool leaves
            // tool null, and no tool line is printed.
            var external = (adapter as ExternalToolAdapter) ?? (flashable ? null : FlashAdapters.BlockedBy(spec));
            var tool = external == null ? null : external.ToolState();
            if (cmd.Format == "json")
            {
                // "buildable" is true for every board, matching the closing text line; protocol is
                // written as null rather than an empty string.
                var doc = new Dictionary<string, object>
                {
                    { "id", spec.Id },
                    { "name", spec.Name },
                    { "source", builtin ? "built-in" : "catalog" },
                    { "protocol", string.IsNullOrEmpty(spec.Protocol) ? null : spec.Protocol },
                    { "output", spec.Output },
                    { "uploadBaud", spec.UploadBaud },
                    { "signature", spec.Signature },
                    { "usb", usb },
                    { "flashable", flashable },
                    { "adapter", flashable ? new Dictionary<string, object> { { "id", adapter.AdapterId }, { "version", adapter.Version } } : null },
                    { "phoneOnly", phoneOnly },
                    { "buildable", true }
                };
                // The upload tool behind the board, when it has one.
                if (tool != null) doc["tool"] = tool.ToDoc();
                return JsonOk("board", doc);
            }
            Console.WriteLine(spec.Name + "  (id: " + spec.Id + ")");
            Console.WriteLine("  " + (builtin ? "built into this app" : "from the server's board list"));
            Console.WriteLine("  firmware format: " + spec.Output + (spec.Signature != null ? "   chip signature: " + spec.Signature : ""));
            Console.WriteLine("  upload protocol: " + (string.IsNullOrEmpty(spec.Protocol) ? "none known" : spec.Protocol + (spec.UploadBaud > 0 ? " at " + spec.UploadBaud + " baud" : "")));
            if (flashable) Console.WriteLine("  flashable by this app via " + adapter.AdapterId + " " + adapter.Version);
            else if (phoneOnly) Console.WriteLine("  the phone app flashes it (" + spec.Protocol + ") - this desktop doesn't");
            else Console.WriteLine("  not flashable by this app");
            if (tool != null) Console.WriteLine("  upload tool: " + (tool.Ok ? tool.Message + " - " + tool.Path : tool.Message));
            // USB ids print as each catalog entry's vid and pid joined by ':', with entries
            // separated by ", ".
            Console.WriteLine("  USB ids: " + (usb.Count > 0
                ? string.Join(", ", usb.Select(u => System.Convert.ToString(u["vid"]) + ":" + System.Convert.ToString(u["pid"])).ToArray())
                : "none published"));
            Console.WriteLine("  the server can build for it");
            return 0;
        }

        /// <summary>
        /// Runs a fixed series of checks: app, server, device key, board list, devices, drivers,
        /// flash adapters, then one line per distinct external tool. show records each check and
        /// prints it at once in text mode. Most checks catch their own failures, so one broken part
        /// becomes a warn or fail line instead of ending the run. The exit is 1 only when a "fail"
        /// status was recorded; warnings still exit 0.
        /// </summary>
        internal static int Doctor(CliCommand cmd)
        {
            var json = cmd.Format == "json";
            var checks = new List<Dictionary<string, object>>();
            // show collects the row for JSON and, in text mode, prints the status upper-cased in a
            // five-wide column, e.g. "OK   app - ..." and "WARN server - ...".
            Action<string, string, string> show = (name, status, detail) =>
            {
                checks.Add(new Dictionary<string, object> { { "name", name }, { "status", status }, { "detail", detail } });
                if (!json) Console.WriteLine("  " + status.ToUpperInvariant().PadRight(5) + name + (string.IsNullOrEmpty(detail) ? "" : " - " + detail));
            };
            if (!json) Console.WriteLine("Selletec 1.0.10 - self-check");
            show("app", "ok", "version 1.0.10");

            // --fix: contact the server once more (which can register the
            // device and refresh what it hands out), THEN report what is left.
            Settings s = null;
            // A settings failure is swallowed: s stays null and the server check below reports
            // that no server address is configured.
            try { s = SettingsLoader(); } catch (Exception) { }
            if (cmd.Fix && s != null && !string.IsNullOrEmpty(s.ServerUrl))
            {
                if (!json) Console.WriteLine("  Trying to repair what can repair itself (server contact, device key, board list)...");
                // CheckInNow's result and any error are ignored. Only the settings reloaded after
                // it matter, so the checks below show what the retry changed.
                try { new ServerLink(s).CheckInNow(); } catch (Exception) { }
                try { s = SettingsLoader(); } catch (Exception) { }
            }

            if (s == null || string.IsNullOrEmpty(s.ServerUrl))
                show("server", "fail", "no server address is configured");
            else
            {
                var err = "the check couldn't run";
                // ServerChecker returns null when the server answered as expected, otherwise a
                // reason; an exception's message is used as the reason. An unreachable server is a
                // warning, not a failure.
                try { err = ServerChecker(s.ServerUrl); } catch (Exception e) { err = e.Message; }
                if (err == null) show("server", "ok", s.ServerUrl + " answers like a Obdavik");
                else show("server", "warn", err + " (build and run need the server; flash still works)");
            }
            var hasKey = false;
            // A device key counts as present when Key is non-null. Its absence is only a warning,
            // because the first server contact creates one.
            try { hasKey = s != null && s.Key != null; } catch (Exception) { }
            show("device key", hasKey ? "ok" : "warn", hasKey ? "this desktop is registered" : "no key yet - the first server contact registers this desktop");
            var known = 0; var flashable = 0;
            List<BoardSpec> boardList;
            // If reading the list throws, known stays 0 and the board list is reported as failed.
            // flashable counts the boards whose adapter isn't "none".
            try { boardList = BoardSpecs.Known(); known = boardList.Count; foreach (var b in boardList) if (FlashAdapters.For(b).AdapterId != "none") flashable++; } catch (Exception) { }
            show("board list", known > 0 ? "ok" : "fail", known > 0 ? known + " targets known, " + flashable + " flashable by this app" : "no board targets are known");
            try
            {
                var present = QueryBoards().Count;
                // Nothing plugged in is still "ok"; only an error while listing devices makes this
                // a warning.
                show("devices", "ok", present == 0 ? "nothing plugged in right now" : present + " USB board" + (present == 1 ? "" : "s") + " detected");
            }
            catch (Exception e) { show("devices", "warn", "can't list the USB devices: " + e.Message); }
            try
            {
                var problems = DriverChecker();
                show("drivers", problems.Count == 0 ? "ok" : "warn", problems.Count == 0 ? "no device has a driver problem" : problems.Count + " device(s) with a driver problem - \"drivers\" lists them");
            }
            catch (Exception e) { show("drivers", "warn", "can't read the device list: " + e.Message); }
            var adapters = FlashAdapters.Registered();
            // Zero registered adapters is a failure. The detail joins the ids, e.g. "2 registered
            // (a, b)".
            show("flash adapters", adapters.Count > 0 ? "ok" : "fail", adapters.Count + " registered (" + string.Join(", ", adapters.Select(a => a.AdapterId).ToArray()) + ")");

            // The external tools the adapters really use - which file, which
            // version, or the reason there isn't one. Adapters sharing the same
            // tool and versions are reported once.
            var tools = adapters.OfType<ExternalToolAdapter>().ToList()
                .GroupBy(x => x.Tool.Name + "|" + string.Join(",", x.Tool.PreferredVersions))
                .Select(g => g.First()).ToList();
            foreach (var ext in tools)
            {
                ToolInfo ts;
                try { ts = ext.ToolState(); }
                catch (Exception e) { ts = new ToolInfo { Status = "unusable", Message = e.Message }; }
                // When one tool name appears with different preferred versions, the first
                // preferred version is added to the label so the lines can be told apart; a tool
                // listed once keeps its bare name.
                var shared = tools.Count(o => o.Tool.Name == ext.Tool.Name) > 1;
                show("tool " + ext.Tool.Name + (shared && ext.Tool.PreferredVersions.Length > 0 ? " " + ext.Tool.PreferredVersions[0] : ""),
                    ts.Ok ? "ok" : "warn",
                    ts.Ok ? ts.Message + " - " + ts.Path : ts.Message);
            }

            // ok in the summary is every check that is neither fail nor warn: 9 checks with 1 warn
            // and 0 fail give ok 8.
            var fails = checks.Count(c => (string)c["status"] == "fail");
            var warns = checks.Count(c => (string)c["status"] == "warn");
            if (json)
                Console.WriteLine(Envelope("doctor", true, new Dictionary<string, object>
                {
                    { "checks", checks },
                    { "summary", new Dictionary<string, object> { { "ok", checks.Count - fails - warns }, { "warn", warns }, { "fail", fails } } }
                }, null));
            else Console.WriteLine(fails == 0 ? (warns == 0 ? "All checks passed." : warns + " warning(s) - nothing that stops the app working.") : fails + " check(s) failed.");
            return fails == 0 ? 0 : 1;
        }

        // "flash <file> [--board id] [--port p]": the same loading, validation
        // and writing walkers the GUI manual flash uses.
        internal static int Flash(CliCommand cmd)
        {
            byte[] firmware;
            // Any read error, such as a missing file or denied access, becomes file_error before
            // any device is queried.
            try { firmware = File.ReadAllBytes(cmd.What); }
            catch (Exception e) { return Fail(cmd, "file_error", "Can't read \"" + cmd.What + "\": " + e.Message); }
            if (firmware.Length == 0) return Fail(cmd, "file_error", "\"" + cmd.What + "\" is empty.");
            // The size cap depends on the name: one ending in ".bin" uses
            // FlashManager.MaxBytesBin, anything else MaxBytes. An empty file is refused just
            // above.
            var max = cmd.What != null && cmd.What.EndsWith(".bin") ? FlashManager.MaxBytesBin : FlashManager.MaxBytes;
            if (firmware.Length > max)
                return Fail(cmd, "file_too_large", "That file is too large to be firmware (" + firmware.Length + " bytes).");
            // No build section is passed; only run attaches one.
            return FlashBytes(cmd, firmware, cmd.What, null);
        }

        /// <summary>
        /// The write path shared by flash and run. It settles board and device in this order:
        /// --board is looked up, --port is matched against the live USB list, a missing board is
        /// taken from the device's USB ids (or from the only recognised device when no port was
        /// given), and a missing device is the only present board that fits. Then the device must
        /// fit, the firmware must pass CheckFirmware, and only then is --check answered or the
        /// write confirmed and started.
        /// </summary>
        static int FlashBytes(CliCommand cmd, byte[] firmware, string fileLabel, Dictionary<string, object> buildDoc)
        {
            var json = cmd.Format == "json";
            var staged = cmd.Verb == "run"; // the same errors, carrying their stage
            // fail sends every error through FailAt with stage "flash" for run, and through plain
            // Fail for flash.
            Func<string, string, int> fail = (code, msg) => staged ? FailAt(cmd, "flash", code, msg) : Fail(cmd, code, msg);
            BoardSpec board = null;
            if (cmd.Board != null)
            {
                board = BoardSpecs.Get(cmd.Board);
                if (board == null)
                    return fail("unknown_board", "This app doesn't know the board \"" + cmd.Board + "\". \"list\" shows detected boards' ids; run it without --board to try anyway.");
            }
            List<PcBoard> present;
            try { present = QueryBoards(); }
            catch (Exception e) { return fail("list_failed", "Can't list the USB devices: " + e.Message); }
            PcBoard device = null;
            if (cmd.Port != null)
            {
                // Port names are compared upper-cased, so --port com5 finds a device listed as
                // COM5.
                var want = cmd.Port.ToUpperInvariant();
                device = present.FirstOrDefault(b => b.Port == want);
                if (device == null) return fail("port_not_found", "Nothing is plugged into " + want + " on this computer. \"list\" shows what is plugged in.");
            }
            // Inference example: with no --board and no --port, and two devices plugged in of
            // which one has a known BoardId, that device and its target are chosen. When --port
            // points at a device whose USB ids name no target, nothing is inferred and the
            // unknown_board message asks for --board.
            if (board == null)
            {
                if (device != null && device.BoardId != null) board = BoardSpecs.Get(device.BoardId);
                else
                {
                    var known = present.Where(b => b.BoardId != null).ToList();
                    if (cmd.Port == null && known.Count == 1) { device = known[0]; board = BoardSpecs.Get(device.BoardId); }
                }
                if (board == null)
                    return fail("unknown_board", "Which board is it? The USB ids don't say - pass --board (e.g. --board uno). \"list\" shows the detected boards.");
            }
            // With a board but no device, exactly one present device must fit it. Zero and several
            // are separate errors; the ambiguous one lists the candidate ports.
            if (device == null)
            {
                var matching = present.Where(b => FlashManager.Fits(b, board)).ToList();
                if (matching.Count == 0) return fail("incompatible_board", "None of the boards plugged into this computer is a " + board.Name + ".");
                if (matching.Count > 1) return fail("ambiguous_board", "Several boards could be the " + board.Name + " (" + string.Join(", ", matching.Select(b => b.Port).ToArray()) + ") - pass --port.");
                device = matching[0];
            }
            // Checked even when the device was chosen above, so a --port pointing at a different
            // kind of board is refused before the file is judged or anything is written.
            if (!FlashManager.Fits(device, board))
                return fail("incompatible_board", "The device on " + device.Port + " was detected as " + device.Name + ", which can't take a " + board.Name + " build.");

            // The firmware is validated against the resolved board before --check is answered and
            // before the prompt, so a damaged file never reaches the prompt.
            var problem = CheckFirmware(board, firmware);
            if (problem != null) return fail("invalid_firmware", problem);

            // --check: validation without touching the device.
            if (cmd.Check) return ReportFlashCheck(cmd, board, device, firmware, fileLabel);

            // say carries the prompt and progress lines; stderr is chosen under JSON so stdout
            // holds only the envelope.
            var say = json ? Console.Error : Console.Out;
            if (!json) Console.WriteLine(board.Name + " on " + device.Port + "  <-  " + Path.GetFileName(fileLabel) + " (" + firmware.Length + " bytes)");
            // Without --yes, anything but "y" on standard input (including no input at all)
            // cancels, so a JSON script has to pass --yes to get a write instead of "cancelled".
            if (!Confirm(cmd.Yes, "Write it to the board now?", say)) return fail("cancelled", "Cancelled.");
            try
            {
                // FlashRunner reports most outcomes in the OperationResult; exceptions it throws
                // are still caught below and mapped to upload_failed or unexpected_error.
                var result = FlashRunner(board, device.Port, firmware, Progress(say));
                if (json)
                {
                    // A failed result under JSON keeps the adapter's own code, defaulting to
                    // upload_failed. For run it also carries stage and the finished build, so a
                    // script can see the compile succeeded before the write failed.
                    if (!result.Ok)
                    {
                        var bad = Err(result.Code ?? "upload_failed", result.Message);
                        if (staged) { bad["stage"] = "flash"; if (buildDoc != null) bad["build"] = buildDoc; }
                        if (result.Diagnostics.Count > 0) bad["diagnostics"] = DiagnosticsDoc(result);
                        Console.WriteLine(Envelope(cmd.Verb, false, null, bad));
                        return 1;
                    }
                    var data = ResultDoc(result, board, device, fileLabel, firmware.Length);
                    if (buildDoc != null) data["build"] = buildDoc;
                    return JsonOk(cmd.Verb, data);
                }
                // In text mode a failed result becomes an UploadException so it shares the
                // "Failed: " message path with upload errors thrown by the runner.
                if (!result.Ok) throw new UploadException(result.Message);
                var chip = result.Chip != null ? ", chip " + result.Chip : "";
                // The done line names the chip when the result reports one. Unverified writes give
                // the adapter's reason, or say the write wasn't read back.
                Console.WriteLine(result.Verified
                    ? "Done - uploaded and verified" + chip + "."
                    : "Done - uploaded" + chip + ". Not verified" + (result.Verification != null ? " (" + result.Verification + ")" : " - the write wasn't read back") + ".");
                return 0;
            }
            catch (UploadException e) { return fail("upload_failed", "Failed: " + e.Message); }
            catch (Exception e) { return fail("unexpected_error", "Failed unexpectedly: " + e.Message); }
        }

        // "flash --check": report what would be written where, after the
        // adapter's own check - without opening the port or reading the chip.
        static int ReportFlashCheck(CliCommand cmd, BoardSpec board, PcBoard device, byte[] firmware, string fileLabel)
        {
            var adapter = FlashAdapters.For(board);
            // The adapter's Check is given only the board. A refusal keeps its own code, or
            // unsupported_protocol when it gives none, and goes through Fail without a stage,
            // since only flash accepts --check.
            var check = adapter.Check(board);
            if (!check.Ok) return Fail(cmd, check.Code ?? "unsupported_protocol", check.Message);
            var file = Path.GetFileName(fileLabel);
            if (cmd.Format == "json")
            {
                var data = new Dictionary<string, object>
                {
                    { "check", true },
                    { "status", "ready" },
                    { "wrote", false },
                    { "message", check.Message },
                    { "target", new Dictionary<string, object>
                        {
                            { "board", board.Id },
                            { "name", board.Name },
                            { "protocol", board.Protocol },
                            { "adapter", adapter.AdapterId },
                            { "port", device.Port }
                        }
                    },
                    { "file", new Dictionary<string, object>
                        {
                            { "name", file },
                            { "bytes", firmware.Length },
                            { "format", board.Output }
                        }
                    },
                    { "notChecked", new List<string> { "that the board answers on the port", "the chip's identity (read while flashing)" } }
                };
                if (check.Diagnostics.Count > 0) data["diagnostics"] = DiagnosticsDoc(check);
                return JsonOk(cmd.Verb, data);
            }
            Console.WriteLine("Check only - nothing was written, no port was opened.");
            Console.WriteLine(board.Name + " on " + device.Port + "  <-  " + file + " (" + firmware.Length + " bytes, " + board.Output + ")");
            Console.WriteLine("  upload: " + (string.IsNullOrEmpty(board.Protocol) ? "?" : board.Protocol) +
                              (board.UploadBaud > 0 ? " at " + board.UploadBaud + " baud" : "") +
                              " via " + adapter.AdapterId + " " + adapter.Version);
            foreach (var d in check.Diagnostics) Console.WriteLine("  " + d.Severity + ": " + d.Message);
            Console.WriteLine("Ready: the file is valid for this board and nothing known stops the write.");
            Console.WriteLine("Not checked: that the board answers on the port, and its chip identity (both are read while flashing).");
            // The closing hint rebuilds the command with the board and port actually resolved, so
            // an inferred --board or --port is spelled out.
            Console.WriteLine("To write it: ObdaVik.exe flash " + file + " --board " + board.Id + " --port " + device.Port + "   (it asks first)");
            return 0;
        }

        // The JSON data of a finished write.
        static Dictionary<string, object> ResultDoc(OperationResult r, BoardSpec board, PcBoard device, string file, int bytes)
        {
            var doc = new Dictionary<string, object>
            {
                { "status", r.Status },
                { "code", r.Code },
                { "message", r.Message },
                { "verified", r.Verified },
                { "target", new Dictionary<string, object>
                    {
                        { "board", board.Id },
                        { "name", board.Name },
                        { "protocol", board.Protocol },
                        { "adapter", r.Adapter },
                        { "port", device.Port }
                    }
                },
                { "file", new Dictionary<string, object> { { "name", Path.GetFileName(file) }, { "bytes", bytes } } }
            };
            // chip, verification and diagnostics appear only when the result has them; status,
            // code and message are copied as given, even when null.
            if (r.Chip != null) doc["chip"] = r.Chip;
            if (r.Verification != null) doc["verification"] = r.Verification;
            if (r.Diagnostics.Count > 0) doc["diagnostics"] = DiagnosticsDoc(r);
            return doc;
        }

        /// <summary>
        /// Each diagnostic becomes {severity, code, message}; used for adapter checks and write
        /// results alike.
        /// </summary>
        static List<Dictionary<string, object>> DiagnosticsDoc(OperationResult r)
        {
            return r.Diagnostics.Select(d => new Dictionary<string, object>
                { { "severity", d.Severity }, { "code", d.Code }, { "message", d.Message } }).ToList();
        }

        // The file checks: first the adapter's own, then the ones for the
        // board's firmware format. Null when the file is fine.
        internal static string CheckFirmware(BoardSpec board, byte[] firmware)
        {
            var external = FlashAdapters.For(board) as ExternalToolAdapter;
            // The external tool's own check wins. Only when it has no complaint are the format
            // checks below applied.
            var toolProblem = external == null ? null : external.FirmwareProblem(board, firmware);
            if (toolProblem != null) return toolProblem;
            switch (board.Output)
            {
                case "hex":
                    // The hex text is decoded as ASCII and parsed with 262144 passed as the limit
                    // to IntelHex.Parse. A HexFormatException becomes the "damaged" message.
                    try { IntelHex.Parse(Encoding.ASCII.GetString(firmware), 262144); }
                    catch (HexFormatException e) { return "The firmware file is damaged: " + e.Message; }
                    break;
                case "bin":
                    // A .bin target is refused when the file is over 4 bytes and starts with ':'
                    // (0x3A), because Intel HEX records begin with that character.
                    if (firmware.Length > 4 && firmware[0] == 0x3A)
                        return "That looks like an Intel HEX file (it starts with ':'), but " + board.Name + " takes the binary .bin the server builds.";
                    break;
                case "uf2":
                    // A UF2 file is checked against the families Uf2.FamiliesFor gives for the
                    // board id, and the UploadException message is returned as is.
                    try { Uf2.Validate(firmware, Uf2.FamiliesFor(board.Id)); }
                    catch (UploadException e) { return e.Message; }
                    break;
            }
            return null;
        }

        // The model list from the server.
        static ApiResult ModelsViaServer()
        {
            var link = new ServerLink(Settings.Load());
            link.Start();
            try
            {
                // The link needs a bounded wait to unlock before any request is sent. One that
                // never unlocks becomes a locally built 503 answer in the server's own JSON shape,
                // so FetchModels handles it like any refusal and shows link.Message.
                var until = Clock.Now + 25000;
                while (!link.Unlocked && Clock.Now < until) Thread.Sleep(200);
                if (!link.Unlocked)
                    return new ApiResult { Status = 503, Body = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                        { { "ok", false }, { "error", "Can't reach the Obdavik - the model list is on it. " + (link.Message ?? "") } }) };
                // The link is stopped by the finally on every path, including the early 503
                // return.
                return link.AppGet("models.php", 30000);
            }
            finally { link.Stop(); }
        }

        // The answer as a document on success, or null with the error code and
        // text. A present-but-wrong-shaped "models" field is a refusal, not a
        // list.
        static Dictionary<string, object> FetchModels(out string code, out string message)
        {
            code = null; message = null;
            ApiResult r;
            try { r = ModelsCaller(); }
            catch (Exception e) { code = "server_error"; message = "The model list couldn't be fetched: " + e.Message; return null; }
            Dictionary<string, object> doc = null;
            // A body that isn't a JSON object leaves doc null and is then reported by its status
            // alone.
            try { doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.Body); } catch (Exception) { }
            // All conditions must hold: status 200, "ok" exactly the boolean true (a string "true"
            // or 1 fails Equals), and "models" a list.
            if (r.Status != 200 || doc == null || !doc.ContainsKey("ok") || !Equals(true, doc["ok"]) || !doc.ContainsKey("models") || !(doc["models"] is System.Collections.IList))
            {
                code = "server_error";
                // The server's own error text is preferred when it is a string; otherwise the
                // message carries the status, e.g. "(500)".
                message = doc != null && doc.ContainsKey("error") && doc["error"] is string ? (string)doc["error"] : "The server answered the model list with an error (" + r.Status + ").";
                return null;
            }
            return doc;
        }

        // The documented fields of each model that has a string id.
        static List<Dictionary<string, object>> ModelRows(Dictionary<string, object> doc)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (var o in (System.Collections.IList)doc["models"])
            {
                var m = o as Dictionary<string, object>;
                if (m == null || !m.ContainsKey("id") || !(m["id"] is string)) continue;
                var row = new Dictionary<string, object>();
                // Every row has exactly the ModelFields keys, with missing ones as null, so the
                // JSON shape stays fixed whatever else the server sends. Entries without a string
                // id were skipped above.
                foreach (var k in ModelFields) row[k] = m.ContainsKey(k) ? m[k] : null;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// The fields shared by the rows of "ai model list" and "ai model info".
        /// </summary>
        static readonly string[] ModelFields = { "id", "name", "providerName", "free", "recommended", "coins", "costLevel", "locked", "requiredPlan", "minTier", "fixedPrice" };

        static string DocString(Dictionary<string, object> doc, string key)
        {
            // Only a string value is returned; a number, a null or a missing key gives null.
            return doc.ContainsKey(key) ? doc[key] as string : null;
        }

        // Only the requested fields - anything else the server may add stays out.
        static Dictionary<string, object> Pick(Dictionary<string, object> d, params string[] keys)
        {
            var doc = new Dictionary<string, object>();
            foreach (var k in keys) doc[k] = d != null && d.ContainsKey(k) ? d[k] : null;
            return doc;
        }

        /// <summary>
        /// Turns CR and LF into spaces and cuts to n characters, the last being an ellipsis:
        /// Clip("abcdef", 4) gives "abc…". A null becomes "", and a long string needs n of at least
        /// 1.
        /// </summary>
        static string Clip(string s, int n) { s = (s ?? "").Replace("\r", " ").Replace("\n", " "); return s.Length <= n ? s : s.Substring(0, n - 1) + "\u2026"; }

        // A file name the AI may hand back: letters, digits, underscore,
        // hyphen and dot - no path part, no space, nothing over 80.
        static readonly Regex AiFileNameRx = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,79}$");

        // `models` - the AI models the server offers to this desktop.
        internal static int Models(CliCommand cmd)
        {
            string errCode, errMsg;
            var doc = FetchModels(out errCode, out errMsg);
            if (doc == null) return Fail(cmd, errCode, errMsg);
            var rows = ModelRows(doc);
            var defaultId = DocString(doc, "defaultId");
            var freeId = DocString(doc, "freeId");
            // Missing from older server versions means free answers aren't paused.
            var pausedFree = doc.ContainsKey("freePaused") && Equals(true, doc["freePaused"]);
            if (cmd.Format == "json")
                return JsonOk("models", new Dictionary<string, object>
                    { { "models", rows }, { "defaultId", defaultId }, { "freeId", freeId }, { "freePaused", pausedFree } });
            if (rows.Count == 0) { Console.WriteLine("The server offers no AI models to this desktop right now."); return 0; }
            // column pads a value to width, but a value as wide or wider is kept whole plus one
            // space, so a long id shifts the row instead of being cut: width 7 with "1234567"
            // gives "1234567 ".
            Func<object, int, string> column = (v, width) =>
            {
                var s = Convert.ToString(v);
                return s.Length < width ? s.PadRight(width) : s + " ";
            };
            Console.WriteLine(column("id", 36) + column("name", 28) + column("provider", 20) + column("coins", 7) + "notes");
            foreach (Dictionary<string, object> m in rows)
            {
                var notes = new List<string>();
                if ((string)m["id"] == defaultId) notes.Add("default");
                if (Equals(true, m["free"])) notes.Add(pausedFree ? "free (paused)" : "free");
                if (Equals(true, m["recommended"])) notes.Add("recommended");
                // The needed plan is shown only when the server sent requiredPlan as a string.
                if (Equals(true, m["locked"])) notes.Add("locked" + (m["requiredPlan"] is string ? " - needs " + m["requiredPlan"] : ""));
                Console.WriteLine(column(m["id"], 36) + column(m["name"], 28) + column(m["providerName"], 20) + column(m["coins"], 7) + string.Join(", ", notes.ToArray()));
            }
            Console.WriteLine();
            Console.WriteLine(rows.Count + " model" + (rows.Count == 1 ? "" : "s") + " offered to this desktop. \"ai model info <id>\" for one.");
            return 0;
        }

        // `model` - one model by id with the same fields `models` shows, plus
        // whether it IS the default.
        internal static int Model(CliCommand cmd)
        {
            string errCode, errMsg;
            var doc = FetchModels(out errCode, out errMsg);
            if (doc == null) return Fail(cmd, errCode, errMsg);
            var rows = ModelRows(doc);
            // An exact id match is tried first; the short-form search below runs only when it
            // finds nothing.
            var model = rows.FirstOrDefault(x => (string)x["id"] == cmd.What);
            // The bare tail of a "<provider>:<model>" id is accepted too
            // (openai:gpt-4.1 -> gpt-4.1).
            if (model == null)
            {
                var byTail = rows.Where(x =>
                {
                    var idv = (string)x["id"];
                    var at = idv.IndexOf(':');
                    return at >= 0 && idv.Substring(at + 1) == cmd.What;
                }).ToList();
                // Two ids with the same tail, such as a:x and b:x, make "x" ambiguous and exit 1
                // listing both; a single match is used.
                if (byTail.Count > 1)
                    return Fail(cmd, "ambiguous_model", "\"" + cmd.What + "\" matches " + string.Join(", ", byTail.Select(x => (string)x["id"]).ToArray()) + " - give the full id.");
                model = byTail.FirstOrDefault();
            }
            if (model == null) return Fail(cmd, "unknown_model", "The server offers no model \"" + cmd.What + "\" to this desktop - \"ai model list\" shows the ones it does.");
            var defaultId = DocString(doc, "defaultId");
            var pausedFree = doc.ContainsKey("freePaused") && Equals(true, doc["freePaused"]);
            if (cmd.Format == "json")
            {
                // The JSON is a copy of the chosen row with isDefault and freePaused added,
                // leaving the shared rows untouched.
                var one = new Dictionary<string, object>(model);
                one["isDefault"] = (string)model["id"] == defaultId;
                one["freePaused"] = pausedFree;
                return JsonOk("model", one);
            }
            Console.WriteLine(Convert.ToString(model["name"]) + "  (" + model["id"] + ")");
            Console.WriteLine("  provider:  " + Convert.ToString(model["providerName"]));
            // fixedPrice true prints the price alone; anything else adds the note that the price
            // is a quote.
            Console.WriteLine("  price:     " + Convert.ToString(model["coins"]) + " coin(s) per answer" + (Equals(true, model["fixedPrice"]) ? "" : " - a quote: the charge follows the real answer size (never under half or over double)"));
            var notes = new List<string>();
            if ((string)model["id"] == defaultId) notes.Add("the default");
            if (Equals(true, model["free"])) notes.Add(pausedFree ? "free (paused: this month's free budget is used up)" : "free");
            if (Equals(true, model["recommended"])) notes.Add("recommended");
            if (notes.Count > 0) Console.WriteLine("  this is:   " + string.Join(", ", notes.ToArray()));
            Console.WriteLine("  available: " + (Equals(true, model["locked"]) ? "no - needs the " + ((model["requiredPlan"] as string) ?? "a higher") + " plan" : "yes"));
            return 0;
        }

        // "build": ONE compile on the build server - the `.ino` and its
        // companion files (.h/.hpp/.c/.cpp) - with the firmware saved to a file.
        internal static int Build(CliCommand cmd)
        {
            var json = cmd.Format == "json";
            Dictionary<string, string> files; string stem; string problem;
            // ReadSketch problems (missing path, not a .ino, a bad name, too many files) all
            // become file_error before the board is looked up.
            if (!ReadSketch(cmd.What, out files, out stem, out problem)) return Fail(cmd, "file_error", problem);
            var board = BoardSpecs.Get(cmd.Board);
            // Parse only checked the shape of the id, so an id the catalog doesn't know is refused
            // here, before the server is called.
            if (board == null) return Fail(cmd, "unknown_board", "This app doesn't know the board \"" + cmd.Board + "\" - \"boards\" lists the targets it can name.");
            if (!json) Console.WriteLine("Building for " + board.Name + " on the server...");
            var build = CallCompile(files, board);
            if (!build.Ok) return BuildFailed(cmd, build);
            var format = build.Format;
            var firmware = build.Firmware;
            var doc = build.Doc;
            // Without --out the firmware is saved in the current directory as the sketch's base
            // name plus the server's format: folder "blink" built as hex gives blink.hex.
            // File.WriteAllBytes replaces a file already there.
            var target = cmd.Out ?? Path.Combine(Directory.GetCurrentDirectory(), stem + "." + format);
            try { File.WriteAllBytes(target, firmware); }
            catch (Exception e) { return Fail(cmd, "file_error", "The build worked but the firmware couldn't be saved to \"" + target + "\": " + e.Message); }
            // The hash is computed here over the bytes just saved, so the JSON sha256 describes
            // the file on disk.
            var sha = Sha256(firmware);
            if (json)
            {
                var artifact = new Dictionary<string, object>
                {
                    { "format", format }, { "bytes", firmware.Length }, { "sha256", sha }, { "path", target }
                };
                var done = new Dictionary<string, object>
                {
                    { "status", "done" },
                    { "board", new Dictionary<string, object> { { "id", board.Id }, { "name", board.Name } } },
                    { "artifact", artifact },
                    { "seconds", doc.ContainsKey("seconds") ? doc["seconds"] : 0 }
                };
                if (doc.ContainsKey("sizes")) done["sizes"] = doc["sizes"];
                if (doc.ContainsKey("charged")) done["charged"] = doc["charged"];
                return JsonOk("build", done);
            }
            Console.WriteLine("Built " + firmware.Length + " bytes of " + format + " for " + board.Name + " in " + Val(doc, "seconds") + " s -> " + target);
            return 0;
        }

        // One compile on the server, decoded and checked: the firmware comes
        // back base64 with its checksum and format, both verified here.
        static ServerBuild CallCompile(Dictionary<string, string> files, BoardSpec board)
        {
            var build = new ServerBuild();
            ApiResult r;
            // The request holds the board id and ReadSketch's file map, where the main sketch is
            // always under "sketch.ino".
            try { r = CompileCaller(new Dictionary<string, object> { { "board", board.Id }, { "files", files } }); }
            catch (Exception e)
            {
                build.Code = "server_error";
                build.Message = "The build couldn't be sent to the server: " + e.Message;
                return build;
            }
            Dictionary<string, object> doc = null;
            // The limit is raised to 32 MiB because the answer carries the firmware as base64. A
            // body that still fails to parse leaves doc null and is handled as a refusal.
            try { doc = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(r.Body); } catch (Exception) { }
            if (r.Status != 200 || doc == null || !doc.ContainsKey("ok") || !Equals(true, doc["ok"]))
            {
                // A request-level refusal keeps the server's code and error text when given as
                // strings, else server_error and a message with the status.
                build.Code = doc != null && doc.ContainsKey("code") && doc["code"] is string ? (string)doc["code"] : "server_error";
                build.Message = doc != null && doc.ContainsKey("error") && doc["error"] is string ? (string)doc["error"] : "The build server answered with an error (" + r.Status + ").";
                return build;
            }
            build.Doc = doc;
            // "ok" true but "success" not true means the request was handled but the compile
            // failed. Doc is already set, so the caller can still read the answer.
            if (!doc.ContainsKey("success") || !Equals(true, doc["success"]))
            {
                var errors = doc.ContainsKey("errors") ? doc["errors"] as System.Collections.IList : null;
                var message = doc.ContainsKey("message") && doc["message"] is string ? (string)doc["message"] : "The build failed.";
                // The code is compile_error when errors are listed; otherwise timeout when the
                // message contains "too long" in any case; otherwise compile_failed.
                build.Code = errors != null && errors.Count > 0 ? "compile_error"
                    : message.IndexOf("too long", StringComparison.OrdinalIgnoreCase) >= 0 ? "timeout" : "compile_failed";
                build.Message = message;
                build.Diagnostics = errors;
                return build;
            }
            build.Format = Val(doc, "format");
            // A missing "binary" gives "", which decodes to zero bytes without an error; invalid
            // base64 becomes server_error.
            try { build.Firmware = Convert.FromBase64String(Val(doc, "binary")); }
            catch (Exception)
            {
                build.Code = "server_error";
                build.Message = "The build succeeded but the firmware couldn't be read from the answer.";
                return build;
            }
            var sha = Val(doc, "sha256");
            // The checksum is compared only when the server sent one, ignoring hex case; an empty
            // sha256 skips the check.
            if (sha != "" && !sha.Equals(Sha256(build.Firmware), StringComparison.OrdinalIgnoreCase))
            {
                build.Code = "invalid_artifact";
                build.Message = "The build succeeded but the firmware doesn't match the server's checksum - not using it.";
                return build;
            }
            // The format is likewise checked only when given: a "bin" answer for a board whose
            // Output is "hex" is refused, so Ok stays false and the artifact is neither saved nor
            // flashed.
            if (build.Format != "" && build.Format != board.Output)
            {
                build.Code = "invalid_artifact";
                build.Message = "The build returned \"" + build.Format + "\" firmware, but " + board.Name + " takes \"" + board.Output + "\" - not using it.";
                return build;
            }
            build.Ok = true;
            return build;
        }

        /// <summary>
        /// Reports a CallCompile failure, adding stage "build" for run. Text mode prints the
        /// message and then at most the first 10 diagnostics as "file:line  severity: message",
        /// skipping entries that aren't objects.
        /// </summary>
        static int BuildFailed(CliCommand cmd, ServerBuild b)
        {
            var staged = cmd.Verb == "run";
            if (cmd.Format == "json")
            {
                var err = Err(b.Code, b.Message);
                if (staged) err["stage"] = "build";
                if (b.Diagnostics != null && b.Diagnostics.Count > 0) err["diagnostics"] = b.Diagnostics;
                Console.WriteLine(Envelope(cmd.Verb, false, null, err));
                return 1;
            }
            Console.WriteLine(b.Message);
            if (b.Diagnostics == null) return 1;
            foreach (var d in b.Diagnostics.Cast<object>().Take(10))
            {
                var diag = d as Dictionary<string, object>;
                if (diag != null)
                    Console.WriteLine("  " + Val(diag, "file") + ":" + Val(diag, "line") + "  " +
                                      Val(diag, "severity") + ": " + Val(diag, "message"));
            }
            return 1;
        }

        // "run": `build` + `flash` in one call. The port is checked before the
        // build, and a build that fails stops the run before the port is opened.
        internal static int Run(CliCommand cmd)
        {
            var json = cmd.Format == "json";
            Dictionary<string, string> files; string stem; string sketchProblem;
            if (!ReadSketch(cmd.What, out files, out stem, out sketchProblem))
                return FailAt(cmd, "build", "file_error", sketchProblem);
            var board = BoardSpecs.Get(cmd.Board);
            if (board == null)
                return FailAt(cmd, "build", "unknown_board", "This app doesn't know the board \"" + cmd.Board + "\" - \"boards\" lists the targets it can name.");

            List<PcBoard> present;
            try { present = QueryBoards(); }
            catch (Exception e) { return FailAt(cmd, "flash", "list_failed", "Can't list the USB devices: " + e.Message); }
            // Parse required --port for run, so it's non-null here. Unlike flash, the device comes
            // only from that port and is never inferred.
            var want = cmd.Port.ToUpperInvariant();
            var device = present.FirstOrDefault(b => b.Port == want);
            if (device == null) return FailAt(cmd, "flash", "port_not_found", "Nothing is plugged into " + want + " on this computer. \"list\" shows what is plugged in.");
            if (!FlashManager.Fits(device, board))
                return FailAt(cmd, "flash", "incompatible_board", "The device on " + device.Port + " was detected as " + device.Name + ", which can't take a " + board.Name + " build.");

            if (!json) Console.WriteLine("Building for " + board.Name + " on the server...");
            var build = CallCompile(files, board);
            if (!build.Ok) return BuildFailed(cmd, build);
            // The built firmware goes through the same board format checks as a file given to
            // flash before it is saved or written.
            var firmwareProblem = CheckFirmware(board, build.Firmware);
            if (firmwareProblem != null) return FailAt(cmd, "build", "invalid_firmware", firmwareProblem);
            // --out only keeps a copy of the firmware; without it nothing is saved to disk and the
            // artifact has no path.
            if (cmd.Out != null)
            {
                try { File.WriteAllBytes(cmd.Out, build.Firmware); }
                catch (Exception e) { return FailAt(cmd, "build", "file_error", "The build worked but the firmware couldn't be saved to \"" + cmd.Out + "\": " + e.Message); }
            }
            var artifact = new Dictionary<string, object>
            {
                { "format", build.Format }, { "bytes", build.Firmware.Length }, { "sha256", Sha256(build.Firmware) }
            };
            if (cmd.Out != null) artifact["path"] = cmd.Out;
            var doc = build.Doc;
            var buildDoc = new Dictionary<string, object>
            {
                { "status", "done" },
                { "artifact", artifact },
                { "seconds", doc != null && doc.ContainsKey("seconds") ? doc["seconds"] : 0 }
            };
            if (doc != null && doc.ContainsKey("sizes")) buildDoc["sizes"] = doc["sizes"];
            if (doc != null && doc.ContainsKey("charged")) buildDoc["charged"] = doc["charged"];
            if (!json)
                Console.WriteLine("Built " + build.Firmware.Length + " bytes of " + build.Format + " for " + board.Name + " in " + (doc != null ? Val(doc, "seconds") : "?") + " s.");
            // The label is stem plus format, for example "blink.hex". buildDoc is attached as
            // "build" in the flash output. Board and port are both set at this point, so
            // FlashBytes does no inferring.
            return FlashBytes(cmd, build.Firmware, stem + "." + build.Format, buildDoc);
        }

        /// <summary>
        /// A missing key gives "". Present values go through Convert.ToString, so a null value also
        /// gives "".
        /// </summary>
        static string Val(Dictionary<string, object> d, string key)
        {
            return d.ContainsKey(key) ? Convert.ToString(d[key]) : "";
        }

        static ApiResult CompileViaServer(Dictionary<string, object> fields)
        {
            var link = new ServerLink(Settings.Load());
            link.Start();
            try
            {
                // Same connect-and-wait pattern as the model list, but a POST to compile.php with
                // 300000 as the timeout. The fallback 503 carries link.Message so CallCompile can
                // show why the link never unlocked.
                var until = Clock.Now + 25000;
                while (!link.Unlocked && Clock.Now < until) Thread.Sleep(200);
                if (!link.Unlocked)
                    return new ApiResult { Status = 503, Body = "{\"ok\":false,\"error\":\"Can't reach the Obdavik - a build runs on it. " + (link.Message ?? "") + "\"}" };
                return link.AppPost("compile.php", fields, 300000);
            }
            finally { link.Stop(); }
        }

        // A .ino file, or a folder of sketch files (.ino/.h/.hpp/.c/.cpp, 20 at
        // most). The main .ino (the one named after the folder, else the first)
        // is always sent as sketch.ino; its own name is kept only as the base
        // of the firmware file name.
        static bool ReadSketch(string path, out Dictionary<string, string> files, out string baseName, out string error)
        {
            files = null; baseName = null; error = null;
            // Accepted names are 1 to 40 letters, digits, _ or -, then one of the five extensions,
            // in any case. Any other file in the folder, even an unrelated one, stops the read;
            // subfolders aren't read.
            var allowed = new Regex(@"^[A-Za-z0-9_\-]{1,40}\.(ino|h|hpp|c|cpp)$", RegexOptions.IgnoreCase);
            try
            {
                // A path naming a file must end in .ino. Companion files next to it are not sent;
                // only a folder sends them.
                if (File.Exists(path))
                {
                    if (!path.EndsWith(".ino", StringComparison.OrdinalIgnoreCase))
                    {
                        error = "The sketch file must be a .ino - " + Path.GetFileName(path) + " isn't one.";
                        return false;
                    }
                    files = new Dictionary<string, string> { { "sketch.ino", File.ReadAllText(path) } };
                    baseName = Path.GetFileNameWithoutExtension(path);
                    return true;
                }
                if (Directory.Exists(path))
                {
                    var dir = new DirectoryInfo(path);
                    baseName = dir.Name;
                    files = new Dictionary<string, string>();
                    string main = null;
                    foreach (var f in dir.GetFiles())
                    {
                        if (!allowed.IsMatch(f.Name))
                        {
                            error = "\"" + f.Name + "\" isn't a file name the build server accepts (letters, digits, _ and - in .ino/.h/.hpp/.c/.cpp, 20 files at most).";
                            return false;
                        }
                        var name = f.Name;
                        if (name.EndsWith(".ino", StringComparison.OrdinalIgnoreCase))
                            if (main == null || name.Equals(dir.Name + ".ino", StringComparison.OrdinalIgnoreCase)) main = name;
                        files[name] = File.ReadAllText(f.FullName);
                    }
                    // The file count is checked after the loop, so a folder over the limit is
                    // refused once every file has been read.
                    if (files.Count > 20)
                    {
                        error = "Too many files in " + path + " (20 maximum).";
                        return false;
                    }
                    if (main == null)
                    {
                        error = "No .ino sketch file in " + path + ".";
                        return false;
                    }
                    // A main file not already named sketch.ino is moved under that key. A folder
                    // holding both sketch.ino and a main named after the folder sends the main's
                    // text as sketch.ino, and the other file's text isn't sent.
                    if (!main.Equals("sketch.ino", StringComparison.OrdinalIgnoreCase))
                    {
                        files["sketch.ino"] = files[main];
                        files.Remove(main);
                    }
                    return true;
                }
                error = "Can't find \"" + path + "\" - a .ino file or a sketch folder.";
                return false;
            }
            catch (Exception e)
            {
                error = "Can't read \"" + path + "\": " + e.Message;
                return false;
            }
        }

        static string Sha256(byte[] data)
        {
            // Gives 64 lower-case hex characters without separators, the form compared with the
            // server's checksum and written to JSON artifacts.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // "burn": the ISP-burn logic shared with the window (IspBurner), polled
        // here until it is done or has failed.
        static int Burn(CliCommand cmd)
        {
            // burn has no JSON form, so the question goes to Console.Out. It is asked before the
            // server is contacted, so a No costs no connection.
            var port = cmd.Port.ToUpperInvariant();
            if (Confirm(cmd.Yes, "This erases the target chip and burns the \"" + cmd.What +
                    "\" bootloader through the ArduinoISP programmer on " + port + ". Continue?") != true)
            { Console.WriteLine("Cancelled."); return 1; }
            Console.WriteLine("Contacting the server for the bootloader data...");
            var link = new ServerLink(Settings.Load());
            link.Start();
            try
            {
                // The burn needs an unlocked link for the bootloader data, so the same bounded
                // wait is used; failing it ends with 1 and the link's message.
                var until = Clock.Now + 25000;
                while (!link.Unlocked && Clock.Now < until) Thread.Sleep(200);
                if (!link.Unlocked)
                {
                    Console.WriteLine("Can't reach the Obdavik - the burn needs it for the bootloader image. " + (link.Message ?? ""));
                    return 1;
                }
                // IspBurner gets the link's Action and the board query. Its per-step callback does
                // nothing, because progress is read from Snapshot below.
                var burner = new IspBurner(link.Action, BoardWatcher.Query, (who, what, ok, ms, result) => { });
                burner.Burn(port, cmd.What);
                string last = null;
                // Polls every 300 ms and prints each new message once. The loop ends only when a
                // snapshot reports done (exit 0) or failed (exit 1); a null snapshot just waits
                // another round.
                while (true)
                {
                    var snap = burner.Snapshot();
                    if (snap != null)
                    {
                        var status = Convert.ToString(snap["status"]);
                        var message = Convert.ToString(snap["message"]);
                        if (message != last) { Console.WriteLine(message); last = message; }
                        if (status == "done") return 0;
                        if (status == "failed") return 1;
                    }
                    Thread.Sleep(300);
                }
            }
            finally { link.Stop(); }
        }

        // True: --yes, or the answer was "y". False: anything else, including
        // no answer at all.
        static bool Confirm(bool yes, string question)
        {
            return Confirm(yes, question, Console.Out);
        }

        /// <summary>
        /// The question goes to the writer given (stderr under JSON) while the answer is always
        /// read from the console input.
        /// </summary>
        static bool Confirm(bool yes, string question, TextWriter to)
        {
            if (yes) return true;
            try
            {
                to.Write(question + " [y/N] ");
                var answer = Console.ReadLine();
                // Only "y" in any case, with spaces around it allowed, counts as yes; "yes" is a
                // no. End of input returns null, which is also a no, and any exception while
                // reading gives false.
                return answer != null && answer.Trim().Equals("y", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // Progress for the console: a line whenever the percentage moves 10%
        // or the stage changes - never once per kilobyte.
        static Action<FlashProgress> Progress()
        {
            return Progress(Console.Out);
        }

        static Action<FlashProgress> Progress(TextWriter to)
        {
            // Start values that no real stage or step can have, so the first report always prints.
            var lastStage = (FlashStage)(-1);
            var lastStep = -1;
            return p =>
            {
                // 100L keeps the product in long so a large Done can't overflow before the
                // division. A Total of 0 or 1 gives no percentage and prints "..." instead.
                var pct = p.Total > 1 ? (int)(100L * p.Done / p.Total) : 0;
                // Prints only on a new stage or a new tens bucket, and always for Done. With Total
                // 1000, Done 250 prints at 25%, Done 280 is skipped (still bucket 2), and Done 300
                // prints at 30%.
                if (p.Stage == lastStage && pct / 10 == lastStep && p.Stage != FlashStage.Done) return;
                lastStage = p.Stage;
                lastStep = pct / 10;
                var stage = p.Stage == FlashStage.Resetting ? "Resetting the board"
                    : p.Stage == FlashStage.Syncing ? "Contacting the bootloader"
                    : p.Stage == FlashStage.CheckingChip ? "Checking the chip"
                    : p.Stage == FlashStage.Writing ? "Writing"
                    : p.Stage == FlashStage.Verifying ? "Verifying" : "Finishing";
                to.WriteLine(stage + (p.Total > 1 ? " " + pct + "% (" + p.Done + "/" + p.Total + ")" : "..."));
            };
        }

        // A short random id sent with each simulate/ai request.
        internal static string NewOpId()
        {
            // "cli" followed by the first 20 hex digits of a new GUID, 23 characters in all.
            return "cli" + Guid.NewGuid().ToString("N").Substring(0, 20);
        }

        // Argument checks that do not need the file to exist yet (parsing does
        // not look at the file system).
        internal static string CheckSimulate(CliCommand cmd)
        {
            // The checks run in this order and the first failure is returned: sketch, board, board
            // id shape, then the refused --port and --out.
            if (cmd.What == null) return "simulate needs the sketch file or folder: ObdaVik.exe simulate mysketch --board uno";
            if (cmd.Board == null) return "simulate needs --board: the board to simulate (e.g. --board uno).";
            if (!BoardRx.IsMatch(cmd.Board)) return "\"" + cmd.Board + "\" isn't a board id.";
            if (cmd.Port != null) return "simulate runs nothing on a device - it takes no --port.";
            if (cmd.Out != null) return "simulate takes no --out: it prints the serial output.";
            return null;
        }

        // The AI modes, which of them work on the user's sketch (they need
        // --file), and which of them need no prompt.
        public static readonly string[] AiModes = { "auto", "write", "fix", "debug", "explain", "chat", "review", "optimize" };
        /// <summary>
        /// The five modes that act on existing code and therefore need --file; auto, write and chat
        /// may run without one.
        /// </summary>
        static readonly string[] AiModesNeedingCode = { "fix", "debug", "explain", "review", "optimize" };
        /// <summary>
        /// The modes that may run with no prompt. debug is missing here, so it needs both a file
        /// and a prompt.
        /// </summary>
        static readonly string[] AiModesWithoutPrompt = { "fix", "explain", "review", "optimize" };

        /// <summary>
        /// Prompt limit in characters, enforced by CheckAsk.
        /// </summary>
        const int AiPromptMax = 4000;

        // Argument-shape checks for `ai` (no network). An id the account cannot
        // use is the server's to refuse.
        internal static string CheckAsk(CliCommand cmd)
        {
            if (cmd.Mode == null) return "ai needs --mode (" + string.Join(", ", AiModes) + "): ObdaVik.exe ai --mode explain --file mysketch --board uno";
            // Mode was lower-cased in Parse, so --mode EXPLAIN matches. A bad mode is clipped to
            // 30 characters in the message.
            if (Array.IndexOf(AiModes, cmd.Mode) < 0)
                return "\"" + Clip(cmd.Mode, 30) + "\" isn't an AI mode. The modes are: " + string.Join(", ", AiModes) + ".";
            if (cmd.Board == null) return "ai needs --board: the board your code is for (e.g. --board uno).";
            if (!BoardRx.IsMatch(cmd.Board)) return "\"" + cmd.Board + "\" isn't a board id.";
            // Order matters: "ai --mode fix --board uno" fails on the missing --file before any
            // prompt rule, while "ai --mode write --board uno" fails on the missing prompt.
            if (Array.IndexOf(AiModesNeedingCode, cmd.Mode) >= 0 && cmd.File == null)
                return "--mode " + cmd.Mode + " works on your code: add --file <sketch or folder>.";
            if (cmd.What == null && Array.IndexOf(AiModesWithoutPrompt, cmd.Mode) < 0)
                return "--mode " + cmd.Mode + " needs a question or request in quotes: ai --mode " + cmd.Mode + " ... \"what you want\"";
            if (cmd.What != null && cmd.What.Length > AiPromptMax) return "The prompt is too long (" + AiPromptMax + " characters at most).";
            if (cmd.Model != null && !ModelRx.IsMatch(cmd.Model)) return "\"" + Clip(cmd.Model, 40) + "\" isn't a model id (\"ai model list\" shows them).";
            if (cmd.Port != null) return "ai takes no --port.";
            return null;
        }

        // The shared consent part of simulate / ai: shown BEFORE anything is
        // spent, with today's free use and the price past it when the server
        // tells them.
        static bool ConfirmSpend(CliCommand cmd, string what, string kind)
        {
            var say = cmd.Format == "json" ? Console.Error : Console.Out;
            say.WriteLine("This uses the allowance of THIS DESKTOP (a guest device) - not your developer key, not your phone's account.");
            say.WriteLine(what);
            try
            {
                string code, message;
                // The account lookup is best effort. Any failure, or a missing wallet, free or
                // prices part, only leaves out the "Free today" line, and the prompt is still
                // shown.
                var doc = OkDoc(AccountCaller(), out code, out message);
                var wallet = doc != null && doc.ContainsKey("wallet") ? doc["wallet"] as Dictionary<string, object> : null;
                var free = wallet != null && wallet.ContainsKey("free") ? wallet["free"] as Dictionary<string, object> : null;
                var prices = wallet != null && wallet.ContainsKey("prices") ? wallet["prices"] as Dictionary<string, object> : null;
                // kind "ai" reads the free.ai meter and prices.ai; any other kind reads
                // free.builds and prices.build.
                var meter = free == null || !free.ContainsKey(kind == "ai" ? "ai" : "builds") ? null : free[kind == "ai" ? "ai" : "builds"] as Dictionary<string, object>;
                if (meter != null)
                    say.WriteLine("Free today: " + (kind == "ai" ? "AI answers " : "builds ") + Str(meter, "used") + "/" + Str(meter, "limit") +
                        (prices != null ? "; past that it costs about " + Str(prices, kind == "ai" ? "ai" : "build") + " coin(s) - a guest has none, so the server stops there" : "") + ".");
            }
            catch (Exception) { }
            // Always ends with Confirm, so --yes skips only the question; the notice lines are
            // still printed.
            return Confirm(cmd.Yes, "Continue?", say) == true;
        }

        // A refusal from a simulate/ai call: the server's own message and code,
        // through the normal error path.
        static int ServerRefusal(CliCommand cmd, ApiResult r)
        {
            Dictionary<string, object> doc = null;
            try { doc = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(r.Body); } catch (Exception) { }
            var msg = doc != null && doc.ContainsKey("error") && doc["error"] is string ? (string)doc["error"] : "The server answered with an error (" + r.Status + ").";
            // When the server gives no code, the status decides: 402 no_coins, 429 limit_reached,
            // 503 unavailable (also ServerCall's answer when the link never unlocked), 403
            // not_allowed, else server_error.
            var code = doc != null && doc.ContainsKey("code") && doc["code"] is string ? (string)doc["code"] : r.Status == 402 ? "no_coins" : r.Status == 429 ? "limit_reached" : r.Status == 503 ? "unavailable" : r.Status == 403 ? "not_allowed" : "server_error";
            return Fail(cmd, code, msg);
        }

        // `simulate`: read the sketch (same rules as `build`), build and run it
        // on the server for a few seconds, print the serial output. It counts
        // as a build; a sketch that does not build is refunded.
        internal static int Simulate(CliCommand cmd)
        {
            Dictionary<string, string> files; string stem, problem;
            if (!ReadSketch(cmd.What, out files, out stem, out problem)) return Fail(cmd, "file_error", problem);
            var board = BoardSpecs.Get(cmd.Board);
            if (board == null) return Fail(cmd, "unknown_board", "This app doesn't know the board \"" + cmd.Board + "\" - \"boards\" lists the targets it can name.");
            // Consent is asked only after the sketch and board are known good and before the
            // request is sent, so a cancel costs nothing.
            if (!ConfirmSpend(cmd, "Simulate " + stem + " for " + board.Name + ": it is built, then run for a few seconds in the simulator. It counts as a build.", "build"))
                return Fail(cmd, "cancelled", "Cancelled.");
            ApiResult r;
            // Each request carries a new opId from NewOpId.
            try { r = SimulateCaller(new Dictionary<string, object> { { "board", board.Id }, { "files", files }, { "opId", NewOpId() } }); }
            catch (Exception e) { return Fail(cmd, "server_error", "The simulation couldn't be sent: " + e.Message); }
            Dictionary<string, object> doc = null;
            try { doc = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(r.Body); } catch (Exception) { }
            if (r.Status != 200 || doc == null || !doc.ContainsKey("ok") || !Equals(true, doc["ok"])) return ServerRefusal(cmd, r);
            // The request was accepted but the sketch didn't compile. JSON reports compile_error
            // with the server's diagnostics; text prints the message and at most 10 diagnostics.
            if (!doc.ContainsKey("success") || !Equals(true, doc["success"]))
            {
                var errors = doc.ContainsKey("errors") ? doc["errors"] as System.Collections.IList : null;
                var message = doc.ContainsKey("message") && doc["message"] is string ? (string)doc["message"] : "The sketch did not build, so it was not simulated.";
                if (cmd.Format == "json")
                {
                    var err = Err("compile_error", message);
                    if (errors != null && errors.Count > 0) err["diagnostics"] = errors;
                    Console.WriteLine(Envelope("simulate", false, null, err));
                    return 1;
                }
                Console.WriteLine(message + " (a simulation that doesn't build is refunded)");
                if (errors != null) foreach (var d in errors.Cast<object>().Take(10))
                {
                    var diag = d as Dictionary<string, object>;
                    if (diag != null) Console.WriteLine("  " + Val(diag, "file") + ":" + Val(diag, "line") + "  " + Val(diag, "severity") + ": " + Val(diag, "message"));
                }
                return 1;
            }
            // Str gives "" when "serial" is missing, so the JSON always carries a string and the
            // text path can test its length.
            var serialText = Str(doc, "serial");
            if (cmd.Format == "json")
            {
                var sim = new Dictionary<string, object>
                {
                    { "status", "done" },
                    { "board", new Dictionary<string, object> { { "id", board.Id }, { "name", board.Name } } },
                    { "seconds", doc.ContainsKey("seconds") ? doc["seconds"] : null },
                    { "serial", serialText },
                    { "charged", doc.ContainsKey("charged") ? doc["charged"] : null }
                };
                if (doc.ContainsKey("sizes")) sim["sizes"] = doc["sizes"];
                return JsonOk("simulate", sim);
            }
            // ChargedText appends the cost sentence, or nothing when "charged" is absent or not an
            // integer.
            Console.WriteLine("Simulated " + board.Name + " for " + Val(doc, "seconds") + " s." + ChargedText(doc));
            Console.WriteLine(serialText.Length == 0 ? "The sketch printed nothing on serial." : "Serial output:");
            if (serialText.Length > 0) Console.WriteLine(serialText.TrimEnd('\r', '\n'));
            return 0;
        }

        /// <summary>
        /// "charged" may arrive as any JSON scalar; it is read through its string form and must
        /// parse as an int. 0 or less reads as covered by the free allowance, 3 gives " Charged 3
        /// coin(s).", and a value such as 1.5 gives no text.
        /// </summary>
        static string ChargedText(Dictionary<string, object> doc)
        {
            if (!doc.ContainsKey("charged") || doc["charged"] == null) return "";
            int c;
            if (!int.TryParse(Convert.ToString(doc["charged"]), out c)) return "";
            return c <= 0 ? " Covered by the free allowance." : " Charged " + c + " coin(s).";
        }

        // `ai`: one question (--mode, --file, --board, --model; the question
        // itself is the quoted argument) sent to the server, answered here. The
        // charge reported is the server's own "charged" number. The server's
        // reply is printed as TEXT and never interpreted as a command, path, or
        // file name of its own.
        internal static int Ask(CliCommand cmd)
        {
            Dictionary<string, string> files = null;
            string stem = null;
            if (cmd.File != null)
            {
                string problem;
                if (!ReadSketch(cmd.File, out files, out stem, out problem)) return Fail(cmd, "file_error", problem);
            }
            var board = BoardSpecs.Get(cmd.Board);
            if (board == null) return Fail(cmd, "unknown_board", "This app doesn't know the board \"" + cmd.Board + "\" - \"boards\" lists the targets it can name.");
            // The notice names the mode, the model or the default, the board, and how many files
            // leave this machine, e.g. "about blink (2 files are sent to the AI)".
            var spend = "Ask the AI (" + cmd.Mode + " mode, " + (cmd.Model != null ? "model " + cmd.Model : "the default model") + ", for " + board.Name + ")" +
                (files != null ? " about " + stem + " (" + files.Count + (files.Count == 1 ? " file is" : " files are") + " sent to the AI)" : "") +
                ". Its answer is shown here; your files are not changed.";
            if (!ConfirmSpend(cmd, spend, "ai")) return Fail(cmd, "cancelled", "Cancelled.");
            // The prompt is sent as "" for the modes allowed to run without one, and verify is
            // always false from the command line.
            var fields = new Dictionary<string, object>
            {
                { "mode", cmd.Mode }, { "board", board.Id }, { "prompt", cmd.What ?? "" },
                { "verify", false }, { "opId", NewOpId() }
            };
            if (files != null) fields["files"] = files;
            if (cmd.Model != null) fields["model"] = cmd.Model;
            ApiResult r;
            try { r = AiCaller(fields); }
            catch (Exception e) { return Fail(cmd, "server_error", "The AI request couldn't be sent: " + e.Message); }
            Dictionary<string, object> doc = null;
            try { doc = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(r.Body); } catch (Exception) { }
            if (r.Status != 200 || doc == null || !doc.ContainsKey("ok") || !Equals(true, doc["ok"])) return ServerRefusal(cmd, r);
            var reply = Str(doc, "reply");
            var newFiles = doc.ContainsKey("files") ? doc["files"] as Dictionary<string, object> : null;
            var fileNames = newFiles == null ? new List<string>() : newFiles.Keys.ToList();
            var saved = new List<string>();
            var skipped = 0;
            // Files are saved only with --out and only when the answer has files. A save problem
            // exits 1 even though the answer itself arrived.
            if (cmd.Out != null && newFiles != null && newFiles.Count > 0)
            {
                // `--out`: the AI's code goes into a chosen folder as NEW
                // files - an existing file is never overwritten.
                var problem = SaveAiFiles(cmd.Out, newFiles, saved, out skipped);
                if (problem != null) return Fail(cmd, "file_error", problem);
            }
            if (cmd.Format == "json")
            {
                var ai = new Dictionary<string, object>
                {
                    { "mode", doc.ContainsKey("mode") ? doc["mode"] : cmd.Mode },
                    { "model", doc.ContainsKey("model") ? doc["model"] : null },
                    { "reply", reply },
                    { "files", newFiles ?? new Dictionary<string, object>() },
                    { "charged", doc.ContainsKey("charged") ? doc["charged"] : null }
                };
                // wiring, parts and baudRate are copied only when the server sent them.
                foreach (var k in new[] { "wiring", "parts", "baudRate" })
                    if (doc.ContainsKey(k)) ai[k] = doc[k];
                if (cmd.Out != null) { ai["savedTo"] = Path.GetFullPath(cmd.Out); ai["written"] = saved; ai["skipped"] = skipped; }
                return JsonOk("ai", ai);
            }
            Console.WriteLine(reply.Length == 0 ? "(the AI sent no text)" : reply);
            if (fileNames.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine("The AI's code is in " + fileNames.Count + " file" + (fileNames.Count == 1 ? "" : "s") + ": " + string.Join(", ", fileNames.ToArray()) + ".");
                if (cmd.Out != null)
                    Console.WriteLine("Saved " + saved.Count + " as new file(s) under " + Path.GetFullPath(cmd.Out) + (skipped > 0 ? "; " + skipped + " skipped because they already exist" : "") + ". Your own files were not touched.");
                else
                    Console.WriteLine("Add --out <folder> to save them as new files (your own files are never overwritten).");
            }
            var model = Str(doc, "model");
            Console.WriteLine();
            // The closing line shows the model when the answer names it and the charge text when
            // "charged" is present.
            Console.WriteLine((model.Length > 0 ? "Model: " + model + ". " : "") +
                (doc.ContainsKey("charged") && doc["charged"] != null ? ChargedText(doc).Trim() : ""));
            return 0;
        }

        // Write the AI's files into a chosen folder as NEW files: a name must
        // match AiFileNameRx (`[A-Za-z0-9][A-Za-z0-9._-]{0,79}`), anything else
        // is skipped, and an existing file is never overwritten. Returns null,
        // or the local problem (a folder that cannot be used, a write that
        // failed).
        static string SaveAiFiles(string outDir, Dictionary<string, object> answer, List<string> saved, out int skipped)
        {
            skipped = 0;
            string dir;
            try { dir = Path.GetFullPath(outDir); Directory.CreateDirectory(dir); }
            catch (Exception e) { return "Can't use the folder \"" + outDir + "\": " + e.Message; }
            // prefix ends with exactly one separator, so a sibling folder such as "out2" can't
            // pass a StartsWith test meant for "out".
            var prefix = dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (var kv in answer)
            {
                // There are three separate reasons to skip: a name outside the pattern or
                // containing "..", a resolved path outside the folder, and a file that already
                // exists. Each adds 1 to skipped.
                if (!AiFileNameRx.IsMatch(kv.Key) || kv.Key.Contains("..")) { skipped++; continue; }
                var target = Path.GetFullPath(Path.Combine(dir, kv.Key));
                if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }
                if (File.Exists(target)) { skipped++; continue; }
                try
                {
                    // Written as UTF-8 without a byte-order mark; a null value writes an empty
                    // file.
                    File.WriteAllText(target, Convert.ToString(kv.Value) ?? "", new UTF8Encoding(false));
                    saved.Add(target);
                }
                catch (Exception e) { return "Can't write \"" + kv.Key + "\" to \"" + outDir + "\": " + e.Message; }
            }
            return null;
        }

        // A POST to the server as an ApiResult - the raw answer the caller is
        // meant to read (a 4xx is an answer).
        static ApiResult ServerCall(string path, Dictionary<string, object> fields, string what, int timeoutMs)
        {
            var link = new ServerLink(Settings.Load());
            link.Start();
            try
            {
                var until = Clock.Now + 25000;
                while (!link.Unlocked && Clock.Now < until) Thread.Sleep(200);
                // A link that doesn't unlock in time is answered locally with status 503 and an
                // ok:false body naming what was being reached, which ServerRefusal maps to
                // "unavailable".
                if (!link.Unlocked)
                    return new ApiResult { Status = 503, Body = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                        { { "ok", false }, { "error", "Can't reach the Obdavik - " + what + " is on it. " + (link.Message ?? "") } }) };
                return link.AppPost(path, fields, timeoutMs);
            }
            finally { link.Stop(); }
        }

        // One server answer as a doc on success, or null with the error code
        // and text. Read with an ample size limit: the serializer's default
        // 2 MB cap would refuse a large but valid answer.
        static Dictionary<string, object> OkDoc(ApiResult r, out string code, out string message)
        {
            code = message = null;
            Dictionary<string, object> doc = null;
            try { doc = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(r.Body); } catch (Exception) { }
            // Every refusal becomes server_error here, unlike ServerRefusal, which keeps the
            // server's code or derives one from the status.
            if (r.Status == 200 && doc != null && doc.ContainsKey("ok") && Equals(true, doc["ok"])) return doc;
            code = "server_error";
            message = doc != null && doc.ContainsKey("error") && doc["error"] is string ? (string)doc["error"] : "The server answered with an error (" + r.Status + ").";
            return null;
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            // A null dictionary, a missing key and a null value all give "".
            return d == null || !d.ContainsKey(key) || d[key] == null ? "" : Convert.ToString(d[key]);
        }

        // Library names: letters, digits, spaces, and . _ + - (Adafruit
        // NeoPixel, FastLED, ...), 1-80 chars, so a path is impossible.
        static readonly Regex LibraryNameRx = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 ._+-]{0,79}$");
        // A search is looser: "neo pixel" and "es8x16" are searches, not names.
        static readonly Regex LibraryQueryRx = new Regex(@"^[\p{L}\p{N} ._+-]{2,60}$");
        /// <summary>
        /// Matches each character other than letters, digits, '.', '_' and '-'; SafeName replaces
        /// each with '_'.
        /// </summary>
        static readonly Regex SafeNameRx = new Regex(@"[^A-Za-z0-9._-]");

        // `libraries <action>`: the build server's own library index (search /
        // installed / examples). No device and no port.
        internal static string CheckLibraries(CliCommand cmd)
        {
            if (cmd.Board != null || cmd.Port != null) return "\"libraries\" takes no --board or --port.";
            // cmd.What is the action word and cmd.Arg the third word; Parse sets Arg only when
            // exactly three words were given.
            switch (cmd.What)
            {
                case "search":
                    if (cmd.Arg == null) return "libraries search needs some text: ObdaVik.exe libraries search servo";
                    // The query is trimmed before the pattern check, and again in Libraries, so "
                    // servo " searches for "servo".
                    if (!LibraryQueryRx.IsMatch(cmd.Arg.Trim()))
                        return "A library search is 2 to 60 letters, digits, spaces or . _ - + (got \"" + Clip(cmd.Arg, 40) + "\").";
                    break;
                case "installed":
                    if (cmd.Arg != null) return "\"libraries installed\" takes no arguments.";
                    break;
                case "examples":
                    if (cmd.Arg == null) return "libraries examples needs a library name: ObdaVik.exe libraries examples Servo";
                    if (!LibraryNameRx.IsMatch(cmd.Arg)) return "\"" + Clip(cmd.Arg, 40) + "\" isn't a library name.";
                    break;
                default:
                    return "libraries needs search <text>, installed or examples <name>.";
            }
            // --out already passed Parse for libraries; here it is narrowed to the examples
            // action.
            if (cmd.Out != null && cmd.What != "examples") return "--out is only for build, run and libraries examples.";
            return null;
        }

        internal static int Libraries(CliCommand cmd)
        {
            // One request per call, carrying the action plus q for search or name for examples.
            var fields = new Dictionary<string, object> { { "action", cmd.What } };
            if (cmd.What == "search") fields["q"] = cmd.Arg.Trim();
            if (cmd.What == "examples") fields["name"] = cmd.Arg;
            ApiResult r;
            try { r = LibrariesCaller(fields); }
            catch (Exception e) { return Fail(cmd, "server_error", "The library list couldn't be fetched: " + e.Message); }
            string code, message;
            var doc = OkDoc(r, out code, out message);
            if (doc == null) return Fail(cmd, code, message);
            var json = cmd.Format == "json";
            switch (cmd.What)
            {
                case "search": return LibrariesSearch(cmd, doc, json);
                case "installed": return LibrariesInstalled(doc, json);
                // CheckLibraries allows only three actions, so the default branch is always
                // examples.
                default: return LibrariesExamples(cmd, doc, json);
            }
        }

        static System.Collections.IList ListOf(Dictionary<string, object> doc, string key)
        {
            // Gives null when the key is missing or isn't a list; callers put an empty ArrayList
            // in its place.
            return doc.ContainsKey(key) ? doc[key] as System.Collections.IList : null;
        }

        static int LibrariesSearch(CliCommand cmd, Dictionary<string, object> doc, bool json)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (var o in ListOf(doc, "libraries") ?? new System.Collections.ArrayList())
                rows.Add(Pick(o as Dictionary<string, object>, "name", "version", "author", "sentence", "category", "website", "installed"));
            var q = cmd.Arg.Trim();
            if (json)
                return JsonOk("libraries", new Dictionary<string, object>
                    { { "action", "search" }, { "query", q }, { "libraries", rows }, { "scope", "the build server's library index" } });
            if (rows.Count == 0) { Console.WriteLine("No library matches \"" + q + "\"."); return 0; }
            Console.WriteLine("name".PadRight(34) + "version".PadRight(10) + "on build server".PadRight(17) + "what it does");
            foreach (var m in rows)
                Console.WriteLine(Clip(Str(m, "name"), 32).PadRight(34) + Clip(Str(m, "version"), 8).PadRight(10) +
                    (Str(m, "installed") != "" ? "yes " + Clip(Str(m, "installed"), 10) : "-").PadRight(17) + Clip(Str(m, "sentence"), 70));
            Console.WriteLine();
            Console.WriteLine(rows.Count + " librar" + (rows.Count == 1 ? "y" : "ies") + " match \"" + q + "\" (the server lists at most 40). \"libraries examples <name>\" shows the examples of one that is installed.");
            return 0;
        }

        static int LibrariesInstalled(Dictionary<string, object> doc, bool json)
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (var o in ListOf(doc, "libraries") ?? new System.Collections.ArrayList())
                rows.Add(Pick(o as Dictionary<string, object>, "name", "version", "sentence"));
            if (json)
                return JsonOk("libraries", new Dictionary<string, object>
                    { { "action", "installed" }, { "libraries", rows }, { "scope", "installed on the build server (shared by every user)" } });
            if (rows.Count == 0) { Console.WriteLine("The build server has no extra libraries installed."); return 0; }
            Console.WriteLine("Installed on the build server (shared by every user) - what a build can #include:");
            Console.WriteLine();
            foreach (var m in rows)
                Console.WriteLine(Clip(Str(m, "name"), 32).PadRight(34) + Clip(Str(m, "version"), 8).PadRight(10) + Clip(Str(m, "sentence"), 70));
            Console.WriteLine();
            Console.WriteLine(rows.Count + " librar" + (rows.Count == 1 ? "y" : "ies") + ".");
            return 0;
        }

        static int LibrariesExamples(CliCommand cmd, Dictionary<string, object> doc, bool json)
        {
            // Per example: name, path, and its files as {name, bytes}.
            var rows = new List<Dictionary<string, object>>();
            // sources[i] holds the file texts of rows[i]. The two lists are filled together, so
            // their indexes stay aligned for SaveExamples.
            var sources = new List<Dictionary<string, string>>();
            foreach (var o in ListOf(doc, "examples") ?? new System.Collections.ArrayList())
            {
                var example = o as Dictionary<string, object>;
                if (example == null) continue;
                var files = example.ContainsKey("files") ? example["files"] as Dictionary<string, object> : null;
                var listed = new List<Dictionary<string, object>>();
                var map = new Dictionary<string, string>();
                if (files != null) foreach (var kv in files)
                {
                    var text = Convert.ToString(kv.Value) ?? "";
                    // Sizes are UTF-8 byte counts of each text, not character counts.
                    listed.Add(new Dictionary<string, object> { { "name", kv.Key }, { "bytes", Encoding.UTF8.GetByteCount(text) } });
                    map[kv.Key] = text;
                }
                rows.Add(new Dictionary<string, object> { { "name", Str(example, "name") }, { "path", Str(example, "path") }, { "files", listed } });
                sources.Add(map);
            }
            var saved = new List<string>(); var skipped = 0;
            // Nothing is saved when the server returned no examples, even with --out.
            if (cmd.Out != null && rows.Count > 0)
            {
                var problem = SaveExamples(cmd.Out, rows, sources, saved, out skipped);
                if (problem != null) return Fail(cmd, "file_error", problem);
            }
            if (json)
            {
                var result = new Dictionary<string, object>
                    { { "action", "examples" }, { "library", cmd.Arg }, { "examples", rows }, { "scope", "installed on the build server" } };
                if (cmd.Out != null) { result["savedTo"] = Path.GetFullPath(cmd.Out); result["written"] = saved; result["skipped"] = skipped; }
                return JsonOk("libraries", result);
            }
            if (rows.Count == 0)
            {
                Console.WriteLine("No examples for \"" + cmd.Arg + "\". Examples exist only for a library installed on the build server (\"libraries installed\" lists them) that ships some.");
                return 0;
            }
            Console.WriteLine(rows.Count + " example" + (rows.Count == 1 ? "" : "s") + " of " + cmd.Arg + " (on the build server):");
            foreach (var example in rows)
            {
                var files = (List<Dictionary<string, object>>)example["files"];
                Console.WriteLine("  " + Clip(Str(example, "name"), 30).PadRight(32) +
                    string.Join(", ", files.Select(f => Str(f, "name") + " " + Str(f, "bytes") + " B").ToArray()));
            }
            if (cmd.Out != null)
                Console.WriteLine("Saved " + saved.Count + " file(s) under " + Path.GetFullPath(cmd.Out) + (skipped > 0 ? "; " + skipped + " example(s) skipped because their folder already has files" : "") + ".");
            else
                Console.WriteLine("Save them with: libraries examples " + cmd.Arg + " --out <folder>");
            return 0;
        }

        // A server-chosen example name becomes a FOLDER name only after this +
        // length cap - no path part, no space, never a dot-only name.
        internal static string SafeName(string s, string fallback)
        {
            // Example: "Blink: LED (2)" becomes "Blink__LED__2_", then loses its edge underscores
            // to give "Blink__LED__2". ".." trims to "" and takes the fallback. The 60-character
            // cut comes after the trim.
            var clean = SafeNameRx.Replace(s ?? "", "_").Trim('.', '_');
            if (clean.Length > 60) clean = clean.Substring(0, 60);
            return clean.Length == 0 ? fallback : clean;
        }

        // Write each example as a new folder under outDir, never overwriting an
        // existing file. Returns null, or the local problem (a folder that
        // can't be used, a write that failed).
        static string SaveExamples(string outDir, List<Dictionary<string, object>> examples, List<Dictionary<string, string>> sources, List<string> saved, out int skipped)
        {
            skipped = 0;
            string dir;
            try { dir = Path.GetFullPath(outDir); Directory.CreateDirectory(dir); }
            catch (Exception e) { return "Can't use the folder \"" + outDir + "\": " + e.Message; }
            var prefix = dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            for (var i = 0; i < examples.Count; i++)
            {
                // The folder name comes from SafeName, or example1, example2 and so on by position
                // when nothing usable is left.
                var inner = SafeName(Str(examples[i], "name"), "example" + (i + 1));
                var folder = Path.GetFullPath(Path.Combine(dir, inner));
                if (!folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }
                var planned = new List<KeyValuePair<string, string>>();
                foreach (var kv in sources[i])
                {
                    // The server's sketch.ino is saved under the folder's name, so folder "Blink"
                    // gets Blink.ino.
                    var fileName = kv.Key == "sketch.ino" ? inner + ".ino" : kv.Key;
                    // Names that fail SafeFileRx or contain ".." are left out without counting as
                    // skipped.
                    if (!SafeFileRx.IsMatch(fileName) || fileName.Contains("..")) continue;
                    var target = Path.GetFullPath(Path.Combine(folder, fileName));
                    if (target.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        planned.Add(new KeyValuePair<string, string>(target, kv.Value));
                }
                // An example is all or nothing: if any planned file already exists, or nothing is
                // left to write, the whole example is skipped and counted once.
                if (planned.Count == 0 || planned.Any(p => File.Exists(p.Key))) { skipped++; continue; }
                try
                {
                    Directory.CreateDirectory(folder);
                    // The first failed write ends the whole save; files already written stay and
                    // are listed in saved.
                    foreach (var p in planned) { File.WriteAllText(p.Key, p.Value, new UTF8Encoding(false)); saved.Add(p.Key); }
                }
                catch (Exception e) { return "Can't write the examples to \"" + outDir + "\": " + e.Message; }
            }
            return null;
        }

        // A file name allowed inside an example folder.
        static readonly Regex SafeFileRx = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,79}$");

        /// <summary>
        /// The fields kept for each usage meter. Pick fills missing ones with null, so session and
        /// week always carry the same keys.
        /// </summary>
        static readonly string[] MeterFields = { "used", "limit", "remaining", "percent", "full", "resetsInSeconds", "resetText", "resetsAt", "status" };

        // `usage windows`: the session and week allowance from the server's
        // account answer. Names and figures printed here are data from the
        // server, never interpreted as instructions.
        internal static int UsageWindows(CliCommand cmd)
        {
            ApiResult r;
            try { r = AccountCaller(); }
            catch (Exception e) { return Fail(cmd, "server_error", "The allowance figures couldn't be fetched: " + e.Message); }
            string code, message;
            var doc = OkDoc(r, out code, out message);
            if (doc == null) return Fail(cmd, code, message);
            var wallet = doc.ContainsKey("wallet") ? doc["wallet"] as Dictionary<string, object> : null;
            var usage = wallet != null && wallet.ContainsKey("usage") ? wallet["usage"] as Dictionary<string, object> : null;
            if (wallet == null || usage == null)
                return Fail(cmd, "server_error", "The server's answer had no allowance figures.");
            var signedIn = doc.ContainsKey("signedIn") && Equals(true, doc["signedIn"]);
            // meter gives the picked fields of usage.session or usage.week, all null when that
            // meter is missing.
            Func<string, Dictionary<string, object>> meter = kind => Pick(usage.ContainsKey(kind) ? usage[kind] as Dictionary<string, object> : null, MeterFields);
            var free = wallet.ContainsKey("free") ? wallet["free"] as Dictionary<string, object> : null;
            var prices = wallet.ContainsKey("prices") ? wallet["prices"] as Dictionary<string, object> : null;
            var plan = wallet.ContainsKey("plan") ? wallet["plan"] as Dictionary<string, object> : null;
            if (cmd.Format == "json")
            {
                var data = new Dictionary<string, object>
                {
                    { "scope", signedIn ? "the account signed in on this desktop" : "this desktop (a guest device)" },
                    { "signedIn", signedIn },
                    { "coins", wallet.ContainsKey("coins") ? wallet["coins"] : null },
                    { "usage", new Dictionary<string, object> { { "session", meter("session") }, { "week", meter("week") } } },
                    { "free", free }, { "prices", prices },
                    { "plan", plan == null ? null : Pick(plan, "id", "name", "active", "daysLeft") }
                };
                return JsonOk("usage", data);
            }
            Console.WriteLine(signedIn ? "Allowance for the account signed in on this desktop." : "Allowance for THIS DESKTOP (a guest device: no account, no coins).");
            Console.WriteLine("It is not your developer key's usage (\"usage\") and not your phone's account.");
            Console.WriteLine();
            Action<string, string> row = (label, kind) =>
            {
                var m = meter(kind);
                // Without resetText the line says the window opens at the next use.
                var when = Str(m, "resetText") != "" ? "resets in " + Str(m, "resetText") : "opens at the next use";
                // m["full"] can be indexed directly because Pick always sets every MeterFields
                // key.
                Console.WriteLine(label.PadRight(10) + Str(m, "percent").PadLeft(3) + "% used  (" + Str(m, "used") + " of " + Str(m, "limit") + " points, " + Str(m, "remaining") + " left)  " + when + (Equals(true, m["full"]) ? "  - FULL" : ""));
            };
            row("Session", "session");
            row("Week", "week");
            if (free != null)
            {
                var freeBuilds = free.ContainsKey("builds") ? free["builds"] as Dictionary<string, object> : null;
                var freeAi = free.ContainsKey("ai") ? free["ai"] as Dictionary<string, object> : null;
                Console.WriteLine("Free today: builds " + Str(freeBuilds, "used") + "/" + Str(freeBuilds, "limit") + ", AI answers " + Str(freeAi, "used") + "/" + Str(freeAi, "limit"));
            }
            if (prices != null)
                Console.WriteLine("Past the free use: a build costs " + Str(prices, "build") + " coin(s), an AI answer about " + Str(prices, "ai") + ".");
            Console.WriteLine("Coins: " + Str(wallet, "coins") + (signedIn ? "" : "  (a guest has none; sign in on the phone app to buy or earn them)"));
            if (plan != null && Str(plan, "name") != "") Console.WriteLine("Plan: " + Str(plan, "name"));
            return 0;
        }

        // The outside world the commands go through - replaceable as a whole.
        public static Func<string, int, ISerialLink> SerialOpener = (port, baud) => new PortLink(port, baud);

        /// <summary>
        /// Used by list, doctor, flash and run for the live device list; Burn passes
        /// BoardWatcher.Query to IspBurner itself.
        /// </summary>
        public static Func<List<PcBoard>> QueryBoards = BoardWatcher.Query;

        // Before writing, the port is freed by whoever watches it - the window
        // in this process (PortSuspend) or a running Studio over its pipe - and
        // handed back afterwards.
        public static Func<BoardSpec, string, byte[], Action<FlashProgress>, OperationResult> FlashRunner = (board, port, firmware, progress) =>
        {
            // Read once into a local so the handler used for the pause is the one tested for null.
            var suspend = PortSuspend;
            var paused = suspend != null && suspend(port);
            var viaPipe = false;
            // The pipe is tried only when no in-process window took the port. A true answer from
            // Send counts as paused, and the 500 ms sleep gives that process time to let go of the
            // port before the write opens it.
            if (!paused && StudioPipe.Send("serial-pause " + port, 800))
            {
                paused = true;
                viaPipe = true;
                Thread.Sleep(500);
            }
            try
            {
                return PortFlasher.RunResult(board, port, firmware, progress, null);
            }
            finally
            {
                // The port is handed back the way it was taken: over the pipe with
                // "serial-resume", in-process through PortResume. If neither paused it, nothing is
                // resumed. This runs even when the write throws.
                if (paused && viaPipe) StudioPipe.Send("serial-resume " + port, 800);
                else if (paused)
                {
                    var resume = PortResume;
                    if (resume != null) resume(port);
                }
            }
        };

        /// <summary>
        /// Takes the board and files map and returns the raw answer; CallCompile does all the
        /// decoding and checking.
        /// </summary>
        public static Func<Dictionary<string, object>, ApiResult> CompileCaller = CompileViaServer;

        /// <summary>
        /// Used only by doctor; the server calls load Settings themselves.
        /// </summary>
        public static Func<Settings> SettingsLoader = Settings.Load;

        /// <summary>
        /// Returns null when the server answered as expected, any other string being the reason it
        /// didn't.
        /// </summary>
        public static Func<string, string> ServerChecker = url => new ServerLink(Settings.Load()).TestServer(url);

        public static Func<List<string>> DriverChecker = DriverProblems;

        public static Func<ApiResult> ModelsCaller = ModelsViaServer;

        /// <summary>
        /// The simulator and AI calls get 300000 and 330000 as their timeouts, longer than the
        /// 90000 for libraries and 30000 for account figures.
        /// </summary>
        public static Func<Dictionary<string, object>, ApiResult> SimulateCaller = f => ServerCall("simulate.php", f, "the simulator", 300000);

        public static Func<Dictionary<string, object>, ApiResult> AiCaller = f => ServerCall("ai.php", f, "the AI", 330000);

        public static Func<Dictionary<string, object>, ApiResult> LibrariesCaller = fields => ServerCall("libraries.php", fields, "the library list", 90000);

        /// <summary>
        /// The same account answer feeds both ConfirmSpend's "Free today" line and "usage windows".
        /// </summary>
        public static Func<ApiResult> AccountCaller = () => ServerCall("account.php", new Dictionary<string, object> { { "action", "me" } }, "the allowance figures", 30000);

        // The outcome of one compile on the server.
        private class ServerBuild
        {
            /// <summary>
            /// Ok is set last, after decoding and the checksum and format checks. On failure Code
            /// and Message are set and Firmware may be null.
            /// </summary>
            public bool Ok;
            public string Code;
            public string Message;
            /// <summary>
            /// The server's "errors" list for a failed compile; null when the answer had none.
            /// </summary>
            public System.Collections.IList Diagnostics;
            public byte[] Firmware;
            public string Format;
            /// <summary>
            /// The parsed answer, set once the server said ok, even when the compile itself failed.
            /// </summary>
            public Dictionary<string, object> Doc;
        }
    }
}
