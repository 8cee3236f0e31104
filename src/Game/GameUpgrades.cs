using System;

namespace SpellBrigadeArcane.Game;

// Arcane's access to the game's player, gold, upgrade prices and save.
internal static class GameUpgrades
{
    // Starting price of an Arcane enchantment on the game's cost curve.
    public const int ArcaneInitialCost = 360;

    // True once the local player is initialized and has an upgrade manager.
    public static bool IsReady
    {
        get
        {
            try
            {
                // Any exception while reading counts as not ready.
                var player = SingletonPersistent<LocalPlayer>.Instance;
                return player != null && player.IsInitialized && player.GetUpgradeManager() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// SaveGame depends on a listener of this event doing the save, so this is true only while one
    /// is attached.
    /// </summary>
    public static bool CanSaveGame => LocalEvents.OnUpgradeRefundsPerformed?.OnAction != null;

    /// <summary>
    /// Player, Manager, Gold and TotalBought do no null checks. Read them only while IsReady is
    /// true.
    /// </summary>
    public static LocalPlayer Player
    {
        get
        {
            return SingletonPersistent<LocalPlayer>.Instance;
        }
    }

    public static UpgradeManager Manager
    {
        get
        {
            return Player.GetUpgradeManager();
        }
    }

    public static int Gold
    {
        get
        {
            return Player.GetGold();
        }
    }

    public static int TotalBought
    {
        get
        {
            return Manager.GetNumberOfUpgrades();
        }
    }

    public static long SaveClearedTicks
    {
        get
        {
            return Player.lastClearedSaveTimeStamp.Ticks;
        }
    }

    // How many of the game's enchantments are at max level. A read that fails counts as not
    // at max level.
    public static int Masteries()
    {
        var manager = Manager;
        var count = 0;
        // Every value of UpgradeIdentifier is checked. Each failure is warned about only once per
        // identifier.
        foreach (UpgradeIdentifier id in Enum.GetValues(typeof(UpgradeIdentifier)))
        {
            try
            {
                if (manager.IsMaxLevel(id))
                    count++;
            }
            catch (Exception ex)
            {
                ModLog.WarnOnce("mastery-" + id, $"GameUpgrades: IsMaxLevel({id}) failed: {ex.Message}");
            }
        }

        return count;
    }

    // The game's price for this level of an Arcane enchantment, with the sixth tier's levels
    // counted into the total of upgrades bought.
    public static int Price(int levelOfThisEnchantment, int sixthTierLevels)
    {
        var manager = Manager;
        // Example: with 12 game upgrades bought and sixthTierLevels 3, this is CalculateCost(360,
        // level, 15).
        return manager.CalculateCost(ArcaneInitialCost, levelOfThisEnchantment, manager.GetNumberOfUpgrades() + sixthTierLevels);
    }

    // The configuration the game uses for one of its own enchantments, or null when the game
    // has no configuration for it.
    public static UpgradeConfiguration Configuration(UpgradeIdentifier id)
    {
        var cfgs = Manager.configurationForUpgrades;
        // A missing dictionary and a missing key both give null.
        return cfgs != null && cfgs.TryGetValue(id, out var cfg) ? cfg : null;
    }

    // Take gold for a buy or hand it back, through the game's own methods.
    public static void Spend(int gold)
    {
        ModLog.StepOnce("game-spend", "GameUpgrades: first RemoveGold");
        Player.RemoveGold(gold);
    }

    public static void Give(int gold)
    {
        ModLog.StepOnce("game-give", "GameUpgrades: first AddGold");
        Player.AddGold(gold);
    }

    // Ask the game to save by triggering OnUpgradeRefundsPerformed. Returns false when nothing
    // listens to that event yet.
    public static bool SaveGame()
    {
        if (!CanSaveGame)
        {
            ModLog.WarnOnce("no-game-save", "GameUpgrades: nothing listens to OnUpgradeRefundsPerformed, so the game was not asked to save.");
            return false;
        }

        ModLog.StepOnce("game-save", "GameUpgrades: first triggered game save");
        // Only the first triggered save is logged. Later calls trigger the event without logging.
        LocalEvents.OnUpgradeRefundsPerformed.Trigger(new UpgradeRefundsPerformedEventArgs());
        try
        {
            // A missing SaveManager is logged as "n/a". The result is only logged and does not
            // change the return value.
            var saving = SingletonPersistent<SaveManager>.Instance?.IsSaving;
            ModLog.InfoOnce("game-save-state", $"GameUpgrades: right after the first triggered save, SaveManager.IsSaving = {(saving.HasValue ? saving.Value.ToString() : "n/a")}");
        }
        catch (Exception ex)
        {
            ModLog.WarnOnce("game-save-state-failed", "GameUpgrades: could not read SaveManager.IsSaving: " + ex.Message);
        }

        return true;
    }
}
