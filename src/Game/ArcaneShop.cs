using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using SpellBrigadeArcane.Core;

namespace SpellBrigadeArcane.Game;

/// <summary>
/// The level-6 column on the game's upgrade screen. The mod looks for it every two seconds until the
/// game has a populated UpgradeBuyerUI, inactive ones included. Once the column is built, the mod checks
/// the screen a few times a second. The column is refreshed when the screen opens, when the gold changes,
/// or when the game bought something. Buying or refunding is refused unless our save is loaded for the
/// right game save and the game itself can save.
/// </summary>
internal static class ArcaneShop
{
    /// <summary>How long between checks of the screen once it has been found.</summary>
    private const float Interval = 0.25f;
    private const float FindInterval = 2f;

    private static float _next, _nextFind;
    private static UpgradeBuyerUI? _buyer;
    private static bool _wasOpen;
    private static bool _broken;
    /// <summary>
    /// Starting at -1 means the first tick always sees a change in gold and levels.
    /// </summary>
    private static int _lastGold = -1, _lastTotal = -1;
    private static nint _refundHookedOn;
    private static Il2CppSystem.Action? _refundHandler;

    public static void Tick(float now)
    {
        // Pending writes of our save are flushed on every tick, ahead of the broken and interval
        // checks, so a delayed save still happens when the column is off or between screen checks.
        ArcaneState.FlushIfDirty();

        if (_broken || now < _next) return;
        // The next check is scheduled before any early return, so the whole body runs at most once
        // every 0.25 seconds whatever path it takes.
        _next = now + Interval;

        if (_buyer == null)
        {
            // FindObjectsOfType is not free, so this search runs rarely.
            if (now < _nextFind) return;
            _nextFind = now + FindInterval;
            ModLog.StepOnce("shop-find", "ArcaneShop: first FindObjectsOfType");
            _buyer = FindReadyBuyer();
            if (_buyer == null) return;
        }

        var buyer = _buyer;

        // The sixth tier needs our save (see ArcaneState.EnsureLoaded). Until it is loaded, nothing is built.
        if (!ArcaneState.EnsureLoaded()) return;

        // The column is built once, after our save is loaded.
        if (!ArcaneColumn.IsBuilt(buyer))
        {
            try
            {
                ArcaneColumn.Build(buyer, OnHighlight, OnClick, OnMiddleClick);
            }
            catch (System.Exception ex)
            {
                // This screen is not what we expected. Stop here rather than guess inside the game's UI. The sixth tier stays off this session.
                _broken = true;
                ModLog.Error($"ArcaneShop: could not build the sixth tier; it stays off this session: {ex}");
                return;
            }
            // This runs after every build. The pointer check inside keeps a second Combine off the
            // same manager, so one Refund All is never paid out twice.
            try { HookRefundAll(); }
            catch (System.Exception ex)
            {
                ModLog.Warn($"ArcaneShop: Refund All won't refund the sixth tier this session; middle-click still does ({ex.GetType().Name}: {ex.Message})");
            }
            SafeRefresh(now);
        }

        bool open = buyer.IsOpen;

        // When the screen opens, the game's save is checked first. If the save changed since our last look, level 6 stops before anything is shown.
        if (open && !_wasOpen)
        {
            ArcaneState.CheckGameSave();
            // _wasOpen stays false, so the next tick still treats the screen as just opened and
            // tries the load and check again.
            if (ArcaneState.Current == null) { _wasOpen = false; return; }
        }

        int gold = GameUpgrades.Gold;
        int total = GameUpgrades.TotalBought;

        // Log the screen as it opens, with the game's gold and the next prices.
        if (open && !_wasOpen) LogOpened();

        // Refresh our column when the screen opens, or when the gold or the game's levels change.
        if (open && (!_wasOpen || gold != _lastGold || total != _lastTotal)) SafeRefresh(now);

        // These are updated even while the screen is closed. Opening always refreshes anyway, so a
        // change made while closed is not lost.
        _wasOpen = open;
        _lastGold = gold;
        _lastTotal = total;
    }

