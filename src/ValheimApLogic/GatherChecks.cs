using System.Collections.Generic;

namespace ValheimApLogic;

public static class GatherChecks
{
    // True when the count rose above the last remembered count for this item
    // and no check was sent for it yet.
    public static bool NoteIncrease(Dictionary<string, int> seen,
        string itemId, int count, bool alreadySent)
    {
        if (seen == null || string.IsNullOrEmpty(itemId) || count < 0) return false;
        // A missing item reads as 0, and drops are never stored, so the remembered count only
        // grows.
        seen.TryGetValue(itemId, out var old);
        if (count <= old) return false;
        seen[itemId] = count;
        return !alreadySent;
    }
}
