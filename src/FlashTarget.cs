/*
 * Bundles a board with either a port name or an already open link; OnPort and OnLink each set just
 * one of the two.
 */
using System.IO;

namespace BelneLix
{
  // The two ways a Flasher can be handed the link it talks over: by port,
  // which the flasher opens itself, or by an already open link.
  public class FlashTarget
  {
    public BoardSpec Board;
    public string Port;             // used when Link is null
    public ISerialLink Link;        // used when Port is null
    public TextWriter Trace;

    // A target that names a COM port, with an optional trace writer.
    public static FlashTarget OnPort(BoardSpec board, string port, TextWriter trace)
    {
      return new FlashTarget { Board = board, Port = port, Trace = trace };
    }

    /// <summary>
    /// Leaves Port and Trace null, so a target built from a link carries no trace writer.
    /// </summary>
    public static FlashTarget OnLink(BoardSpec board, ISerialLink link)
    {
      return new FlashTarget { Board = board, Link = link };
    }
  }
}
