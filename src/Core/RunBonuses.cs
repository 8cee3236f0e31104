namespace SpellBrigadeArcane.Core;

using System;
using System.Collections.Generic;

/// <summary>Turns bought enchantment levels into the stat modifiers the game understands.</summary>
public static class RunBonuses
{
    /// <summary>The stat Volley Mastery adds one of, as a flat Character modifier.</summary>
    public const string ProjectilesStat = "Projectiles";

    /// <summary>
    /// Stats that only matter to spells. A bonus on one targets every spell rather than the
    /// character.
    /// </summary>
    public static readonly IReadOnlySet<string> SpellOnlyStats = new HashSet<string> { "Speed", "Range" };

    /// <summary>
    /// Computes every bonus from the given levels.
    /// <para>
    /// <paramref name="levelOf"/> is passed in so the caller decides which levels count for the run.
    /// </para>
    /// </summary>
    public static IReadOnlyList<StatBonus> ForLevels(
        IReadOnlyList<EnchantmentDef> defs, Func<ArcaneId, int> levelOf)
    {
        var bonuses = new List<StatBonus>();
        foreach (EnchantmentDef def in defs)
        {
            // A caller may pass any level. Clamping stops a negative or over-cap value from
            // scaling the bonus.
            int level = Math.Clamp(levelOf(def.Id), 0, def.MaxLevel);
            if (level is 0)
                continue;
            foreach (StatGain gain in def.Gains)
            {
                float percent = def.PercentAt(gain.Stat, level);
                // Zero or negative percents add no modifier at all.
                if (percent <= 0f)
                    continue;
                bonuses.Add(new(gain.Stat, percent, IsPercent: true,
                    SpellOnlyStats.Contains(gain.Stat) ? BonusTarget.EverySpell : BonusTarget.Character,
                    Source: $"{def.Name} {level}"));
            }
            // Added on top of the percent gains: one flat extra projectile once Volley reaches
            // mastery.
            if (def.Id == ArcaneId.Volley && def.HasMastery(level))
                bonuses.Add(new(ProjectilesStat, 1f, IsPercent: false, BonusTarget.Character, "Volley Mastery"));
        }
        return bonuses;
    }

    public static float? ModifierValue(StatBonus bonus, StatCalc calc, float baseValue)
    {
        // A percent bonus on a Flat stat becomes an absolute amount. For example, base 8 with 25
        // gives 2. A zero or non-finite base gives null. Flat bonuses only apply to Flat stats.
        float? value = bonus.IsPercent
            ? calc switch
            {
                StatCalc.PercentAdd => bonus.Amount,
                StatCalc.Flat when float.IsFinite(baseValue) && baseValue != 0f => baseValue * bonus.Amount / 100f,
                _ => null,
            }
            : calc is StatCalc.Flat ? bonus.Amount : null;
        // Null means the modifier is not applied. Non-finite results, such as an overflowing
        // product, are treated the same way.
        if (value is not { } result || !float.IsFinite(result))
            return null;
        return result;
    }

    /// <summary>
    /// Names match exactly and case-sensitively. Anything else becomes Unknown, which ModifierValue
    /// never applies.
    /// </summary>
    public static StatCalc ParseCalc(string name) => name switch
    {
        "PercentAdd" => StatCalc.PercentAdd,
        "Flat" => StatCalc.Flat,
        "PercentAddLogarithmic" => StatCalc.PercentAddLogarithmic,
        _ => StatCalc.Unknown,
    };
}

public enum StatCalc { PercentAdd, Flat, PercentAddLogarithmic, Unknown }
public enum BonusTarget { Character, EverySpell }
