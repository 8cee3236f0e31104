/*
 * Builds and drives an extra column of upgrade buttons cloned from the last entry in the buyer
 * UI's tier list. Build clones that column and strips its UpgradeTierUI. It pairs the copy's
 * UpgradeButtons with ArcaneId values in enum order, replaces their delegates with callbacks that
 * carry the id, and links controller navigation back to the source column. The static Buttons map
 * and KeepAlive list are filled by Build and emptied on each rebuild or failed build. Show,
 * PlayFail, PlayRefund and Button look buttons up there and do nothing, or return null, before a
 * build. IsBuilt lets callers rebuild when the buyer UI instance changes.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using SpellBrigadeArcane.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SpellBrigadeArcane.Game;

/// <summary>
/// Draws the sixth tier next to Tier V. It is a copy of Tier V's column without its UpgradeTierUI, whose
/// buttons are wired to the sixth tier's enchantments.
/// </summary>
internal static class ArcaneColumn
{
    /// <summary>
    /// Build looks for a child with this name under the source column's parent and destroys it, so
    /// repeated builds leave a single copy.
    /// </summary>
    public const string ColumnName = "ARC_Upgrade_Tier_6";

    /// <summary>
    /// Each ArcaneId borrows the icon and glow of an existing game upgrade. An id missing from this
    /// map makes Prepare throw on the indexer, which rolls the whole build back.
    /// </summary>
    private static readonly Dictionary<ArcaneId, UpgradeIdentifier> PlaceholderIcons = new()
    {
        [ArcaneId.Volley] = UpgradeIdentifier.Volley,
        [ArcaneId.Reach] = UpgradeIdentifier.IceMasteryTower,
        [ArcaneId.Attunement] = UpgradeIdentifier.Attunement,
        [ArcaneId.Alchemy] = UpgradeIdentifier.PotionBelt
    };

    private static readonly Dictionary<ArcaneId, UpgradeButton> Buttons = new();

    // Keep every converted delegate referenced for the session.
    private static readonly List<Il2CppSystem.Action> KeepAlive = new();

    /// <summary>
    /// Native pointer of the UpgradeBuyerUI the current column belongs to. Comparing pointers tells
    /// a new UI instance from the one already handled.
    /// </summary>
    private static nint _builtFor;
    private static GameObject _column;

    /// <summary>
    /// Unity's overloaded != makes a destroyed column count as null. So this turns false once the
    /// column is destroyed, and also when a different buyer UI is passed.
    /// </summary>
    public static bool IsBuilt(UpgradeBuyerUI buyer) =>
        _column != null && _builtFor == buyer.Pointer;

    public static void Build(
        UpgradeBuyerUI buyer,
        Action<ArcaneId> onHighlight,
        Action<ArcaneId> onClick,
        Action<ArcaneId> onMiddleClick)
    {
        ModLog.Step("ArcaneColumn: building the sixth tier");
        var list = buyer.tiers;
        // The last entry of buyer.tiers is the column that gets copied, and its parent becomes the
        // copy's parent.
        UpgradeTierUI tierV = list[list.Count - 1];
        Transform parent = tierV.transform.parent;

        Transform existing = parent.Find(ColumnName);
        if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);

        // Clearing here drops the previous column's buttons and delegates before new ones are
        // registered.
        Buttons.Clear();
        KeepAlive.Clear();

        // The copy is made under an inactive throwaway holder, so Awake/OnEnable do not run on it.
        GameObject holder = new("ARC_Holder");
        holder.SetActive(false);
        GameObject column;
        try
        {
            column = UnityEngine.Object.Instantiate(tierV.gameObject, holder.transform);
            column.name = ColumnName;

            UpgradeTierUI copyTier = column.GetComponent<UpgradeTierUI>();
            ModLog.Step("ArcaneColumn: removing the copy's UpgradeTierUI");
            // DestroyImmediate is used because Destroy waits until the end of the frame. The
            // component would still be on the copy when it is moved under the active parent and
            // wakes up.
            if (copyTier != null) UnityEngine.Object.DestroyImmediate(copyTier);

            ModLog.Step("ArcaneColumn: moving the copy next to Tier V");
            // worldPositionStays false keeps the copied local layout values, and becoming the last
            // sibling places the copy after every existing sibling, Tier V included.
            column.transform.SetParent(parent, false);
            column.transform.SetAsLastSibling();
        }
        finally
        {
            // The column has already been moved out, so destroying the holder removes only the
            // holder. If Instantiate or the move throws, the holder and anything still under it
            // are destroyed.
            UnityEngine.Object.Destroy(holder);
        }

        try
        {
            // Passing true includes inactive buttons. Buttons are paired with ArcaneId values by
            // position: the first found gets the first enum value, and any extra buttons are not
            // registered.
            UpgradeButton[] inherited = column.GetComponentsInChildren<UpgradeButton>(true);
            ArcaneId[] ids = (ArcaneId[])Enum.GetValues(typeof(ArcaneId));
            if (inherited.Length < ids.Length)
                throw new InvalidOperationException($"Tier V's column has {inherited.Length} buttons, the sixth tier needs {ids.Length}");

            for (int i = 0; i < ids.Length; i++)
                Prepare(inherited[i], ids[i], onHighlight, onClick, onMiddleClick);

            LinkNavigation(tierV);

            // The column and its owner are recorded only after every button is prepared and
            // linked, so IsBuilt never reports a half-built column.
            _column = column;
            _builtFor = buyer.Pointer;

            // Listener logging is diagnostic only. If it fails, a warning is logged and the build
            // is not undone.
            try { LogListeners(tierV, inherited[0]); }
            catch (Exception ex) { ModLog.Warn("ArcaneColumn: could not read the buttons' listeners: " + ex.Message); }

            ModLog.Info("ArcaneColumn: sixth tier built at " + Ui.Path(column.transform));
        }
        catch
        {
            // Roll back a half-built column.
            UnityEngine.Object.Destroy(column);
            // With both collections cleared, Show and the play methods find nothing to act on, and
            // the rethrow still hands the exception to the caller.
            _column = null;
            Buttons.Clear();
            KeepAlive.Clear();
            throw;
        }
    }

    /// <summary>
    /// Registers one copied button for its enchantment. The copy's three game delegates are Tier V's,
    /// so they are replaced, not added to, and the button shows the enchantment's placeholder icon.
    /// </summary>
    private static void Prepare(
        UpgradeButton button,
        ArcaneId id,
        Action<ArcaneId> onHighlight,
        Action<ArcaneId> onClick,
        Action<ArcaneId> onMiddleClick)
    {
        Buttons[id] = button;
        // Assigning replaces the copy's Tier V delegates, so each button calls only the callbacks
        // for its own id. Every converted delegate goes through Keep.
        button.OnHighlight = Keep(() => onHighlight(id));
        button.OnClicked = Keep(() => onClick(id));
        button.OnMiddleMouseButtonClicked = Keep(() => onMiddleClick(id));

        // Without the game's configuration for the placeholder, Tier V's icon stays.
        UpgradeConfiguration placeholder = GameUpgrades.Configuration(PlaceholderIcons[id]);
        // A null configuration returns before touching the sprites, which leaves the copied Tier V
        // icon in place.
        if (placeholder == null) return;
        if (button.iconImage != null) button.iconImage.sprite = placeholder.Icon;
        if (button.iconGlow != null) button.iconGlow.sprite = placeholder.Glow;
    }

    private static void LogListeners(UpgradeTierUI tierV, UpgradeButton ours)
    {
        ModLog.StepOnce("arcane-listeners", "ArcaneColumn: reading the buttons' listeners");
        // Compares the first game button with the first copied button, so the log shows whether
        // the copy still carries the game's listeners.
        UpgradeButton theirs = tierV.upgradeButtons[0];
        ModLog.Info(
            $"ArcaneColumn: game button listeners: highlight [{Ui.Listeners(theirs.OnHighlight)}], "
            + $"click [{Ui.Listeners(theirs.OnClicked)}], middle [{Ui.Listeners(theirs.OnMiddleMouseButtonClicked)}]");
        ModLog.Info(
            $"ArcaneColumn: our button listeners: highlight [{Ui.Listeners(ours.OnHighlight)}], "
            + $"click [{Ui.Listeners(ours.OnClicked)}], middle [{Ui.Listeners(ours.OnMiddleMouseButtonClicked)}]");
    }

    public static UpgradeButton Button(ArcaneId id) => Buttons.TryGetValue(id, out UpgradeButton b) ? b : null;

    public static void Show(ArcaneId id, ButtonView view)
    {
        // Returns without effect before a build, after the button is destroyed, or while it is
        // inactive.
        if (!Buttons.TryGetValue(id, out UpgradeButton button) || button == null)
            return;
        if (!button.isActiveAndEnabled)
            return;

        button.SetLevel(view.Level, view.MaxLevel);
        // A locked enchantment is never shown as affordable, while an unlocked maxed one always
        // is. For example, Unlocked=true, Maxed=true, CanAfford=false passes true.
        button.SetAffordableState(view.Unlocked && (view.Maxed || view.CanAfford));

        // An unlocked enchantment passes an empty list; a locked one passes only
        // LockReason.Locked.
        var reasons = new Il2CppSystem.Collections.Generic.List<LockReason>();
        if (!view.Unlocked)
            reasons.Add(LockReason.Locked);
        button.UpdateLockState(reasons);
    }

    /// <summary>Plays the button's failed-purchase animation.</summary>
    public static void PlayFail(ArcaneId id)
    {
        if (Buttons.TryGetValue(id, out UpgradeButton button) && button != null)
            button.Animator?.SetTrigger(UpgradeButton.UpgradeFailed);
    }

    /// <summary>Bounce the button like it just had its enchantment refunded.</summary>
    public static void PlayRefund(ArcaneId id)
    {
        if (Buttons.TryGetValue(id, out UpgradeButton button) && button != null)
            button.TriggerSingleRefundAnimation();
    }

    private static Il2CppSystem.Action Keep(Action action)
    {
        // The null check turns a failed conversion into an exception, which Build's rollback
        // catches.
        var converted = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(action)
                        ?? throw new InvalidOperationException("DelegateSupport returned no delegate");
        // Stored so the converted delegate stays referenced until the next build or a rollback
        // clears KeepAlive.
        KeepAlive.Add(converted);
        return converted;
    }

    private static void LinkNavigation(UpgradeTierUI tierV)
    {
        ModLog.StepOnce("arcane-nav", "ArcaneColumn: navigation");
        var inherited = tierV.upgradeButtons;
        if (inherited == null || inherited.Count == 0) return;

        // The copy follows the game's mode. For anything but Explicit, the method returns and
        // leaves the copied navigation as it is.
        Navigation.Mode mode = inherited[0].Button.navigation.mode;
        ModLog.Info($"ArcaneColumn: the game's enchantment buttons use navigation mode {mode}");
        if (mode != Navigation.Mode.Explicit) return;

        var ours = new List<UpgradeButton>();
        // Our buttons are read from Buttons in enum order, the same order Build paired them in.
        foreach (ArcaneId id in (ArcaneId[])Enum.GetValues(typeof(ArcaneId))) ours.Add(Buttons[id]);
        for (int i = 0; i < ours.Count; i++)
        {
            // Navigation is a struct, so it is copied, edited and assigned back; editing the copy
            // alone would change nothing on the button.
            Navigation nav = ours[i].Button.navigation;
            nav.mode = Navigation.Mode.Explicit;
            // Example with four ids and four game buttons: index 0 has no up link and index 3 no
            // down link. Each index i points left to game button i, whose right link is set back
            // to it. Game rows past our count keep their right link, and our rows past the game's
            // count get no left link.
            nav.selectOnUp = i > 0 ? ours[i - 1].Button : null;
            nav.selectOnDown = i < ours.Count - 1 ? ours[i + 1].Button : null;
            nav.selectOnLeft = i < inherited.Count ? inherited[i].Button : null;
            ours[i].Button.navigation = nav;

            if (i < inherited.Count)
            {
                Navigation back = inherited[i].Button.navigation;
                back.selectOnRight = ours[i].Button;
                inherited[i].Button.navigation = back;
            }
        }
    }
}
