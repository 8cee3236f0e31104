/*
 * Unit tests, run with xUnit, pin down the core rules of the enchantment system: catalog contents,
 * level percentages, save loading with its stamp check, pricing, shop button state, the combat and
 * potion helpers, run bonuses and the test-level parser. Each test builds its inputs directly,
 * mostly through Catalog.Build or the Def helper, and checks returned values, so no Unity object
 * is involved. Only the culture test touches shared state, the thread's current culture, and it
 * restores it before returning.
 */
using System.Globalization;
using SpellBrigadeArcane.Core;
using Xunit;

namespace SpellBrigadeArcane.Tests;

public class CoreTests
{
    /// <summary>
    /// Builds a definition named after the id, with placeholder texts, so a test controls only the
    /// max level and the gains.
    /// </summary>
    private static EnchantmentDef Def(ArcaneId id, int maxLevel, params StatGain[] gains) =>
        new(id, id.ToString(), "d", "m", "t", maxLevel, gains);

    [Fact]
    public void Catalog_BuildsFourDefsInOrder_WithMasteryTextsFromTheFeatureConstants()
    {
        var all = Catalog.Build();
        // With no argument the catalog holds these four in this fixed order, so index 1 is Reach,
        // 2 Attunement and 3 Alchemy in the mastery-text checks below.
        Assert.Equal(new[] { ArcaneId.Volley, ArcaneId.Reach, ArcaneId.Attunement, ArcaneId.Alchemy }, all.Select(d => d.Id));
        Assert.Contains("<b>20% more Damage</b>", all[1].MasteryText);
        Assert.Contains("<b>4%</b>", all[2].MasteryText);
        Assert.Contains("<b>30%</b>", all[3].MasteryText);
    }

    [Fact]
    public void EnchantmentDef_PercentAtIsLinearAndClamped_MasteryFromMaxLevel()
    {
        var def = Def(ArcaneId.Volley, 6, new StatGain("Speed", 30, "a"), new StatGain("Speed", 90, "dup"));

        // Only the first Speed gain counts.
        Assert.Equal(12f, def.PercentAt("Speed", 2));
        // From the max level up the full 30 comes back, 99 included; level 2 gives 12, while a
        // negative level or a stat with no gain gives 0.
        Assert.Equal(30f, def.PercentAt("Speed", 6));
        Assert.Equal(30f, def.PercentAt("Speed", 99));
        Assert.Equal(0f, def.PercentAt("Speed", -1));
        Assert.Equal(0f, def.PercentAt("Range", 3));

        // Mastery needs the level to reach the max level of 6, and any level above it still
        // counts.
        Assert.False(def.HasMastery(5));
        Assert.True(def.HasMastery(6));
        Assert.True(def.HasMastery(9));
    }

    [Fact]
    public void LoadRules_Decide_ResetsOnlyWhenBothStampsKnownAndDifferent()
    {
        // Build(2) caps every enchantment at level 2, so the three Volley payments in Data leave
        // one over the cap.
        var defs = Catalog.Build(2);
        SaveData Data(long? stamp) => new()
        {
            GameSaveClearedTicks = stamp,
            Paid = { ["Volley"] = new() { 5, 6, 7 }, ["Bogus"] = new() { 1 } },
        };

        // No game stamp yet: load as is and keep the file's stamp (possibly none).
        var r = LoadRules.Decide(defs, Data(5), 0);
        // With game stamp 0 the file loads as is: Volley keeps its first two payments, the third,
        // 7, comes back as excess gold, and the two notes are the over-cap Volley entry and the
        // unknown Bogus id.
        Assert.False(r.WasReset);
        Assert.Equal(5L, r.StampToWrite);
        Assert.Equal(2, r.Progress.Level(ArcaneId.Volley));
        Assert.Equal(7, r.ExcessGold);
        Assert.Equal(2, r.Notes.Count);
        Assert.Null(LoadRules.Decide(defs, Data(null), 0).StampToWrite);

        // Matching or unrecorded stamp: loaded, game's stamp written.
        r = LoadRules.Decide(defs, Data(9), 9);
        Assert.False(r.WasReset);
        Assert.Equal(9L, r.StampToWrite);
        Assert.Equal(7, r.ExcessGold);
        r = LoadRules.Decide(defs, Data(null), 9);
        Assert.False(r.WasReset);
        Assert.Equal(9L, r.StampToWrite);

        // Different stamp, older or newer: fresh progress, no excess, no notes from the old file.
        r = LoadRules.Decide(defs, Data(5), 9);
        // A mismatch in either direction drops the file's payments without refunding them, so
        // excess is 0 rather than 7, and the game's stamp replaces the file's.
        Assert.True(r.WasReset);
        Assert.Equal(9L, r.StampToWrite);
        Assert.Equal(0, r.Progress.TotalLevels);
        Assert.Equal(0, r.ExcessGold);
        Assert.Empty(r.Notes);
        Assert.True(LoadRules.Decide(defs, Data(10), 9).WasReset);
    }

