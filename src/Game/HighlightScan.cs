using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace SpellBrigadeArcane.Game;

// While the Enchantments screen is open, logs the details panel once for each new highlight
// (up to eight). A highlight is logged only after it has been seen on two polls in a row, so
// the shared details panel has caught up with it.
internal static class HighlightScan
{
    private const float Interval = 0.25f;

    private const int MaxHighlights = 8;

    /// <summary>
    /// Keys are never removed, so a highlight is logged at most once, even over several openings.
    /// At eight, scanning stops for good.
    /// </summary>
    private static readonly HashSet<string> Seen = new();

    private static string _pending;

    private static int _pendingTicks;

    private static float _next;

    public static bool IsFinished => Seen.Count >= MaxHighlights;

    // Throttled to one pass per interval, so it can be called every frame.
    public static void Tick(float now, UpgradeBuyerUI buyer)
    {
        if (now < _next)
            return;

        _next = now + Interval;

        // Clearing _pending makes a highlight that was broken off start counting again.
        if (buyer == null || !buyer.IsOpen || Seen.Count >= MaxHighlights)
        {
            _pending = null;
            return;
        }

        var button = buyer.currentHighlightedUpgradeButton;
        var cfg = button?.configuration;
        var shownName = Ui.Try(() => buyer.upgradeDetailsUI?.nameText?.text);
        // With no highlighted button, go on only while the details panel shows a name.
        var resting = cfg == null && shownName != "null" && !shownName.StartsWith("!", StringComparison.Ordinal) && shownName.Length > 0;
        if (cfg == null && !resting)
        {
            _pending = null;
            return;
        }
        // The configuration name and the shown name together. With no highlighted button, the key
        // starts with "|".
        var key = (cfg != null ? cfg.name : "") + "|" + shownName;
        if (Seen.Contains(key))
            return;

        // A new key starts at 1. The next poll with the same key, 0.25 seconds later, logs it.
        if (_pending != key)
        {
            _pending = key;
            _pendingTicks = 1;
            return;
        }

        if (++_pendingTicks < 2)
            return;

        // Added before describing, so a highlight whose description fails is not tried again.
        Seen.Add(key);
        _pending = null;
        var lines = new List<string>();
        ScanReport.Guard(lines, "HighlightScan: " + key, () => Describe(buyer, cfg, shownName, lines));
        // With no configuration, the title uses the shown name.
        ScanReport.Section("Highlighted " + Ui.Try(() => cfg?.Name ?? shownName), lines);
    }

    private static void Describe(UpgradeBuyerUI buyer, UpgradeConfiguration cfg, string shownName, List<string> lines)
    {
        if (cfg != null)
        {
            var manager = SingletonPersistent<LocalPlayer>.Instance.GetUpgradeManager();
            var id = cfg.Identifier;
            lines.Add($"details name text='{shownName}'; '{cfg.name}' id={id} level {Ui.Try(() => manager.GetLevel(id))}/{Ui.Try(() => manager.GetMaxLevel(id))} " +
                $"maxed={Ui.Try(() => manager.IsMaxLevel(id))} levels={cfg.UpgradeLevels?.Count}");
        }
        else
        {
            lines.Add($"details name text='{shownName}' (no highlighted button configuration)");
        }

        var details = buyer.upgradeDetailsUI;
        if (details == null)
        {
            lines.Add("No details panel.");
            return;
        }

        lines.Add($"LevelText='{Ui.Try(() => details.LevelText)}' Parameter0='{Ui.Try(() => details.Parameter0)}' Parameter1='{Ui.Try(() => details.Parameter1)}'");
        Ui.Texts(details.transform, lines, "  ");
    }
}
