/*
 * Adds a potion-belt indicator to the player's health bar: a slot with a bottle icon left of the
 * bar, an amber marker line at the potion threshold, and a hue-shifted copy of the bar's fill over
 * the health above that threshold. Update runs with a time value and hides these pieces while no
 * belt is active. Otherwise it finds the health display and builds the pieces, retrying at most
 * once a second, and it stops for good if building throws. OnStored and OnDrunk start a short
 * scale pop on the slot and play sounds taken from the game's health pickup sound player. Recolour
 * makes the tinted sprites, and the next Build destroys them.
 */
using System;
using UnityEngine;
using Core = SpellBrigadeArcane.Core;

namespace SpellBrigadeArcane.Game;

internal static class BeltHud
{
    private static readonly Color Amber = new(1f, 0.85f, 0.35f, 1f);
    /// <summary>
    /// The pop starts at scale 1.5 and falls linearly back to 1 over this many seconds.
    /// </summary>
    private const float PopSeconds = 0.35f;
    /// <summary>
    /// This is a fraction of the hue circle, about 23 degrees.
    /// </summary>
    private const float HueShift = 0.065f;

    private static PlayerHealthDisplay? _display;
    private static UnityEngine.UI.Slider? _bar;
    /// <summary>
    /// _safeEnd is a copy of the bar's right-corner cap, placed inside the safe zone.
    /// </summary>
    private static GameObject? _slot, _safeEnd;
    private static UnityEngine.UI.Image? _bottle;
    private static RectTransform? _marker, _fill, _safe;
    /// <summary>
    /// _popUntil is set from Time.unscaledTime but compared with Update's now, so both must run on
    /// the same clock for the pop to show.
    /// </summary>
    private static float _nextFind, _popUntil;
    /// <summary>
    /// Once a Build throws, this stays set and Update returns at once from then on.
    /// </summary>
    private static bool _failed;
    private static FMODUnity.EventReference _storeSound, _drinkSound;
    private static bool _haveSounds;
    /// <summary>
    /// These are textures and sprites made by Recolour, kept so the next Build can destroy them
    /// before making new ones.
    /// </summary>
    private static readonly List<UnityEngine.Object> _recoloured = new();

