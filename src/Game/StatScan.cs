/*
 * Polls about once a second for the locally owned player identity and writes a one-off report of
 * its stats, modifiers, character values, spells and potion listeners, once per identity and
 * scene. Tick keeps all its state in static fields between calls: the set of keys already
 * reported, a pending key with the time it was first seen, and a no-body key with its own timer. A
 * key must stay the same across polls for SettleSeconds before it is scanned. An identity without
 * a body must first wait NoBodySeconds. After MaxSections reports, polling stops for the rest of
 * the process.
 */
using Il2CppInterop.Runtime;
using SpellBrigadeArcane.Core;
using Unity.Netcode;
using UnityEngine;

namespace SpellBrigadeArcane.Game;

// Reads the local wizard's stats once a mission's scene loads. Used to pin down whether enchantment
// levels survive into a mission, and how the player's own stat modifiers are stored.
internal static class StatScan
{
    private const float Interval = 1f;
    private const float SettleSeconds = 3f;
    /// <summary>
    /// Neither Scanned nor _sections is ever reset, so once five reports are written, later scenes
    /// get none.
    /// </summary>
    private const int MaxSections = 5;
    private const float NoBodySeconds = 15f;

    /// <summary>
    /// Each name must match a StatType member exactly, because DescribeCharacter and DescribeSpells
    /// parse them with Enum.Parse, which throws on an unknown name.
    /// </summary>
    private static readonly string[] Interesting =
    {
        "Speed", "Range", "Projectiles", "ElementStrengthMultiplier", "ElementWeaknessMultiplier",
        "HealthPotionAmountMultiplier", "DropChance", "Damage", "MaxHealth", "Size", "FireRate",
    };

    /// <summary>
    /// Keys are instance id plus scene name, so the same identity is reported again when a
    /// different scene loads.
    /// </summary>
    private static readonly HashSet<string> Scanned = new();
    private static string? _pending;
    private static float _pendingSince;
    private static string? _noBodyKey;
    private static float _noBodySince = -1f;
    private static float _next;
    private static int _sections;

    public static void Tick(float now)
    {
        if (_sections >= MaxSections)
        {
            ModLog.InfoOnce("stat-done", "StatScan: done, polling stopped");
            return;
        }

        if (now < _next)
        {
            return;
        }

        // The next poll is scheduled before any work, so a tick that bails out early still waits a
        // full interval.
        _next = now + Interval;

        ModLog.StepOnce("stat-find", "StatScan: first FindObjectsOfType");
        var identity = FindLocalIdentity();
        if (identity == null)
        {
            // Losing the identity clears the pending key, so a wizard that vanishes and comes back
            // waits the whole settle time again.
            _pending = null;
            return;
        }

        ModLog.StepOnce("stat-scene", "StatScan: first SceneManager.GetActiveScene");
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        var key = $"{identity.GetInstanceID()}@{scene}";
        if (Scanned.Contains(key))
        {
            return;
        }

        var hasBody = identity.currentGameplayPlayer != null;
        if (!hasBody)
        {
            // Owned identities can appear with currentGameplayPlayer still null for a while. If the
            // body shows up we get stats then; if it truly never does we publish after the grace period.
            if (_noBodyKey != key)
            {
                _noBodyKey = key;
                _noBodySince = now;
                ModLog.InfoOnce("stat-nobody:" + key, $"StatScan: owned identity {key} has no body yet (currentGameplayPlayer is null)");
            }

            // Example: a bodiless identity first seen at t=10 gets past here from t=25 on. Because
            // _pending was cleared on each earlier tick, the settle wait only starts at 25, and
            // the report comes at 28 or later.
            if (now - _noBodySince < NoBodySeconds)
            {
                _pending = null;
                return;
            }
        }

        // This guards against catching the wizard mid-spawn, where the stats are not settled yet.
        if (_pending != key)
        {
            _pending = key;
            _pendingSince = now;
            return;
        }

        // With one-second polls, a key first pending at t=10 is scanned on the tick where now
        // reaches 13.
        if (now - _pendingSince < SettleSeconds)
        {
            return;
        }

        Scanned.Add(key);
        _sections++;
        ModLog.Step($"StatScan: local wizard found in '{scene}', scanning stats");

        var lines = new List<string>();
        var stats = identity.stats;

        // Each part goes to ScanReport.Guard separately under its own label, and risky reads go
        // through Ui.Try, which turns an exception into text in the line.
        ScanReport.Guard(lines, "StatScan: header", () =>
            lines.Add($"Wizard '{Ui.Try(identity.GetDisplayName)}' identity 0x{identity.Pointer.ToInt64():X} scene '{scene}' body={(hasBody ? "present" : "none")}"));
        ScanReport.Guard(lines, "StatScan: stats and modifiers", () => DescribeStats(stats, lines));
        ScanReport.Guard(lines, "StatScan: character values", () => DescribeCharacter(stats, lines));
        ScanReport.Guard(lines, "StatScan: spells", () => DescribeSpells(stats, lines));
        ScanReport.Guard(lines, "StatScan: events", () =>
            lines.Add($"OnHealthPotionCollected listeners: {Ui.Try(() => Ui.Listeners(LocalEvents.OnHealthPotionCollected?.OnAction))}"));

        ScanReport.Section($"Wizard stats at mission start [{scene}]" + (hasBody ? "" : " body=none"), lines);
    }

