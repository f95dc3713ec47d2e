using System.Collections.Generic;
using System.Linq;

namespace Sender.Desktop;

/// <summary>
/// Resolves the display a cast streams from. The index comes from the user's saved preference and
/// may be stale; landing on something other than what was asked is worse than refusing.
/// </summary>
public static class ScreenChoice
{
    /// <summary>
    /// The saved index's display, else the primary.
    /// </summary>
    public static ScreenInfo? Resolve(IReadOnlyList<ScreenInfo> screens, int? index)
    {
        // A saved index gets only its own display or null, never a fallback to another screen.
        if (index is int i)
            return screens.FirstOrDefault(s => s.Index == i);
        // With no saved index, the primary wins; failing that the first listed; an empty list
        // gives null.
        return screens.FirstOrDefault(s => s.Primary) ?? screens.FirstOrDefault();
    }
}
