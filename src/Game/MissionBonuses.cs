using System;
using System.Collections.Generic;
using System.Linq;
using Core = SpellBrigadeArcane.Core;

namespace SpellBrigadeArcane.Game;

/// <summary>
/// This mission's bonuses from the sixth tier: bonuses that don't need per-hit
/// math, given once when the run starts.
///
/// Character modifiers (Potion Healing, Potion Drop Chance, Elemental Damage) go to the game's real add-modifier RPC,
/// SERVER_AddStartingStatModifiers. Spell modifiers are added straight to the owner's
/// SpellAttributes, exactly as AddStartingStatModifiers does for each eligible spell when
/// the run starts, only doing it shortly after the run starts, once the spells exist.
///
/// Everything re-checks only while the local wizard still has the applied wizard's
/// GameplayPlayerIdentity, so a new mission always gets a fresh check and a fresh scene
/// never inherits the last mission's pass. While the game has no wizard we also walk the
/// loaded objects for one.
/// </summary>
internal static class MissionBonuses
{
    // The identity is the local wizard only on the host, and every wizard then has one. Find
    // it on any client anyway and we'd give it the bonus beside ours.
    public static Il2Cpp.GameplayPlayerIdentity? Identity =>
        _identity != null && _identity.IsOwner && _appliedId != 0 && _identity.GetInstanceID() == _appliedId
            ? _identity : null;

    /// <summary>
    /// Tick does its work at most once every half second, however often it is called.
    /// </summary>
    const float Interval = 0.5f;
    /// <summary>
    /// A wizard must look set up for this long before Begin runs, so the bonuses go to a finished
    /// wizard.
    /// </summary>
    const float SettleSeconds = 1f;
    /// <summary>
    /// Verify reads the character stats back this long after the modifiers were sent.
    /// </summary>
    const float VerifyDelay = 1.5f;

    // A value the game has accepted: the starting tier is enough for the rest of time.
    static readonly HashSet<(Il2Cpp.SpellType, Il2Cpp.StatType)> SpellsDone = new();
    /// <summary>
    /// Only stats that were actually sent go here; Verify logs each one once, and Forget clears the
    /// list.
    /// </summary>
    static readonly List<Il2Cpp.StatType> VerifyStats = new();

    static float _next;
    static Il2Cpp.GameplayPlayerIdentity? _identity;
    /// <summary>
    /// Zero means no wizard has been applied this mission. Identity returns null while it is zero.
    /// </summary>
    static int _appliedId;
    /// <summary>
    /// Below zero means the settle clock has not started.
    /// </summary>
    static float _readySince = -1f;
    static float _verifyAt = -1f;
    static IReadOnlyList<Core.StatBonus> _spellBonuses = Array.Empty<Core.StatBonus>();

    // The Prism: the game counts its elements itself every 0.75 seconds, and building a spell
    // from one frame earlier gives a character list that never counts it.
    static Core.PrismTracker? _prism;

    /// <summary>Potion Belt: the Alchemy mastery stores a picked-up potion the wizard can't use.</summary>
    public static bool PotionBeltActive { get; private set; }

    /// <summary>Long Shot: the Reach mastery
    /// (up to 20% more damage the farther the enemy, through LongShotHook).</summary>
    public static bool LongShotActive { get; private set; }

