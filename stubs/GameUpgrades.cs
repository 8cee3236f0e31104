// Stand-in for the game's own code (namespace Il2Cpp), part 1: the local player and its save, the
// enchantments with their levels and prices, the game's events, and the Enchantments screen.
// A plain game of our own that gives the plug-in the objects it reads and the events it joins.
using System.Text.Json;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace Il2Cpp;

/// <summary>Twenty enchantments, four a tier, in screen order from Tier I to Tier V.</summary>
public enum UpgradeIdentifier
{
    Vitality, Swiftness, Focus, Fortune,
    Volley, Sharpness, Magnetism, Regeneration,
    IceMasteryTower, FireMasteryTower, Haste, Armor,
    Attunement, Critical, Duration, Greed,
    PotionBelt, Area, Revival, Wisdom,
}

public enum CurseIdentifier { DontEvenThink }

public enum LockReason { Locked }

public class SingletonPersistent<T> : MonoBehaviour where T : SingletonPersistent<T>
{
    protected SingletonPersistent() => Instance = (T)this;

    public static T Instance { get; private set; }
}

/// <summary>One of the game's events: its listeners, and the call that raises it.</summary>
public sealed class LocalEvent<T> : Il2CppSystem.Object
{
    public Il2CppSystem.Action<T> OnAction;

    public void Trigger(T args) => OnAction?.Invoke(args);

    /// <summary>Adds one of the game's own listeners.</summary>
    public void Listen(System.Action<T> listener) =>
        OnAction = Il2CppSystem.Delegate.Combine(OnAction, (Il2CppSystem.Action<T>)listener).Cast<Il2CppSystem.Action<T>>();
}

public sealed class UpgradeRefundsPerformedEventArgs : Il2CppSystem.Object { }
public sealed class UpgradePerformedEventArgs : Il2CppSystem.Object { }

public static class LocalEvents
{
    public static LocalEvent<UpgradeRefundsPerformedEventArgs> OnUpgradeRefundsPerformed;
    public static LocalEvent<UpgradePerformedEventArgs> OnUpgradePerformed;
    public static LocalEvent<HealthPotionCollectedEventArgs> OnHealthPotionCollected;
}

public sealed class Curse : Il2CppSystem.Object
{
    public CurseIdentifier CurseIdentifier;
}

/// <summary>The game's save file: gold, levels by enchantment, the stamp of the last Clear Save, curses.</summary>
public sealed class SaveManager : SingletonPersistent<SaveManager>
{
    public sealed class Data
    {
        public int Gold { get; set; }
        public Dictionary<string, int> Levels { get; set; } = new();
        public long SaveClearedTicks { get; set; }
        public List<string> Curses { get; set; } = new();
    }

    public string SavePath;
    public bool IsSaving;

    public Data Load() => File.Exists(SavePath)
        ? JsonSerializer.Deserialize<Data>(File.ReadAllText(SavePath))
        : new Data { SaveClearedTicks = DateTime.Now.Ticks };

    public void Save()
    {
        LocalPlayer player = LocalPlayer.Instance;
        UpgradeManager manager = player.GetUpgradeManager();
        var data = new Data
        {
            Gold = player.GetGold(),
            SaveClearedTicks = player.lastClearedSaveTimeStamp.Ticks,
            Curses = player.GetActiveCurses().Select(c => c.CurseIdentifier.ToString()).ToList(),
        };
        foreach (UpgradeIdentifier id in Enum.GetValues<UpgradeIdentifier>())
            if (manager.GetLevel(id) > 0) data.Levels[id.ToString()] = manager.GetLevel(id);
        IsSaving = true;
        File.WriteAllText(SavePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        IsSaving = false;
        Console.WriteLine($"Game: saved {Path.GetFileName(SavePath)} (gold {data.Gold}, {manager.GetNumberOfUpgrades()} level(s))");
    }
}

public sealed class LocalPlayer : SingletonPersistent<LocalPlayer>
{
    private UpgradeManager _manager;
    private int _gold;
    private Il2CppSystem.Collections.Generic.List<Curse> _curses = new();

