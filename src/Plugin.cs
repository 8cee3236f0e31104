/*
 * Loads the mod under BepInEx and adds an ArcaneRunner component whose Update ticks each game
 * system once per frame. Load starts the log first so every later step is recorded, then binds the
 * config before the runner exists. OnApplicationQuit writes the clean-exit step that ModLog reads
 * on the next start to tell a clean exit from a killed game.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using SpellBrigadeArcane.Game;
using UnityEngine;

namespace SpellBrigadeArcane;

/// <summary>
/// A MonoBehaviour that ticks the mod's parts every frame.
/// </summary>
public class ArcaneRunner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates injected components through this pointer constructor.
    /// </summary>
    public ArcaneRunner(IntPtr ptr) : base(ptr) { }

    public void Update()
    {
        // Unscaled time keeps the error throttle counting while the game's time scale is zero.
        float now = Time.unscaledTime;

        // Each system has its own try/catch, so one throwing does not stop the rest this frame.
        // Errors under the same key are logged at most once every 10 seconds.
        try { ArcaneShop.Tick(now); }
        catch (Exception ex) { ModLog.ErrorThrottled("arcane-shop", ex, now); }

        try { MissionBonuses.Tick(now); }
        catch (Exception ex) { ModLog.ErrorThrottled("mission-bonuses", ex, now); }

        try { PotionBeltRunner.Tick(now); }
        catch (Exception ex) { ModLog.ErrorThrottled("potion-belt", ex, now); }

        try { LongShotHook.Update(); }
        catch (Exception ex) { LongShotHook.Pause(); ModLog.ErrorThrottled("long-shot-update", ex, now); }

        try { BeltHud.Update(now); }
        catch (Exception ex) { ModLog.ErrorThrottled("belt-hud", ex, now); }

        try { TestHotkeys.Update(); }
        catch (Exception ex) { ModLog.ErrorThrottled("test-hotkeys", ex, now); }

        if (ModConfig.DumpArt.Value)
        {
            try { ArtDump.Tick(now); }
            catch (Exception ex) { ModLog.ErrorThrottled("art-dump", ex, now); }
        }

        // With Scan off the method returns here, so both scans are skipped.
        if (!ModConfig.Scan.Value) return;

        try { EnchantmentScan.Tick(now); }
        catch (Exception ex) { ModLog.ErrorThrottled("enchantment-scan", ex, now); }

        try { StatScan.Tick(now); }
        catch (Exception ex) { ModLog.ErrorThrottled("stat-scan", ex, now); }
    }

    public void OnApplicationQuit() => ModLog.Step(ModLog.CleanExit);
}

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.zalrifen.spellbrigadearcane";
    public const string Name = "SpellBrigadeArcane";
    public const string Version = "0.5.1";

    public static Harmony Harmony { get; private set; }

    public override void Load()
    {
        ModLog.Init(Log);
        Harmony = new Harmony(Guid);

        ModLog.Step("Load: config");
        ModConfig.Init(Config);

        ModLog.Step("Load: registering ArcaneRunner");
        AddComponent<ArcaneRunner>();

        ModLog.Step("Load: done");
        ModLog.Info($"{Name} {Version} loaded. Scan: {(ModConfig.Scan.Value ? "ON" : "off")}.");
    }
}