    public static void Update(float now)
    {
        if (_failed) return;
        // Pieces that were already built are only hidden here, so they can be reused when the belt
        // comes back.
        if (MissionBonuses.Identity == null || !MissionBonuses.PotionBeltActive)
        {
            if (_slot != null) _slot.SetActive(false);
            if (_marker != null) _marker.gameObject.SetActive(false);
            if (_safe != null) _safe.gameObject.SetActive(false);
            return;
        }
        // Unity's == reports destroyed objects as null, so a health display that was torn down
        // also leads to a rebuild.
        if (_slot == null || _bar == null || _marker == null)
        {
            if (now < _nextFind) return;
            _nextFind = now + 1f;
            try
            {
                // A false result means the display isn't there yet; the next try comes a second
                // later.
                if (!Build()) return;
            }
            catch (Exception e)
            {
                _failed = true;
                ModLog.Error($"BeltHud: could not add the potion slot; Potion Belt still works without it: {e}");
                return;
            }
        }
        bool filled = PotionBeltRunner.HasPotion;
        _slot!.SetActive(true);
        _bottle!.gameObject.SetActive(filled);
        // Example: right after a store the scale is 1.5, halfway through it is 1.25, and once
        // _popUntil has passed it is 1.
        float pop = now < _popUntil ? 1f + 0.5f * (_popUntil - now) / PopSeconds : 1f;
        _slot.transform.localScale = new Vector3(pop, pop, 1f);

        float span = _bar!.maxValue - _bar.minValue;
        // The threshold is a fraction of the maximum, mapped onto the slider's range. With min 50,
        // max 250 and a threshold of 0.4, the result is (100 − 50) / 200 = 0.25. A zero span falls
        // back to the raw threshold.
        float safeNorm = span > 0
            ? Mathf.Clamp01((Core.PotionBelt.DefaultThreshold * _bar.maxValue - _bar.minValue) / span)
            : Core.PotionBelt.DefaultThreshold;
        float normalized = _bar.normalizedValue;
        // The layout below puts low values on the left along x, so only a left-to-right bar gets
        // the marker and the zone.
        bool rising = _bar.direction == UnityEngine.UI.Slider.Direction.LeftToRight;
        _marker!.gameObject.SetActive(filled && rising);
        // The orange zone shows only while the current fill is past the threshold, so it covers
        // just the health a potion would keep.
        bool safe = filled && rising && _safe != null && _fill != null && normalized > safeNorm;
        if (_safe != null) _safe.gameObject.SetActive(safe);
        if (!filled || !rising || _fill == null) return;

        // The line stands where the potion would act.
        float end = _fill.offsetMax.x;
        // The marker sits at the threshold on x and takes the fill's vertical anchors. It is 4
        // units wide and centred on the fill's right offset, so it lines up with the fill's own
        // inset.
        _marker.anchorMin = new Vector2(safeNorm, _fill.anchorMin.y);
        _marker.anchorMax = new Vector2(safeNorm, _fill.anchorMax.y);
        _marker.offsetMin = new Vector2(end - 2f, _fill.offsetMin.y);
        _marker.offsetMax = new Vector2(end + 2f, _fill.offsetMax.y);
        if (!safe) return;
        // The zone's anchors run from the threshold to the current value. Both x offsets equal the
        // fill's right offset, so its edges match the fill's.
        _safe!.anchorMin = new Vector2(safeNorm, _fill.anchorMin.y);
        _safe.anchorMax = new Vector2(normalized, _fill.anchorMax.y);
        _safe.offsetMin = new Vector2(end, _fill.offsetMin.y);
        _safe.offsetMax = new Vector2(end, _fill.offsetMax.y);
        // The end cap follows whether the game's own right corner is showing.
        if (_safeEnd != null && _display != null && _display.rightCorner != null)
            _safeEnd.SetActive(_display.rightCorner.activeSelf);
    }

    public static void OnStored(Vector3 position)
    {
        _popUntil = Time.unscaledTime + PopSeconds;
        try
        {
            // The sounds are looked up on the first store. If no player is found, the lookup runs
            // again on the next store and nothing plays.
            if (!_haveSounds)
            {
                ModLog.StepOnce("belt-sounds", "BeltHud: first read of the potion's sounds");
                HealthPickupSoundPlayer? player = UnityEngine.Object.FindObjectOfType(
                        Il2CppInterop.Runtime.Il2CppType.Of<HealthPickupSoundPlayer>())
                    ?.TryCast<HealthPickupSoundPlayer>();
                if (player != null)
                {
                    // The pickup player's spawn sound is used for storing and its pickup sound for
                    // drinking.
                    _storeSound = player.spawnSound;
                    _drinkSound = player.pickupSound;
                    _haveSounds = true;
                }
            }
            if (_haveSounds) FMODUnity.RuntimeManager.PlayOneShot(_storeSound, position);
        }
        catch (Exception e)
        {
            ModLog.WarnOnce("belt-store-sound", "BeltHud: no sound for storing a potion: " + e.Message);
        }
    }

    public static void OnDrunk(Vector3 position)
    {
        _popUntil = Time.unscaledTime + PopSeconds;
        try
        {
            // Nothing plays until OnStored has found the sounds.
            if (_haveSounds) FMODUnity.RuntimeManager.PlayOneShot(_drinkSound, position);
        }
        catch (Exception e)
        {
            ModLog.WarnOnce("belt-drink-sound", "BeltHud: no sound for drinking the potion: " + e.Message);
        }
    }

