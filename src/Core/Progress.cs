namespace SpellBrigadeArcane.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>How much of the arcane each enchantment has bought, and what it cost.</summary>
/// <remarks>
/// The price paid for a level is kept per level rather than summed, because refunding the last
/// level has to hand back the gold that level actually cost.
/// </remarks>
public sealed class Progress
{
    /// <summary>Game masteries needed before the arcane enchantments unlock.</summary>
    public const int UnlockMasteries = 12;

    /// <summary>Highest price a single level may record.</summary>
    public const int MaxPrice = 10_000_000;

    /// <summary>
    /// Every lookup below indexes _paid directly, so an id with no entry throws
    /// KeyNotFoundException instead of reading as level 0.
    /// </summary>
    private readonly IReadOnlyList<EnchantmentDef> _catalog;
    private readonly Dictionary<ArcaneId, List<int>> _paid = new();

    public Progress(IReadOnlyList<EnchantmentDef> catalog)
    {
        // One empty list per catalog entry. This is the only way ids enter _paid, so any id that
        // has a level is in the catalog.
        _catalog = catalog;
        foreach (EnchantmentDef def in catalog)
            _paid[def.Id] = new List<int>();
    }

    /// <summary>Total arcane levels bought across all enchantments.</summary>
    public int TotalLevels => _paid.Values.Sum(p => p.Count);
    public int TotalPaid => _paid.Values.Sum(p => p.Sum());

    public static bool IsUnlocked(int gameMasteries, int threshold, bool debugUnlock) =>
        debugUnlock || gameMasteries >= threshold;

    public int Level(ArcaneId id) => _paid[id].Count;
    public bool IsMaxed(ArcaneId id) => Level(id) >= Catalog.Get(_catalog, id).MaxLevel;
    public IReadOnlyList<int> Paid(ArcaneId id) => _paid[id].AsReadOnly();

    public bool TryBuy(ArcaneId id, int price)
    {
        // The price is checked before the cap, so an out-of-range price throws even when the
        // enchantment is already maxed.
        if (price is < 0 or > MaxPrice)
            throw new ArgumentOutOfRangeException(nameof(price), price, "must be between 0 and MaxPrice");
        if (IsMaxed(id))
            return false;
        _paid[id].Add(price);
        return true;
    }

    /// <summary>Removes the most recent level and returns what was paid for it. 0 if there is none.</summary>
    public int RefundLast(ArcaneId id)
    {
        List<int> paid = _paid[id];
        if (paid.Count == 0)
            return 0;
        // Levels are refunded last-in-first-out: the final entry is the most recent purchase.
        int price = paid[^1];
        paid.RemoveAt(paid.Count - 1);
        return price;
    }

    /// <summary>Removes every arcane enchantment and returns the total gold to hand back.</summary>
    public int RefundAll()
    {
        // Read the total before the lists are cleared, or it would always be 0.
        int total = TotalPaid;
        foreach (List<int> paid in _paid.Values)
            paid.Clear();
        return total;
    }

    public SaveData ToSave()
    {
        var data = new SaveData();
        foreach (KeyValuePair<ArcaneId, List<int>> pair in _paid)
            data.Paid[pair.Key.ToString()] = new List<int>(pair.Value);
        return data;
    }

    /// <summary>
    /// Rebuilds progress from disk. Levels above an enchantment's cap are money paid for arcane
    /// that cannot exist, so they are removed and the sum is returned to report to the player.
    /// Unknown enchantments are skipped and noted.
    /// </summary>
    public static Progress FromSave(IReadOnlyList<EnchantmentDef> catalog, SaveData data,
        out int excessGold, out List<string> notes)
    {
        var progress = new Progress(catalog);
        // A long, because a few hundred levels at MaxPrice overflow an int. For example, 215 ×
        // 10,000,000 = 2,150,000,000, which is above int.MaxValue.
        long excess = 0;
        notes = new List<string>();

        string[] known = Enum.GetNames(typeof(ArcaneId));
        foreach (KeyValuePair<string, List<int>> entry in data.Paid)
        {
            // An exact, case-sensitive name match. Enum.Parse alone would also accept numeric
            // strings such as "7" and turn them into undefined ids.
            if (!known.Contains(entry.Key))
            {
                notes.Add($"unknown enchantment '{entry.Key}' ignored");
                continue;
            }
            var id = (ArcaneId)Enum.Parse(typeof(ArcaneId), entry.Key);
            // A JSON null list, or an enum value absent from the catalog, is skipped silently.
            if (!progress._paid.ContainsKey(id) || entry.Value is null)
                continue;
            int cap = Catalog.Get(catalog, id).MaxLevel;
            for (int level = 0; level < entry.Value.Count; level++)
            {
                // Clamp first, so both kept levels and refunded excess use the bounded price.
                int price = Math.Clamp(entry.Value[level], 0, MaxPrice);
                // The first cap entries are kept in saved order. With cap 3 and 5 entries, entries
                // 4 and 5 go to excess.
                if (level < cap)
                    progress._paid[id].Add(price);
                else
                    excess += price;
            }
            if (entry.Value.Count > cap)
                notes.Add($"{id}: {entry.Value.Count - cap} level(s) above max level {cap} refunded");
        }
        excessGold = (int)Math.Min(excess, int.MaxValue);
        return progress;
    }
}
