/*
 * Runs the mod end to end through HostRun. Each test builds a host with a gold amount and,
 * optionally, masteries, curses, sixth-tier levels or config entries. It then feeds the host a
 * script of commands such as open, hover, click, mission, stats and quit, and checks the returned
 * console text, the log, the mod's own save and the game save. Every host is disposed through
 * using. Some tests run the same host twice, so the second launch sees what the first left on
 * disk. In hover and click, the first number picks tier 6 and the second picks the slot in that
 * row.
 */
using Xunit;

namespace SpellBrigadeArcane.Tests;

/// <summary>
/// One test for each job in ../shared/JOBS.md, each started from the host example with its own game folder.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Level 6 of each of these four enchantments, in the name=level form that Arcane and
    /// TestLevels take; the mission tests check the stat each one adds.
    /// </summary>
    private const string AllSix = "Volley=6,Reach=6,Attunement=6,Alchemy=6";
    /// <summary>
    /// Eleven game masteries at level 6, written as game-save JSON entries; the lock line asks for
    /// twelve, so these leave the sixth tier one short and locked.
    /// </summary>
    private const string ElevenMasteries = "\"Vitality\": 6, \"Swiftness\": 6, \"Focus\": 6, \"Fortune\": 6, \"Volley\": 6, \"Sharpness\": 6, "
        + "\"Magnetism\": 6, \"Regeneration\": 6, \"IceMasteryTower\": 6, \"FireMasteryTower\": 6, \"Haste\": 6";

    [Fact]
    public void Load_BindsEveryEntryAndReportsAnUncleanExit()
    {
        // The first launch only has to load the mod so that its config file and log exist.
        using var host = new HostRun().Game(0);
        host.Run("wait 1");
        // Every config entry must be written with its default on first load, including the empty
        // TestLevels.
        string cfg = File.ReadAllText(host.ConfigPath);
        foreach (string entry in new[] { "LongShot = true", "Scan = false", "UnlockRow = false", "DumpArt = false", "TestLevels = ", "TestHotkeys = false" })
            Assert.Contains(entry, cfg);
        Assert.StartsWith("SpellBrigadeArcane 0.5.1 log, started ", host.Log);

        // The previous run had no quit command, so this launch must notice the missing clean-exit
        // step and keep that run's log as the prev copy.
        host.Run("quit");
        Assert.Contains("Previous session did not exit cleanly; its last step was: ", host.Log);
        Assert.True(File.Exists(Path.Combine(host.BepInEx, "SpellBrigadeArcane.prev.log")));
    }

    [Fact]
    public void SixthTier_ShowsLevelLockAndAffordability()
    {
        // Reach is saved at level 2, paid at 619 per level; in the show line it appears in the
        // second slot, under the icon_IceMasteryTower sprite.
        using var host = new HostRun().Game(5000).Arcane("Reach=2", 619);
        string output = host.Run("open", "wait 1", "show", "quit");
        Assert.Contains("Tier 6: icon_Volley 0/6 affordable | icon_IceMasteryTower 2/6 affordable | ", output);
    }

    [Fact]
    public void Hover_ShowsDetailsWithTheLockLine()
    {
        using var host = new HostRun().Game(300, ElevenMasteries).Arcane("Reach=5");
        // Splitting on the echoed show command puts the first show's output in shows[1] and the
        // second's in shows[2]; shows[0] is everything before.
        string[] shows = host.Run("open", "wait 1", "hover 6 1", "show", "hover 6 2", "show", "quit").Split("> show");
        Assert.Contains("Tier 6: icon_Volley 0/6 too expensive locked", shows[1]);
        // Eleven masteries leave the row one short of twelve, so the Volley details lead with the
        // lock line and the counts in bold.
        Assert.Contains("Details: Volley | LVL 0\n  Activate <b>12</b> Masteries to unlock this tier. You have <b>11</b>.", shows[1]);
        Assert.Contains("  Projectile Speed: +0% -> +6%\n  Mastery: Upgrade to LVL 5 to reveal", shows[1]);
        // 300 gold is below the 616 price, so the price line reports it can't be afforded.
        Assert.Contains("  Price: 616 (can't afford", shows[1]);
        Assert.Contains("Details: Reach | LVL 5", shows[2]);
        // Reach at level 5 reveals its mastery text, while Volley at level 0 only showed the hint
        // to upgrade to level 5.
        Assert.Contains("  Mastery: <b>Long Shot</b>: You deal up to <b>20% more Damage</b> the farther away an enemy is. (opacity 1)", shows[2]);
    }

    [Fact]
    public void Click_BuysALevel_SavesOursFirstThenTheGame()
    {
        using var host = new HostRun().Game(5000);
        string output = host.Run("open", "wait 1", "click 6 1", "show", "quit");
        // 5000 - 619 = 4381: the first Volley level costs 619, and the game save's gold drops by
        // exactly that.
        Assert.Contains("Gold: 4381", output);
        Assert.Contains("Tier 6: icon_Volley 1/6", output);
        // The mod's save keeps one price per bought level for each enchantment, and the refund
        // tests give back those same amounts.
        Assert.Contains("\"Volley\": [\n      619\n    ]", File.ReadAllText(host.SavePath));
        Assert.Contains("\"Gold\": 4381", host.GameSave);
        Assert.Contains("ArcaneShop: bought Volley level 1 for 619 gold; gold 5000 -> 4381", host.Log);
    }

    [Fact]
    public void Click_IsRefusedWithTheFailSound_WhenLockedMaxedOrTooExpensive()
    {
        using var host = new HostRun().Game(10).Arcane("Volley=6");
        // With 10 gold, Volley already at 6 is refused as Maxed and Reach as TooExpensive, and
        // gold stays at 10.
        string output = host.Run("open", "wait 1", "click 6 1", "click 6 2", "show", "quit");
        // Splitting on the sound event gives one more piece than there are matches, hence the
        // minus one: both refusals must play the fail sound.
        Assert.Equal(2, output.Split("FMOD: event:/UI/UpgradeFail").Length - 1);
        Assert.Contains("ArcaneShop: can't buy Volley: Maxed", host.Log);
        Assert.Contains("ArcaneShop: can't buy Reach: TooExpensive", host.Log);
        Assert.Contains("Gold: 10", output);
        // A maxed Volley still shows as affordable, so affordability and the max level are
        // reported separately.
        Assert.Contains("Tier 6: icon_Volley 6/6 affordable | icon_IceMasteryTower 0/6 too expensive", output);

        // A second host with eleven masteries checks the Locked reason, and that the game save's
        // gold is left untouched.
        using var locked = new HostRun().Game(5000, ElevenMasteries);
        Assert.Contains("FMOD: event:/UI/UpgradeFail", locked.Run("open", "wait 1", "click 6 1", "quit"));
        Assert.Contains("ArcaneShop: can't buy Volley: Locked", locked.Log);
        Assert.Contains("\"Gold\": 5000", locked.GameSave);
    }

    [Fact]
    public void MiddleClick_RefundsOneLevel()
    {
        // Two Volley levels paid at 619 each with no gold; one middle click gives back one level's
        // 619 and leaves a single price in the save.
        using var host = new HostRun().Game(0).Arcane("Volley=2", 619);
        string output = host.Run("open", "wait 1", "middle 6 1", "wait 2", "show", "quit");
        Assert.Contains("Gold: 619", output);
        Assert.Contains("Tier 6: icon_Volley 1/6", output);
        Assert.Contains("\"Volley\": [\n      619\n    ]", File.ReadAllText(host.SavePath));
    }

    [Fact]
    public void GameRefundAll_AlsoRefundsTheSixthTier()
    {
        using var host = new HostRun().Game(100, "\"Vitality\": 1").Arcane("Alchemy=1", 619);
        host.Run("open", "wait 1", "refundall", "wait 2", "quit");
        // The mod logs its own share of the refund, apart from what the game gives back for its
        // masteries.
        Assert.Contains("ArcaneShop: Refund All gave back 619 gold for 1 sixth-tier level(s)", host.Log);
        // Refunding empties the price list but keeps the enchantment's key.
        Assert.Contains("\"Alchemy\": []", File.ReadAllText(host.SavePath));
        // 100 it had, 50 the game gives back for Vitality's first level, 619 for the sixth tier's.
        Assert.Contains("\"Gold\": 769,", host.GameSave);
    }

    [Fact]
    public void SixthTierSave_IsKeptAcrossLaunches()
    {
        using var host = new HostRun().Game(5000);
        // Buying in one launch and only showing in the next proves that the level comes back from
        // disk.
        host.Run("open", "wait 1", "click 6 4", "quit");
        string output = host.Run("open", "wait 1", "show", "quit");
        // Taking the text after "Tier 6:" keeps the check to the sixth row.
        Assert.Contains("icon_PotionBelt 1/6", output.Split("Tier 6:")[1]);
    }

    [Fact]
    public void SixthTierSave_FallsBackToTheBackupAndRefundsLevelsAboveMax()
    {
        // Reach is saved at level 8, paid at 100 per level, and the game has no gold.
        using var host = new HostRun().Game(0).Arcane("Reach=8", 100);
        // The valid save becomes the backup, and the primary is replaced with text that isn't
        // JSON.
        File.Move(host.SavePath, host.SavePath + ".bak");
        File.WriteAllText(host.SavePath, "oops");
        string output = host.Run("open", "wait 2", "show", "quit");
        // The broken primary is kept under the .broken name with its content unchanged.
        Assert.Equal("oops", File.ReadAllText(host.SavePath + ".broken"));
        // 8 - 6 = 2 levels above the max, at 100 each, give the 200 gold refunded, and Reach is
        // cut to 6/6.
        Assert.Contains("ArcaneState: refunded 200 gold for levels above the max level.", host.Log);
        Assert.Contains("Gold: 200", output);
        Assert.Contains("icon_IceMasteryTower 6/6", output.Split("Tier 6:")[1]);
    }

    [Fact]
    public void SixthTierSave_FromAReplacedGameSave_IsKeptAsResetAndDropped()
    {
        // The third argument stamps the mod's save with a value one below HostRun.Stamp, which the
        // mod treats as a reset game save: it keeps a reset-* copy and drops the levels.
        using var host = new HostRun().Game(5000).Arcane("Volley=3", 100, HostRun.Stamp - 1);
        string output = host.Run("open", "wait 2", "show", "quit");
        // Exactly one reset copy must be written, whatever its suffix.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(host.SavePath)!, "save.json.reset-*"));
        Assert.Contains("ArcaneState: the game's save was reset", host.Log);
        Assert.Contains("Tier 6: icon_Volley 0/6", output);
    }

    [Fact]
    public void Mission_GivesTheBoughtLevelsToTheWizard()
    {
        using var host = new HostRun().Game(0).Arcane(AllSix);
        string output = host.Run("mission", "wait 6", "stats", "quit");
        Assert.Contains("Character Projectiles = 1 (base 0, Flat)", output);
        Assert.Contains("Character HealthPotionAmountMultiplier = 1.5 ", output);
        Assert.Contains("Character DropChance = 6.25 ", output);
        // Speed 15.6 and range 10.4 are 1.3 times the base 12 and 8 seen in the curse test, and
        // Projectiles rises from 0 to 1.
        Assert.Contains("Spell MagicMissile [None]: Damage 10, Speed 15.6, Range 10.4", output);
    }

    [Fact]
    public void Mission_UnderTheNoEnchantmentsCurse_GivesNothing()
    {
        // The DontEvenThink curse, passed as a JSON string in the game save, must cancel every
        // bought level, leaving the base figures.
        using var host = new HostRun().Game(0, curses: "\"DontEvenThink\"").Arcane(AllSix);
        string output = host.Run("mission", "wait 6", "stats", "quit");
        Assert.Contains("Character Projectiles = 0 (base 0, Flat)", output);
        Assert.Contains("Spell MagicMissile [None]: Damage 10, Speed 12, Range 8", output);
    }

    [Fact]
    public void Prism_GrowsWithEachNewElement()
    {
        using var host = new HostRun().Game(0).Arcane("Attunement=6").Config("[Debug]", "TestHotkeys = true");
        // TestHotkeys must be on for ctrl+8 to act; two presses bring in a new element, seen as
        // Boulder [Ice], before the second stats call.
        string output = host.Run("mission", "wait 6", "stats", "keys ctrl+8", "keys ctrl+8", "wait 6", "stats", "quit");
        string[] runs = output.Split("> stats");
        Assert.Contains("Character ElementStrengthMultiplier = 1.29 ", runs[1]);
        // The multiplier rises from 1.29 to 1.33 once the new element is added, and the log
        // records Prism's new bonus.
        Assert.Contains("Character ElementStrengthMultiplier = 1.33 ", runs[2]);
        Assert.Contains("Spell Boulder [Ice]", runs[2]);
        Assert.Contains("MissionBonuses: Prism is now +8% Elemental Damage", host.Log);
    }

    [Fact]
    public void PotionBelt_StoresAPotionAtFullHealthAndDrinksItLow()
    {
        using var host = new HostRun().Game(0).Arcane("Alchemy=6");
        // The potion command at full health stores the potion in the belt; hurt 80 drops Health to
        // 20/100, which makes the belt drink it: 20 + 30 = 50.
        string output = host.Run("mission", "wait 6", "potion", "wait 1", "show", "hurt 80", "wait 1", "show", "quit");
        string[] shows = output.Split("> show");
        Assert.Contains("Health: 100/100", shows[1]);
        Assert.Contains("HUD ARC_PotionSlot: shown, sprite belt_slot", shows[1]);
        Assert.Contains("HUD Bottle: shown, sprite belt_bottle", shows[1]);
        Assert.Contains("PotionBelt: drank the stored potion at 20/100 Health (+30).", host.Log);
        Assert.Contains("Health: 50/100", shows[2]);
        // Once the potion is drunk, the belt's bottle is hidden while the slot stays in the HUD.
        Assert.Contains("HUD Bottle: hidden", shows[2]);
    }

    [Fact]
    public void LongShot_AsksNativeCodeAndIsLeftOutWhenTurnedOff()
    {
        using var host = new HostRun().Game(0).Arcane("Reach=6");
        host.Run("mission", "wait 6", "quit");
        // The test host has no native code, so the hook's refusal is the expected outcome and is
        // logged with its reason.
        Assert.Contains("LongShotHook: NativeCode refused to patch EnemyHealth.TakeDamage (native code not found: ", host.Log);

        // The log holds only the latest launch, so with LongShot turned off it must contain no
        // hook line at all.
        host.Config("[General]", "LongShot = false").Run("mission", "wait 6", "quit");
        Assert.DoesNotContain("LongShotHook", host.Log);
    }

    [Fact]
    public void UnlockRow_OpensTheSixthTierWithoutTwelveMasteries()
    {
        // UnlockRow lifts the twelve-mastery lock, so the click that is otherwise refused as
        // Locked now buys a level.
        using var host = new HostRun().Game(5000, ElevenMasteries).Config("[Debug]", "UnlockRow = true");
        string output = host.Run("open", "wait 1", "click 6 1", "show", "quit");
        Assert.Contains("Tier 6: icon_Volley 1/6 affordable | icon_IceMasteryTower 0/6 affordable |", output);
    }

    [Fact]
    public void TestLevels_AreUsedInMissions_AndTyposReported()
    {
        // A bad TestLevels entry is logged and skipped, while the valid one still applies in the
        // mission.
        using var host = new HostRun().Game(0).Config("[Debug]", "TestLevels = Volley=6, Bogus=2");
        string output = host.Run("mission", "wait 6", "stats", "quit");
        Assert.Contains("'Bogus=2' is not <enchantment>=<level>", host.Log);
        Assert.Contains("Character Projectiles = 1 (base 0, Flat)", output);
        // Test levels must never reach the mod's save; a missing save file counts as passing.
        Assert.DoesNotContain("\"Volley\": [\n", File.Exists(host.SavePath) ? File.ReadAllText(host.SavePath) : "");
    }

    [Fact]
    public void TestHotkeys_InfuseDropAndWriteReports()
    {
        // Alchemy 6 from TestLevels gives the belt its slot, and the potion command fills it, so
        // the HUD report shows the bottle.
        using var host = new HostRun().Game(0).Config("[Debug]", "TestHotkeys = true", "TestLevels = Alchemy=6");
        string output = host.Run("mission", "wait 6", "potion", "keys ctrl+8", "keys ctrl+9", "keys ctrl+7", "keys ctrl+6", "stats", "quit");
        Assert.Contains("TestHotkeys: infused MagicMissile with Fire.", output);
        Assert.Contains("Game: HealthPotion dropped at ", output);
        // The hotkey reports go to the art folder: hud.txt describes the potion slot object and
        // its image, and spells.txt lists the spells.
        string hud = File.ReadAllText(Path.Combine(host.ArtFolder, "hud.txt"));
        Assert.Contains("== ARC_PotionSlot: Mission/HUD/PlayerHealthDisplay/HealthBar/ARC_PotionSlot active=True", hud);
        Assert.Contains("image enabled=True sprite 'belt_bottle'", hud);
        Assert.Contains("MagicMissile", File.ReadAllText(Path.Combine(host.ArtFolder, "spells.txt")));
    }

    [Fact]
    public void Scan_WritesTheScreenHighlightsAndStats()
    {
        using var host = new HostRun().Game(5000).Config("[Debug]", "Scan = true");
        // One scan file in the BepInEx folder collects the screen when it opens, the hovered entry
        // (slot 1 1 is Vitality) and the wizard's stats at mission start.
        host.Run("open", "wait 2", "hover 1 1", "wait 1", "close", "mission", "wait 6", "quit");
        string scan = File.ReadAllText(Path.Combine(host.BepInEx, "SpellBrigadeArcane-scan.txt"));
        Assert.Contains("== Enchantments screen (scan 1)", scan);
        Assert.Contains("== Highlighted Vitality", scan);
        Assert.Contains("== Wizard stats at mission start", scan);
    }

    [Fact]
    public void DumpArt_WritesTheReportAndIcons()
    {
        using var host = new HostRun().Game(5000).Config("[Debug]", "DumpArt = true");
        host.Run("open", "wait 2", "quit");
        // DumpArt writes a numbered report and one PNG per icon into the art folder.
        Assert.Contains("== Enchantment sprites", File.ReadAllText(Path.Combine(host.ArtFolder, "report1.txt")));
        Assert.True(File.Exists(Path.Combine(host.ArtFolder, "icon_Volley.png")));
    }

    [Fact]
    public void Quit_WritesTheCleanExitStep()
    {
        using var host = new HostRun().Game(0);
        host.Run("wait 1", "quit");
        // The last log line must be the clean-exit step, since that is what the next launch checks
        // to decide whether the previous session ended cleanly.
        Assert.EndsWith("STEP  clean exit", host.Log.TrimEnd());
    }
}
