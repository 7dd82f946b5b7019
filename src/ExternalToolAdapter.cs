/*
 * Flashes a board by running a located vendor executable and turning its exit into an
 * OperationResult. Flash runs Preflight with a fresh tool lookup, refuses serial links and bad
 * firmware, writes the image into a per-call temp directory, asks the subclass for its arguments,
 * runs Runner and hands the ToolRun to Interpret. Subclasses supply AdapterId, Protocols, Tool and
 * Arguments, and may narrow Handles, ValidateFirmware and Interpret. Check, CanFlash and ToolState
 * use the cached lookup instead, and every result Flash returns carries the adapter id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLix;

namespace BelneLix
{
    /// <summary>
    /// Flashes a board by running the vendor's own tool (bossac, dfu-util) as a child process
    /// under a tight policy: a path the resolver signed off on, an argument list, a wall-clock
    /// limit, and bounded output.
    /// </summary>
    public abstract class ExternalToolAdapter : ITargetAdapter
    {
        public abstract string AdapterId { get; }
        public abstract string Version { get; }
        public abstract string[] Protocols { get; }
        public abstract ToolSpec Tool { get; }

        /// <summary>The vendor tool's argument list for this attempt.</summary>
        protected abstract IList<string> Arguments(BoardSpec board, FlashTarget target, string firmwarePath);

        /// <summary>
        /// Passed to Runner as the wall-clock limit and shown in the timeout message in whole
        /// seconds, so the default of 120000 reads as "120 s".
        /// </summary>
        public virtual int TimeoutMs { get { return 120000; } }

        /// <summary>What counts as a verified write; null if the tool doesn't read the write back.</summary>
        protected virtual string Verification { get { return null; } }

        /// <summary>Why the firmware can't be flashed to this board, or null if it looks right.</summary>
        protected virtual string ValidateFirmware(BoardSpec board, byte[] firmware)
        {
            // The base check only rejects null or empty input; subclasses override it with a
            // layout check such as ArmImage.Problem.
            return firmware == null || firmware.Length == 0 ? "The firmware is empty." : null;
        }

        public string FirmwareProblem(BoardSpec board, byte[] firmware)
        {
            // A board this adapter doesn't handle gets null here, meaning no complaint from this
            // adapter rather than an approved image.
            return Handles(board) ? ValidateFirmware(board, firmware) : null;
        }

        public virtual bool Handles(BoardSpec board)
        {
            // The board's protocol has to match an entry of Protocols exactly, since IndexOf
            // compares case-sensitively; a null board or null protocol is never handled.
            return board != null && board.Protocol != null && Array.IndexOf(Protocols, board.Protocol) >= 0;
        }

        public bool CanFlash(BoardSpec board)
        {
            // Passes false, so this uses the cached lookup and doesn't search for the tool again.
            return Handles(board) && VendorTools.Locate(Tool, false).Ok;
        }

        /// <summary>Where the vendor tool stands, from the cached lookup.</summary>
        public ToolInfo ToolState()
        {
            return VendorTools.Locate(Tool, false);
        }

        /// <summary>Refused or ready, from the board and the located tool.</summary>
        public OperationResult Check(BoardSpec board)
        {
            ToolInfo tool;
            return Preflight(board, false, out tool);
        }

        /// <summary>
        /// The refusals come in a fixed order: unknown board, unhandled protocol, then tool not
        /// usable. On the first two, tool stays null, so callers must check Ok before reading it;
        /// fresh is true only from Flash.
        /// </summary>
        private OperationResult Preflight(BoardSpec board, bool fresh, out ToolInfo tool)
        {
            tool = null;
            if (board == null)
                return OperationResult.Failed("unknown_board", "The board isn't known. Pick a board and try again.");
            if (!Handles(board))
                return OperationResult.Unsupported("unsupported_protocol", UnsupportedFlashAdapter.Refusal(board));

            tool = VendorTools.Locate(Tool, fresh);
            if (!tool.Ok)
                return OperationResult.Unsupported(tool.Code, board.Name + " is flashed with " + Tool.Name + ". " + tool.Message);

            var result = new OperationResult
            {
                Ok = true,
                Status = "ready",
                Code = "ready",
                Message = "Ready to flash " + board.Name + " with " + Tool.Name + " " + tool.Version + ".",
            };
            // The ready result notes which executable was found; Flash later copies these
            // diagnostics onto its own result.
            result.Diagnostics.Add(new OperationDiagnostic { Severity = "note", Code = "tool", Message = tool.Message + ": " + tool.Path });
            if (Verification == null)
                result.Diagnostics.Add(new OperationDiagnostic
                {
                    Severity = "warning",
                    Code = "not_verified",
                    Message = Tool.Name + " doesn't read the write back, so the upload can't be verified.",
                });
            return result;
        }

        /// <summary>The delegation policy: argv-only, signed-off path, timeout, bounded output, temp files.</summary>
        /// <remarks>Overridable so tests substitute a fake tool and still test the real policy.</remarks>
        public Func<string, IList<string>, int, string, Action<string>, ToolRun> Runner = ToolRunner.Run;

        public OperationResult Flash(FlashTarget target, byte[] firmware, Action<FlashProgress> progress)
        {
            var board = target == null ? null : target.Board;
            ToolInfo tool;
            // Looks the tool up fresh, so the path that runs is the one just checked rather than a
            // cached answer.
            var preflight = Preflight(board, true, out tool);
            if (!preflight.Ok)
                return Stamp(preflight);
            // Reaching this line means preflight passed, which needs a non-null board and
            // therefore a non-null target.
            if (target.Link != null)
                return Stamp(OperationResult.Unsupported(
                    "unsupported_transport",
                    board.Name + " is flashed by " + Tool.Name + " on the USB device itself, not over a serial link."));

            // Handles was already confirmed by Preflight, so the subclass check is called directly
            // instead of through FirmwareProblem.
            var refusal = ValidateFirmware(board, firmware);
            if (refusal != null)
                return Stamp(OperationResult.Failed("invalid_firmware", refusal));

            OperationResult result;
            // A new GUID in "N" form per call keeps concurrent or repeated flashes from sharing a
            // directory.
            var dir = Path.Combine(Path.GetTempPath(), "selletec-tool-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(dir);
                var firmwarePath = Path.Combine(dir, "firmware." + (string.IsNullOrEmpty(board.Output) ? "bin" : board.Output));
                File.WriteAllBytes(firmwarePath, firmware);
                // Built inside the try because subclasses probe the device here; a ToolRefusal
                // they throw becomes a failed result with its own code.
                var args = Arguments(board, target, firmwarePath);

                // Progress is reported only twice: zero of the length before the run, and the full
                // length after a successful one.
                if (progress != null)
                    progress(new FlashProgress(FlashStage.Writing, 0, firmware.Length));

                var run = Runner(tool.Path, args, TimeoutMs, dir, null);
                result = Interpret(board, run);
                if (result.Ok && progress != null)
                    progress(new FlashProgress(FlashStage.Done, firmware.Length, firmware.Length));
                // The last part of the output is attached on failure as an error, or on success as
                // a note when the output was truncated.
                if (!result.Ok || run.Truncated)
                {
                    var tail = run.Tail(6);
                    if (tail.Length > 0)
                        result.Diagnostics.Add(new OperationDiagnostic { Severity = result.Ok ? "note" : "error", Code = "tool_output", Message = tail });
                }
            }
            catch (ToolRefusal ex)
            {
                result = OperationResult.Failed(ex.Code, ex.Message);
            }
            catch (ToolLaunchException ex)
            {
                result = OperationResult.Failed("tool_unusable", ex.Message);
            }
            catch (Exception ex)
            {
                result = OperationResult.Failed("unexpected_error", "The upload stopped unexpectedly: " + ex.Message);
            }
            finally
            {
                // A failed cleanup is swallowed so it can't replace the flash result.
                try
                {
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                catch (Exception)
                {
                }
            }
            result.AddDiagnostics(preflight);
            return Stamp(result);
        }

        /// <summary>Translate the tool's exit into an honest result. Unverified success says so.</summary>
        protected virtual OperationResult Interpret(BoardSpec board, ToolRun run)
        {
            // A timeout takes precedence over the exit code.
            if (run.TimedOut)
                return OperationResult.Failed("tool_timeout", Tool.Name + " didn't finish within " + (TimeoutMs / 1000) + " s and was stopped. The board may hold a partial write - flash it again.");
            if (run.ExitCode != 0)
            {
                var tail = run.Tail(1);
                return OperationResult.Failed("tool_failed", Tool.Name + " stopped with exit code " + run.ExitCode + (tail.Length > 0 ? ": " + tail : "."));
            }
            // The second argument is the Verification text, null by default, and the message is
            // chosen from the resulting Verified flag.
            var result = OperationResult.Done(null, Verification);
            result.Message = result.Verified
                ? "Done - " + Tool.Name + " wrote and verified the firmware."
                : "Done - " + Tool.Name + " reported success. The write wasn't read back, so it isn't verified.";
            return result;
        }

        private OperationResult Stamp(OperationResult r)
        {
            // Sets the id on the given object and returns that same object.
            r.Adapter = AdapterId;
            return r;
        }
    }
}