    public bool IsInitialized;
    public DateTime lastClearedSaveTimeStamp;
    public bool hasClearedSaveData;
    public DateTime startPlayingTimestamp = DateTime.Now;
    public Il2CppSystem.Action<int> OnGoldChanged;

    public UpgradeManager GetUpgradeManager() => _manager;
    public int GetGold() => _gold;
    public Il2CppSystem.Collections.Generic.List<Curse> GetActiveCurses() => _curses;

    public void AddGold(int gold) => SetGold(_gold + gold);
    public void RemoveGold(int gold) => SetGold(_gold - gold);

    private void SetGold(int gold)
    {
        _gold = gold;
        OnGoldChanged?.Invoke(gold);
    }

    /// <summary>Takes the save's gold, levels, stamp and curses.</summary>
    public void Init(SaveManager.Data data)
    {
        _manager = new UpgradeManager();
        foreach (var (name, level) in data.Levels)
            if (Enum.TryParse(name, out UpgradeIdentifier id)) _manager.SetLevel(id, level);
        _gold = data.Gold;
        lastClearedSaveTimeStamp = new DateTime(data.SaveClearedTicks);
        _curses = new(data.Curses.Select(c => new Curse { CurseIdentifier = Enum.Parse<CurseIdentifier>(c) }));
        IsInitialized = true;
    }

    /// <summary>The game's Clear Save: a new stamp, no gold, no levels.</summary>
    public void ClearSave()
    {
        Init(new SaveManager.Data { SaveClearedTicks = DateTime.Now.Ticks });
        hasClearedSaveData = true;
        SaveManager.Instance.Save();
    }
}

public class UpgradeLevel : Il2CppSystem.Object { }

public sealed class StatUpgrade : UpgradeLevel
{
    public StatType Stat;
    public float Amount;
    public string Name;
}

public sealed class FinalUpgrade : UpgradeLevel
{
    public string FinalUpgradeType;
    public Il2CppSystem.Collections.Generic.List<float> FinalUpgradeParameters = new();
    public string Description;

    public float GetParameterValue(int index) => FinalUpgradeParameters[index];
}

public sealed class UpgradeConfiguration : UnityEngine.Object
{
    public UpgradeIdentifier Identifier;
    public string Name;
    public string Description;
    public int InitialCost;
    public Sprite Icon;
    public Sprite Glow;
    public Il2CppSystem.Collections.Generic.List<UpgradeLevel> UpgradeLevels = new();
}

public sealed class UpgradeTierConfiguration : UnityEngine.Object
{
    public string challengeToUnlock = "";
    public Il2CppSystem.Collections.Generic.List<UpgradeIdentifier> UpgradesIncludedInTier = new();

    public bool IsLockedByProgression() => false;
    public bool GetIsComingSoon() => false;
    public bool GetIsIncludedInDemo() => true;
}

/// <summary>Levels, prices and Refund All of the game's twenty enchantments.</summary>
public sealed class UpgradeManager : Il2CppSystem.Object
{
    public static readonly int[] TierInitialCost = { 50, 70, 110, 160, 240 };
    private static readonly StatType[] TierStat = { StatType.MaxHealth, StatType.Damage, StatType.FireRate, StatType.Size, StatType.DropChance };

    /// <summary>Each level costs this share of the initial cost more than the one before.</summary>
    public static float BaseIncreaseCost = 0.5f;
    /// <summary>Every level bought anywhere makes every price this share dearer.</summary>
    public static float UpgradeCostGrowthRate = 0.01f;

    private readonly Dictionary<UpgradeIdentifier, int> _levels = new();

    public Il2CppSystem.Collections.Generic.Dictionary<UpgradeIdentifier, UpgradeConfiguration> configurationForUpgrades = new();
    public Il2CppSystem.Action OnUpgradesRefunded;

