namespace SpellBrigadeArcane.Core;

/// <summary>
/// Start prices of the price rows: each row's start grows by the same ratio as the one before it.
/// </summary>
public static class Pricing
{
    public static int NextRowStart(int startIV, int startV)
    {
        if (startIV <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startIV), startIV, "must be positive");
        }

        if (startV <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startV), startV, "must be positive");
        }

        // Repeats the step from row IV to row V, e.g. 100 and 150 give 225; 100 and 125 give
        // 156.25, rounded to 156.
        var next = Math.Round((double)startV * startV / startIV, MidpointRounding.AwayFromZero);

        // Exactly 2^31 truncates to int.MinValue under an unchecked cast; refuse instead of guessing.
        if (next > int.MaxValue)
        {
            throw new OverflowException($"start price {next} doesn't fit an int");
        }

        // At least 1, e.g. 100 and 1 would round down to 0.
        return Math.Max(1, (int)next);
    }
}
