// Stand-in for the game's own code (namespace Il2Cpp), part 2: the mission's wizard with its stats,
// spells and health, the improvements the server applies, Health Potion pickups, the health bar,
// and GameSession, which lays the game out the way the game's scenes would.
using FMODUnity;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace Il2Cpp;

/// <summary>
/// Imitates the game's mission side. GameSession.Start builds the local player from the save and
/// the closed Enchantments screen: five tier columns of four buttons each, with upgrade identifier
/// t*4+r. StartMission ends any running mission and builds a new one holding the wizard, its
/// health, the improvements and pickup servers, and a HUD health bar. Stat.GetValue adds modifiers
/// flat, or as a percent of base for PercentAdd, so base 1 with modifiers summing to 50 gives 1.5.
/// Spell base stats scale by 1 + 0.25 × the spell's enum position, so Fireball's Damage is 10 ×
/// 1.25 = 12.5. PickUpPotion raises both pickup events, then heals 20 × the potion multiplier,
/// capped at MaxHealth.
/// </summary>
public enum StatType
{
    MaxHealth, Damage, Speed, Range, Projectiles, ElementStrengthMultiplier, ElementWeaknessMultiplier,
    HealthPotionAmountMultiplier, DropChance, Size, FireRate,
}

public enum StatCalculationType { Flat, PercentAdd }

public enum ElementType { None, Fire, Ice, Acid, Lightning, Dark }

public enum SpellType { MagicMissile, Fireball, Boulder, FrostNova, ChainLightning }

public enum HealthDepletionState { NotDepleted, Depleted }

public class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
{
    protected NetworkSingleton() => Instance = (T)this;

    public static T Instance { get; private set; }
}

public class StatModifier : Il2CppSystem.Object
{
    public float Value;

    public float GetValue() => Value;

    public override string ToString() => FormattableString.Invariant($"{GetType().Name} {Value:0.###}");
}

public sealed class StartingStatModifier : StatModifier
{
    public StatType StatType;
}

/// <summary>A stat: its base, how modifiers add to it, and the modifiers.</summary>
public sealed class Stat : Il2CppSystem.Object
{
    public StatType StatType;
    public float BaseValue;
    public StatCalculationType StatCalculationType;
    public Il2CppSystem.Collections.Generic.List<StatModifier> Modifiers = new();

    public float GetSumOfModifiers() => Modifiers.Sum(m => m.Value);
    public float GetSumOfNonStartingModifiers() => Modifiers.Where(m => m is not StartingStatModifier).Sum(m => m.Value);

    /// <summary>Flat adds the modifiers; PercentAdd adds them as percent of the base.</summary>
    public float GetValue() => StatCalculationType == StatCalculationType.Flat
        ? BaseValue + GetSumOfModifiers()
        : BaseValue * (1 + GetSumOfModifiers() / 100f);

    public string GetDisplayValue() => FormattableString.Invariant($"{GetValue():0.###}");
}

public sealed class SpellAttributes : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<Stat> Stats = new();

    public Stat GetStat(StatType type) => Stats.FirstOrDefault(s => s.StatType == type);

    public void AddImprovement(StartingStatModifier modifier) => GetStat(modifier.StatType)?.Modifiers.Add(modifier);
}

public sealed class SpellStat : Il2CppSystem.Object
{
    public StatType Stat;
    public float Value;
}

public sealed class SpellConfiguration : Il2CppSystem.Object
{
    public SpellType SpellType;
    public Il2CppSystem.Collections.Generic.List<SpellStat> Stats = new();
}

public static class SpellConfigurationRepository
{
    /// <summary>Every spell's base stats: (stat, calculation, base).</summary>
    internal static readonly (StatType Type, StatCalculationType Calc, float Base)[] SpellStats =
    {
        (StatType.Damage, StatCalculationType.Flat, 10), (StatType.Speed, StatCalculationType.Flat, 12),
        (StatType.Range, StatCalculationType.Flat, 8), (StatType.Size, StatCalculationType.PercentAdd, 1),
        (StatType.FireRate, StatCalculationType.PercentAdd, 1),
    };