    public UpgradeManager()
    {
        foreach (UpgradeIdentifier id in Enum.GetValues<UpgradeIdentifier>())
        {
            int tier = (int)id / 4;
            string name = System.Text.RegularExpressions.Regex.Replace(id.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            var config = new UpgradeConfiguration
            {
                name = "Upgrade_" + id, Identifier = id, Name = name, InitialCost = TierInitialCost[tier],
                Description = $"Raises your {TierStat[tier]} a little with every level.",
                Icon = Art.Blank("icon_" + id, 8, 8, Color.white), Glow = Art.Blank("glow_" + id, 8, 8, Color.white),
            };
            for (int level = 1; level < 6; level++)
                config.UpgradeLevels.Add(new StatUpgrade { Stat = TierStat[tier], Amount = 5, Name = TierStat[tier].ToString() });
            config.UpgradeLevels.Add(new FinalUpgrade { FinalUpgradeType = "Mastery", FinalUpgradeParameters = { 1 }, Description = $"{name} Mastery." });
            configurationForUpgrades[id] = config;
        }
    }

    internal void SetLevel(UpgradeIdentifier id, int level) => _levels[id] = Math.Clamp(level, 0, GetMaxLevel(id));

    public int GetLevel(UpgradeIdentifier id) => _levels.GetValueOrDefault(id);
    public int GetMaxLevel(UpgradeIdentifier id) => configurationForUpgrades[id].UpgradeLevels.Count;
    public bool IsMaxLevel(UpgradeIdentifier id) => GetLevel(id) >= GetMaxLevel(id);
    public int GetNumberOfUpgrades() => _levels.Values.Sum();

    public int CalculateCost(int initialCost, int level, int totalBought) =>
        (int)Math.Round(initialCost * (1 + BaseIncreaseCost * level) * (1 + UpgradeCostGrowthRate * totalBought));

    public int CalculateCost(UpgradeConfiguration config) => CalculateCost(config.InitialCost, GetLevel(config.Identifier), GetNumberOfUpgrades());

    public int CalculateLastBoughtCost(UpgradeConfiguration config) =>
        GetLevel(config.Identifier) == 0 ? 0 : CalculateCost(config.InitialCost, GetLevel(config.Identifier) - 1, GetNumberOfUpgrades() - 1);

    public string GetCurrentValueString(UpgradeIdentifier id) => ValueAt(id, GetLevel(id));
    public string GetNextValueString(UpgradeIdentifier id) => ValueAt(id, GetLevel(id) + 1);

    private string ValueAt(UpgradeIdentifier id, int level) =>
        $"+{configurationForUpgrades[id].UpgradeLevels.Take(level).OfType<StatUpgrade>().Sum(s => s.Amount):0}%";

    /// <summary>What Refund All gives back: every level at its price with nothing else bought.</summary>
    public int GetRefundValue() =>
        _levels.Sum(pair => Enumerable.Range(0, pair.Value).Sum(level => CalculateCost(configurationForUpgrades[pair.Key].InitialCost, level, 0)));

    /// <summary>Buys the next level when it is affordable and not the last.</summary>
    public bool TryBuy(UpgradeIdentifier id)
    {
        LocalPlayer player = LocalPlayer.Instance;
        int cost = CalculateCost(configurationForUpgrades[id]);
        if (IsMaxLevel(id) || player.GetGold() < cost) return false;
        player.RemoveGold(cost);
        _levels[id] = GetLevel(id) + 1;
        LocalEvents.OnUpgradePerformed.Trigger(new UpgradePerformedEventArgs());
        SaveManager.Instance.Save();
        return true;
    }

    public void RefundAll()
    {
        int gold = GetRefundValue();
        _levels.Clear();
        LocalPlayer.Instance.AddGold(gold);
        Console.WriteLine($"Game: Refund All gave back {gold} gold");
        OnUpgradesRefunded?.Invoke();
        LocalEvents.OnUpgradeRefundsPerformed.Trigger(new UpgradeRefundsPerformedEventArgs());
    }
}

/// <summary>The game's placeholder art: plain one-colour textures.</summary>
public static class Art
{
    public static Sprite Blank(string name, int width, int height, Color color)
    {
        var texture = new Texture2D(width, height) { name = name };
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) texture.SetPixel(x, y, color);
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }
}

public sealed class UpgradeSoundPlayer : MonoBehaviour
{
    public void PlayUpgradeDoneSound(bool maxLevelReached) =>
        RuntimeManager.PlayOneShot(new EventReference { Path = maxLevelReached ? "event:/UI/UpgradeMastered" : "event:/UI/UpgradeDone" });