    // Only the local player's identity is complete. Remote ones just mirror the player's appearance.
    private static GameplayPlayerIdentity? FindLocalIdentity()
    {
        var all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<GameplayPlayerIdentity>());
        foreach (var o in all)
        {
            var candidate = o?.TryCast<GameplayPlayerIdentity>();
            // IsOwner selects the identity this client controls; if several matched, the first one
            // found would be used.
            if (candidate != null && candidate.IsOwner)
            {
                return candidate;
            }
        }

        return null;
    }

    private static void DescribeStats(PlayerStats stats, List<string> lines)
    {
        var all = stats.GetPlayerStats();
        for (var i = 0; i < all.Count; i++)
        {
            var stat = all[i];
            lines.Add($"stat {stat.StatType}: base={stat.BaseValue} calc={stat.StatCalculationType} " +
                      $"modifiers={stat.Modifiers?.Count} value={Ui.Try(() => stats.GetCharacterValue(stat.StatType))}");

            var mods = stat.Modifiers;
            // The sums and display value are only listed for stats that carry modifiers, to keep
            // unmodified stats to a single line.
            if (mods != null && mods.Count > 0)
            {
                lines.Add($"  sumOfModifiers={Ui.Try(() => stat.GetSumOfModifiers())} " +
                          $"sumOfNonStarting={Ui.Try(() => stat.GetSumOfNonStartingModifiers())} " +
                          $"display={Ui.Try(() => stat.GetDisplayValue())}");
                for (var j = 0; j < mods.Count; j++)
                {
                    var mod = mods[j];
                    lines.Add($"  modifier {j}: {(mod == null ? "null" : Ui.ClassName(mod))} " +
                              $"value={Ui.Try(() => mod?.GetValue())} '{Ui.Try(() => mod?.ToString())}'");
                }
            }
        }
    }

    private static void DescribeCharacter(PlayerStats stats, List<string> lines)
    {
        foreach (var wanted in Interesting)
        {
            var parsed = (StatType)Enum.Parse(typeof(StatType), wanted);
            lines.Add($"character {wanted} = {Ui.Try(() => stats.GetCharacterValue(parsed))} " +
                      $"improved={Ui.Try(() => stats.HasAnyCharacterImprovementFor(parsed))}");
        }
    }

    private static void DescribeSpells(PlayerStats stats, List<string> lines)
    {
        var spells = stats.GetEquippedSpells();
        for (var i = 0; i < spells.Count; i++)
        {
            var spell = spells[i];
            var values = Interesting.Select(name =>
            {
                var parsed = (StatType)Enum.Parse(typeof(StatType), name);
                return $"{name}={Ui.Try(() => stats.GetSpellValue(spell, parsed))}";
            });

            lines.Add($"spell {spell} element={Ui.Try(() => stats.GetElement(spell))} level={Ui.Try(() => stats.GetLevel(spell))}: " +
                      string.Join(" ", values));
        }
    }
}