    public static Il2CppSystem.Collections.Generic.List<SpellConfiguration> Get() => new(
        Enum.GetValues<SpellType>().Select(spell => new SpellConfiguration
        {
            SpellType = spell,
            Stats = new(SpellStats.Select(s => new SpellStat { Stat = s.Type, Value = s.Base * (1 + (int)spell * 0.25f) })),
        }));
}

/// <summary>The wizard's stats: character stats, equipped spells with their elements and attributes.</summary>
public sealed class PlayerStats : Il2CppSystem.Object
{
    public Il2CppSystem.Collections.Generic.List<Stat> characterStats = new();
    public Il2CppSystem.Collections.Generic.Dictionary<SpellType, SpellAttributes> attributeForSpells = new();
    internal readonly Dictionary<SpellType, ElementType> Elements = new();
    private readonly Il2CppSystem.Collections.Generic.List<SpellType> _equipped = new();

    public void Equip(SpellType spell, ElementType element)
    {
        _equipped.Add(spell);
        Elements[spell] = element;
        var attributes = new SpellAttributes();
        SpellConfiguration config = SpellConfigurationRepository.Get().First(c => c.SpellType == spell);
        foreach (SpellStat stat in config.Stats)
        {
            var calc = SpellConfigurationRepository.SpellStats.First(s => s.Type == stat.Stat).Calc;
            attributes.Stats.Add(new Stat { StatType = stat.Stat, BaseValue = stat.Value, StatCalculationType = calc });
        }
        attributeForSpells[spell] = attributes;
    }

    public Il2CppSystem.Collections.Generic.List<SpellType> GetEquippedSpells() => _equipped;
    public Il2CppSystem.Collections.Generic.List<Stat> GetPlayerStats() => characterStats;
    public ElementType GetElement(SpellType spell) => Elements.GetValueOrDefault(spell);
    public int GetLevel(SpellType spell) => 1;

    public float GetCharacterValue(StatType type) =>
        (characterStats.FirstOrDefault(s => s.StatType == type) ?? throw new ArgumentException($"{type} is not a character stat")).GetValue();

    public bool HasAnyCharacterImprovementFor(StatType type) => characterStats.Any(s => s.StatType == type && s.Modifiers.Count > 0);

    public float GetSpellValue(SpellType spell, StatType type) =>
        (attributeForSpells[spell].GetStat(type) ?? throw new ArgumentException($"{spell} has no {type}")).GetValue();
}

/// <summary>The server's side of the wizard's improvements: starting modifiers and infusions.</summary>
public sealed class ImprovementsManager : NetworkSingleton<ImprovementsManager>
{
    public GameplayPlayerIdentity wizard;

    public void AddStartingStatModifiers(Il2CppSystem.Collections.Generic.List<StartingStatModifier> modifiers)
    {
        foreach (StartingStatModifier modifier in modifiers)
            wizard.stats.characterStats.FirstOrDefault(s => s.StatType == modifier.StatType)?.Modifiers.Add(modifier);
    }

    public void AddSpellInfusion(SpellType spell, ElementType element) => wizard.stats.Elements[spell] = element;
}

public sealed class GameplayPlayerIdentity : NetworkBehaviour
{
    public PlayerStats stats;
    public GameplayPlayer currentGameplayPlayer;

    public string GetDisplayName() => "Wizard";
}

public sealed class GameplayPlayer : NetworkBehaviour
{
    public PlayerHealthContainer HealthContainer;
}

public sealed class PlayerHealthContainer : NetworkBehaviour
{
    public float CurrentHealth = 100, MaxHealth = 100;
    public HealthDepletionState DepletionState;

    public void AddHealthFromPlayer(float amount, ulong fromClientId) => CurrentHealth = Math.Min(MaxHealth, CurrentHealth + amount);

    public void TakeDamage(float amount)
    {
        CurrentHealth = Math.Max(0, CurrentHealth - amount);
        if (CurrentHealth <= 0) DepletionState = HealthDepletionState.Depleted;
    }
}

/// <summary>The health bar: a slider that follows the wizard's health, with a cap at its right end when full.</summary>
public sealed class PlayerHealthDisplay : MonoBehaviour
{
    public Slider bar;
    public GameObject rightCorner;
    public PlayerHealthContainer health;

