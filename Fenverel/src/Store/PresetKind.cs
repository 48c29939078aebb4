using Fenverel.Rooms;
using Fenverel.Core.Loc;

namespace Fenverel.Store
{
    /// <summary>Which of the three named rule sets an entry holds.</summary>
    public enum PresetKind { Room, Tournament, BintRules }
}
