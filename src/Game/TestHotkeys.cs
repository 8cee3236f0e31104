using Il2CppInterop.Runtime;
using SpellBrigadeArcane.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpellBrigadeArcane.Game;

// Debug-only controls, there to prove effects that no player can trigger on demand (an offer needs
// someone else to level up). Each one is a guarded step, so a bad target can only fail the mod, not
// crash the game. They work alongside the menu: F8/F9 are taken by it, these are Ctrl+6/7/8/9.
internal static class TestHotkeys
{
    /// <summary>
    /// Picked in turn through _next, wrapping around after the last one.
    /// </summary>
    private static readonly ElementType[] Elements =
    {
        ElementType.Fire, ElementType.Ice, ElementType.Acid, ElementType.Lightning, ElementType.Dark,
    };

    private static bool _keyboardRead;
    private static int _next;

    public static void Update()
    {
        if (!ModConfig.TestHotkeys.Value)
        {
            return;
        }

        // Logged once only, on the first frame the option is on.
        if (!_keyboardRead)
        {
            _keyboardRead = true;
            ModLog.Step("TestHotkeys: first Keyboard.current read");
        }

        var keyboard = Keyboard.current;
        // Either Ctrl key counts, and nothing happens without one.
        if (keyboard == null || (!keyboard.leftCtrlKey.isPressed && !keyboard.rightCtrlKey.isPressed))
        {
            return;
        }

        // One action per frame at most; if several digits are pressed together, 8 wins, then 9, 7
        // and 6.
        if (keyboard.digit8Key.wasPressedThisFrame)
        {
            Infuse();
        }
        else if (keyboard.digit9Key.wasPressedThisFrame)
        {
            SpawnPotion();
        }
        else if (keyboard.digit7Key.wasPressedThisFrame)
        {
            HudDump.Write();
        }
        else if (keyboard.digit6Key.wasPressedThisFrame)
        {
            DumpSpells();
        }
    }

    // Ctrl+8: infuses a spell that has no element yet with the next element in the list, or failing
    // that a spell whose base element differs from it. Through the game's own call.
    private static void Infuse()
    {
        var stats = MissionBonuses.Identity?.stats;
        if (stats == null)
        {
            ModLog.Info("TestHotkeys: Ctrl+8 only works in a mission, a moment after it starts.");
            return;
        }

        // _next only advances after a successful infusion, so a failed attempt retries the same
        // element.
        var element = Elements[_next % Elements.Length];
        var spells = stats.GetEquippedSpells();
        SpellType? target = null;
        // First choice is a spell with no element at all.
        for (var i = 0; i < spells.Count && target == null; i++)
        {
            if (stats.GetElement(spells[i]) == ElementType.None)
            {
                target = spells[i];
            }
        }

        for (var i = 0; i < spells.Count && target == null; i++)
        {
            var current = stats.GetElement(spells[i]);
            // Only an exact base element name matches, so a spell whose element is not one of the
            // plain bases is never picked here.
            if (current != element && Prism.BaseElements.Contains(current.ToString()))
            {
                target = spells[i];
            }
        }

        if (target == null)
        {
            ModLog.Info("TestHotkeys: no spell can take another infusion.");
            return;
        }

        ModLog.Step($"TestHotkeys: Ctrl+8 infusing {target} with {element}");
        var manager = NetworkSingleton<ImprovementsManager>.Instance;
        if (manager == null)
        {
            // Thrown rather than logged so the guarded step reports it as a failure.
            throw new InvalidOperationException("the game's ImprovementsManager is missing");
        }

        manager.AddSpellInfusion(target.Value, element);
        _next++;
        ModLog.Info($"TestHotkeys: infused {target} with {element}.");
    }

    // Ctrl+9: drops a Health Potion next to the wizard, through the game's own PickupSpawner.
    private static void SpawnPotion()
    {
        var body = MissionBonuses.Identity?.currentGameplayPlayer;
        if (body == null)
        {
            ModLog.Info("TestHotkeys: Ctrl+9 only works in a mission, while your wizard is up.");
            return;
        }

        var spawner = NetworkSingleton<PickupSpawner>.Instance;
        // Only the server may spawn pickups, so clients are turned away.
        if (spawner == null || !spawner.IsServer)
        {
            ModLog.Info("TestHotkeys: Ctrl+9 only works when you host (or play solo).");
            return;
        }

        // Three units along world x from the wizard.
        var where = body.transform.position + new Vector3(3f, 0, 0);
        ModLog.Step("TestHotkeys: Ctrl+9 spawning a Health Potion");
        spawner.SpawnPickup(where, Quaternion.identity, spawner.HealthPickupPrefab);
        ModLog.Info("TestHotkeys: dropped a Health Potion next to you.");
    }

    // Ctrl+6: writes every spell's base stats to spells.txt.
    private static void DumpSpells()
    {
        ModLog.Step("TestHotkeys: Ctrl+6 dumping the spells' base stats");
        var all = SpellConfigurationRepository.Get();
        var lines = new List<string>();
        for (var i = 0; i < all.Count; i++)
        {
            var spell = all[i];
            if (spell == null)
            {
                continue;
            }

            var stats = new List<string>();
            var baseStats = spell.Stats;
            for (var j = 0; baseStats != null && j < baseStats.Count; j++)
            {
                var stat = baseStats[j];
                if (stat != null)
                {
                    // Invariant culture keeps '.' as the decimal point; up to three decimals, e.g.
                    // 1.5 prints "1.5".
                    stats.Add(FormattableString.Invariant($"{stat.Stat}={stat.Value:0.###}"));
                }
            }

            lines.Add($"{spell.SpellType}: {string.Join(" ", stats)}");
        }

        // CreateDirectory does nothing if the folder exists; WriteAllLines replaces any earlier
        // spells.txt.
        Directory.CreateDirectory(ArtDump.Folder);
        var path = Path.Combine(ArtDump.Folder, "spells.txt");
        File.WriteAllLines(path, lines);
        ModLog.Info($"TestHotkeys: wrote {lines.Count} spell(s) to {path}");
    }
}
