using System;
using SpellBrigadeArcane.Core;
using UnityEngine;
using Core = SpellBrigadeArcane.Core;

namespace SpellBrigadeArcane.Game;

/// <summary>
/// Alchemy's Potion Belt (its Mastery, level 6). A Health Potion picked up at full Health is held in
/// the HUD instead of used, and drunk once the wizard's Health drops below 30%.
///
/// The ordering lives in Core.PotionBelt. Two of the game's events make up a pickup, raised in
/// this order by whoever is AT THE POTION (a potion can be picked off the ground by a
/// direction ray or an area of effect, not only by walking over it):
///   1. OnHealthPotionCollected(args): args.WasHealthFullOnCollection says whether the
///      wizard who picked it up was at full Health.
///   2. HealthPickUpEvents.OnPickUp(data): the healing itself, which the game only applies
///      where data.PickedUpByClientId is the local client, so taking the potion is ours.
/// </summary>
internal static class PotionBeltRunner
{
    /// <summary>
    /// Health is checked ten times a second while a potion is stored.
    /// </summary>
    const float Interval = 0.1f;

    static readonly PotionBelt Belt = new(PotionBelt.DefaultThreshold, 1);

    static Il2CppSystem.Action<Il2Cpp.HealthPotionCollectedEventArgs>? _onCollected;
    static Il2CppSystem.Action<Il2Cpp.HealthPickUpEventData>? _onPickUp;
    static IntPtr _collectedOn, _pickUpOn;

    static bool? _pendingFull;
    static int _pendingFrame = -1;

    static int _beltFor;
    static float _next, _subscribeAt;

    public static bool HasPotion => Belt.Stored > 0;

    public static void Tick(float now)
    {
        if (now < _next) return;
        _next = now + Interval;

        var identity = MissionBonuses.Identity;
        if (identity == null || !MissionBonuses.PotionBeltActive)
        {
            // Anything stored is dropped when the mission ends or the belt is off; nothing carries
            // over.
            if (Belt.Stored > 0) ModLog.Info("PotionBelt: mission over, the stored potion is gone.");
            Belt.Clear();
            _beltFor = 0;
            return;
        }

        if (now >= _subscribeAt)
        {
            // The subscription is retried every five seconds while the belt is active.
            _subscribeAt = now + 5f; // retry if the event isn't there yet or was reallocated
            try { EnsureSubscribed(); }
            catch (Exception e) { ModLog.ErrorThrottled("potion-subscribe", e, now); }
        }

        var id = identity.GetInstanceID();
        // This compares instance IDs, so a new wizard object starts with an empty belt.
        if (id != _beltFor) { Belt.Clear(); _beltFor = id; } // a new wizard, nothing stored

        if (Belt.Stored == 0) return;

        ModLog.StepOnce("belt-health", "PotionBelt: first health read");
        var health = PlayerAccess.Health(identity);
        // Healing is given only to an owned, spawned, living health container.
        if (health == null || !health.IsOwner || !health.IsSpawned ||
            health.DepletionState != Il2Cpp.HealthDepletionState.NotDepleted) return;

        var current = health.CurrentHealth;
        var max = health.MaxHealth;
        // A null result means the wizard doesn't need the potion yet.
        var give = Belt.TryDrink(current, max);
        if (give == null) return;

        ModLog.Step("PotionBelt: drinking the stored potion");
        health.AddHealthFromPlayer(give.Value, health.OwnerClientId);
        BeltHud.OnDrunk(health.transform.position);
        ModLog.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"PotionBelt: drank the stored potion at " +
            $"{current:0}/{max:0} Health (+{give.Value:0})."));
    }

    /// <summary>
    /// Adds our listeners to the game's two pickup events, once per event instance: a reallocated
    /// event has a new pointer and is joined again, and none is joined twice.
    /// </summary>
    static void EnsureSubscribed()
    {
        var collected = Il2Cpp.LocalEvents.OnHealthPotionCollected;
        if (collected != null && collected.Pointer != _collectedOn)
        {
            _onCollected ??= Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Il2Cpp.HealthPotionCollectedEventArgs>>(
                (Action<Il2Cpp.HealthPotionCollectedEventArgs>)OnCollected);
            collected.OnAction = Il2CppSystem.Delegate.Combine(collected.OnAction, _onCollected)
                .Cast<Il2CppSystem.Action<Il2Cpp.HealthPotionCollectedEventArgs>>();
            _collectedOn = collected.Pointer;
            ModLog.Step("PotionBelt: listening to OnHealthPotionCollected");
        }

        var pickUp = Il2Cpp.HealthPickUpEvents.OnPickUp;
        if (pickUp != null && pickUp.Pointer != _pickUpOn)
        {
            _onPickUp ??= Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Il2Cpp.HealthPickUpEventData>>(
                (Action<Il2Cpp.HealthPickUpEventData>)OnPickUp);
            pickUp.OnAction = Il2CppSystem.Delegate.Combine(pickUp.OnAction, _onPickUp)
                .Cast<Il2CppSystem.Action<Il2Cpp.HealthPickUpEventData>>();
            _pickUpOn = pickUp.Pointer;
            ModLog.Step("PotionBelt: listening to HealthPickUpEvents.OnPickUp");
        }
    }

    /// <summary>Step 1. Arms step 2 for this frame only, so a pickup nobody finishes can't linger.</summary>
    static void OnCollected(Il2Cpp.HealthPotionCollectedEventArgs args)
    {
        try
        {
            ModLog.StepOnce("belt-collected", "PotionBelt: first OnHealthPotionCollected");
            _pendingFull = args?.WasHealthFullOnCollection; // null if native args were unbound
            // The frame stamp ties step 1 to a step 2 in the same frame.
            _pendingFrame = Time.frameCount;
        }
        catch (Exception e) { ModLog.ErrorThrottled("potion-collected", e, Time.unscaledTime); }
    }

    /// <summary>Step 2. Same frame as step 1 or the pickup is dropped, not matched with a later one.</summary>
    static void OnPickUp(Il2Cpp.HealthPickUpEventData data)
    {
        try
        {
            ModLog.StepOnce("belt-pickup", "PotionBelt: first OnPickUp");
            var full = _pendingFull;
            var frame = _pendingFrame;
            // Both are cleared before any check, so one collected event arms at most one pickup.
            _pendingFull = null;
            _pendingFrame = -1;

            if (full == null || frame != Time.frameCount || data == null) return;

            var identity = MissionBonuses.Identity;
            if (identity == null || !MissionBonuses.PotionBeltActive ||
                data.PickedUpByClientId != identity.OwnerClientId) return;

            if (Belt.OnPotionCollected(full.Value, data.AmountOfHealth))
            {
                ModLog.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"PotionBelt: stored a Health Potion " +
                    $"(+{data.AmountOfHealth:0} Health) picked up at full Health."));
                var player = identity.currentGameplayPlayer;
                BeltHud.OnStored(player == null ? Vector3.zero : player.transform.position);
            }
        }
        catch (Exception e) { ModLog.ErrorThrottled("potion-pickup", e, Time.unscaledTime); }
    }
}
