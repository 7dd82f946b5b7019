/*
 * Checks that Cli.Parse turns a command line, split on spaces, into a verb and its argument, or
 * refuses it with an error naming the cause. Aliases are folded into one canonical verb, and each
 * refusal must carry its reason.
 */
using Xunit;

namespace BelneLix.Tests
{
    public class CliParseTests
    {
        /// <summary>
        /// Each row is a line, the verb it must become and the argument kept, or null when the
        /// command takes none. For example, "upload" becomes "run" and "ai model list" becomes
        /// "models".
        /// </summary>
        [Theory]
        [InlineData("upload sketch --board uno --port COM5", "run", "sketch")]
        [InlineData("boards list", "boards", null)]
        [InlineData("board info uno", "board", "uno")]
        [InlineData("ai model list", "models", null)]
        [InlineData("ai model info openai:gpt-4.1", "model", "openai:gpt-4.1")]
        public void AliasesBecomeTheirCommand(string line, string verb, string what)
        {
            // Splitting on single spaces gives the args array Main would receive, so
            // "--format=json" stays one token.
            var c = Cli.Parse(line.Split(' '));
            Assert.Null(c.Error);
            Assert.Equal(verb, c.Verb);
            Assert.Equal(what, c.What);
        }

        /// <summary>
        /// The test only checks that the error contains the phrase, so the rest of each message can
        /// be reworded freely.
        /// </summary>
        [Theory]
        [InlineData("list --bogus", "Unknown option --bogus.")]
        [InlineData("flash fw.hex --board uno --check --yes", "--check never writes or asks")]
        [InlineData("serial COM5 --format json", "doesn't offer --format json")]
        [InlineData("serial COM5 --baud 100", "--baud needs a number")]
        [InlineData("flash fw.hex --port /dev/ttyS0", "isn't a port")]
        [InlineData("list --format=json --format text", "--format was given twice")]
        public void RefusalsSayWhy(string line, string error)
        {
            var c = Cli.Parse(line.Split(' '));
            Assert.NotNull(c.Error);
            Assert.Contains(error, c.Error);
        }
    }
}