    [Fact]
    public void LongShot_MultiplierRampsBetweenNearAndFar_AndApplyPassesThroughBadReadings()
    {
        // These readings fix the ramp at 1 for 4, 1.1 for 10 and 1.2 for 16; a NaN distance gives
        // no bonus.
        Assert.Equal(1f, LongShot.Multiplier(4f));
        Assert.Equal(1f, LongShot.Multiplier(float.NaN));
        Assert.Equal(1.1f, LongShot.Multiplier(10f), 5);
        Assert.Equal(1.2f, LongShot.Multiplier(16f), 5);
        // Equal near and far bounds leave a ramp of zero width, which is rejected with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => LongShot.Multiplier(5f, near: 3f, far: 3f));

        // 100 at distance 10 becomes 110 through the 1.1 multiplier; a zero or infinite amount and
        // a NaN distance all return the amount unchanged.
        Assert.Equal(110f, LongShot.Apply(100f, 10f), 3);
        Assert.Equal(0f, LongShot.Apply(0f, 100f));
        Assert.Equal(float.PositiveInfinity, LongShot.Apply(float.PositiveInfinity, 100f));
        Assert.Equal(100f, LongShot.Apply(100f, float.NaN));
        // 1.2 × MaxValue overflows, so the amount comes back unchanged.
        Assert.Equal(float.MaxValue, LongShot.Apply(float.MaxValue, 100f));
    }

    [Fact]
    public void PotionBelt_StoresValidPotionsAtFullHealth_UpToCapacity_AndDrinksOldestStrictlyBelowThreshold()
    {
        // With two slots, potions are refused when the player is not at full health or the amount
        // is zero or NaN, and a third valid one is refused because both slots are taken.
        var belt = new PotionBelt(capacity: 2);
        Assert.False(belt.OnPotionCollected(false, 10f));
        Assert.False(belt.OnPotionCollected(true, 0f));
        Assert.False(belt.OnPotionCollected(true, float.NaN));
        Assert.Equal(0, belt.Stored);
        Assert.True(belt.OnPotionCollected(true, 10f));
        Assert.True(belt.OnPotionCollected(true, 20f));
        Assert.False(belt.OnPotionCollected(true, 30f));
        Assert.Equal(2, belt.Stored);

        Assert.Null(belt.TryDrink(30f, 100f)); // exactly at threshold
        // Zero current health, a zero maximum and a NaN reading all leave the belt untouched.
        Assert.Null(belt.TryDrink(0f, 100f));
        Assert.Null(belt.TryDrink(10f, 0f));
        Assert.Null(belt.TryDrink(float.NaN, 100f));
        Assert.Equal(2, belt.Stored);

        // 29 of 100 is just under the threshold, so potions come out oldest first, 10 then 20,
        // until the belt is empty.
        Assert.Equal(10f, belt.TryDrink(29f, 100f));
        Assert.Equal(20f, belt.TryDrink(29f, 100f));
        Assert.Null(belt.TryDrink(29f, 100f));
    }

    [Fact]
    public void Pricing_NextRowStart_RepeatsRatioRoundsAwayAndGuardsRange()
    {
        // Each result is the second price squared over the first: 240²/160 = 360, and 125²/100 =
        // 156.25, which rounds to 156.
        Assert.Equal(360, Pricing.NextRowStart(160, 240));
        Assert.Equal(156, Pricing.NextRowStart(100, 125));
        Assert.Equal(5, Pricing.NextRowStart(2, 3)); // 4.5 rounds away from zero
        // 1²/100 = 0.01 would round to 0, yet 1 comes back, so the next row never starts below 1.
        Assert.Equal(1, Pricing.NextRowStart(100, 1));
        // A zero first or second price is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => Pricing.NextRowStart(0, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => Pricing.NextRowStart(5, 0));
        // 65536² / 2 is exactly 2^31, one past int.MaxValue.
        Assert.Throws<OverflowException>(() => Pricing.NextRowStart(2, 65536));
    }

