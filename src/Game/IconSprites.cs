using UnityEngine;

namespace SpellBrigadeArcane.Game;

/// <summary>
/// Sprites of the PNGs built into the plug-in as embedded resources (src/Resources), each loaded
/// once and kept for the session.
/// </summary>
internal static class IconSprites
{
    private static readonly Dictionary<string, Sprite> Loaded = new();

    /// <summary>The sprite of a built-in PNG, or null when the plug-in has no resource of that name.</summary>
    public static Sprite? Named(string fileName)
    {
        if (Loaded.TryGetValue(fileName, out Sprite kept) && kept != null) return kept;

        using Stream? stream = typeof(IconSprites).Assembly.GetManifestResourceStream(fileName);
        if (stream == null) return null;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);

        ModLog.StepOnce("icon-" + fileName, "IconSprites: loading " + fileName);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, bytes.ToArray()))
        {
            ModLog.WarnOnce("icon-bad-" + fileName, $"IconSprites: {fileName} is not a readable PNG.");
            return null;
        }
        // HideAndDontSave keeps the texture and sprite from being freed by unused-asset unloading.
        texture.name = Path.GetFileNameWithoutExtension(fileName);
        texture.hideFlags = HideFlags.HideAndDontSave;
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        sprite.name = Path.GetFileNameWithoutExtension(fileName);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        Loaded[fileName] = sprite;
        return sprite;
    }
}
