namespace BelneLix
{
    // One parsed command line (Cli.Parse). Error is null when the line is good.
    public class CliCommand
    {
        public string Verb;
        public string What;
        public string Arg;
        public string Board;
        public string Port;
        public string Out;
        public string Mode;
        public string File;
        public string Model;
        // "json", "text" or null when --format was not given
        public string Format;
        public string Error;
        public bool Yes;
        public bool Check;
        public bool Fix;
        // The serial monitor's speed when no --baud is given (the usage text says 115200).
        public int Baud = 115200;
    }

    // A server answer. Status 0 means no answer came at all.
    public class ApiResult
    {
        public int Status;
        public string Body;
    }

    // A server answer that is not text (store images).
    public class BinaryResult
    {
        public int Status;
        public byte[] Bytes;
        public string Type;
    }
}