    public static void Tick(float now)
    {
        if (now < _next) return;
        _next = now + Interval;

        // This also covers a wizard that stopped being owned, and it clears both flags before any
        // search.
        if (_identity == null || !_identity.IsOwner)
        {
            // No wizard: make sure the belt's HUD and buttons are down along with it.
            PotionBeltActive = false;
            LongShotActive = false;

            ModLog.StepOnce("bonus-find", "MissionBonuses: first FindObjectsOfType");
            _identity = PlayerAccess.LocalIdentity();
            // With no wizard found, Forget resets everything, so the next wizard found gets a
            // fresh Begin.
            if (_identity == null) { Forget(); return; }
        }
        var identity = _identity!;

        // A wizard other than the applied one, including the first one found, goes through the
        // settle wait and Begin.
        if (identity.GetInstanceID() != _appliedId)
        {
            // The game opens the wizard and dresses it on later frames, so give it a frame or two.
            if (!PlayerAccess.IsSetUp(identity)) { _readySince = -1f; return; }
            if (_readySince < 0f) _readySince = now;
            if (now - _readySince < SettleSeconds) return;
            // Begin returns false only when the saved state isn't loaded. The settle clock is
            // kept, so the next tick retries at once.
            if (!Begin(identity, now)) return;
        }

        // Verify clears _verifyAt, so it runs once per send.
        if (_verifyAt >= 0f && now >= _verifyAt) Verify(identity);

        // Spells that hadn't been built when we looked first. A known spell is asked once only.
        AddToNewSpells(identity);
        UpdatePrism(identity);
    }

    // One mission: apply the sixth tier's bonuses, or remember there were none.
    static bool Begin(Il2Cpp.GameplayPlayerIdentity identity, float now)
    {
        // This returns before Forget, so a load failure changes nothing and the next tick tries
        // again.
        if (!ArcaneState.EnsureLoaded() || ArcaneState.Current == null) return false;

        var cursed = PlayerAccess.NoEnchantmentsCurse();
        Forget();
        // The ID is set even for a cursed mission, so that mission is not re-begun every tick.
        _appliedId = identity.GetInstanceID();

        ModLog.Step($"MissionBonuses: giving the sixth tier's bonuses (wizard {_appliedId})");
        if (cursed)
        {
            ModLog.Info("MissionBonuses: the no-Enchantments curse is on, so like the game's " +
                        "enchantments the sixth tier gives nothing this mission.");
            // This returns true so the cursed wizard counts as handled.
            return true;
        }

        // [Debug] TestLevels, when set, stands in for the bought levels. It is read once per
        // mission and a typo in it is reported, never fatal.
        var levelOf = LevelSource();
        var bonuses = Core.RunBonuses.ForLevels(ArcaneState.Defs, levelOf);

        _spellBonuses = bonuses.Where(b => b.Target == Core.BonusTarget.EverySpell).ToList();
        // The Prism tracker exists only with the Attunement mastery; without it, UpdatePrism does
        // nothing.
        _prism = ArcaneState.Def(Core.ArcaneId.Attunement).HasMastery(levelOf(Core.ArcaneId.Attunement))
            ? new Core.PrismTracker(Core.Prism.DefaultPercentPerElement) : null;
        PotionBeltActive = ArcaneState.Def(Core.ArcaneId.Alchemy).HasMastery(levelOf(Core.ArcaneId.Alchemy));
        LongShotActive = ArcaneState.Def(Core.ArcaneId.Reach).HasMastery(levelOf(Core.ArcaneId.Reach));

        // Character stats need no live object, so try those first.
        var stats = identity.stats;
        var modifiers = new List<(Il2Cpp.StatType, float)>();
        foreach (var bonus in bonuses.Where(b => b.Target == Core.BonusTarget.Character))
        {
            if (!TryCharacterModifier(stats, bonus, out var stat, out var amount)) continue;
            modifiers.Add((stat, amount));
            // The stat is added here, after TryCharacterModifier succeeded, so skipped bonuses are
            // never verified.
            VerifyStats.Add(stat);
        }

        ModLog.Info($"MissionBonuses: levels {Describe(levelOf)}; {modifiers.Count} character " +
                    $"bonus(es) to send, {_spellBonuses.Count} per-spell bonus(es), " +
                    $"Prism {(_prism != null ? "on" : "off")}, " +
                    $"Potion Belt {(PotionBeltActive ? "on" : "off")}, " +
                    $"Long Shot {(LongShotActive ? "on" : "off")}.");

        // With nothing to send, _verifyAt stays below zero and Verify never runs.
        if (modifiers.Count > 0)
        {
            _verifyAt = now + VerifyDelay;
            PlayerAccess.SendCharacterModifiers(modifiers);
        }
        return true;
    }

