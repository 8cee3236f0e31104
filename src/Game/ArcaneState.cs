using System.Collections.Generic;
using BepInEx;
using SpellBrigadeArcane.Core;

namespace SpellBrigadeArcane.Game;

/// <summary>
/// The mod's own save file for the sixth tier, kept apart from the game's save.
/// <para>
/// The file is loaded against the game's save. If the game's save stamp differs from ours,
/// the game's save was reset and ours is dropped.
/// </para>
/// <para>
/// The file is stored under BepInEx/config. A buy writes the file right away, and the gold is
/// spent only once the file has the new level.
/// </para>
/// </summary>
internal static class ArcaneState
{
    private const float WaitSeconds = 1f;
    private const float ErrorSeconds = 5f;

    public static Progress? Current { get; private set; }

    public static string SavePath => System.IO.Path.Combine(Paths.ConfigPath, "SpellBrigadeArcane", "save.json");
    public static EnchantmentDef Def(ArcaneId id) => Catalog.Get(Defs, id);

    /// <summary>Whether the sixth tier is unlocked for this many masteries.</summary>
    public static bool IsUnlocked(int masteries) => Progress.IsUnlocked(masteries, Progress.UnlockMasteries, ModConfig.UnlockRow.Value);

    /// <summary>Formats a save stamp for the log as the date followed by the raw ticks.</summary>
    private static string AsDate(long? ticks)
    {
        if (!ticks.HasValue) return "none";
        // DateTime throws for ticks outside its range, such as a negative stamp. Then only the raw
        // number is logged.
        try { return new System.DateTime(ticks.Value).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + $" ({ticks.Value})"; }
        catch (System.Exception) { return ticks.Value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Loads the sixth tier's save, if it isn't loaded yet, and checks it against the game's save stamp.
    /// If the game isn't ready or the file can't be read, it tries again later.
    /// Returns whether our save is loaded.
    /// </summary>
    public static bool EnsureLoaded()
    {
        if (Current != null) return true;

        float now = UnityEngine.Time.unscaledTime;
        if (now < _nextTry) return false;
        // Every failure below waits 5 seconds before the next try. Only the "game not ready" case
        // shortens this to 1 second.
        _nextTry = now + ErrorSeconds;

        if (!GameUpgrades.IsReady)
        {
            _nextTry = now + WaitSeconds;
            ModLog.InfoOnce("arcane-wait", "ArcaneState: waiting for the game's save to load");
            return false;
        }

        ModLog.StepOnce("arcane-load", "ArcaneState: first load of " + SavePath);
        SaveData data;
        long gameStamp;
        try
        {
            data = SaveFile.Read(SavePath, out string? missing);
            // Each distinct note is logged once, since the message is part of the key.
            if (missing != null) ModLog.WarnOnce("arcane-load-note-" + missing, "ArcaneState: " + missing);
        }
        catch (System.Exception ex)
        {
            ModLog.WarnOnce("arcane-load-failed", $"ArcaneState: can't load the sixth tier yet ({ex.GetType().Name}: {ex.Message}); retrying.");
            return false;
        }

        try
        {
            gameStamp = GameUpgrades.SaveClearedTicks;
            if (!_firstLoadLogged)
            {
                _firstLoadLogged = true;
                ModLog.Info($"ArcaneState: game is initialised; save stamp {AsDate(gameStamp)}, gold {GameUpgrades.Gold}, {GameUpgrades.TotalBought} level(s) bought.");
            }
        }
        catch (System.Exception ex)
        {
            ModLog.WarnOnce("arcane-stamp-failed", $"ArcaneState: can't read the game's save stamp yet ({ex.GetType().Name}: {ex.Message}); retrying.");
            return false;
        }

        LoadResult outcome = LoadRules.Decide(Defs, data, gameStamp);
        foreach (string note in outcome.Notes) ModLog.WarnOnce("arcane-note-" + note, "ArcaneState: " + note);

        if (outcome.WasReset)
        {
            // A copy of the old save is kept before it is dropped. The gold does not come back.
            string label = data.GameSaveClearedTicks?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown";
            string backup = SavePath + ".reset-" + label;
            try { SaveFile.Write(backup, data); }
            catch (System.Exception ex)
            {
                ModLog.WarnOnce("arcane-reset-copy-" + label, $"ArcaneState: could not keep a copy of the old save at {backup} ({ex.GetType().Name}: {ex.Message}); retrying, the reset can't be undone without it.");
                // Without a backup, nothing is dropped. The load fails and is tried again, so a
                // reset never loses the old file unseen.
                return false;
            }
            var old = Progress.FromSave(Defs, data, out _, out _);
            ModLog.WarnOnce("arcane-reset-" + label, $"ArcaneState: the game's save was reset (our save was for {AsDate(data.GameSaveClearedTicks)}, the game's is now {AsDate(gameStamp)}); dropping {old.TotalLevels} sixth-tier level(s) / {old.TotalPaid} gold (no gold back: the reset took the gold too). Old file kept at {backup}.");
        }

        // This is checked before Current is set. Nothing loads while excess gold is owed and the
        // game can't save it.
        if (outcome.ExcessGold > 0 && !GameUpgrades.CanSaveGame)
        {
            ModLog.InfoOnce("arcane-excess-wait", "ArcaneState: waiting for the game to be able to save before refunding excess gold.");
            return false;
        }

        _gameStamp = outcome.StampToWrite;
        // Current must be set before Save, which writes Current. It is cleared again if the write
        // fails, so the tier stays off until a write works.
        Current = outcome.Progress;

        // Our save is written with the game's stamp before anything is shown.
        if (!Save())
        {
            Current = null;
            return false;
        }

        if (outcome.ExcessGold > 0)
        {
            try
            {
                ModLog.StepOnce("arcane-excess", "ArcaneState: refunding excess gold");
                GameUpgrades.Give(outcome.ExcessGold);
                if (GameUpgrades.SaveGame()) MarkDirty();
                ModLog.Info($"ArcaneState: refunded {outcome.ExcessGold} gold for levels above the max level.");
            }
            catch (System.Exception ex) { ModLog.Error($"ArcaneState: refunding {outcome.ExcessGold} gold for levels above the max level failed ({ex.GetType().Name}: {ex.Message}); add that gold back by hand."); }
        }

        ModLog.Info($"ArcaneState: loaded {outcome.Progress.TotalLevels} sixth-tier level(s), {outcome.Progress.TotalPaid} gold paid in total.");
        return true;
    }

    /// <summary>
    /// Called before buying or refunding. If the game's save stamp changed during this session,
    /// our save is dropped so it is loaded again.
    /// </summary>
    public static void CheckGameSave()
    {
        if (Current == null || !GameUpgrades.IsReady) return;

        long now;
        try { now = GameUpgrades.SaveClearedTicks; }
        catch (System.Exception) { return; } // the stamp can't be read, so it is left alone

        // A zero or negative stamp is ignored. The first real stamp is adopted when none is known
        // yet. After that, any different stamp drops our save.
        if (now <= 0) return;   // no stamp yet
        if (_gameStamp == null) { _gameStamp = now; return; }
        if (now != _gameStamp) { ModLog.Warn("ArcaneState: the game's save changed during the session; reloading the sixth tier."); Discard(); }
    }

    // ----- saving --------------------------------------------------------------------

    public static void MarkDirty()
    {
        _dirty = true;
        _dirtyFrame = UnityEngine.Time.frameCount;
        _dirtySince = UnityEngine.Time.unscaledTime;
    }

    /// <summary>
    /// Writes our save a couple of frames and half a second after it was marked dirty.
    /// While writing fails, it tries again once a second.
    /// </summary>
    public static void FlushIfDirty()
    {
        if (!_dirty) return;
        // Wait two frames and half a second after the change.
        if (UnityEngine.Time.frameCount < _dirtyFrame + 2 || UnityEngine.Time.unscaledTime < _dirtySince + 0.5f) return;
        if (_flushFailed && UnityEngine.Time.unscaledTime < _nextFlush) return;
        // With nothing loaded there is nothing to write, so the pending write is dropped.
        if (Current == null) { _dirty = false; return; }
        if (Save())
        {
            _dirty = false;
            _flushFailed = false;
        }
        else if (!_flushFailed)
        {
            _flushFailed = true;
            ModLog.Warn("ArcaneState: the delayed save failed; retrying every second until it works.");
        }
        // Retry no faster than once a second
        if (_dirty) _nextFlush = UnityEngine.Time.unscaledTime + 1f;
    }

    public static bool Save()
    {
        if (Current == null) return false;
        try
        {
            var data = Current.ToSave();
            // Remember which game save this belongs to.
            data.GameSaveClearedTicks = _gameStamp;
            SaveFile.Write(SavePath, data);
            // A direct Save also clears a pending delayed write, because the file is now current.
            _dirty = false;
            _saveFailing = false;
            return true;
        }
        catch (System.Exception ex)
        {
            // An error is logged once per run of failures. A successful write resets this.
            if (!_saveFailing) { _saveFailing = true; ModLog.Error($"ArcaneState: could not write {SavePath}: {ex.GetType().Name}: {ex.Message}"); }
            return false;
        }
    }

    public static void Discard()
    {
        Current = null;
        // Setting _nextTry to zero makes the next EnsureLoaded try at once, without waiting out
        // the retry delay.
        _nextTry = 0;
    }

    private static float _nextTry;
    private static long? _gameStamp;
    private static bool _firstLoadLogged;
    private static bool _dirty, _flushFailed, _saveFailing;
    private static int _dirtyFrame;
    private static float _dirtySince;
    private static float _nextFlush;

    /// <summary>The sixth tier's enchantments.</summary>
    public static readonly IReadOnlyList<EnchantmentDef> Defs = Catalog.Build(Catalog.DefaultMaxLevel);
}
