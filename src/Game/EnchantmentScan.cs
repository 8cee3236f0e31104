/*
 * Drives a diagnostic dump of the game's enchantment purchase screen from a per-frame Tick. A poll
 * once per second finds the configured buyer UI and logs its open, active and alpha state whenever
 * that changes. On an opening that has settled, it builds one report covering the screen layout,
 * the rows and buttons, manager levels and price curves, the details panel, the save flags and the
 * event listeners. Each section goes through ScanReport.Guard under its own label. The buyer found
 * by Poll is kept in a static field and passed to HighlightScan on every Tick, including ticks
 * between polls.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeArcane.Game;

// Polls for the Enchantments screen. Each time it opens and settles (up to three times) the
// whole screen is logged, and HighlightScan is driven to log the details panel of each
// highlighted upgrade. Polling stops once both are done.
internal static class EnchantmentScan
{
    /// <summary>
    /// Seconds between polls, measured against the now value passed to Tick. HighlightScan keeps
    /// its own, shorter interval.
    /// </summary>
    private const float Interval = 1f;

    /// <summary>
    /// Caps the number of full reports. Together with HighlightScan.IsFinished, it also decides
    /// when Tick stops all work.
    /// </summary>
    private const int MaxScans = 3;

    /// <summary>
    /// Earliest now at which Poll may run again. It starts at 0, so the first Tick with a
    /// non-negative now polls at once.
    /// </summary>
    private static float _next;

    /// <summary>
    /// Count of full reports written so far. Nothing resets it.
    /// </summary>
    private static int _scans;

    /// <summary>
    /// Consecutive polls during which the open panel has been fully opaque. It is reset when the
    /// panel closes or dims.
    /// </summary>
    private static int _readyTicks;

    /// <summary>
    /// Limits each opening of the screen to at most one report. It is cleared when the buyer is
    /// missing or closed, which re-arms the scan for the next opening.
    /// </summary>
    private static bool _scannedThisOpen;

    /// <summary>
    /// Latest result of FindBuyer, possibly null. HighlightScan reads it on every Tick, and it is
    /// cleared once polling ends.
    /// </summary>
    private static UpgradeBuyerUI _buyer;

    /// <summary>
    /// Last logged state string, so LogState logs only changes. It stays null until the first log,
    /// which selects the wording for a newly found buyer.
    /// </summary>
    private static string _lastState;

    /// <summary>
    /// Once set, every later Tick returns immediately.
    /// </summary>
    private static bool _done;

    /// <summary>
    /// Meant to be called every frame with a rising clock. Example: with _next = 5.0 and now = 5.3,
    /// Poll runs and _next becomes 6.3, so polls stay at least one second apart even when frames
    /// are uneven.
    /// </summary>
    public static void Tick(float now)
    {
        if (_done)
            return;

        if (now >= _next)
        {
            _next = now + Interval;
            Poll();
        }

        // This call runs on every Tick rather than only on poll ticks, because HighlightScan
        // throttles itself.
        try
        {
            HighlightScan.Tick(now, _buyer);
        }
        catch (Exception ex)
        {
            ModLog.ErrorThrottled("highlight-scan", ex, now, 10f);
        }

        // Both conditions are needed. Stopping after the third report alone could cut off
        // highlight logging that is still collecting. Clearing _buyer drops the last reference to
        // the game object.
        if (_scans >= MaxScans && HighlightScan.IsFinished)
        {
            _done = true;
            _buyer = null;
            ModLog.Info("EnchantmentScan: done, polling stopped");
        }
    }

    /// <summary>
    /// Refreshes _buyer before anything else, so HighlightScan sees a closed or vanished screen on
    /// the next Tick even when no report is due.
    /// </summary>
    private static void Poll()
    {
        var buyer = FindBuyer();
        _buyer = buyer;
        if (buyer != null)
            LogState(buyer);

        // Losing or closing the screen re-arms the scan and restarts the settle count.
        if (buyer == null || !buyer.IsOpen)
        {
            _scannedThisOpen = false;
            _readyTicks = 0;
            return;
        }

        if (_scannedThisOpen || _scans >= MaxScans)
            return;

        // The panel fades in, so wait until it is fully opaque and has stayed so for two polls.
        var group = buyer.GetComponent<CanvasGroup>();
        // A missing CanvasGroup counts as opaque. Any dip below 0.99 restarts the count, so a fade
        // that reverses must settle all over again.
        if (group != null && group.alpha < 0.99f)
        {
            _readyTicks = 0;
            return;
        }

        // Pre-increment trace: the first opaque poll sets the count to 1 and returns, and the
        // second sets it to 2 and scans, about two seconds after opacity was first seen.
        if (++_readyTicks < 2)
            return;

        // Both values are set before any section runs, so this opening counts as scanned whatever
        // happens while it is described.
        _scannedThisOpen = true;
        _scans++;
        ModLog.Step($"EnchantmentScan: Enchantments screen open and settled, scan {_scans}");

        // All sections append to this one list in call order, and that order is the order of the
        // report.
        var lines = new List<string>();
        ScanReport.Guard(lines, "EnchantmentScan: screen", () => DescribeScreen(buyer, lines));
        ScanReport.Guard(lines, "EnchantmentScan: rows", () => DescribeRows(buyer, lines));
        ScanReport.Guard(lines, "EnchantmentScan: levels and prices", () => DescribeManager(buyer, lines));
        ScanReport.Guard(lines, "EnchantmentScan: details panel", () => DescribeDetails(buyer, lines));
        ScanReport.Guard(lines, "EnchantmentScan: local player save flags", () => DescribeSaveFlags(lines));
        ScanReport.Guard(lines, "EnchantmentScan: events", () => DescribeEvents(lines));
        ScanReport.Section($"Enchantments screen (scan {_scans})", lines);
    }

    /// <summary>
    /// The compared state holds only a boolean alpha check, so a fade changes it just when crossing
    /// 0.99. The raw alpha appears in the message but never triggers a log.
    /// </summary>
    private static void LogState(UpgradeBuyerUI buyer)
    {
        var group = buyer.GetComponent<CanvasGroup>();
        var alpha = group != null ? group.alpha : 1f;
        var state = $"IsOpen={buyer.IsOpen} active={buyer.isActiveAndEnabled} alphaOk={alpha >= 0.99f}";
        if (state == _lastState)
            return;

        ModLog.Info(_lastState == null
            ? $"EnchantmentScan: configured buyer found, {state} (alpha={alpha})"
            : $"EnchantmentScan: buyer state {state} (alpha={alpha})");
        _lastState = state;
    }

    /// <summary>
    /// Passing true includes inactive objects in the search, yet buyers that are not active and
    /// enabled are skipped anyway. A candidate is accepted only if its first tier's first button
    /// has a configuration. The first match in enumeration order is returned, or null if none
    /// passes.
    /// </summary>
    private static UpgradeBuyerUI FindBuyer()
    {
        ModLog.StepOnce("enchant-find", "EnchantmentScan: first FindObjectsOfType");
        foreach (var candidate in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<UpgradeBuyerUI>(), true))
        {
            var buyer = candidate?.TryCast<UpgradeBuyerUI>();
            if (buyer == null || !buyer.isActiveAndEnabled)
                continue;

            var tiers = buyer.tiers;
            if (tiers == null || tiers.Count == 0)
                continue;

            var buttons = tiers[0].upgradeButtons;
            if (buttons == null || buttons.Count == 0 || buttons[0].configuration == null)
                continue;

            return buyer;
        }

        return null;
    }

    private static void DescribeScreen(UpgradeBuyerUI buyer, List<string> lines)
    {
        ScanReport.Guard(lines, "screen: header", () => lines.Add(
            $"Screen {Screen.width}x{Screen.height}; buyer at {Ui.Path(buyer.transform)} {Ui.Span(buyer.transform)} " +
            $"IsOpen={buyer.IsOpen} lossyScale={buyer.transform.lossyScale}"));

        // Declared outside the guard so the ancestor walk below can stop at the canvas. It stays
        // null if no parent Canvas is found.
        Canvas canvas = null;
        ScanReport.Guard(lines, "screen: canvas and group", () =>
        {
            canvas = buyer.GetComponentInParent<Canvas>();
            if (canvas != null)
                lines.Add($"Canvas '{canvas.name}' renderMode={canvas.renderMode} scaleFactor={canvas.scaleFactor}");

            var group = buyer.GetComponent<CanvasGroup>();
            if (group != null)
                lines.Add($"Buyer CanvasGroup alpha={group.alpha} interactable={group.interactable}");
        });

        // FindBuyer accepts only buyers with at least one tier, so tiers[0] exists for a buyer
        // that was just found.
        var tiers = buyer.tiers;
        var rows = tiers[0].transform.parent;
        ScanReport.Guard(lines, "screen: rows' parent and children", () =>
        {
            lines.Add($"Rows' parent: {Ui.Path(rows)} [{Ui.Components(rows)}] {Ui.Span(rows)}");
            var layout = rows.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
            {
                lines.Add($"  VerticalLayoutGroup spacing={layout.spacing} padding(l,r,t,b)=({layout.padding.left},{layout.padding.right},{layout.padding.top},{layout.padding.bottom}) " +
                    $"controlHeight={layout.childControlHeight}");
            }

            for (var i = 0; i < rows.childCount; i++)
            {
                var child = rows.GetChild(i);
                lines.Add($"  child {i}: '{child.name}' active={child.gameObject.activeSelf} [{Ui.Components(child)}] {Ui.Span(child)}");
            }
        });

        ScanReport.Guard(lines, "screen: ancestors", () =>
        {
            var count = 0;
            // Climbs at most 12 levels above the rows' parent. The check comes after the Add, so
            // the canvas itself is logged before the walk stops.
            for (var parent = rows.parent; parent != null && count < 12; parent = parent.parent, count++)
            {
                lines.Add($"Ancestor +{count + 1}: '{parent.name}' [{Ui.Components(parent)}] {Ui.Span(parent)}");
                if (canvas != null && parent == canvas.transform)
                    break;
            }
        });

        ScanReport.Guard(lines, "screen: siblings", () =>
        {
            var parent = rows.parent;
            if (parent == null)
                return;

            for (var i = 0; i < parent.childCount; i++)
            {
                var sibling = parent.GetChild(i);
                if (sibling == rows)
                    continue;

                lines.Add($"Sibling of rows' parent: '{sibling.name}' active={sibling.gameObject.activeSelf} [{Ui.Components(sibling)}] {Ui.Span(sibling)}");
            }
        });

        ScanReport.Guard(lines, "screen: Row V subtree", () =>
        {
            // Uses the last tier in the list, whatever the tier count.
            var fifth = tiers[tiers.Count - 1];
            lines.Add($"Row V subtree ('{fifth.name}'):");
            Subtree(fifth.transform, lines, 0);
        });

        ScanReport.Guard(lines, "screen: refund button", () =>
        {
            var refund = buyer.refundButton;
            lines.Add("Refund button: " + (refund != null ? Ui.Path(refund.transform) + " " + Ui.Span(refund.transform) : "none"));
        });
    }

    /// <summary>
    /// Indentation is two spaces plus two per depth level. Recursion stops after depth 4, so the
    /// root and four levels of descendants are listed, for example three spaces would never occur,
    /// and depth 4 is indented 10 spaces.
    /// </summary>
    private static void Subtree(Transform t, List<string> lines, int depth)
    {
        lines.Add($"{new string(' ', 2 + depth * 2)}'{t.name}' active={t.gameObject.activeSelf} [{Ui.Components(t)}] {Ui.Span(t)}");
        if (depth >= 4)
            return;

        for (var i = 0; i < t.childCount; i++)
            Subtree(t.GetChild(i), lines, depth + 1);
    }

    private static void DescribeRows(UpgradeBuyerUI buyer, List<string> lines)
    {
        var tiers = buyer.tiers;
        for (var i = 0; i < tiers.Count; i++)
        {
            // Copies i so each lambda captures its own row index; a C# for-loop variable is shared
            // across iterations. The same applies to b below.
            var index = i;
            ScanReport.Guard(lines, $"rows: row {i + 1}", () => DescribeRow(tiers[index], index, lines));
        }
    }

    private static void DescribeRow(UpgradeTierUI tier, int i, List<string> lines)
    {
        lines.Add($"Row {i + 1}: '{tier.name}' at {Ui.Path(tier.transform)} {Ui.Span(tier.transform)} [{Ui.Components(tier.transform)}]");
        lines.Add($"  locked={Ui.Try(() => tier.IsLocked)} lockReasons=[{Ui.Try(() => Join(tier.cachedLockReasons))}]");

        var cfg = tier.upgradeTierConfiguration;
        if (cfg != null)
        {
            lines.Add($"  config '{cfg.name}': challengeToUnlock={cfg.challengeToUnlock} lockedByProgression={Ui.Try(() => cfg.IsLockedByProgression())} " +
                $"comingSoon={Ui.Try(() => cfg.GetIsComingSoon())} inDemo={Ui.Try(() => cfg.GetIsIncludedInDemo())} upgrades={cfg.UpgradesIncludedInTier?.Count}");
        }

        ScanReport.Guard(lines, $"rows: row {i + 1} texts", () => Ui.Texts(tier.transform, lines, "  "));

        var buttons = tier.upgradeButtons;
        for (var b = 0; b < buttons.Count; b++)
        {
            var button = b;
            ScanReport.Guard(lines, $"rows: row {i + 1} button {button + 1}", () => DescribeButton(buttons[button], lines));
        }
    }

    private static void DescribeButton(UpgradeButton button, List<string> lines)
    {
        lines.Add($"  Button '{button.name}' {Ui.Span(button.transform)} levelPips={button.upgradeLevelObjects?.Length} " +
            $"lockReasons=[{Ui.Try(() => Join(button.lockReasons))}] canAfford={button.canAfford} maxed={button.maxLevelAchieved}");

        var c = button.configuration;
        if (c == null)
        {
            lines.Add("    (no configuration)");
            return;
        }

        lines.Add($"    '{c.name}' id={c.Identifier} Name='{c.Name}' Description='{c.Description}' InitialCost={c.InitialCost} " +
            $"icon={c.Icon?.name} glow={c.Glow?.name}");

        var levels = c.UpgradeLevels;
        for (var i = 0; i < levels.Count; i++)
        {
            var level = levels[i];
            // Each level is tried as a StatUpgrade first, then as a FinalUpgrade, which is
            // reported as a Mastery. Any other kind falls back to its class name.
            var stat = level.TryCast<StatUpgrade>();
            var final = level.TryCast<FinalUpgrade>();
            if (stat != null)
                lines.Add($"    level {i + 1}: StatUpgrade {stat.Stat} {stat.Amount} ('{stat.Name}')");
            else if (final != null)
                lines.Add($"    level {i + 1}: Mastery {final.FinalUpgradeType} params=[{FinalParams(final)}] Description='{final.Description}'");
            else
                lines.Add($"    level {i + 1}: {Ui.ClassName(level)}");
        }
    }

    private static string FinalParams(FinalUpgrade final)
    {
        // A null parameter list gives a count of 0 and returns an empty string. Each value is read
        // by index through Ui.Try.
        var count = final.FinalUpgradeParameters?.Count ?? 0;
        var parts = new List<string>();
        for (var p = 0; p < count; p++)
        {
            var index = p;
            parts.Add(Ui.Try(() => final.GetParameterValue(index)));
        }

        return string.Join(", ", parts);
    }

    private static void DescribeManager(UpgradeBuyerUI buyer, List<string> lines)
    {
        // total, the number of upgrades bought, is read once here and reused as the third argument
        // of the CalculateCost calls below.
        var player = SingletonPersistent<LocalPlayer>.Instance;
        var manager = player.GetUpgradeManager();
        var total = manager.GetNumberOfUpgrades();
        lines.Add($"Gold={Ui.Try(() => player.GetGold())} upgradesBought={total} refundValue={Ui.Try(() => manager.GetRefundValue())} " +
            $"BaseIncreaseCost={Ui.Try(() => UpgradeManager.BaseIncreaseCost)} UpgradeCostGrowthRate={Ui.Try(() => UpgradeManager.UpgradeCostGrowthRate)}");

        // Every enchantment's level, max flag and prices, whether or not it is on screen.
        var byId = manager.configurationForUpgrades;
        var maxed = 0;
        foreach (UpgradeIdentifier id in Enum.GetValues(typeof(UpgradeIdentifier)))
        {
            var level = Ui.Try(() => manager.GetLevel(id));
            var isMax = Ui.Try(() => manager.IsMaxLevel(id));
            // Ui.Try yields text, so max level is counted by matching "True", the string form of a
            // true bool. Any other result is not counted.
            if (isMax == "True")
                maxed++;

            var line = $"{id}: level {level}/{Ui.Try(() => manager.GetMaxLevel(id))} maxed={isMax}";
            UpgradeConfiguration cfg = null;
            // A failed lookup is appended to this line, and the enumeration carries on with the
            // next identifier.
            try
            {
                if (byId != null && byId.ContainsKey(id))
                    cfg = byId[id];
            }
            catch (Exception ex)
            {
                line += $" config=!{ex.GetType().Name}: {ex.Message}";
            }

            if (cfg != null)
            {
                var initial = cfg.InitialCost;
                // A level that does not parse as an integer becomes -1 in the probe call.
                var levelNumber = int.TryParse(level, out var n) ? n : -1;
                var data = Ui.Try(() => manager.CalculateCost(cfg));
                var probe = Ui.Try(() => manager.CalculateCost(initial, levelNumber, total));
                // Compares the configuration-based price with the explicit three-argument call.
                // Both results are strings, so MATCH means identical text, including identical
                // failure text.
                line += $" InitialCost={initial} cost={data} CalculateCost({initial},{level},{total})={probe} {(data == probe ? "MATCH" : "DIFFERS")}";
                line += " lastBought=" + Ui.Try(() => manager.CalculateLastBoughtCost(cfg));
                line += $" value '{Ui.Try(() => manager.GetCurrentValueString(id))}' -> '{Ui.Try(() => manager.GetNextValueString(id))}'";
            }

            lines.Add(line);
        }

        lines.Add($"Masteries (game enchantments at max level): {maxed}");

        // The price curve, once per distinct starting price on the screen.
        var distinctCosts = new SortedSet<int>();
        var screenTiers = buyer.tiers;
        for (var t = 0; t < screenTiers.Count; t++)
        {
            var tierButtons = screenTiers[t].upgradeButtons;
            for (var b = 0; b < tierButtons.Count; b++)
            {
                var upgrade = tierButtons[b].configuration;
                if (upgrade != null)
                    distinctCosts.Add(upgrade.InitialCost);
            }
        }

        foreach (var initial in distinctCosts)
        {
            // For each starting price this logs seven prices for 0 to 6 already bought at the
            // current total, five prices at 0 bought for totals 0, 10, 20, 40 and 80, and two spot
            // checks at 3 bought. Linq is called by full name.
            var stacked = System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 7),
                bought => Ui.Try(() => manager.CalculateCost(initial, bought, total)));
            var byTier = System.Linq.Enumerable.Select(new[] { 0, 10, 20, 40, 80 },
                t => $"{t}:{Ui.Try(() => manager.CalculateCost(initial, 0, t))}");
            lines.Add($"Price curve initial={initial}: bought 0..6 at total {total} = [{string.Join(", ", stacked)}]; bought 0 by total [{string.Join(", ", byTier)}]; " +
                $"bought 3 at total 0 = {Ui.Try(() => manager.CalculateCost(initial, 3, 0))}, at total 40 = {Ui.Try(() => manager.CalculateCost(initial, 3, 40))}");
        }
    }

    private static void DescribeDetails(UpgradeBuyerUI buyer, List<string> lines)
    {
        // A null panel ends the section with one line. Otherwise the panel's path and span come
        // first, followed by every text found under it.
        var details = buyer.upgradeDetailsUI;
        if (details == null)
        {
            lines.Add("No details panel.");
            return;
        }

        lines.Add($"Details panel at {Ui.Path(details.transform)} {Ui.Span(details.transform)} statRows={details.statUpgradeUIElements?.Count} " +
            $"UpgradeFinalLockedTerm='{Ui.Try(() => UpgradeDetailsUI.UpgradeFinalLockedTerm)}'");
        Ui.Texts(details.transform, lines, "  ");
    }

    private static void DescribeSaveFlags(List<string> lines)
    {
        // Each flag is read through its own Ui.Try, so one failed read leaves the other two
        // intact.
        var player = SingletonPersistent<LocalPlayer>.Instance;
        lines.Add($"LocalPlayer save flags: lastClearedSaveTimeStamp={Ui.Try(() => player.lastClearedSaveTimeStamp)} " +
            $"hasClearedSaveData={Ui.Try(() => player.hasClearedSaveData)} startPlayingTimestamp={Ui.Try(() => player.startPlayingTimestamp)}");
    }

    private static void DescribeEvents(List<string> lines)
    {
        // The ?. passes null to Ui.Listeners when an event object does not exist yet.
        // GameUpgrades.CanSaveGame relies on the second of these events having a listener.
        lines.Add("OnUpgradePerformed listeners: " + Ui.Try(() => Ui.Listeners(LocalEvents.OnUpgradePerformed?.OnAction)));
        lines.Add("OnUpgradeRefundsPerformed listeners: " + Ui.Try(() => Ui.Listeners(LocalEvents.OnUpgradeRefundsPerformed?.OnAction)));
        lines.Add("OnHealthPotionCollected listeners: " + Ui.Try(() => Ui.Listeners(LocalEvents.OnHealthPotionCollected?.OnAction)));
        lines.Add("UpgradeManager.OnUpgradesRefunded listeners: " + Ui.Try(() => Ui.Listeners(SingletonPersistent<LocalPlayer>.Instance.GetUpgradeManager().OnUpgradesRefunded)));
        lines.Add("LocalPlayer.OnGoldChanged listeners: " + Ui.Try(() => Ui.Listeners(SingletonPersistent<LocalPlayer>.Instance.OnGoldChanged)));
    }

    private static string Join(Il2CppSystem.Collections.Generic.List<LockReason> reasons)
    {
        // The "null" result tells a missing list apart from an empty one, which gives an empty
        // string.
        if (reasons == null)
            return "null";

        var parts = new List<string>();
        for (var i = 0; i < reasons.Count; i++)
            parts.Add(reasons[i].ToString());
        return string.Join(", ", parts);
    }
}
