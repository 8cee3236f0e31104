namespace SpellBrigadeArcane.Core;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Parses a list such as <c>Volley=3, Reach=1</c> into enchantment levels.
/// </summary>
public static class TestLevels
{
    /// <returns>
    /// Recognised, valid rows. Each outcome is explained separately: a recognised row may be
    /// clamped, while an unrecognised row is a different user error.
    /// </returns>
    public static IReadOnlyDictionary<ArcaneId, int> Parse(string text, int maxLevel, out List<string> problems)
    {
        problems = new List<string>();
        var levels = new Dictionary<ArcaneId, int>();
        if (string.IsNullOrWhiteSpace(text))
            return levels;

        // Some launchers wrap the value in quotes; remove those outer characters before splitting.
        text = text.Trim().Trim('"', '\'');
        foreach (string row in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The limit of 2 means "Reach=1=2" yields "1=2" as the level, which then fails the
            // number check.
            string[] parts = row.Split('=', 2, StringSplitOptions.TrimEntries);
            // A numeric name is rejected because Enum.TryParse would accept "1" as an enchantment.
            // Names match case-insensitively.
            if (parts.Length != 2
                || int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                || !Enum.TryParse(parts[0], ignoreCase: true, out ArcaneId id)
                || !Enum.IsDefined(typeof(ArcaneId), id))
            {
                problems.Add($"'{row}' is not <enchantment>=<level>");
                continue;
            }
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level))
            {
                problems.Add($"'{row}': '{parts[1]}' is not a whole number");
                continue;
            }
            // A negative level becomes 0 and an over-max one becomes maxLevel. Both are reported
            // as problems but still used.
            int clamped = Math.Clamp(level, 0, maxLevel);
            if (clamped != level)
                problems.Add($"'{row}': level {level} is outside 0..{maxLevel}, using {clamped}");
            // A later row for the same enchantment replaces an earlier one.
            levels[id] = clamped;
        }
        return levels;
    }
}