    public void PlayUpgradeFailSound() => RuntimeManager.PlayOneShot(new EventReference { Path = "event:/UI/UpgradeFail" });
}

public sealed class UpgradeButton : MonoBehaviour
{
    public static readonly int UpgradeFailed = UnityEngine.Animator.StringToHash("UpgradeFailed");
    public static readonly int SingleRefund = UnityEngine.Animator.StringToHash("SingleRefund");

    public UpgradeConfiguration configuration;
    public Il2CppSystem.Action OnHighlight, OnClicked, OnMiddleMouseButtonClicked;
    public Image iconImage, iconGlow;
    public GameObject[] upgradeLevelObjects;
    public Il2CppSystem.Collections.Generic.List<LockReason> lockReasons = new();
    public bool canAfford, maxLevelAchieved;
    public int level, maxLevel;

    public Animator Animator => GetComponent<Animator>();
    public Button Button => GetComponent<Button>();

    public void SetLevel(int current, int max)
    {
        level = current;
        maxLevel = max;
        maxLevelAchieved = current >= max;
        for (int i = 0; i < upgradeLevelObjects.Length; i++) upgradeLevelObjects[i].SetActive(i < current);
    }

    public void SetAffordableState(bool affordable) => canAfford = affordable;

    public void UpdateLockState(Il2CppSystem.Collections.Generic.List<LockReason> reasons) => lockReasons = new(reasons);

    public void TriggerSingleRefundAnimation() => Animator.SetTrigger(SingleRefund);

    public void OnPointerEnter() => OnHighlight?.Invoke();

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Middle) OnMiddleMouseButtonClicked?.Invoke();
        else if (eventData.button == PointerEventData.InputButton.Left) OnClicked?.Invoke();
    }
}

public sealed class UpgradeTierUI : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<UpgradeButton> upgradeButtons = new();
    public Il2CppSystem.Collections.Generic.List<LockReason> cachedLockReasons = new();
    public UpgradeTierConfiguration upgradeTierConfiguration;

    public bool IsLocked => cachedLockReasons.Count > 0;
}

public sealed class StatUpgradeUIElement : MonoBehaviour
{
    public TMP_Text statName, nextValue;
    public GameObject currentStatPanel, currentToNextStatPanel;
    public Il2CppSystem.Collections.Generic.List<TMP_Text> currentValues = new();
}

public sealed class UpgradeDetailsUI : MonoBehaviour
{
    public static readonly int IsMastered = UnityEngine.Animator.StringToHash("IsMastered");
    public static string UpgradeFinalLockedTerm = "Upgrade_Final_Locked";

    public TMP_Text nameText, titleLevelText, finalUpgradeDescription, costText;
    public LocalizeStringEvent descriptionStringLocalizer;
    public Color canAffordTextColor = Color.white, cannotAffordTextColor = new(1f, 0.3f, 0.3f);
    public Animator animator;
    public Il2CppSystem.Collections.Generic.List<StatUpgradeUIElement> statUpgradeUIElements = new();
    public string LevelText = "", Parameter0 = "", Parameter1 = "";

    public void SetTitleColorForMaxLevel() => titleLevelText.color = new Color(1f, 0.8f, 0.2f);
    public void SetDefaultTitleColor() => titleLevelText.color = Color.white;

    public void SetFinalUpgradeOpacity(float opacity)
    {
        Color c = finalUpgradeDescription.color;
        finalUpgradeDescription.color = new Color(c.r, c.g, c.b, opacity);
    }

    public void HideAllStatUpgradeUIElements()
    {
        foreach (StatUpgradeUIElement element in statUpgradeUIElements) element.gameObject.SetActive(false);
    }