    [Fact]
    public void ButtonView_CheckReportsReasonsInOrder()
    {
        // Locked wins even when the level is also maxed, and Maxed wins over price, so a blocked
        // button reports the first failing check in that order.
        Assert.Equal(BuyResult.Locked, new ButtonView(6, 6, 5, false, 0, 10).Check);
        Assert.Equal(BuyResult.Maxed, new ButtonView(6, 6, 5, true, 0, 10).Check);
        Assert.Equal(BuyResult.TooExpensive, new ButtonView(2, 6, 5, true, 9, 10).Check);
        var ok = new ButtonView(2, 6, 5, true, 10, 10);
        // Gold equal to the price, 10 and 10, is enough to buy.
        Assert.Equal(BuyResult.Ok, ok.Check);
        Assert.True(ok.CanBuy);
        // Any amount of gold is refused once the enchantment is maxed.
        Assert.False(new ButtonView(6, 6, 5, true, 99, 10).CanBuy);

        // The mastery text shows once the level reaches the third argument, 5, which is one below
        // the max of 6.
        Assert.False(new ButtonView(4, 6, 5, true, 0, 0).MasteryRevealed);
        Assert.True(new ButtonView(5, 6, 5, true, 0, 0).MasteryRevealed);
    }

    [Fact]
    public void Prism_CountsDistinctBasesCapsBonus_AndTrackerHandsOutOnlyGrowth()
    {
        Assert.Equal(0, Prism.DistinctBaseElements(new string[0]));
        // Duplicates count once, a combined name counts both, null is skipped, match is case-sensitive.
        Assert.Equal(3, Prism.DistinctBaseElements(new[] { "Fire", "Fire", "IceLightning", null, "fire", "dark" }));

        // Each distinct element adds 4 percent, so 3 gives 12, up to a cap of 20 that 9 elements
        // would pass; a negative count gives 0.
        Assert.Equal(12f, Prism.BonusPercent(3));
        Assert.Equal(20f, Prism.BonusPercent(9));
        Assert.Equal(0f, Prism.BonusPercent(-2));

        // The tracker keeps the highest count seen and returns only the growth since the last
        // call: 0 to 8 gives 8, then 8 to 12 gives 4, and a drop to 1 or a repeat of 3 gives
        // nothing back.
        var t = new PrismTracker();
        Assert.Equal(8f, t.Update(2));
        Assert.Equal(4f, t.Update(3));
        Assert.Equal(0f, t.Update(1));
        Assert.Equal(0f, t.Update(3));
        Assert.Equal(12f, t.Applied);
        Assert.Equal(3, t.Elements);
        // 9 elements hit the cap of 20, so only 8 more is handed out, and the stored count stops
        // at 5, the first count that reaches the cap.
        Assert.Equal(8f, t.Update(9));
        Assert.Equal(20f, t.Applied);
        Assert.Equal(5, t.Elements);
    }

    [Fact]
    public void Progress_BuyAndRefund()
    {
        // Build(3) caps each enchantment at 3 levels; a price of 0 is a valid purchase and still
        // takes a level.
        var p = new Progress(Catalog.Build(3));
        Assert.True(p.TryBuy(ArcaneId.Volley, 100));
        Assert.True(p.TryBuy(ArcaneId.Volley, 0));
        Assert.True(p.TryBuy(ArcaneId.Volley, 300));
        Assert.True(p.IsMaxed(ArcaneId.Volley));
        // Once the level is maxed, a further purchase is refused without throwing.
        Assert.False(p.TryBuy(ArcaneId.Volley, 50));
        Assert.Equal(new[] { 100, 0, 300 }, p.Paid(ArcaneId.Volley));
        // The price is checked before the cap.
        Assert.Throws<ArgumentOutOfRangeException>(() => p.TryBuy(ArcaneId.Volley, -1));
        // MaxPrice itself is accepted, but one more throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => p.TryBuy(ArcaneId.Reach, Progress.MaxPrice + 1));
        Assert.True(p.TryBuy(ArcaneId.Reach, Progress.MaxPrice));

        // Refunds remove payments newest first: 300, then the free level's 0, leaving level 1 with
        // its 100 payment.
        Assert.Equal(300, p.RefundLast(ArcaneId.Volley));
        Assert.Equal(0, p.RefundLast(ArcaneId.Volley));
        Assert.Equal(1, p.Level(ArcaneId.Volley));
        // An enchantment with no levels refunds 0 instead of throwing.
        Assert.Equal(0, p.RefundLast(ArcaneId.Alchemy));

        // RefundAll sums every remaining payment, here Volley's 100 and Reach's MaxPrice, and a
        // second call finds nothing left.
        Assert.Equal(Progress.MaxPrice + 100, p.RefundAll());
        Assert.Equal(0, p.TotalLevels);
        Assert.Equal(0, p.RefundAll());
    }

