using System;

namespace BelneLix
{
    // Where a flash happens along the way.
    public enum FlashStage
    {
        /// <summary>
        /// The stages are declared in the order a flash passes through them, ending with Done.
        /// </summary>
        Resetting,
        Syncing,
        CheckingChip,
        Writing,
        Verifying,
        Done,
    }

    // The byte stream an adapter talks to a board over.
    public interface ISerialLink
    {
        void SetBaudRate(int baud);
        void SetDtrRts(bool dtr, bool rts);
        void Write(byte[] data);
        int Read(byte[] buffer, int timeoutMs);
        void Drain();
        void Sleep(int ms);
    }

    // One way of getting firmware onto boards.
    public interface ITargetAdapter
    {
        // Which adapter this is - 'serial-flash' and the like - and the
        // version of its contract.
        string AdapterId { get; }
        /// <summary>
        /// SerialFlashAdapter returns a fixed version string here.
        /// </summary>
        string Version { get; }

        // The protocols this adapter can drive.
        string[] Protocols { get; }

        // Whether this adapter can flash a board at all.
        bool CanFlash(BoardSpec board);

        // Whether a board is flashable - protocol and chip only.
        OperationResult Check(BoardSpec board);

        // Flash one board, reporting progress through progress as it
        // happens.
        OperationResult Flash(FlashTarget target, byte[] firmware, Action<FlashProgress> progress);
    }

    // The ISP protocol's own stages - connect / enter / erase / fuses /
    // write / verify / lock / done.
    public enum IspStage
    {
        /// <summary>
        /// These ISP stages are kept separate from FlashStage and have their own Erasing, Fuses and
        /// Locking steps.
        /// </summary>
        Connecting,
        Entering,
        Erasing,
        Fuses,
        Writing,
        Verifying,
        Locking,
        Done,
    }

    public enum ServerState
    {
        Connecting,
        Online,
        Offline,
        Revoked,
        SignupsClosed,
    }
}