    /// <summary>The game's own fill for one of its enchantments.</summary>
    public void Show(UpgradeConfiguration config, UpgradeManager manager, int gold)
    {
        UpgradeIdentifier id = config.Identifier;
        int level = manager.GetLevel(id), max = manager.GetMaxLevel(id), cost = manager.CalculateCost(config);
        nameText.text = config.Name;
        LevelText = titleLevelText.text = $"LVL {level}";
        if (level >= max) SetTitleColorForMaxLevel(); else SetDefaultTitleColor();
        descriptionStringLocalizer.StringReference = "Upgrade_" + id + "_Description";
        descriptionStringLocalizer.GetComponent<TMP_Text>().text = config.Description;
        HideAllStatUpgradeUIElements();
        StatUpgradeUIElement row = statUpgradeUIElements[0];
        row.gameObject.SetActive(true);
        row.statName.text = config.UpgradeLevels.OfType<StatUpgrade>().First().Name;
        row.currentStatPanel.SetActive(level >= max - 1);
        row.currentToNextStatPanel.SetActive(level < max - 1);
        foreach (TMP_Text text in row.currentValues) text.text = manager.GetCurrentValueString(id);
        row.nextValue.text = manager.GetNextValueString(id);
        var final = config.UpgradeLevels.OfType<FinalUpgrade>().First();
        Parameter0 = final.GetParameterValue(0).ToString();
        finalUpgradeDescription.text = level >= max - 1 ? final.Description : UpgradeFinalLockedTerm;
        SetFinalUpgradeOpacity(level >= max - 1 ? 1f : 0.2f);
        costText.transform.parent.gameObject.SetActive(level < max);
        costText.text = cost.ToString();
        costText.color = gold >= cost ? canAffordTextColor : cannotAffordTextColor;
        animator.SetBool(IsMastered, level >= max);
    }
}

/// <summary>The Enchantments screen: five tiers of four buttons, the details panel and Refund All.</summary>
public sealed class UpgradeBuyerUI : MonoBehaviour
{
    public bool IsOpen;
    public Il2CppSystem.Collections.Generic.List<UpgradeTierUI> tiers = new();
    public Il2CppSystem.Collections.Generic.List<UpgradeButton> upgradeButtons = new();
    public UpgradeButton currentHighlightedUpgradeButton;
    public UpgradeDetailsUI upgradeDetailsUI;
    public UpgradeSoundPlayer soundPlayer;
    public Button refundButton;

    private static UpgradeManager Manager => LocalPlayer.Instance.GetUpgradeManager();

    public void Open()
    {
        gameObject.SetActive(true);
        IsOpen = true;
        RefreshButtons();
    }

    public void Close()
    {
        IsOpen = false;
        currentHighlightedUpgradeButton = null;
        gameObject.SetActive(false);
    }

    public void RefreshButtons()
    {
        int gold = LocalPlayer.Instance.GetGold();
        foreach (UpgradeButton button in upgradeButtons)
        {
            UpgradeIdentifier id = button.configuration.Identifier;
            button.SetLevel(Manager.GetLevel(id), Manager.GetMaxLevel(id));
            button.SetAffordableState(button.maxLevelAchieved || gold >= Manager.CalculateCost(button.configuration));
            button.UpdateLockState(new());
        }
    }

    /// <summary>Wires the game's own buttons and Refund All to the screen's handlers.</summary>
    public void Wire()
    {
        foreach (UpgradeButton button in upgradeButtons)
        {
            UpgradeButton b = button;
            b.OnHighlight = (System.Action)(() => Highlight(b));
            b.OnClicked = (System.Action)(() => Buy(b));
            b.OnMiddleMouseButtonClicked = (System.Action)(() => { });
        }
        refundButton.onClick = () => Manager.RefundAll();
    }

    private void Highlight(UpgradeButton button)
    {
        currentHighlightedUpgradeButton = button;
        upgradeDetailsUI.Show(button.configuration, Manager, LocalPlayer.Instance.GetGold());
    }

    private void Buy(UpgradeButton button)
    {
        if (!Manager.TryBuy(button.configuration.Identifier))
        {
            soundPlayer.PlayUpgradeFailSound();
            button.Animator.SetTrigger(UpgradeButton.UpgradeFailed);
            return;
        }
        soundPlayer.PlayUpgradeDoneSound(Manager.IsMaxLevel(button.configuration.Identifier));
        RefreshButtons();
        Highlight(button);
    }
}