    /// <summary>
    /// Returns false while the display or its bar can't be found. A missing built-in icon throws,
    /// and Update catches that and turns the HUD off.
    /// </summary>
    private static bool Build()
    {
        ModLog.StepOnce("belt-hud-find", "BeltHud: first FindObjectOfType PlayerHealthDisplay");
        _display = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<PlayerHealthDisplay>())
            ?.TryCast<PlayerHealthDisplay>();
        if (_display == null) return false;
        _bar = _display.bar;
        RectTransform? bar = _bar == null ? null : _bar.transform.TryCast<RectTransform>();
        if (bar == null) return false;

        ModLog.Step("BeltHud: building the potion slot, marker and safe zone");
        foreach (UnityEngine.Object old in _recoloured) UnityEngine.Object.Destroy(old);
        _recoloured.Clear();
        // Example: a 20-high bar gives 25, raised to the 32 minimum; a 40-high bar gives 50.
        float slotSize = Mathf.Max(bar.rect.height * 1.25f, 32f);
        _slot = NewChild("ARC_PotionSlot", bar);
        RectTransform rt = _slot.GetComponent<RectTransform>();
        // With anchors at the bar's left middle and the pivot on the slot's right edge, the slot
        // sits outside the bar, 14% of its own size further left.
        rt.anchorMin = new Vector2(0f, 0.5f);
        rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(1f, 0.5f);
        rt.anchoredPosition = new Vector2(-slotSize * 0.14f, 0f);
        rt.sizeDelta = new Vector2(slotSize, slotSize);
        UnityEngine.UI.Image frame = _slot.AddComponent<UnityEngine.UI.Image>();
        frame.sprite = IconSprites.Named("belt_slot.png")
            ?? throw new InvalidOperationException("belt_slot.png is not built in");
        frame.raycastTarget = false;

        GameObject bottleObj = NewChild("Bottle", rt);
        Stretch(bottleObj.GetComponent<RectTransform>());
        _bottle = bottleObj.AddComponent<UnityEngine.UI.Image>();
        _bottle.sprite = IconSprites.Named("belt_bottle.png")
            ?? throw new InvalidOperationException("belt_bottle.png is not built in");
        _bottle.raycastTarget = false;

        _fill = _bar.fillRect;
        // The zone and the marker are parented to the fill's parent so they share the fill's
        // coordinate space.
        RectTransform? barRect = _fill == null ? null : _fill.parent.TryCast<RectTransform>();
        var fillImage = _fill == null ? null : _fill.GetComponent<UnityEngine.UI.Image>();
        if (_fill != null && barRect != null && fillImage != null)
        {
            GameObject safeObj = NewChild("ARC_PotionSafe", barRect);
            _safe = safeObj.GetComponent<RectTransform>();
            // Putting the zone right after the fill draws it over the fill but under later
            // siblings.
            _safe.SetSiblingIndex(_fill.GetSiblingIndex() + 1);
            Copy(fillImage, safeObj.AddComponent<UnityEngine.UI.Image>());

            // The end of the bar caps the orange zone.
            RectTransform? capRect = _display.rightCorner == null ? null : _display.rightCorner.transform.TryCast<RectTransform>();
            var capImage = _display.rightCorner == null ? null : _display.rightCorner.GetComponent<UnityEngine.UI.Image>();
            if (capRect != null && capImage != null)
            {
                _safeEnd = NewChild("End", _safe);
                RectTransform endRect = _safeEnd.GetComponent<RectTransform>();
                endRect.anchorMin = capRect.anchorMin;
                endRect.anchorMax = capRect.anchorMax;
                endRect.pivot = capRect.pivot;
                endRect.offsetMin = capRect.offsetMin;
                endRect.offsetMax = capRect.offsetMax;
                Copy(capImage, _safeEnd.AddComponent<UnityEngine.UI.Image>());
            }
        }
        else
            ModLog.Warn("BeltHud: the health bar has no fill to copy; no orange zone.");