    private static void SafeRefresh(float now)
    {
        try { Refresh(); }
        catch (System.Exception ex) { ModLog.ErrorThrottled("arcane-refresh", ex, now, 10f); }
    }

    private static void LogOpened()
    {
        try
        {
            var progress = ArcaneState.Current;
            if (progress == null) return;
            int masteries = GameUpgrades.Masteries();
            var prices = new System.Collections.Generic.List<string>();
            foreach (ArcaneId id in System.Enum.GetValues(typeof(ArcaneId)))
                prices.Add($"{id} {GameUpgrades.Price(progress.Level(id), progress.TotalLevels)}");
            ModLog.Info($"ArcaneShop: screen opened: {masteries} Mastery/Masteries, unlocked={ArcaneState.IsUnlocked(masteries)}, gold {GameUpgrades.Gold}, game levels bought {GameUpgrades.TotalBought}, next prices: {string.Join(", ", prices)}");
        }
        catch (System.Exception ex) { ModLog.Warn("ArcaneShop: could not log the opened screen: " + ex.Message); }
    }

    /// <summary>
    /// Asks the game's own buttons to refresh, so they show the new gold.
    /// </summary>
    private static void RefreshGameButtons()
    {
        try { _buyer?.RefreshButtons(); }
        catch (System.Exception ex) { ModLog.WarnOnce("shop-refresh-buttons", "ArcaneShop: RefreshButtons failed: " + ex.Message); }
    }

