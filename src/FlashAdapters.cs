using System;
using System.Collections.Generic;

namespace BelneLix
{
    // Which adapter handles a given board. The first registered adapter that
    // accepts the board wins; anything else falls through to the
    // UnsupportedFlashAdapter sentinel so a caller can refuse safely.
    public static class FlashAdapters
    {
        // Registration order is the preference order.
        static readonly List<ITargetAdapter> All = new List<ITargetAdapter>();

        static FlashAdapters()
        {
            Reset();
        }

        // Restore the defaults.
        public static void Reset()
        {
            // Clearing first drops anything added through Register, so the defaults never appear
            // twice.
            All.Clear();
            All.Add(new SerialFlashAdapter());
            All.Add(new RenesasDfuAdapter());
            All.Add(BossacAdapter.ForUnoR4WiFi());
            All.Add(BossacAdapter.ForNano33Ble());
        }

        public static void Register(ITargetAdapter adapter)
        {
            // Appended after the defaults, so it only wins for boards none of them accept.
            if (adapter != null) All.Add(adapter);
        }

        public static void Clear()
        {
            All.Clear();
        }

        public static List<ITargetAdapter> Registered()
        {
            // A copy, so callers can't reorder or empty the live list.
            return new List<ITargetAdapter>(All);
        }

        // The adapter that will flash this board.
        public static ITargetAdapter For(BoardSpec board)
        {
            foreach (var a in All)
            {
                try
                {
                    // A CanFlash that throws counts as a refusal, so one faulty adapter can't stop
                    // the search for the next one.
                    if (a.CanFlash(board)) return a;
                }
                catch (Exception)
                {
                }
            }
            // Also reached when the list is empty, so callers always get an adapter back, never
            // null.
            return UnsupportedFlashAdapter.Instance;
        }

        // The registered explicit refusal covering this board, if any, so the
        // UI can say *why* upload is blocked rather than just saying
        // "not supported". This never consults the ordering, only Handles().
        public static ExternalToolAdapter BlockedBy(BoardSpec board)
        {
            foreach (var a in All)
            {
                var ext = a as ExternalToolAdapter;
                try
                {
                    if (ext != null && ext.Handles(board)) return ext;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }
    }

    internal class UnsupportedFlashAdapter : ITargetAdapter
    {
        public static readonly UnsupportedFlashAdapter Instance = new UnsupportedFlashAdapter();

        public string AdapterId { get { return "none"; } }
        public string Version { get { return "0"; } }
        public string[] Protocols { get { return new string[0]; } }

        public bool CanFlash(BoardSpec board) { return false; }

        public OperationResult Check(BoardSpec board)
        {
            // A registered adapter may want to refuse with its own message
            // (BlockedBy) — honour it, since it's more useful than the generic
            // "unsupported protocol" this would otherwise produce.
            var blocked = FlashAdapters.BlockedBy(board);
            if (blocked != null)
            {
                var why = blocked.Check(board);
                // A blocking adapter whose own Check passes adds nothing here, and the generic
                // refusal still follows.
                if (!why.Ok) return why;
            }
            return OperationResult.Unsupported("unsupported_protocol", Refusal(board));
        }

        public OperationResult Flash(FlashTarget target, byte[] firmware,
            Action<FlashProgress> progress)
        {
            // A null target becomes a null board, which Refusal answers with its "isn't known"
            // message.
            var r = Check(target == null ? null : target.Board);
            // Stamped on whichever result came back, including one produced by the blocking
            // adapter.
            r.Adapter = AdapterId;
            return r;
        }

        public static string Refusal(BoardSpec board)
        {
            if (board == null) return "The board isn't known. Pick a board and try again.";
            return board.Name + " uses the \"" +
                   (board.Protocol ?? "?") +
                   "\" upload protocol, which this desktop app can't flash.";
        }
    }
}
