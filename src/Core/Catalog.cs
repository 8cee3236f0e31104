namespace SpellBrigadeArcane.Core;

/// <summary>
/// One stat one upgrade changes, worth at most <see cref="TotalPercent"/> at full level.
/// </summary>
public sealed class StatGain
{
    public StatGain(string stat, float totalPercent, string label)
    {
        Stat = stat;
        TotalPercent = totalPercent;
        Label = label;
    }

    /// <summary>The game's <c>StatType</c> name this changes, e.g. <c>Speed</c>.</summary>
    public string Stat { get; }

    /// <summary>The increase at full level, in percent.</summary>
    public float TotalPercent { get; }

    /// <summary>What the player sees, e.g. <c>Projectile Speed</c>.</summary>
    public string Label { get; }
}

/// <summary>
/// One upgrade. Every level changes something a little; the last level adds a Mastery on top, named and
/// worded in the row itself. A level the player does not own prints <see cref="ArcaneText.MasteryHidden"/>,
/// so the Mastery stays a reason to keep buying rather than something already on screen.
/// </summary>
public sealed class EnchantmentDef
{
    public EnchantmentDef(
        ArcaneId id,
        string name,
        string description,
        string masteryName,
        string masteryText,
        int maxLevel,
        params StatGain[] gains)
    {
        // Two is the least that leaves one stat level beside the Mastery; PercentAt also divides
        // by StatLevels, which would be zero at 1.
        if (maxLevel < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(maxLevel), maxLevel, "needs at least one stat level plus the Mastery level");
        }

        Id = id;
        Name = name;
        Description = description;
        MasteryName = masteryName;
        MasteryText = masteryText;
        MaxLevel = maxLevel;
        // Copied, so later changes to the caller's array do not reach the definition.
        Gains = gains.ToArray();
    }

    public ArcaneId Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string MasteryName { get; }
    public string MasteryText { get; }
    public int MaxLevel { get; }
    /// <summary>
    /// With the default 6 levels, levels 1 to 5 raise stats and level 6 is the Mastery.
    /// </summary>
    public int StatLevels => MaxLevel - 1;

    /// <summary>The level whose purchase first prints <see cref="ArcaneText.MasteryHidden(int)"/>.</summary>
    public int MasteryRevealLevel => StatLevels;

    public IReadOnlyList<StatGain> Gains { get; }

    /// <summary>
    /// Any level at or above MaxLevel counts, so an over-max save still has the Mastery.
    /// </summary>
    public bool HasMastery(int level) => level >= MaxLevel;

    /// <summary>The percent a stat has gained at a level, <c>0</c> if this does not change the stat.</summary>
    public float PercentAt(string stat, int level)
    {
        // Only the first gain for a stat counts; a second gain for the same stat is ignored.
        var gain = Gains.FirstOrDefault(g => g.Stat == stat);
        if (gain == null)
        {
            return 0;
        }

        // Linear in the level and clamped, e.g. Speed 30% over 5 stat levels: level 2 gives 12%,
        // the Mastery level 6 stays at 30%, and a negative level gives 0.
        return gain.TotalPercent * Math.Clamp(level, 0, StatLevels) / StatLevels;
    }
}

/// <summary>
/// Every upgrade in its reading order.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// The number of levels of every upgrade by default.
    /// </summary>
    public const int DefaultMaxLevel = 6;

    /// <param name="maxLevel">
    /// Levels of every upgrade, the last one being the Mastery.
    /// </param>
    public static IReadOnlyList<EnchantmentDef> Build(int maxLevel = DefaultMaxLevel) => new EnchantmentDef[]
    {
        new(
            ArcaneId.Volley,
            "Volley",
            "Increase your <b>Projectile Speed</b>, so your projectiles reach enemies sooner.",
            masteryName: "+1 Projectile",
            masteryText: "Spells that fire several Projectiles fire <b>1 more</b>.",
            maxLevel,
            new StatGain("Speed", 30, "Projectile Speed")),
        new(
            ArcaneId.Reach,
            "Reach",
            "Increase your <b>Spell Range</b>, so you can hit enemies from farther away.",
            masteryName: "Long Shot",
            masteryText: FormattableString.Invariant($"You deal up to <b>{LongShot.DefaultMaxBonus * 100:0}% more Damage</b> the farther away an enemy is."),
            maxLevel,
            new StatGain("Range", 30, "Spell Range")),
        new(
            ArcaneId.Attunement,
            "Attunement",
            "Increase your <b>Elemental Damage</b>, so your infused Spells hit harder.",
            masteryName: "Prism",
            masteryText: FormattableString.Invariant($"Your Elemental Damage is increased by <b>{Prism.DefaultPercentPerElement:0}%</b> for every different Element across your Spells."),
            maxLevel,
            new StatGain("ElementStrengthMultiplier", 25, "Elemental Damage")),
        new(
            ArcaneId.Alchemy,
            "Alchemy",
            "<b>Health Potions</b> heal more and drop more often.",
            masteryName: "Potion Belt",
            masteryText: FormattableString.Invariant($"A Health Potion picked up at full Health is <b>saved</b> and drunk automatically when your Health drops below <b>{PotionBelt.DefaultThreshold * 100:0}%</b>."),
            maxLevel,
            new StatGain("HealthPotionAmountMultiplier", 50, "Potion Healing"),
            new StatGain("DropChance", 25, "Potion Drop Chance")),
    };

    /// <summary>
    /// First throws if the id is not in the list.
    /// </summary>
    public static EnchantmentDef Get(IReadOnlyList<EnchantmentDef> all, ArcaneId id) =>
        all.First(d => d.Id == id);
}
