// The host example: does BepInEx's part (paths, finding the plugin by its [BepInPlugin], Load, a frame
// loop that updates every live component) and plays the stand-in game from typed commands, one a line
// on standard input. See README.md for the commands.
//
//   dotnet run --project examples/Host -- GAMEFOLDER
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2Cpp;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/Host -- GAMEFOLDER");
    // Exit code 2 marks wrong usage; the host returns 0 on quit and at end of input.
    return 2;
}

string folder = Path.GetFullPath(args[0]);
Paths.BepInExRootPath = Path.Combine(folder, "BepInEx");
// ConfigPath is derived from BepInExRootPath, so this call has to come after the assignment above.
Directory.CreateDirectory(Paths.ConfigPath);
// Keys presses controls on this same Keyboard object, so it must exist before any command runs.
Keyboard.current = new Keyboard();
GameSession.Start(Path.Combine(folder, "game-save.json"));

// The loader's part: the plugin is found by its attribute in its assembly, created and loaded.
Assembly assembly = Assembly.Load("SpellBrigadeArcane");
// First throws if no type both derives from BasePlugin and carries the attribute; that happens
// outside the command loop's catch, so the host stops.
Type pluginType = assembly.GetTypes().First(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
var plugin = (BasePlugin)Activator.CreateInstance(pluginType)!;
plugin.Load();

// Caches each behaviour type's method lookup by name; a type without the method is stored as null,
// so the reflection search runs only once per type and name.
var methods = new Dictionary<(Type, string), MethodInfo?>();

string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    try
    {
        if (words[0] == "quit")
        {
            // OnApplicationQuit reaches only behaviours that are active and enabled, through the
            // same filter CallOnAll uses for Update.
            CallOnAll("OnApplicationQuit");
            return 0;
        }
        Run(words);
    }
    catch (Exception ex) when (ex is ArgumentException or FormatException or InvalidOperationException)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}
// End of input without quit: the game is gone without OnApplicationQuit, like a killed game.
return 0;

void Run(string[] w)
{
    UpgradeBuyerUI buyer = GameSession.Buyer;
    switch (w[0])
    {
        // Seconds become 60 frames each, rounded: "wait 0.5" runs 30 frames, and "wait 0.01" gives
        // 0.6, which rounds to 1 frame.
        case "wait": Frames((int)Math.Round(Number(w, 1) * 60)); break;
        case "open": buyer.Open(); break;
        case "close": buyer.Close(); break;
        case "hover": ButtonAt(w).OnPointerEnter(); break;
        case "click": ButtonAt(w).OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Left }); break;
        case "middle": ButtonAt(w).OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Middle }); break;
        case "refundall":
            if (!buyer.IsOpen) throw new InvalidOperationException("the Enchantments screen is closed");
            // Invokes the refund button's click handler directly, so the open check above stands
            // in for the screen being visible.
            buyer.refundButton.onClick();
            break;
        case "show": Show(); break;
        case "mission": GameSession.StartMission(); break;
        case "endmission": GameSession.EndMission(); break;
        case "stats": Stats(); break;
        // Wizard() is called only for its throw, so a potion cannot be picked up outside a
        // mission.
        case "potion": Wizard(); GameSession.PickUpPotion(); break;
        case "hurt": Wizard().currentGameplayPlayer.HealthContainer.TakeDamage(Number(w, 1)); break;
        case "keys": Keys(w.Length > 1 ? w[1] : throw new ArgumentException("keys needs a chord, e.g. ctrl+8")); break;
        case "clearsave": LocalPlayer.Instance.ClearSave(); break;
        default: throw new ArgumentException($"unknown command '{w[0]}'");
    }
}

// Rejects a missing, unparsable or negative argument with ArgumentException. It parses with the
// invariant culture, so "1.5" works regardless of the machine's locale.
float Number(string[] w, int index) =>
    w.Length > index && float.TryParse(w[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float n) && n >= 0
        ? n : throw new ArgumentException($"{w[0]} needs a number");

// One frame: the clock moves, every live and enabled behaviour's Update runs, destroyed objects go.
void Frames(int count)
{
    for (int i = 0; i < count; i++)
    {
        UnityEngine.Time.frameCount++;
        UnityEngine.Time.unscaledTime += 1f / 60f;
        CallOnAll("Update");
        UnityEngine.Object.EndFrame();
    }
}

void CallOnAll(string name)
{
    // Iterates a copy of the found objects, so behaviours that create or destroy objects during
    // this pass do not change which objects it visits.
    foreach (var found in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<MonoBehaviour>()).ToArray())
    {
        var behaviour = (MonoBehaviour)found;
        var key = (behaviour.GetType(), name);
        // Only a parameterless instance method matches (Type.EmptyTypes). A behaviour whose method
        // takes arguments gets a cached null and is skipped.
        if (!methods.TryGetValue(key, out MethodInfo? call))
            methods[key] = call = key.Item1.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes);
        // As in Unity, an exception in one behaviour is printed and the frame goes on.
        try { if (call != null && behaviour.isActiveAndEnabled) call.Invoke(behaviour, null); }
        catch (TargetInvocationException ex) { Console.WriteLine($"exception in {key.Item1.Name}.{name}: {ex.InnerException}"); }
    }
}

// Holds a chord such as ctrl+8 for one frame.
void Keys(string chord)
{
    Keyboard k = Keyboard.current;
    var held = new List<KeyControl>();
    foreach (string key in chord.ToLowerInvariant().Split('+'))
        held.Add(key switch
        {
            "ctrl" => k.leftCtrlKey,
            "6" => k.digit6Key,
            "7" => k.digit7Key,
            "8" => k.digit8Key,
            "9" => k.digit9Key,
            _ => throw new ArgumentException($"unknown key '{key}'"),
        });
    // Both flags are set for exactly one frame and then cleared, so code checking
    // wasPressedThisFrame sees the chord once: "keys ctrl+8" gives one press of left Ctrl plus 8.
    foreach (KeyControl key in held) key.isPressed = key.wasPressedThisFrame = true;
    Frames(1);
    foreach (KeyControl key in held) key.isPressed = key.wasPressedThisFrame = false;
}

