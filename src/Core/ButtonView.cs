/*
 * Takes a snapshot of one enchantment's level, caps, unlock state, gold and price, and derives
 * from these whether it can be bought. For builds the snapshot from a catalog entry and the
 * current level in Progress.
 */
namespace SpellBrigadeArcane.Core;

/// <summary>
/// Pure menu-button view for the arcane panel.
/// </summary>
public sealed class ButtonView
{
    public ButtonView(int level, int maxLevel, int masteryRevealLevel, bool unlocked, int gold, int price)
    {
        Level = level;
        MaxLevel = maxLevel;
        MasteryRevealLevel = masteryRevealLevel;
        Unlocked = unlocked;
        Gold = gold;
        Price = price;
    }

    public int Level { get; }
    public int MaxLevel { get; }
    public int MasteryRevealLevel { get; }
    public bool Unlocked { get; }
    public int Gold { get; }
    public int Price { get; }

    public bool Maxed => Level >= MaxLevel;
    public bool MasteryRevealed => Level >= MasteryRevealLevel;
    /// <summary>
    /// Gold exactly equal to the price counts as affordable.
    /// </summary>
    public bool CanAfford => Gold >= Price;
    public bool CanBuy => Check is BuyResult.Ok;

    /// <summary>
    /// The first failing rule wins, so a locked, maxed, unaffordable enchantment reports Locked,
    /// and a maxed one reports Maxed even when it is unaffordable.
    /// </summary>
    public BuyResult Check => !Unlocked ? BuyResult.Locked
        : Maxed ? BuyResult.Maxed
        : !CanAfford ? BuyResult.TooExpensive
        : BuyResult.Ok;

    public static ButtonView For(EnchantmentDef def, Progress progress, bool unlocked, int gold, int price) =>
        new(progress.Level(def.Id), def.MaxLevel, def.MasteryRevealLevel, unlocked, gold, price);
}

public enum BuyResult { Ok, Locked, Maxed, TooExpensive }
