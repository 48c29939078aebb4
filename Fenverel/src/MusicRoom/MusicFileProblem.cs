/*
 * The reasons the Music Room turns down an inspected file, with None meaning it is accepted.
 */
using Fenverel.Core.UI;
using Fenverel.MusicRoom;
using Fenverel.Core.Loc;

namespace Fenverel.MusicRoom
{
    /// <summary>Why an inspected file is refused.</summary>
    public enum MusicFileProblem
    {
        None,
        Unsupported,
        TooLarge,
    }
}
