namespace SpellBrigadeArcane.Core;

/// <summary>A single modifier the plugin adds for one run.</summary>
/// <param name="Stat">Game StatId name, e.g. "Speed", "MaxHealth", "Projectiles".</param>
/// <param name="Amount">
/// Percent points when IsPercent (25 means +25%); otherwise a flat amount.
/// </param>
/// <param name="IsPercent">True for additive percent modifiers. Flat modifiers use IsPercent = false.</param>
/// <param name="Target">Whether the bonus applies to the character or to every spell.</param>
/// <param name="Source">Enchantment name and level, for logging.</param>
public sealed record StatBonus(
    string Stat,
    float Amount,
    bool IsPercent,
    BonusTarget Target,
    string Source);
