/*
 * Builds a text report on the enchant shop's buttons and saves sprite textures as PNGs beside it,
 * all under Folder. Tick is meant to be called repeatedly with the current time. It finds the
 * shop's UpgradeBuyerUI at most once every two seconds, keeps it, and times each opening of its
 * menu. Once the menu has been open long enough and the game's upgrades are ready, Report gathers
 * the lines through DescribeButton, Describe and DumpTexture. The DumpedTextures set is shared
 * across all reports, so a texture name is written at most once per run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace SpellBrigadeArcane.Game;

// Writes a report on the enchant shop's buttons: the sprites on each of their images, where each image sits, the
// canvas-group alphas and the animator that drives the button. A report is written a moment after the shop menu
// opens, at most once per opening and at most three times in all. The first report also lists every enchantment's
// icon and glow and saves every texture behind them and the buttons as a PNG beside the reports.
internal static class ArtDump
{
    private const float OpenDelay = 1.5f; // give the animator time to settle on its current state
    private const int MaxReports = 3;

    /// <summary>
    /// Game time before which no new scene search for the shop is made.
    /// </summary>
    private static float _nextFind;
    private static UpgradeBuyerUI? _buyer;
    /// <summary>
    /// -1 means the menu has not been seen open since it last closed.
    /// </summary>
    private static float _openSince = -1f;
    private static bool _reportedThisOpen;
    private static int _reports;

    public static string Folder => Path.Combine(BepInEx.Paths.BepInExRootPath, "SpellBrigadeArcane-art");

    public static void Tick(float now)
    {
        // After the last report, Tick returns at once and does not even search the scene.
        if (_reports >= MaxReports) return;

        if (_buyer == null)
        {
            if (now < _nextFind) return;
            _nextFind = now + 2f; // FindObjectOfType walks the scene; don't ask every frame
            // The true argument includes inactive objects, so a hidden shop is found too. The
            // results come back as base objects and must be cast.
            foreach (var found in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<UpgradeBuyerUI>(), true))
            {
                _buyer = found?.TryCast<UpgradeBuyerUI>();
                if (_buyer != null) break;
            }
            if (_buyer == null) return;
        }

        // Closing the menu resets the timer and flag, so the next opening can produce another
        // report.
        if (!_buyer.IsOpen) { _openSince = -1f; _reportedThisOpen = false; return; }

        if (_openSince < 0f) _openSince = now;
        // Example: the menu opens at now=10, so the report comes on the first tick at 11.5 or
        // later when GameUpgrades.IsReady holds. Until then the check repeats each tick while the
        // menu stays open.
        if (_reportedThisOpen || now - _openSince < OpenDelay || !GameUpgrades.IsReady) return;

        // These are set before Report runs, so a report that throws still counts and is not
        // retried during this opening.
        _reportedThisOpen = true;
        _reports++;
        ModLog.Step($"ArtDump: report {_reports}");
        Report(_buyer, _reports);
    }

    // Names of the textures already saved, so each is written once.
    private static readonly HashSet<string> DumpedTextures = new();

    private static void Report(UpgradeBuyerUI buyer, int number)
    {
        Directory.CreateDirectory(Folder);

        var lines = new List<string> { $"Art dump {number}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}" };

        // Picks the first Mastered button and the first other button in tier order, skipping null
        // tiers and buttons.
        UpgradeButton? mastered = null, unowned = null;
        foreach (var tier in buyer.tiers)
        {
            if (tier == null) continue;
            foreach (var button in tier.upgradeButtons)
            {
                if (button == null) continue;
                if (button.maxLevelAchieved) mastered ??= button;
                else unowned ??= button;
            }
        }

        // The first report lists every enchantment's icon and glow sprites and saves their textures.
        if (number == 1)
        {
            lines.Add("");
            lines.Add("== Enchantment sprites (rects in texture pixels, origin bottom-left)");
            foreach (UpgradeIdentifier id in Enum.GetValues(typeof(UpgradeIdentifier)))
            {
                // Safe turns an exception from Configuration into null, which is reported as "no
                // configuration".
                var configuration = Safe(() => GameUpgrades.Configuration(id));
                if (configuration == null)
                {
                    lines.Add($"{id}: no configuration");
                    continue;
                }
                lines.Add($"{id}: icon {Describe(configuration.Icon)}");
                lines.Add($"{id}: glow {Describe(configuration.Glow)}");
                DumpTexture(configuration.Icon, lines);
                DumpTexture(configuration.Glow, lines);
            }
        }

        // Textures are saved only in the first report, and DumpTexture still skips names already
        // saved.
        if (mastered != null) DescribeButton("game button, Mastered", mastered, lines, dumpTextures: number == 1);
        if (unowned != null) DescribeButton("game button, not Mastered", unowned, lines, dumpTextures: number == 1);

        // Our own column of buttons, next to the game's tiers.
        var ours = buyer.tiers[buyer.tiers.Count - 1]?.transform.parent?.Find(ArcaneColumn.ColumnName);
        if (ours != null)
        {
            foreach (var button in ours.GetComponentsInChildren<UpgradeButton>(true))
                DescribeButton("our button " + button.gameObject.name, button, lines, dumpTextures: false);
        }
        else lines.Add("our column: not found");

        var path = Path.Combine(Folder, $"report{number}.txt");
        // A rerun in the same folder overwrites the report with the same number.
        File.WriteAllLines(path, lines);
        ModLog.Info($"ArtDump: wrote {path} ({DumpedTextures.Count} texture(s) so far)");
    }

    private static void DescribeButton(string label, UpgradeButton button, List<string> lines, bool dumpTextures)
    {
        lines.Add("");
        lines.Add($"== {label}: {Ui.Path(button.transform)}");
        // Safe and ?? print "null" both when a reference is missing and when reading it throws.
        lines.Add($"  canAfford={button.canAfford} maxLevelAchieved={button.maxLevelAchieved} config={Safe(() => button.configuration?.name) ?? "null"}");
        lines.Add($"  iconImage={Safe(() => Ui.Path(button.iconImage.transform)) ?? "null"} iconGlow={Safe(() => Ui.Path(button.iconGlow.transform)) ?? "null"}");

        var animator = button.Animator;
        if (animator != null)
        {
            // The int hash and float time are boxed through Safe<object> to fit its class
            // constraint. A failed read interpolates as an empty string.
            lines.Add($"  animator enabled={animator.isActiveAndEnabled} controller={Safe(() => animator.runtimeAnimatorController?.name) ?? "null"} " +
                $"state={Safe<object>(() => animator.GetCurrentAnimatorStateInfo(0).fullPathHash)} t={Safe<object>(() => animator.GetCurrentAnimatorStateInfo(0).normalizedTime)}");
            foreach (var parameter in animator.parameters)
            {
                // Trigger parameters have no readable value, so they show only as "(trigger)".
                string value = parameter.type switch
                {
                    AnimatorControllerParameterType.Bool => animator.GetBool(parameter.nameHash).ToString(),
                    AnimatorControllerParameterType.Int => animator.GetInteger(parameter.nameHash).ToString(),
                    AnimatorControllerParameterType.Float => animator.GetFloat(parameter.nameHash).ToString("0.###"),
                    _ => "(trigger)",
                };
                lines.Add($"  param {parameter.name} ({parameter.type}) = {value}");
            }
        }

        foreach (var group in button.GetComponentsInChildren<CanvasGroup>(true))
            lines.Add($"  canvasGroup {Rel(button, group.transform)} alpha={group.alpha:0.###}");

        foreach (var image in button.GetComponentsInChildren<Image>(true))
        {
            var rect = image.rectTransform;
            // Roles are matched by native pointer, not by the managed wrapper. A missing iconImage
            // or iconGlow gives a null pointer that matches no image.
            var role = image.Pointer == button.iconImage?.Pointer ? " [iconImage]"
                : image.Pointer == button.iconGlow?.Pointer ? " [iconGlow]" : "";
            lines.Add($"  image {Rel(button, image.transform)}{role}: active={image.gameObject.activeInHierarchy} enabled={image.enabled} " +
                $"color={Color(image.color)} canvasAlpha={Safe<object>(() => image.canvasRenderer.GetAlpha())} size={rect.rect.width:0.#}x{rect.rect.height:0.#} " +
                $"pos=({rect.anchoredPosition.x:0.#},{rect.anchoredPosition.y:0.#}) scale={rect.localScale.x:0.###} type={image.type} " +
                $"preserveAspect={image.preserveAspect} material={Safe(() => image.material?.name) ?? "null"} sprite {Describe(image.sprite)}");
            if (dumpTextures) DumpTexture(image.sprite, lines);
        }
    }

    // The transform's path below the button, "." for the button itself.
    private static string Rel(UpgradeButton button, Transform transform)
    {
        var parts = new List<string>();
        // Walks up until the button's transform. Example: Button/Frame/Icon gives "Frame/Icon". A
        // transform outside the button gives its whole path to the root.
        for (var cur = transform; cur != null && cur != button.transform; cur = cur.parent) parts.Add(cur.gameObject.name);
        parts.Reverse();
        return parts.Count == 0 ? "." : string.Join("/", parts);
    }

    private static string Describe(Sprite? sprite)
    {
        if (sprite == null) return "null";
        var texture = sprite.texture;
        // A null texture leaves its name and size blank. textureRect is read through Safe and
        // shown as "n/a" when Unity refuses it, as it does for tightly packed sprites.
        return $"'{sprite.name}' tex='{texture?.name}' {texture?.width}x{texture?.height} rect={RectText(sprite.rect)} textureRect={Safe(() => RectText(sprite.textureRect)) ?? "n/a"} " +
            $"pivot=({sprite.pivot.x:0.#},{sprite.pivot.y:0.#}) ppu={sprite.pixelsPerUnit:0.#} packed={sprite.packed} " +
            $"border=({sprite.border.x:0},{sprite.border.y:0},{sprite.border.z:0},{sprite.border.w:0})";
    }

    private static string RectText(Rect r) => $"({r.x:0.#},{r.y:0.#} {r.width:0.#}x{r.height:0.#})";
    private static string Color(Color c) => $"({c.r:0.###},{c.g:0.###},{c.b:0.###},{c.a:0.###})";

    // Saves the sprite's whole texture as a PNG, once per texture name. The texture is copied through a temporary
    // render texture, so textures that cannot be read directly are saved too.
    internal static void DumpTexture(Sprite? sprite, List<string> lines)
    {
        var texture = sprite?.texture;
        if (texture == null) return;

        // Unnamed textures fall back to their instance ID. Characters not allowed in file names
        // become '_', so two names that differ only in such characters are saved once.
        var name = string.IsNullOrEmpty(texture.name) ? $"texture_{texture.GetInstanceID()}" : texture.name;
        foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
        // The name is claimed before the save, so a texture whose save failed is not tried again.
        if (!DumpedTextures.Add(name)) return;

        // The active render texture is put back in finally, so the game's rendering target is left
        // as it was.
        var previous = RenderTexture.active;
        RenderTexture? temporary = null;
        Texture2D? readable = null;
        try
        {
            temporary = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Blit copies on the GPU, which works even when the source texture's pixels cannot be
            // read on the CPU.
            Graphics.Blit(texture, temporary);
            RenderTexture.active = temporary;

            readable = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            readable.Apply();

            var bytes = ImageConversion.EncodeToPNG(readable);
            // The encoded bytes are copied element by element into a plain byte[] for
            // File.WriteAllBytes.
            var data = new byte[bytes.Length];
            for (int i = 0; i < data.Length; i++) data[i] = bytes[i];
            File.WriteAllBytes(Path.Combine(Folder, name + ".png"), data);
        }
        catch (Exception e)
        {
            // Failures are written into the report instead of ending it, and the remaining
            // textures are still tried.
            lines.Add($"  ! texture {name} not saved: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            RenderTexture.active = previous;
            if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            if (readable != null) UnityEngine.Object.Destroy(readable);
        }
    }

    /// <summary>
    /// Any exception from the getter becomes null, so one unreadable property does not stop the
    /// report.
    /// </summary>
    private static T? Safe<T>(Func<T?> getter) where T : class { try { return getter(); } catch { return null; } }
}