    public void Update()
    {
        if (health == null) return;
        bar.maxValue = health.MaxHealth;
        bar.value = health.CurrentHealth;
        bar.fillRect.anchorMax = new Vector2(bar.normalizedValue, 1);
        rightCorner.SetActive(health.CurrentHealth >= health.MaxHealth);
    }
}

public sealed class HealthPotionCollectedEventArgs : Il2CppSystem.Object
{
    public bool WasHealthFullOnCollection;
}

public sealed class HealthPickUpEventData : Il2CppSystem.Object
{
    public ulong PickedUpByClientId;
    public float AmountOfHealth;
}

public static class HealthPickUpEvents
{
    public static LocalEvent<HealthPickUpEventData> OnPickUp;
}

public sealed class HealthPickupSoundPlayer : MonoBehaviour
{
    public EventReference spawnSound = new() { Path = "event:/Pickups/PotionSpawn" };
    public EventReference pickupSound = new() { Path = "event:/Pickups/PotionPickup" };
}

public sealed class PickupSpawner : NetworkSingleton<PickupSpawner>
{
    public GameObject HealthPickupPrefab;

    public void SpawnPickup(Vector3 position, Quaternion rotation, GameObject prefab)
    {
        GameObject pickup = UnityEngine.Object.Instantiate(prefab, null);
        pickup.SetActive(true);
        pickup.transform.position = position;
        Console.WriteLine($"Game: {prefab.name} dropped at {position}");
    }
}

/// <summary>
/// Lays out the game as its scenes would: the local player and its save, the Enchantments screen,
/// and on demand a mission's wizard, health bar and servers. What a player does goes through the
/// game objects themselves.
/// </summary>
public static class GameSession
{
    private static readonly (StatType Type, StatCalculationType Calc, float Base)[] CharacterStats =
    {
        (StatType.MaxHealth, StatCalculationType.Flat, 100), (StatType.Damage, StatCalculationType.PercentAdd, 1),
        (StatType.Projectiles, StatCalculationType.Flat, 0), (StatType.ElementStrengthMultiplier, StatCalculationType.Flat, 1),
        (StatType.ElementWeaknessMultiplier, StatCalculationType.Flat, 1), (StatType.HealthPotionAmountMultiplier, StatCalculationType.PercentAdd, 1),
        (StatType.DropChance, StatCalculationType.PercentAdd, 5), (StatType.Size, StatCalculationType.PercentAdd, 1),
        (StatType.FireRate, StatCalculationType.PercentAdd, 1),
    };

    private static GameObject _mission;

    public static UpgradeBuyerUI Buyer { get; private set; }
    public static GameplayPlayerIdentity Wizard => _mission == null ? null : _mission.GetComponentsInChildren<GameplayPlayerIdentity>()[0];

    /// <summary>The game starts: its events, the local player from the save, and the Enchantments screen (closed).</summary>
    public static void Start(string savePath)
    {
        LocalEvents.OnUpgradeRefundsPerformed = new();
        LocalEvents.OnUpgradePerformed = new();
        LocalEvents.OnHealthPotionCollected = new();
        HealthPickUpEvents.OnPickUp = new();
        var root = new GameObject("LocalPlayer");
        SaveManager save = root.AddComponent<SaveManager>();
        save.SavePath = savePath;
        root.AddComponent<LocalPlayer>().Init(save.Load());
        // The game's own listener: refunds are saved.
        LocalEvents.OnUpgradeRefundsPerformed.Listen(_ => SaveManager.Instance.Save());
        Buyer = BuildScreen();
        Buyer.Wire();
        Buyer.RefreshButtons();
        Buyer.Close();
    }