        // Without a fill parent, the marker goes on the bar itself.
        GameObject marker = NewChild("ARC_PotionMarker", barRect ?? bar);
        _marker = marker.GetComponent<RectTransform>();
        UnityEngine.UI.Image line = marker.AddComponent<UnityEngine.UI.Image>();
        line.color = Amber;
        line.raycastTarget = false;
        ModLog.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"BeltHud: built on {Ui.Path(bar)} (bar {bar.rect.width:0}x{bar.rect.height:0}, slot {slotSize:0}, " +
                    $"orange zone {(_safe != null ? "on" : "off")}, end piece {(_safeEnd != null ? "on" : "off")})."));
        return true;
    }

    /// <summary>
    /// If recolouring works, the new sprite keeps the source tint. Otherwise the original sprite
    /// gets a yellow tint with the source's alpha.
    /// </summary>
    private static void Copy(UnityEngine.UI.Image source, UnityEngine.UI.Image target)
    {
        target.type = source.type;
        target.preserveAspect = source.preserveAspect;
        target.material = source.material;
        target.raycastTarget = false;
        Sprite? recoloured = source.sprite == null ? null : Recolour(source.sprite);
        if (recoloured != null)
        {
            target.sprite = recoloured;
            target.color = source.color;
        }
        else
        {
            target.sprite = source.sprite;
            target.color = new Color(1f, 0.9f, 0.3f, source.color.a);
        }
    }

    // Turns an image's hue a little round.
    private static Sprite? Recolour(Sprite sprite)
    {
        // The active render texture is saved so finally can restore it, whatever happens.
        RenderTexture? source = null;
        RenderTexture? previous = RenderTexture.active;
        try
        {
            ModLog.StepOnce("belt-recolour", "BeltHud: first sprite recolour");
            Texture2D? original = sprite.texture;
            Rect rect = sprite.rect;
            int w = Mathf.RoundToInt(rect.width);
            int h = Mathf.RoundToInt(rect.height);
            // Blitting into a temporary render texture lets the pixels be read back even from a
            // texture that isn't CPU-readable. ReadPixels then copies only the sprite's rect out
            // of its atlas.
            source = RenderTexture.GetTemporary(original.width, original.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(original, source);
            RenderTexture.active = source;
            var read = new Texture2D(w, h, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
            // Hue wraps around: 0.97 + 0.065 = 1.035 becomes 0.035. Alpha is carried over
            // unchanged.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = read.GetPixel(x, y);
                    Color.RGBToHSV(c, out float hue, out float sat, out float val);
                    Color shifted = Color.HSVToRGB(Mathf.Repeat(hue + HueShift, 1f), sat, val);
                    shifted.a = c.a;
                    read.SetPixel(x, y, shifted);
                }
            read.Apply();
            read.wrapMode = TextureWrapMode.Clamp;
            read.filterMode = original.filterMode;
            // HideAndDontSave keeps the texture from being saved or freed by unused-asset
            // unloading, so the next Build destroys it and its sprite.
            read.hideFlags = HideFlags.HideAndDontSave;
            // The same pixels per unit and border keep sliced images scaling as before. The new
            // texture holds only the sprite's rect, so its rect starts at zero.
            Sprite? made = Sprite.Create(read, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f),
                sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect, sprite.border);
            made.name = "ARC_" + sprite.name;
            made.hideFlags = HideFlags.HideAndDontSave;
            _recoloured.Add(read);
            _recoloured.Add(made);
            return made;
        }
        catch (Exception e)
        {
            ModLog.WarnOnce("belt-recolour-failed", "BeltHud: could not recolour '" + sprite.name + "': " + e.Message);
            return null;
        }
        finally
        {
            // Restoring the previous target and releasing the temporary texture happen on both
            // success and failure.
            RenderTexture.active = previous;
            if (source != null) RenderTexture.ReleaseTemporary(source);
        }
    }

    private static GameObject NewChild(string name, RectTransform parent)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        // Passing false keeps local values, so the anchors and offsets set afterwards apply in the
        // parent's space.
        rt.SetParent(parent, false);
        return go;
    }

    private static void Stretch(RectTransform rect)
    {
        // Fills the parent exactly, so the bottle covers the whole slot frame.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
