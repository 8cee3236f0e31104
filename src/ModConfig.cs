/*
 * Binds the mod's six settings in the BepInEx config file, one under General and five under Debug,
 * and exposes the entries for other code to read. Init has to run before any entry is read,
 * because until then every property is null. Plugin.Load calls it before adding ArcaneRunner,
 * whose Update reads DumpArt and Scan every frame.
 */
using BepInEx.Configuration;

namespace SpellBrigadeArcane;

internal static class ModConfig
{
    public static ConfigEntry<bool> LongShot { get; private set; }
    public static ConfigEntry<bool> Scan { get; private set; }
    public static ConfigEntry<bool> UnlockRow { get; private set; }
    public static ConfigEntry<bool> DumpArt { get; private set; }
    public static ConfigEntry<string> TestLevelOverride { get; private set; }
    public static ConfigEntry<bool> TestHotkeys { get; private set; }

    public static void Init(ConfigFile config)
    {
        // Long Shot defaults to on, while every boolean Debug entry defaults to off.
        LongShot = config.Bind("General", "LongShot", true,
            "Long Shot (Reach's Mastery) changes the game's damage code with one small patch. Turn this off if a game update "
            + "makes it misbehave; the rest of the mod keeps working.");
        Scan = config.Bind("Debug", "Scan", false,
            "Write BepInEx/SpellBrigadeArcane-scan.txt (the previous one is kept as ...-scan.prev.txt): the Enchantments "
            + "screen (scanned up to 3 times per session, each time it opens), the enchantments you hover, and your wizard's "
            + "stats (once per mission, max 5). Read-only development aid.");
        UnlockRow = config.Bind("Debug", "UnlockRow", false,
            "Open the sixth tier without the 12 Masteries it normally needs (for testing). Buying spends real gold; "
            + "middle-click a sixth-tier enchantment (or use the game's Refund All) to get it back.");
        DumpArt = config.Bind("Debug", "DumpArt", false,
            "Write the game's enchantment icons and how the Enchantments screen draws them to BepInEx/SpellBrigadeArcane-art/ (each time "
            + "the screen has been open 1.5 s, max 3 times per session). Read-only development aid.");
        // The key written to the file is TestLevels, which differs from the property name; editing
        // the config means using the key.
        TestLevelOverride = config.Bind("Debug", "TestLevels", "",
            "Test aid: missions use these levels instead of the ones you bought, e.g. \"Volley=6, Alchemy=6\" (6 = with its "
            + "Mastery). Costs no gold and changes no save. Leave empty to play normally.");
        TestHotkeys = config.Bind("Debug", "TestHotkeys", false,
            "Test aid: in a mission, Ctrl+8 infuses one of your Spells with the next element (Fire, Ice, Acid, Lightning, "
            + "Dark in turn), without the choice screen; Ctrl+9 drops a Health Potion next to you (host or solo).");
    }
}