    private static T Node<T>(string name, Transform parent) where T : Component, new()
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>().SetParent(parent, false);
        return typeof(T) == typeof(RectTransform) ? go.GetComponent<T>() : go.AddComponent<T>();
    }

    private static TMP_Text Text(string name, Transform parent) => Node<TextMeshProUGUI>(name, parent);

    private static UpgradeBuyerUI BuildScreen()
    {
        RectTransform canvas = Node<RectTransform>("Canvas", null);
        canvas.gameObject.AddComponent<Canvas>();
        canvas.sizeDelta = new Vector2(1920, 1080);
        UpgradeBuyerUI buyer = Node<UpgradeBuyerUI>("UpgradeBuyerUI", canvas);
        buyer.gameObject.AddComponent<CanvasGroup>();
        buyer.soundPlayer = buyer.gameObject.AddComponent<UpgradeSoundPlayer>();
        var rows = Node<VerticalLayoutGroup>("Tiers", buyer.transform);
        UpgradeManager manager = LocalPlayer.Instance.GetUpgradeManager();
        for (int t = 0; t < 5; t++)
        {
            UpgradeTierUI tier = Node<UpgradeTierUI>($"Upgrade_Tier_{t + 1}", rows.transform);
            tier.upgradeTierConfiguration = new UpgradeTierConfiguration { name = $"Tier_{t + 1}" };
            Text("Title", tier.transform).text = $"Tier {t + 1}";
            for (int r = 0; r < 4; r++)
            {
                UpgradeButton button = Node<UpgradeButton>($"UpgradeButton_{r + 1}", tier.transform);
                button.configuration = manager.configurationForUpgrades[(UpgradeIdentifier)(t * 4 + r)];
                tier.upgradeTierConfiguration.UpgradesIncludedInTier.Add(button.configuration.Identifier);
                button.gameObject.AddComponent<Button>();
                Animator animator = button.gameObject.AddComponent<Animator>();
                animator.parameters = new[] { "UpgradeFailed", "SingleRefund" }
                    .Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Trigger }).ToArray();
                button.iconImage = Node<Image>("Icon", button.transform);
                button.iconImage.sprite = button.configuration.Icon;
                button.iconGlow = Node<Image>("Glow", button.transform);
                button.iconGlow.sprite = button.configuration.Glow;
                Transform pips = Node<RectTransform>("Levels", button.transform);
                button.upgradeLevelObjects = Enumerable.Range(1, 6).Select(i => Node<RectTransform>($"Level_{i}", pips).gameObject).ToArray();
                tier.upgradeButtons.Add(button);
                buyer.upgradeButtons.Add(button);
            }
            buyer.tiers.Add(tier);
        }
        buyer.upgradeDetailsUI = BuildDetails(buyer.transform);
        buyer.refundButton = Node<Button>("RefundAll", buyer.transform);
        return buyer;
    }

    private static UpgradeDetailsUI BuildDetails(Transform parent)
    {
        UpgradeDetailsUI details = Node<UpgradeDetailsUI>("UpgradeDetails", parent);
        details.animator = details.gameObject.AddComponent<Animator>();
        details.animator.parameters = new[] { new AnimatorControllerParameter { name = "IsMastered", type = AnimatorControllerParameterType.Bool } };
        details.nameText = Text("Name", details.transform);
        details.titleLevelText = Text("Level", details.transform);
        TMP_Text description = Text("Description", details.transform);
        details.descriptionStringLocalizer = description.gameObject.AddComponent<LocalizeStringEvent>();
        for (int i = 0; i < 2; i++)
        {
            StatUpgradeUIElement row = Node<StatUpgradeUIElement>($"Stat_{i + 1}", details.transform);
            row.statName = Text("StatName", row.transform);
            row.currentStatPanel = Node<RectTransform>("Current", row.transform).gameObject;
            row.currentValues.Add(Text("Value", row.currentStatPanel.transform));
            row.currentToNextStatPanel = Node<RectTransform>("CurrentToNext", row.transform).gameObject;
            row.currentValues.Add(Text("Value", row.currentToNextStatPanel.transform));
            row.nextValue = Text("Next", row.currentToNextStatPanel.transform);
            details.statUpgradeUIElements.Add(row);
        }
        details.finalUpgradeDescription = Text("Mastery", details.transform);
        details.costText = Text("Cost", Node<RectTransform>("CostRow", details.transform));
        return details;
    }

    /// <summary>A mission starts: the owned wizard with three spells, its health bar, and the mission's servers.</summary>
    public static void StartMission()
    {
        EndMission();
        UnityEngine.SceneManagement.SceneManager.LoadScene("Mission");
        _mission = new GameObject("Mission");
        GameplayPlayerIdentity wizard = Node<GameplayPlayerIdentity>("Wizard", _mission.transform);
        wizard.IsOwner = wizard.IsSpawned = wizard.IsServer = true;
        wizard.stats = new PlayerStats();
        foreach (var (type, calc, value) in CharacterStats)
            wizard.stats.characterStats.Add(new Stat { StatType = type, StatCalculationType = calc, BaseValue = value });
        wizard.stats.Equip(SpellType.MagicMissile, ElementType.None);
        wizard.stats.Equip(SpellType.Fireball, ElementType.Fire);
        wizard.stats.Equip(SpellType.Boulder, ElementType.None);
        wizard.currentGameplayPlayer = Node<GameplayPlayer>("Body", wizard.transform);
        PlayerHealthContainer health = wizard.currentGameplayPlayer.HealthContainer = wizard.currentGameplayPlayer.gameObject.AddComponent<PlayerHealthContainer>();
        health.IsOwner = health.IsSpawned = true;

        ImprovementsManager improvements = Node<ImprovementsManager>("ImprovementsManager", _mission.transform);
        improvements.wizard = wizard;
        PickupSpawner spawner = Node<PickupSpawner>("PickupSpawner", _mission.transform);
        spawner.IsServer = true;
        spawner.HealthPickupPrefab = Node<RectTransform>("HealthPotion", spawner.transform).gameObject;
        spawner.HealthPickupPrefab.SetActive(false);
        Node<HealthPickupSoundPlayer>("HealthPickupSounds", _mission.transform);

        RectTransform hud = Node<RectTransform>("HUD", _mission.transform);
        hud.sizeDelta = new Vector2(1920, 1080);
        PlayerHealthDisplay display = Node<PlayerHealthDisplay>("PlayerHealthDisplay", hud);
        display.health = health;
        display.bar = Node<Slider>("HealthBar", display.transform);
        ((RectTransform)display.bar.transform).sizeDelta = new Vector2(300, 24);
        RectTransform area = Node<RectTransform>("Fill Area", display.bar.transform);
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        area.sizeDelta = Vector2.zero;
        display.bar.fillRect = Node<Image>("Fill", area).rectTransform;
        display.bar.fillRect.anchorMin = Vector2.zero;
        display.bar.fillRect.sizeDelta = Vector2.zero;
        display.bar.fillRect.GetComponent<Image>().sprite = Art.Blank("health_fill", 8, 4, new Color(0.8f, 0.1f, 0.1f));
        Image corner = Node<Image>("RightCorner", area);
        corner.sprite = Art.Blank("health_cap", 4, 4, new Color(0.8f, 0.1f, 0.1f));
        corner.rectTransform.anchorMin = new Vector2(1, 0);
        corner.rectTransform.anchorMax = Vector2.one;
        corner.rectTransform.sizeDelta = new Vector2(4, 0);
        display.rightCorner = corner.gameObject;
        display.Update();
        Console.WriteLine("Game: mission started");
    }

    public static void EndMission()
    {
        if (_mission == null) return;
        UnityEngine.Object.Destroy(_mission);
        _mission = null;
        UnityEngine.SceneManagement.SceneManager.LoadScene("Hub");
        Console.WriteLine("Game: mission over");
    }

    /// <summary>The wizard picks up a Health Potion: both pickup events, then the game heals it.</summary>
    public static void PickUpPotion()
    {
        GameplayPlayerIdentity wizard = Wizard;
        PlayerHealthContainer health = wizard.currentGameplayPlayer.HealthContainer;
        float amount = 20f * wizard.stats.GetCharacterValue(StatType.HealthPotionAmountMultiplier);
        LocalEvents.OnHealthPotionCollected.Trigger(new HealthPotionCollectedEventArgs { WasHealthFullOnCollection = health.CurrentHealth >= health.MaxHealth });
        HealthPickUpEvents.OnPickUp.Trigger(new HealthPickUpEventData { PickedUpByClientId = wizard.OwnerClientId, AmountOfHealth = amount });
        health.AddHealthFromPlayer(amount, wizard.OwnerClientId);
        RuntimeManager.PlayOneShot(UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.Of<HealthPickupSoundPlayer>())
            .TryCast<HealthPickupSoundPlayer>().pickupSound, health.transform.position);
    }
}

/// <summary>An enemy's health: the game's damage method, with the amount, who dealt it and (through the enemy) where.</summary>
public sealed class EnemyHealth : NetworkBehaviour
{
    public float Health = 100;

    public void TakeDamage(float damage, GameplayPlayerIdentity attacker) => Health -= damage;
}
