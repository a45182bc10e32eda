/*
 * Checks tab-split rows of trophy, research and drop tables. Blank lines and # comment lines are
 * skipped, the trophy header is recognised by its first three column names, and each row kind has
 * its own column-count and field checks.
 */
using System;
using System.Globalization;

namespace ValheimApLogic;

// The error checks return null when fine, else a short reason.
public static class TsvValidation
{
    public static bool IsCommentOrBlank(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return true;
        // Leading whitespace is ignored, so "  # note" counts as a comment.
        return line.TrimStart().StartsWith("#", StringComparison.Ordinal);
    }

    public static bool IsTrophyHeader(string[] cols)
        => cols != null && cols.Length >= 3
            && cols[0] == "researchItemID" && cols[1] == "researchID"
            && cols[2] == "boostType";

    /// <summary>
    /// Names are matched case-sensitively, so "hp" is unknown.
    /// </summary>
    public static bool KnownBoost(string name) => name == "Load" || name == "Eitr"
        || name == "HP" || name == "Stamina" || name == "HPRegen"
        || name == "Defense" || name == "SkillXp" || name == "StaminaRegen"
        || name == "Attack" || name == "Adrenaline" || name == "EitrRegen"
        || name == "Speed";

    public static string TrophyError(string[] cols)
    {
        if (cols == null || cols.Length < 4) return "needs 4 columns";
        if (string.IsNullOrWhiteSpace(cols[0]) || string.IsNullOrWhiteSpace(cols[1]))
            return "missing item id or research id";
        // The fourth column must exist but is not inspected.
        if (!KnownBoost(cols[2])) return "unknown boost type '" + cols[2] + "'";
        return null;
    }

    public static string ResearchError(string[] cols)
    {
        // Only columns 1 and 2 must be non-blank. Column 0 and the later columns are not
        // inspected.
        if (cols == null || cols.Length < 7) return "needs 7 columns";
        if (string.IsNullOrWhiteSpace(cols[1]) || string.IsNullOrWhiteSpace(cols[2]))
            return "missing id or name";
        return null;
    }

    public static string DropError(string[] cols)
    {
        if (cols == null || cols.Length < 4) return "needs 4 columns";
        if (string.IsNullOrWhiteSpace(cols[0]) || string.IsNullOrWhiteSpace(cols[1]))
            return "missing item id or name";
        // With NumberStyles.Integer, " 5 " and "+5" pass, while "0", "-3" and "2.5" fail.
        if (!int.TryParse(cols[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount)
            || amount < 1)
            return "amount must be a positive integer";
        // Only a row whose fifth column is exactly "boss" needs nine columns. Other rows need
        // four.
        if (cols.Length >= 5 && cols[4] == "boss" && cols.Length < 9)
            return "boss row needs 9 columns";
        return null;
    }
}
