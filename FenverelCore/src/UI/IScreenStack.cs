/*
 * Contract for a navigation stack that can be read only as a list, and whose one write operation
 * is Reset to a given screen.
 */
using System.Collections.Generic;

namespace Fenverel.Core.UI
{
    public interface IScreenStack
    {
        IReadOnlyList<KkScreen> Stack { get; }

        void Reset(KkScreen screen);
    }
}
