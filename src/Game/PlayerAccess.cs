using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Unity.Netcode;
using UnityEngine;
using Core = SpellBrigadeArcane.Core;

namespace SpellBrigadeArcane.Game;

/// <summary>Every read and write of a game object, in one place. Everything here is the game's.</summary>
internal static class PlayerAccess
{
    /// <summary>The GameplayPlayerIdentity that is the local player's, or null between missions.</summary>
    public static Il2Cpp.GameplayPlayerIdentity? LocalIdentity()
    {
        // This scans every loaded object. MissionBonuses calls it only while it has no wizard, and
        // at most twice a second.
        var all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Il2Cpp.GameplayPlayerIdentity>());
        if (all == null) return null;
        foreach (var item in all)
        {
            var identity = item?.TryCast<Il2Cpp.GameplayPlayerIdentity>();
            // The first owned identity wins.
            if (identity != null && identity.IsOwner) return identity;
        }
        return null;
    }

    // GameplayPlayerIdentity.IsSetUp is private, and the game wakes the wizard and dresses it
    // on separate frames. The stats are the part the bonuses rely on.
    public static bool IsSetUp(Il2Cpp.GameplayPlayerIdentity identity)
    {
        var stats = identity.stats;
        if (identity.currentGameplayPlayer == null || stats == null) return false;
        var character = stats.characterStats;
        var spells = stats.GetEquippedSpells();
        // Both lists must be non-empty. An empty spell list would leave nothing for the per-spell
        // bonuses.
        return character != null && character.Count > 0 && spells != null && spells.Count > 0;
    }

    /// <summary>True while the "no Enchantments" curse is on: the game gives no starting enchantments.</summary>
    public static bool NoEnchantmentsCurse()
    {
        var curses = GameUpgrades.Player.GetActiveCurses();
        if (curses == null) return false;
        for (var i = 0; i < curses.Count; i++)
        {
            var curse = curses[i];
            if (curse != null && curse.CurseIdentifier == Il2Cpp.CurseIdentifier.DontEvenThink) return true;
        }
        return false;
    }

    public static bool TryStatType(string name, out Il2Cpp.StatType stat) =>
        Enum.TryParse(name, false, out stat) && Enum.IsDefined(stat);

    /// <summary>The wizard's own copy of a character stat, or null.</summary>
    public static Il2Cpp.Stat? CharacterStat(Il2Cpp.PlayerStats stats, Il2Cpp.StatType type)
    {
        var list = stats.characterStats;
        if (list == null) return null;
        for (var i = 0; i < list.Count; i++)
        {
            var stat = list[i];
            if (stat != null && stat.StatType == type) return stat;
        }
        return null;
    }

    /// <returns>How the game applies this stat: extra = base x add, or extra = add.</returns>
    public static Core.StatCalc Calc(Il2Cpp.Stat stat) =>
        Core.RunBonuses.ParseCalc(stat.StatCalculationType.ToString());

    /// <summary>
    /// One SERVER_AddStartingStatModifiers call for one or more character stats. The host adds
    /// them to the character stats of the wizard that sent the call and gives it the
    /// updated values back.
    /// </summary>
    public static void SendCharacterModifiers(IEnumerable<(Il2Cpp.StatType Type, float Value)> modifiers)
    {
        ModLog.StepOnce("send-mods", "PlayerAccess: first ImprovementsManager.AddStartingStatModifiers");
        var manager = Il2Cpp.NetworkSingleton<Il2Cpp.ImprovementsManager>.Instance;
        // A missing manager throws instead of silently dropping the modifiers.
        if (manager == null) throw new InvalidOperationException("the game's ImprovementsManager is missing");

        var list = new Il2CppSystem.Collections.Generic.List<Il2Cpp.StartingStatModifier>();
        foreach (var (type, value) in modifiers)
        {
            var modifier = new Il2Cpp.StartingStatModifier();
            modifier.StatType = type;
            modifier.Value = value;
            list.Add(modifier);
        }
        // An empty list is never sent.
        if (list.Count > 0) manager.AddStartingStatModifiers(list);
    }

    /// <summary>
    /// Adds one bonus to one of the wizard's spells, the way the game does it for enchantments:
    /// a starting modifier whose value comes from the spell stat's own base value.
    /// </summary>
    /// <returns>The value that was added, or null if the spell has no usable stat to add to.</returns>
    public static float? AddSpellBonus(Il2Cpp.PlayerStats stats, Il2Cpp.SpellType spell,
        Il2Cpp.StatType type, Core.StatBonus bonus)
    {
        ModLog.StepOnce("spell-mod", "PlayerAccess: first SpellAttributes.AddImprovement");
        var attributes = stats.attributeForSpells;
        // A spell with no attribute entry gives null, and the caller logs it and skips it.
        if (attributes == null || !attributes.TryGetValue(spell, out var spellData) || spellData == null)
            return null;

        var original = spellData.GetStat(type);
        if (original == null) return null;

        // The value comes from the spell stat's own base and calculation type, as it does for
        // character stats.
        var flat = Core.RunBonuses.ModifierValue(bonus, Calc(original), original.BaseValue);
        if (flat == null) return null;

        var modifier = new Il2Cpp.StartingStatModifier();
        modifier.StatType = type;
        modifier.Value = flat.Value;
        spellData.AddImprovement(modifier);
        return flat;
    }

    /// <summary>A spell's current stat, for the log. NaN when the game can't give it.</summary>
    public static float SpellValue(Il2Cpp.PlayerStats stats, Il2Cpp.SpellType spell, Il2Cpp.StatType type)
    {
        // NaN keeps a failed read from stopping the log line or the bonus around it.
        try { return stats.GetSpellValue(spell, type); }
        catch { return float.NaN; }
    }

    public static float CharacterValue(Il2Cpp.PlayerStats stats, Il2Cpp.StatType type)
    {
        try { return stats.GetCharacterValue(type); }
        catch { return float.NaN; }
    }

    /// <summary>The wizard's own health container: the same component its pickup logic adds potions to.</summary>
    public static Il2Cpp.PlayerHealthContainer? Health(Il2Cpp.GameplayPlayerIdentity identity)
    {
        var player = identity.currentGameplayPlayer;
        if (player == null) return null;
        // A null result means there is no live player object, and the belt then waits.
        var gameplayPlayer = player.GetComponent<Il2Cpp.GameplayPlayer>();
        return gameplayPlayer == null ? null : gameplayPlayer.HealthContainer;
    }
}
