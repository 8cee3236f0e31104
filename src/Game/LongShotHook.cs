using HarmonyLib;
using UnityEngine;
using Core = SpellBrigadeArcane.Core;

namespace SpellBrigadeArcane.Game;

/// <summary>
/// Long Shot (Reach's Mastery): the one patch the mod makes to the game's code, a prefix on the
/// game's damage method that raises the local wizard's hits by distance (Core.LongShot).
///
/// The patch is tried once per session, the first time the Mastery is on with [General] LongShot
/// enabled, and only after NativeCode says the method's native code is its own; a refusal is logged
/// with its reason and the game's code is left alone.
/// </summary>
internal static class LongShotHook
{
    const string Label = "EnemyHealth.TakeDamage";

    static bool _tried;
    static bool _patched;
    /// <summary>
    /// Set when Update threw; the prefix passes damage through unchanged until Update next completes.
    /// </summary>
    static bool _paused;

    public static void Update()
    {
        if (!_tried && ModConfig.LongShot.Value && MissionBonuses.LongShotActive) TryPatch();
        _paused = false;
    }

    public static void Pause() => _paused = true;

    static void TryPatch()
    {
        // Marked first, so a patch that throws is not tried again every frame.
        _tried = true;
        ModLog.Step("LongShotHook: asking NativeCode about " + Label);
        var method = AccessTools.Method(typeof(EnemyHealth), nameof(EnemyHealth.TakeDamage));
        if (method == null)
        {
            ModLog.Warn($"LongShotHook: the game has no {Label}; Long Shot gives no bonus this session.");
            return;
        }
        if (!NativeCode.CanPatch(method, Label, out string why))
        {
            ModLog.Warn($"LongShotHook: NativeCode refused to patch {Label} ({why}); the game's code is left alone and Long Shot gives no bonus this session.");
            return;
        }
        Plugin.Harmony.Patch(method, prefix: new HarmonyMethod(typeof(LongShotHook), nameof(Prefix)));
        _patched = true;
        ModLog.Info($"LongShotHook: patched {Label} ({why}).");
    }

    /// <summary>Scales a hit of the local wizard's by its distance to the enemy; any other hit passes unchanged.</summary>
    static void Prefix(EnemyHealth __instance, ref float damage, GameplayPlayerIdentity attacker)
    {
        if (!_patched || _paused || !ModConfig.LongShot.Value || !MissionBonuses.LongShotActive) return;
        var wizard = MissionBonuses.Identity;
        if (wizard == null || attacker == null || attacker.Pointer != wizard.Pointer) return;
        var body = wizard.currentGameplayPlayer;
        if (body == null) return;
        damage = Core.LongShot.Apply(damage, Vector3.Distance(body.transform.position, __instance.transform.position));
    }
}