// The screen's columns as drawn, left to right: the game's five tiers and any column beside them.
List<UpgradeButton[]> Columns() =>
    Enumerable.Range(0, GameSession.Buyer.tiers[0].transform.parent.childCount)
        .Select(i => GameSession.Buyer.tiers[0].transform.parent.GetChild(i).GetComponentsInChildren<UpgradeButton>(true))
        .Where(buttons => buttons.Length > 0).ToList();

UpgradeButton ButtonAt(string[] w)
{
    if (!GameSession.Buyer.IsOpen) throw new InvalidOperationException("the Enchantments screen is closed");
    // Both numbers are truncated to whole numbers, so "click 2.9 1" addresses tier 2, row 1.
    int tier = (int)Number(w, 1), row = (int)Number(w, 2);
    List<UpgradeButton[]> columns = Columns();
    // Tier and row are 1-based. The tier limit is the number of drawn columns, so a column beside
    // the five tiers can be addressed as tier 6.
    if (tier < 1 || tier > columns.Count || row < 1 || row > columns[tier - 1].Length)
        throw new ArgumentException($"no button at tier {tier}, row {row} ({columns.Count} tiers on screen)");
    return columns[tier - 1][row - 1];
}

GameplayPlayerIdentity Wizard() => GameSession.Wizard ?? throw new InvalidOperationException("no mission is running");

string Active(GameObject go) => go.activeInHierarchy ? "shown" : "hidden";

void Show()
{
    UpgradeBuyerUI buyer = GameSession.Buyer;
    Console.WriteLine($"Gold: {LocalPlayer.Instance.GetGold()}");
    Console.WriteLine($"Enchantments screen: {(buyer.IsOpen ? "open" : "closed")}");
    List<UpgradeButton[]> columns = Columns();
    for (int t = 0; t < columns.Count; t++)
        Console.WriteLine($"Tier {t + 1}: " + string.Join(" | ", columns[t].Select(b =>
            $"{b.iconImage.sprite?.name} {b.level}/{b.maxLevel} {(b.canAfford ? "affordable" : "too expensive")}{(b.lockReasons.Count > 0 ? " locked" : "")}")));

    UpgradeDetailsUI d = buyer.upgradeDetailsUI;
    // The details panel is printed only after something has filled its name text, for example
    // after a hover.
    if (d.nameText.text.Length > 0)
    {
        Console.WriteLine($"Details: {d.nameText.text} | {d.titleLevelText.text}");
        Console.WriteLine("  " + d.descriptionStringLocalizer.GetComponent<TMP_Text>().text.Replace("\n", "\n  "));
        foreach (StatUpgradeUIElement row in d.statUpgradeUIElements.Where(r => r.gameObject.activeSelf))
            Console.WriteLine($"  {row.statName.text}: {row.currentValues[0].text}" + (row.currentToNextStatPanel.activeSelf ? $" -> {row.nextValue.text}" : ""));
        Console.WriteLine(FormattableString.Invariant($"  Mastery: {d.finalUpgradeDescription.text} (opacity {d.finalUpgradeDescription.color.a:0.##})"));
        // A price drawn with a green channel below 0.5 is reported as unaffordable. The last part
        // shows whether the price's parent row is visible.
        Console.WriteLine($"  Price: {d.costText.text} ({(d.costText.color.g < 0.5f ? "can't afford" : "can afford")}, {Active(d.costText.transform.parent.gameObject)})");
    }

    if (GameSession.Wizard is { } wizard)
    {
        PlayerHealthContainer health = wizard.currentGameplayPlayer.HealthContainer;
        Console.WriteLine(FormattableString.Invariant($"Health: {health.CurrentHealth:0.#}/{health.MaxHealth:0.#}"));
        // The null-forgiving lookup assumes a running mission, which always builds exactly one
        // health display. Only pieces named "Bottle" or starting with "ARC_" are listed.
        foreach (Transform piece in UnityEngine.Object.FindObjectOfType(Il2CppType.Of<PlayerHealthDisplay>())!.Cast<PlayerHealthDisplay>()
                     .GetComponentsInChildren<Transform>(true).Where(t => t.gameObject.name.StartsWith("ARC_") || t.gameObject.name == "Bottle"))
        {
            var rect = (RectTransform)piece;
            Image? image = piece.GetComponent<Image>();
            Console.WriteLine(FormattableString.Invariant(
                $"HUD {piece.gameObject.name}: {Active(piece.gameObject)}, sprite {image?.sprite?.name ?? "none"}, anchors x {rect.anchorMin.x:0.###}..{rect.anchorMax.x:0.###}"));
        }
    }
}

void Stats()
{
    // Wizard() throws when no mission is running, so "stats" fails with an error message instead
    // of printing nothing.
    PlayerStats stats = Wizard().stats;
    foreach (Stat stat in stats.characterStats)
        Console.WriteLine(FormattableString.Invariant($"Character {stat.StatType} = {stat.GetValue():0.###} (base {stat.BaseValue:0.###}, {stat.StatCalculationType})"));
    foreach (SpellType spell in stats.GetEquippedSpells())
        Console.WriteLine($"Spell {spell} [{stats.GetElement(spell)}]: " + string.Join(", ",
            stats.attributeForSpells[spell].Stats.Select(s => FormattableString.Invariant($"{s.StatType} {s.GetValue():0.###}"))));
}
