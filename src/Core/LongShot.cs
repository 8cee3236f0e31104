namespace SpellBrigadeArcane.Core;

/// <summary>
/// The damage bonus a hit gets the farther away its target is, so killing from a distance pays off.
/// </summary>
public static class LongShot
{
    public const float DefaultNear = 4f;
    public const float DefaultFar = 16f;
    public const float DefaultMaxBonus = 0.2f;

    /// <summary>
    /// 1.0 up to <paramref name="near"/>, the full bonus from <paramref name="far"/> on, a straight
    /// line between.
    /// </summary>
    public static float Multiplier(float distance, float near = DefaultNear, float far = DefaultFar, float maxBonus = DefaultMaxBonus)
    {
        // Equal bounds would divide by zero in the ramp below.
        if (far <= near)
        {
            throw new ArgumentException($"far ({far}) must be greater than near ({near})");
        }

        // Written negated so a NaN distance also gets no bonus.
        if (!(distance > near))
        {
            return 1f;
        }

        if (distance >= far)
        {
            return 1f + maxBonus;
        }

        // With the defaults, distance 10 gives 1 + 0.2 × 6 / 12 = 1.1.
        return 1f + maxBonus * (distance - near) / (far - near);
    }

    /// <summary>A non-positive or non-finite reading is passed through unchanged rather than guessed at.</summary>
    public static float Apply(float amount, float distance)
    {
        // Zero or negative amounts, such as a heal or a miss, pass through untouched.
        if (amount <= 0f || !float.IsFinite(amount) || !float.IsFinite(distance))
        {
            return amount;
        }

        var result = amount * Multiplier(distance);

        // Two finite readings can still multiply out of range.
        return float.IsFinite(result) ? result : amount;
    }
}
