using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeArcane.Game;

// Ctrl+7: a report, like ArtDump's, of the HUD the Potion Belt draws on: the game's health display and
// its bar, and the mod's slot, bottle, marker and orange zone, each with whether it is shown, where it
// sits and what it draws. The sprites' textures are saved as PNGs beside the report.
internal static class HudDump
{
    private static readonly string[] Ours = { "ARC_PotionSlot", "Bottle", "ARC_PotionMarker", "ARC_PotionSafe" };

    public static void Write()
    {
        ModLog.Step("HudDump: Ctrl+7 HUD report");
        var display = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<PlayerHealthDisplay>())?.TryCast<PlayerHealthDisplay>();
        if (display == null)
        {
            ModLog.Info("HudDump: no health display yet; Ctrl+7 works in a mission.");
            return;
        }

        Directory.CreateDirectory(ArtDump.Folder);
        var lines = new List<string> { $"HUD report, {DateTime.Now:yyyy-MM-dd HH:mm:ss}" };
        Describe("health display", display.transform, lines);
        var bar = display.bar;
        if (bar != null)
        {
            lines.Add(FormattableString.Invariant($"  value {bar.value:0.#} in {bar.minValue:0.#}..{bar.maxValue:0.#} ({bar.normalizedValue:0.###}), direction {bar.direction}"));
            Describe("bar", bar.transform, lines);
            if (bar.fillRect != null) Describe("bar fill", bar.fillRect, lines);
        }

        // Looked up by name under the display, inactive ones included, since the belt hides them
        // between missions.
        var all = display.GetComponentsInChildren<Transform>(true);
        foreach (string name in Ours)
        {
            var found = all.FirstOrDefault(t => t.gameObject.name == name);
            if (found != null) Describe(name, found, lines);
            else lines.Add($"{name}: not built");
        }

        var path = Path.Combine(ArtDump.Folder, "hud.txt");
        File.WriteAllLines(path, lines);
        ModLog.Info($"HudDump: wrote {path}");
    }

    private static void Describe(string label, Transform transform, List<string> lines)
    {
        lines.Add("");
        lines.Add($"== {label}: {Ui.Path(transform)} active={transform.gameObject.activeInHierarchy}");
        var rect = transform.TryCast<RectTransform>();
        if (rect != null)
        {
            lines.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"  anchors ({rect.anchorMin.x:0.###},{rect.anchorMin.y:0.###})-({rect.anchorMax.x:0.###},{rect.anchorMax.y:0.###}) " +
                $"offsets ({rect.offsetMin.x:0.#},{rect.offsetMin.y:0.#})-({rect.offsetMax.x:0.#},{rect.offsetMax.y:0.#}) " +
                $"pivot ({rect.pivot.x:0.##},{rect.pivot.y:0.##}) size {rect.rect.width:0.#}x{rect.rect.height:0.#} scale {rect.localScale.x:0.###}"));
        }
        var image = transform.GetComponent<Image>();
        if (image == null) return;
        var c = image.color;
        lines.Add(FormattableString.Invariant(
            $"  image enabled={image.enabled} sprite '{(image.sprite == null ? "null" : image.sprite.name)}' colour ({c.r:0.###},{c.g:0.###},{c.b:0.###},{c.a:0.###})"));
        ArtDump.DumpTexture(image.sprite, lines);
    }
}