    /// <summary>Where this mission's levels come from.</summary>
    static Func<Core.ArcaneId, int> LevelSource()
    {
        var raw = ModConfig.TestLevelOverride.Value;
        var spec = Core.TestLevels.Parse(raw, Core.Catalog.DefaultMaxLevel, out var invalid);
        foreach (var message in invalid) ModLog.Warn("MissionBonuses: [Debug] TestLevels " + message);

        if (spec.Count > 0)
        {
            ModLog.Info($"MissionBonuses: using [Debug] TestLevels '{raw}' instead of the bought levels (test aid).");
            // With a spec in use, any id it doesn't list counts as level 0, not as the bought
            // level.
            return id => spec.TryGetValue(id, out var value) ? value : 0;
        }

        return ArcaneState.Current!.Level;
    }

    static string Describe(Func<Core.ArcaneId, int> levelOf) =>
        string.Join(", ", Enum.GetValues<Core.ArcaneId>().Select(id => $"{id} {levelOf(id)}"));

    /// <summary>
    /// A character modifier, before it is sent: the game stat's name, whether the game adds
    /// it as a percentage or a flat amount, and the amount itself.
    /// </summary>
    /// <remarks>
    /// The amount is in the game's own scale, which for character stats is their display
    /// scale: StatDefinition.ShowAsPercentage decides how the game adds it, and its
    /// displayData.value must match that, or the game shows something else. MaxHealth and
    /// ManaRegen are both shown as percentages, so both are percentage bonuses here.
    /// </remarks>
    static bool TryCharacterModifier(Il2Cpp.PlayerStats stats, Core.StatBonus bonus,
        out Il2Cpp.StatType type, out float value)
    {
        value = 0f;
        // A bonus naming a stat the game lacks is skipped with a warning, not thrown.
        if (!PlayerAccess.TryStatType(bonus.Stat, out type))
        {
            ModLog.Warn($"MissionBonuses: the game has no stat '{bonus.Stat}' ({bonus.Source}); skipped.");
            return false;
        }

        var stat = PlayerAccess.CharacterStat(stats, type);
        if (stat == null)
        {
            ModLog.Warn($"MissionBonuses: {bonus.Stat} is not a character stat ({bonus.Source}); skipped.");
            return false;
        }

        var calc = PlayerAccess.Calc(stat);
        // A null result means this bonus can't be expressed for the stat's calculation type.
        var flat = Core.RunBonuses.ModifierValue(bonus, calc, stat.BaseValue);
        if (flat == null)
        {
            ModLog.Warn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"MissionBonuses: can't add {bonus.Amount:0.##}{(bonus.IsPercent ? "%" : "")} " +
                        $"to {bonus.Stat} ({calc}, base {stat.BaseValue:0.###}); skipped."));
            return false;
        }
        value = flat.Value;
        ModLog.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"MissionBonuses: {bonus.Source}: {bonus.Stat} " +
                    $"+{value:0.###} ({calc}); before: {PlayerAccess.CharacterValue(stats, type):0.###}"));
        return true;
    }

    static void Verify(Il2Cpp.GameplayPlayerIdentity identity)
    {
        // _verifyAt is cleared before the null check, so a missing stats object doesn't cause a
        // retry every tick.
        _verifyAt = -1f;
        var stats = identity.stats;
        if (stats == null) return;

        // The game has processed its message by now; read its own final values back. If one
        // didn't change, the modifier didn't reach it (a remote target);
        // the mod can only make sure its own character is counted.
        foreach (var stat in VerifyStats.Distinct())
            ModLog.Info(FormattableString.Invariant($"MissionBonuses: after the game's message: {stat} = {PlayerAccess.CharacterValue(stats, stat):0.###}"));
    }

    static void AddToNewSpells(Il2Cpp.GameplayPlayerIdentity identity)
    {
        if (_spellBonuses.Count == 0) return;
        var stats = identity.stats;
        if (stats == null) return;
        var spells = stats.GetEquippedSpells();
        if (spells == null) return;

        for (var i = 0; i < spells.Count; i++)
        {
            var spell = spells[i];
            foreach (var bonus in _spellBonuses)
            {
                if (!PlayerAccess.TryStatType(bonus.Stat, out var type))
                {
                    ModLog.WarnOnce("bonus-stat-" + bonus.Stat,
                        $"MissionBonuses: the game has no stat '{bonus.Stat}'; {bonus.Source} skipped.");
                    continue;
                }
                // The pair is recorded before the add is tried. A spell without the stat is
                // therefore not asked again this mission; only Forget clears it.
                if (!SpellsDone.Add((spell, type))) continue; // already decided for this spell

                var before = PlayerAccess.SpellValue(stats, spell, type);
                // A null amount means the spell has no attributes or no such stat, or the value
                // can't be computed.
                var amount = PlayerAccess.AddSpellBonus(stats, spell, type, bonus);
                if (amount == null)
                {
                    ModLog.Debug($"MissionBonuses: {spell} has no usable {bonus.Stat}; {bonus.Source} skipped for it.");
                    continue;
                }
                ModLog.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"MissionBonuses: {spell} {bonus.Stat} {before:0.###} -> " +
                    $"{PlayerAccess.SpellValue(stats, spell, type):0.###} ({bonus.Source}, +{amount.Value:0.###})"));
            }
        }
    }

    static void UpdatePrism(Il2Cpp.GameplayPlayerIdentity identity)
    {
        if (_prism == null) return;
        var stats = identity.stats;
        if (stats == null) return;
        var spells = stats.GetEquippedSpells();
        if (spells == null) return;

        // The game counts one per-element damage stat for spells of any element, which is the
        // game's own element count: the Mind spells sharing the chosen Mind element add one
        // even beside a Fire and a Physical spell.
        var elements = new List<string>();
        // Element names go to Core.Prism as strings, and it counts the distinct base elements
        // among them.
        for (var i = 0; i < spells.Count; i++) elements.Add(stats.GetElement(spells[i]).ToString());
        var distinct = Core.Prism.DistinctBaseElements(elements);
        var topUp = _prism.Update(distinct);
        // A result of zero or less means there is no new step to send this tick.
        if (topUp <= 0f) return;

        ModLog.StepOnce("bonus-prism", "MissionBonuses: first Prism top-up");
        // The Prism step goes through the same conversion as the starting character bonuses, as a
        // percentage of ElementStrengthMultiplier.
        var bonus = new Core.StatBonus("ElementStrengthMultiplier", topUp, IsPercent: true,
            Core.BonusTarget.Character, $"Prism ({distinct} element(s))");
        if (!TryCharacterModifier(stats, bonus, out var stat, out var amount))
        {
            ModLog.Warn(FormattableString.Invariant($"MissionBonuses: this Prism step ({topUp:0.##}%) could not be given this mission."));
            return;
        }

        // Each step is its own call. It is not added to VerifyStats, so Verify never reads it
        // back.
        PlayerAccess.SendCharacterModifiers(new[] { (stat, amount) });
        ModLog.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"MissionBonuses: Prism is now +{_prism.Applied:0}% " +
                    $"Elemental Damage ({string.Join(", ", elements)})."));
    }

    static void Forget()
    {
        // This logs only when a mission had actually been applied, not on every empty search.
        if (_appliedId != 0) ModLog.Info("MissionBonuses: mission over.");
        _appliedId = 0;
        _readySince = -1f;
        _verifyAt = -1f;
        _spellBonuses = Array.Empty<Core.StatBonus>();
        _prism = null;
        PotionBeltActive = false;
        LongShotActive = false;
        // Clearing this lets the next mission's spells receive their per-spell bonuses again.
        SpellsDone.Clear();
        VerifyStats.Clear();
    }
}