    [Fact]
    public void Progress_FromSave_ClampsCapsAndSkips()
    {
        // Take(3) leaves Alchemy out, so its saved entry has a valid id that is absent from this
        // catalog.
        var catalog = Catalog.Build(3).Take(3).ToList(); // no Alchemy
        var data = new SaveData
        {
            Paid =
            {
                ["Volley"] = new() { 10, -5, 20_000_000, 7, 20_000_000 },
                ["Reach"] = null,
                ["Alchemy"] = new() { 1 },
                ["volley"] = new() { 1 },
                ["7"] = new() { 1 },
            },
        };
        var p = Progress.FromSave(catalog, data, out int excess, out var notes);

        // Payments are clamped into 0..MaxPrice before the cap of 3 applies, so -5 becomes 0 and
        // 20,000,000 becomes MaxPrice; the fourth and fifth payments, 7 and a clamped MaxPrice,
        // return as excess.
        Assert.Equal(new[] { 10, 0, Progress.MaxPrice }, p.Paid(ArcaneId.Volley));
        Assert.Equal(7 + Progress.MaxPrice, excess);
        Assert.Equal(0, p.Level(ArcaneId.Reach));
        // Null list and an id absent from the catalog are skipped without a note.
        Assert.Equal(3, notes.Count);
        Assert.Contains("Volley: 2 level(s) above max level 3 refunded", notes);
        // Id lookup is case-sensitive, and a numeric string is not read as an enum value, so each
        // of these gets a note.
        Assert.Contains("unknown enchantment 'volley' ignored", notes);
        Assert.Contains("unknown enchantment '7' ignored", notes);

        // Excess beyond int range is capped rather than wrapped.
        var huge = new SaveData { Paid = { ["Reach"] = Enumerable.Repeat(Progress.MaxPrice, 300).ToList() } };
        // 300 payments at MaxPrice against a cap of 3 leave 297 refunds, and their sum passes
        // int.MaxValue.
        Progress.FromSave(catalog, huge, out excess, out _);
        Assert.Equal(int.MaxValue, excess);
    }