    /// <summary>Returns a populated UpgradeBuyerUI, active or not. Returns null if none is found.</summary>
    private static UpgradeBuyerUI? FindReadyBuyer()
    {
        foreach (var obj in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<UpgradeBuyerUI>(), true))
        {
            var buyer = obj?.TryCast<UpgradeBuyerUI>();
            if (buyer == null) continue;
            var tiers = buyer.tiers;
            // Skip screens without tiers or without buttons.
            if (tiers == null || tiers.Count == 0 || buyer.upgradeButtons == null || buyer.upgradeButtons.Count == 0) continue;
            // The first button of the first tier must be wired up with a configuration.
            var buttons = tiers[0].upgradeButtons;
            // tiers[0] is safe to index only because the count check above has passed.
            if (buttons == null || buttons.Count == 0 || buttons[0].configuration == null) continue;
            return buyer;
        }
        return null;
    }

    /// <summary>Builds what a sixth-tier button shows, using the price of its next level.</summary>
    private static ButtonView View(ArcaneId id, Progress progress, bool unlocked, int gold)
        => ButtonView.For(ArcaneState.Def(id), progress, unlocked, gold, GameUpgrades.Price(progress.Level(id), progress.TotalLevels));

    private static void Refresh()
    {
        var progress = ArcaneState.Current;
        if (progress == null) return;
        ModLog.StepOnce("shop-refresh", "ArcaneShop: first refresh");

        bool unlocked = ArcaneState.IsUnlocked(GameUpgrades.Masteries());
        int gold = GameUpgrades.Gold;
        foreach (ArcaneId id in System.Enum.GetValues(typeof(ArcaneId)))
            ArcaneColumn.Show(id, View(id, progress, unlocked, gold));
    }

    // ----- hover / details / buy / refund --------------------------------------------

    private static void OnHighlight(ArcaneId id)
    {
        try
        {
            var button = ArcaneColumn.Button(id);
            if (_buyer != null && button != null)
                _buyer.currentHighlightedUpgradeButton = button; // the screen treats it as the hovered button

            var progress = ArcaneState.Current;
            var details = _buyer?.upgradeDetailsUI;
            if (progress == null || details == null) return;

            int masteries = GameUpgrades.Masteries();
            var view = View(id, progress, ArcaneState.IsUnlocked(masteries), GameUpgrades.Gold);
            ArcaneDetails.Show(details, ArcaneState.Def(id), view, masteries);
        }
        catch (System.Exception ex) { ModLog.Error($"ArcaneShop: showing {id} failed: {ex}"); }
    }

    /// <summary>Buys a level. The button's view is checked again rather than trusting the last one drawn. The buy is refused when our save isn't loaded for the right game save. Gold is never taken before our file has the new level.</summary>
    private static void OnClick(ArcaneId id)
    {
        try
        {
            Buy(id);
        }
        catch (System.Exception ex)
        {
            ModLog.Error($"ArcaneShop: buying {id} failed: {ex}");
            // A failure part way may leave the progress in memory out of step with the file.
            // Discard drops it, and the next tick reloads from the file straight away.
            ArcaneState.Discard();
        }
    }

    /// <summary>A middle click refunds one level of the sixth tier.</summary>
    private static void OnMiddleClick(ArcaneId id)
    {
        try { RefundOne(id); }
        catch (System.Exception ex)
        {
            ModLog.Error($"ArcaneShop: refunding {id} failed: {ex}");
            // Same as a failed buy: the progress in memory is dropped and reloaded from the file.
            ArcaneState.Discard();
        }
    }

    private static void Buy(ArcaneId id)
    {
        ArcaneState.CheckGameSave();
        var progress = ArcaneState.Current;
        if (progress == null) { Fail(id, "the sixth tier's save isn't loaded"); return; }
        // This is checked before the view, so "can't save" isn't reported as some other reason.
        if (!GameUpgrades.CanSaveGame) { Fail(id, "the game can't save right now"); return; }

        var view = View(id, progress, ArcaneState.IsUnlocked(GameUpgrades.Masteries()), GameUpgrades.Gold);
        if (view.Check != BuyResult.Ok) { Fail(id, view.Check.ToString()); return; }

        ModLog.Step($"ArcaneShop: buying {id} level {view.Level + 1} for {view.Price}");

        int goldBefore = GameUpgrades.Gold;
        // The level is added in memory first, because Save writes whatever Current holds.
        // RefundLast below undoes it if the write fails.
        if (!progress.TryBuy(id, view.Price)) { Fail(id, "already maxed"); return; }

        if (!ArcaneState.Save())
        {
            // Our file couldn't be written, so the level is not kept and no gold is taken.
            progress.RefundLast(id);
            Fail(id, "our save could not be written");
            return;
        }

        // Our file now has the level, so the gold is taken and the game saves.
        GameUpgrades.Spend(view.Price);
        GameUpgrades.SaveGame();
        // The game's sound is told whether this buy reached the max level.
        _buyer?.soundPlayer?.PlayUpgradeDoneSound(progress.IsMaxed(id));
        ModLog.Info($"ArcaneShop: bought {id} level {progress.Level(id)} for {view.Price} gold; gold {goldBefore} -> {GameUpgrades.Gold}, game levels bought {GameUpgrades.TotalBought}.");

        // Our purchase changed the gold, so the game's own buttons, our column and the details
        // panel are all redrawn.
        RefreshGameButtons();
        Refresh();
        OnHighlight(id);
    }

    /// <summary>Takes the newest level off and gives its gold back. Does nothing if the column is already empty.</summary>
    private static void RefundOne(ArcaneId id)
    {
        ArcaneState.CheckGameSave();
        var progress = ArcaneState.Current;
        // A refund on an empty column returns silently, with no fail sound.
        if (progress == null || progress.Level(id) == 0) return;
        // This is checked before anything changes.
        if (!GameUpgrades.CanSaveGame)
        {
            ModLog.Warn($"ArcaneShop: not refunding {id}: the game can't save right now.");
            return;
        }

        ModLog.Step($"ArcaneShop: refunding one level of {id}");

        int goldBefore = GameUpgrades.Gold;
        // Memory and gold change first, then the game saves. Our file is not written here.
        // MarkDirty below has FlushIfDirty write it a moment later.
        int gold = progress.RefundLast(id);
        GameUpgrades.Give(gold);

        if (!GameUpgrades.SaveGame())
        {
            // The game couldn't save, so the level and the gold are put back.
            progress.TryBuy(id, gold);
            GameUpgrades.Spend(gold);
            ModLog.Warn($"ArcaneShop: refund of {id} undone, the game could not be asked to save.");
            return;
        }

        ArcaneState.MarkDirty();
        ArcaneColumn.PlayRefund(id);
        ModLog.Info($"ArcaneShop: refunded {id} to level {progress.Level(id)}, {gold} gold back; gold {goldBefore} -> {GameUpgrades.Gold}, game levels bought {GameUpgrades.TotalBought}.");

        RefreshGameButtons();
        Refresh();
        OnHighlight(id);
    }

    /// <summary>Refunds the sixth tier when the game's own Refund All pays back everything.</summary>
    private static void HookRefundAll()
    {
        var manager = GameUpgrades.Manager;
        // The handler is added once per manager instance. A new manager, with a different pointer,
        // gets its own hook.
        if (manager.Pointer == _refundHookedOn) return;
        ModLog.Step("ArcaneShop: hooking the game's Refund All");
        // The converted delegate is made only once and reused for every manager.
        _refundHandler ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((System.Action)OnGameRefundAll);
        manager.OnUpgradesRefunded = Il2CppSystem.Delegate.Combine(manager.OnUpgradesRefunded, _refundHandler).Cast<Il2CppSystem.Action>();
        _refundHookedOn = manager.Pointer;
    }

    private static void OnGameRefundAll()
    {
        try
        {
            int gameLevels = GameUpgrades.TotalBought;
            // The sixth tier is refunded only when all of the game's own levels were refunded.
            if (gameLevels != 0)
            {
                ModLog.Info($"ArcaneShop: Refund All event: game levels still {gameLevels}, so only a partial refund; sixth tier left as it is.");
                return;
            }
            ArcaneState.CheckGameSave();
            var progress = ArcaneState.Current;
            if (progress == null || progress.TotalLevels == 0) { ModLog.Info("ArcaneShop: Refund All event: nothing to refund in the sixth tier (" + (progress == null ? "save not loaded" : "no levels") + ")."); return; }
            // If the game can't save now, our books and the gold are left alone. Middle-click still refunds a level.
            if (!GameUpgrades.CanSaveGame)
            {
                ModLog.Warn("ArcaneShop: Refund All left the sixth tier as it is: the game can't save right now (middle-click to refund).");
                return;
            }

            ModLog.Step("ArcaneShop: Refund All");
            int mine = progress.TotalLevels;
            int goldBefore = GameUpgrades.Gold;
            int gold = progress.RefundAll();
            GameUpgrades.Give(gold);

            // The game saves the gold now.
            if (!GameUpgrades.SaveGame())
            {
                // The gold is taken back and our save is reloaded, since the file still has the levels.
                GameUpgrades.Spend(gold);
                // Discard resets the retry timer, so EnsureLoaded reads the file at once. Since
                // MarkDirty was not reached, the file still holds every level.
                ArcaneState.Discard();
                ArcaneState.EnsureLoaded();
                ModLog.Warn("ArcaneShop: Refund All of the sixth tier undone, the game could not be asked to save.");
                return;
            }
            ArcaneState.MarkDirty();

            ModLog.Info($"ArcaneShop: Refund All gave back {gold} gold for {mine} sixth-tier level(s); gold {goldBefore} -> {GameUpgrades.Gold}, game levels bought {GameUpgrades.TotalBought}.");
            Refresh(); // the screen is usually closed, but this keeps it straight if it's open
        }
        catch (System.Exception ex) { ModLog.Error($"ArcaneShop: Refund All of the sixth tier failed: {ex}"); ArcaneState.Discard(); }
    }

    private static void Fail(ArcaneId id, string why)
    {
        ModLog.Info($"ArcaneShop: can't buy {id}: {why}");
        _buyer?.soundPlayer?.PlayUpgradeFailSound(); // the screen's own "can't do that" sound
        ArcaneColumn.PlayFail(id);
    }
}
