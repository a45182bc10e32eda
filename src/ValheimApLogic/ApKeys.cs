/*
 * Builds text keys that prefix a suffix with team and slot numbers, and holds queued received
 * items with their index and name.
 */
using System.Globalization;

namespace ValheimApLogic;

public readonly struct QueuedApItem
{
    public readonly int Index;
    public readonly string Name;

    public QueuedApItem(int index, string? name)
    {
        Index = index;
        // A null name is stored as an empty string, so readers of Name never see null.
        Name = name ?? "";
    }
}

public static class ApKeys
{
    public static string Book(int team, int slot, string suffix)
        => "ap_" + team.ToString(CultureInfo.InvariantCulture) + "_"
            + slot.ToString(CultureInfo.InvariantCulture) + "_" + suffix;

    /// <summary>
    /// For team 0, slot 2 and index 5, this gives "ap_0_2_recv_5".
    /// </summary>
    public static string Received(int team, int slot, int index)
        => Book(team, slot, "recv_" + index.ToString(CultureInfo.InvariantCulture));
}