    [Fact]
    public void RunBonuses_ForLevelsBuildsGainsAndVolleyMastery_ModifierValueAndParseCalc()
    {
        var defs = Catalog.Build();
        // Levels lie outside the range at both ends: Reach at -3 yields nothing, and Attunement at
        // 99 is clamped, so its label reads 6.
        var levels = new Dictionary<ArcaneId, int>
        {
            [ArcaneId.Volley] = 6, [ArcaneId.Reach] = -3, [ArcaneId.Attunement] = 99, [ArcaneId.Alchemy] = 2,
        };
        var expected = new[]
        {
            new StatBonus("Speed", 30f, true, BonusTarget.EverySpell, "Volley 6"),
            new StatBonus(RunBonuses.ProjectilesStat, 1f, false, BonusTarget.Character, "Volley Mastery"),
            new StatBonus("ElementStrengthMultiplier", 25f, true, BonusTarget.Character, "Attunement 6"),
            new StatBonus("HealthPotionAmountMultiplier", 20f, true, BonusTarget.Character, "Alchemy 2"),
            new StatBonus("DropChance", 10f, true, BonusTarget.Character, "Alchemy 2"),
        };
        // Bonuses follow catalog order, each labelled with the enchantment and the level used;
        // Volley at its max adds a flat +1 projectile on the character, and Alchemy's two gains
        // give two entries with the same label.
        Assert.Equal(expected, RunBonuses.ForLevels(defs, id => levels[id]));

        // Below mastery: no projectile; Range targets every spell.
        var one = RunBonuses.ForLevels(defs, id => id is ArcaneId.Volley or ArcaneId.Reach ? 5 : 0);
        Assert.Equal(new[] { "Speed", "Range" }, one.Select(b => b.Stat));
        Assert.All(one, b => Assert.Equal(BonusTarget.EverySpell, b.Target));

        // Non-positive gains add nothing.
        var negative = new[] { Def(ArcaneId.Reach, 3, new StatGain("Range", -10, "x"), new StatGain("Luck", 0, "y")) };
        // The negative Range gain and the zero Luck gain are both dropped, leaving an empty list.
        Assert.Empty(RunBonuses.ForLevels(negative, _ => 2));

        var pct = new StatBonus("S", 25f, true, BonusTarget.Character, "x");
        var flat = new StatBonus("S", 1f, false, BonusTarget.Character, "x");

        // On a PercentAdd stat a percent bonus passes through as 25; on a Flat stat it becomes a
        // share of the base, 25% of 8 = 2.
        Assert.Equal(25f, RunBonuses.ModifierValue(pct, StatCalc.PercentAdd, 0f));
        Assert.Equal(2f, RunBonuses.ModifierValue(pct, StatCalc.Flat, 8f));
        // A zero base, an overflowing product, an unsupported calc and a NaN amount each give null
        // instead of a modifier.
        Assert.Null(RunBonuses.ModifierValue(pct, StatCalc.Flat, 0f));
        Assert.Null(RunBonuses.ModifierValue(pct, StatCalc.Flat, float.MaxValue)); // product overflows
        Assert.Null(RunBonuses.ModifierValue(pct, StatCalc.PercentAddLogarithmic, 8f));
        Assert.Null(RunBonuses.ModifierValue(pct with { Amount = float.NaN }, StatCalc.PercentAdd, 8f));
        // A flat bonus is used as is on a Flat stat whatever the base, but it has no PercentAdd
        // form.
        Assert.Equal(1f, RunBonuses.ModifierValue(flat, StatCalc.Flat, 0f));
        Assert.Null(RunBonuses.ModifierValue(flat, StatCalc.PercentAdd, 8f));

        Assert.Equal(StatCalc.PercentAdd, RunBonuses.ParseCalc("PercentAdd"));
        Assert.Equal(StatCalc.Flat, RunBonuses.ParseCalc("Flat"));
        // Parsing is case-sensitive, and an unmatched name maps to Unknown instead of throwing.
        Assert.Equal(StatCalc.Unknown, RunBonuses.ParseCalc("flat"));
    }

    [Fact]
    public void TestLevels_ParsesValidRows_ClampsLetsLaterRowsWin_AndReportsBadRows()
    {
        // Surrounding spaces and quotes are trimmed, names match case-insensitively, empty entries
        // are skipped, the later Reach=2 overrides Reach=1, and levels outside 0..6 are clamped
        // with a note.
        var levels = TestLevels.Parse(" \"volley = 3, ,REACH=1, Reach=2, Alchemy=-1, Attunement=9\" ", 6, out var problems);
        Assert.Equal(3, levels[ArcaneId.Volley]);
        Assert.Equal(2, levels[ArcaneId.Reach]);
        Assert.Equal(0, levels[ArcaneId.Alchemy]);
        Assert.Equal(6, levels[ArcaneId.Attunement]);
        Assert.Equal(new[]
        {
            "'Alchemy=-1': level -1 is outside 0..6, using 0",
            "'Attunement=9': level 9 is outside 0..6, using 6",
        }, problems);

        Assert.Empty(TestLevels.Parse("  ", 6, out problems));
        Assert.Empty(problems);

        // Each bad row is skipped with its own message, in input order, and none stops the rest;
        // Reach=1=2 splits at the first '=' and then fails as a number.
        Assert.Empty(TestLevels.Parse("1=2, Volley, Nope=1, =3, Reach=1=2, Alchemy=x", 6, out problems));
        Assert.Equal(new[]
        {
            "'1=2' is not <enchantment>=<level>",
            "'Volley' is not <enchantment>=<level>",
            "'Nope=1' is not <enchantment>=<level>",
            "'=3' is not <enchantment>=<level>",
            "'Reach=1=2': '1=2' is not a whole number",
            "'Alchemy=x': 'x' is not a whole number",
        }, problems);
    }

    [Fact]
    public void ArcaneText_PercentIsInvariant()
    {
        var old = CultureInfo.CurrentCulture;
        // The culture is switched to one that writes a decimal comma, so culture-dependent
        // formatting would give +12,5%.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("+12.5%", ArcaneText.Percent(12.5f));
        }
        finally
        {
            // The culture is restored in finally, so the German culture does not leak into later
            // tests on this thread.
            CultureInfo.CurrentCulture = old;
        }
    }
}
