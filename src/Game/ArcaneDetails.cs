/*
 * Fills the game's UpgradeDetailsUI panel for one enchantment from its EnchantmentDef and a
 * ButtonView. It writes name, level, description, stat rows, Mastery text, price and the mastered
 * animator flag. ShowStats handles the per-stat rows, one for each gain up to the number of rows
 * the panel has.
 */
using SpellBrigadeArcane.Core;
using UnityEngine;

namespace SpellBrigadeArcane.Game;

internal static class ArcaneDetails
{
    /// <summary>Opacity of the Mastery text while it is still hidden.</summary>
    private const float HiddenMasteryOpacity = 0.2f;

    /// <summary>Draw an enchantment's details panel: tier number, per-Spell bonus lines, Mastery text, price.</summary>
    public static void Show(UpgradeDetailsUI details, EnchantmentDef def, ButtonView view, int masteries)
    {
        ModLog.StepOnce("arcane-details", "ArcaneDetails: first fill of the details panel");

        details.nameText.text = def.Name;
        details.titleLevelText.text = ArcaneText.Level(view.Level);
        if (view.Maxed)
            details.SetTitleColorForMaxLevel();
        else
            details.SetDefaultTitleColor();

        TMPro.TMP_Text description = details.descriptionStringLocalizer != null
            ? details.descriptionStringLocalizer.GetComponent<TMPro.TMP_Text>()
            : null;
        // When locked, the Mastery progress line (masteries against Progress.UnlockMasteries) goes
        // above the description. A missing localizer or text component leaves the description
        // untouched.
        if (description != null)
            description.text = view.Unlocked
                ? def.Description
                : ArcaneText.Locked(masteries, Progress.UnlockMasteries) + "\n" + def.Description;

        ShowStats(details, def, view);

        details.finalUpgradeDescription.text = view.MasteryRevealed
            ? ArcaneText.Mastery(def.MasteryName, def.MasteryText)
            : ArcaneText.MasteryHidden(def.MasteryRevealLevel);
        details.SetFinalUpgradeOpacity(view.MasteryRevealed ? 1f : HiddenMasteryOpacity);

        TMPro.TMP_Text cost = details.costText;
        // The price row's parent is hidden while the enchantment is locked or maxed, but its text
        // and colour are still set.
        cost.transform.parent.gameObject.SetActive(view.Unlocked && !view.Maxed);
        cost.text = ArcaneText.Price(view.Price);
        cost.color = view.CanAfford ? details.canAffordTextColor : details.cannotAffordTextColor;

        if (details.animator != null)
            details.animator.SetBool(UpgradeDetailsUI.IsMastered, view.Maxed);
    }

    private static void ShowStats(UpgradeDetailsUI details, EnchantmentDef def, ButtonView view)
    {
        details.HideAllStatUpgradeUIElements();
        var elements = details.statUpgradeUIElements;
        // Maxed here comes from def.StatLevels, not view.Maxed. With StatLevels 5 and Level 5,
        // only the current-value panel shows; the next value is still written for level 6 but sits
        // in the hidden panel.
        bool maxed = view.Level >= def.StatLevels;
        // Rows beyond the gains count stay hidden from the call above, and gains beyond the row
        // count are not shown.
        for (int i = 0; i < def.Gains.Count && i < elements.Count; i++)
        {
            StatGain gain = def.Gains[i];
            var element = elements[i];
            element.gameObject.SetActive(true);

            element.statName.text = gain.Label;
            string value = ArcaneText.Percent(def.PercentAt(gain.Stat, view.Level));

            element.currentStatPanel.SetActive(maxed);
            element.currentToNextStatPanel.SetActive(!maxed);

            // currentValues is a list of texts.
            for (int j = 0; j < element.currentValues.Count; j++)
                element.currentValues[j].text = value;
            element.nextValue.text = ArcaneText.Percent(def.PercentAt(gain.Stat, view.Level + 1));
        }
    }
}
