namespace SpellBrigadeArcane.Core;

/// <summary>
/// Holds a freshly picked up Health Potion for the wizard, and drinks it when health drops below a
/// threshold.
/// </summary>
public sealed class PotionBelt
{
    private readonly Queue<float> _stored = new();

    public PotionBelt(float threshold = DefaultThreshold, int capacity = 1)
    {
        // Both ends are excluded: at 0 no health could be below it, and at 1 it would fire at any
        // damage.
        if (threshold <= 0 || threshold >= 1)
        {
            throw new ArgumentOutOfRangeException(nameof(threshold), threshold, "must be between 0 and 1");
        }

        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "must be at least 1");
        }

        Threshold = threshold;
        Capacity = capacity;
    }

    public const float DefaultThreshold = 0.3f;

    public float Threshold { get; }
    public int Capacity { get; }
    public int Stored => _stored.Count;

    /// <returns>Whether the potion was taken.</returns>
    public bool OnPotionCollected(bool healthWasFull, float healAmount)
    {
        // Taken only at full health, for a finite positive heal, and while there is room; a
        // refused potion stores nothing.
        if (!healthWasFull || !float.IsFinite(healAmount) || healAmount <= 0 || _stored.Count >= Capacity)
        {
            return false;
        }

        _stored.Enqueue(healAmount);
        return true;
    }

    /// <returns>The heal amount to apply, or <c>null</c>.</returns>
    public float? TryDrink(float health, float maxHealth)
    {
        // A dead wizard never drinks, and a non-positive maximum would make the ratio below
        // meaningless.
        if (_stored.Count == 0 || maxHealth <= 0 || health <= 0)
        {
            return null;
        }

        // Strictly below: at the default 0.3, 29 of 100 health drinks and 50 of 100 does not; a
        // NaN ratio never drinks.
        if (!(health / maxHealth < Threshold))
        {
            return null;
        }

        // Oldest potion first.
        return _stored.Dequeue();
    }

    /// <summary>Drops every saved potion.</summary>
    public void Clear()
    {
        _stored.Clear();
    }
}
