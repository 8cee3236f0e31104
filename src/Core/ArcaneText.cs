using System.Globalization;

namespace SpellBrigadeArcane.Core;

/// <summary>
/// The few lines of copy every screen prints, gathered so their shape is pinned.
/// </summary>
public static class ArcaneText
{
    /// <summary>A percentage with a leading plus, e.g. <c>+12.5%</c>.</summary>
    public static string Percent(float percent) =>
        FormattableString.Invariant($"+{percent:0.#}%");

    /// <summary>Matches the game's own "LVL 1" so an enchantment reads like everything around it.</summary>
    public static string Level(int level) =>
        FormattableString.Invariant($"LVL {level}");

    public static string MasteryHidden(int revealLevel) =>
        FormattableString.Invariant($"Upgrade to LVL {revealLevel} to reveal");

    /// <summary>
    /// Name and text are inserted as they are, inside rich-text tags.
    /// </summary>
    public static string Mastery(string name, string text) => $"<b>{name}</b>: {text}";

    /// <summary>
    /// Takes the owned count first but prints the needed count first.
    /// </summary>
    public static string Locked(int masteries, int needed) =>
        FormattableString.Invariant($"Activate <b>{needed}</b> Masteries to unlock this tier. You have <b>{masteries}</b>.");

    /// <summary>
    /// Invariant culture adds no group separators, e.g. 12500 prints "12500".
    /// </summary>
    public static string Price(int gold) =>
        gold.ToString(CultureInfo.InvariantCulture);
}
