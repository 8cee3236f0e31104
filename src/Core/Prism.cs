namespace SpellBrigadeArcane.Core;

/// <summary>
/// Works out the Prism bonus from the elements on a wizard's spells.
/// </summary>
public static class Prism
{
    /// <summary>
    /// Four percent each, so all five elements give 20%.
    /// </summary>
    public const float DefaultPercentPerElement = 4f;

    /// <summary>A wizard has five spells, so five distinct elements is every element there is.</summary>
    public const int MaxElements = 5;

    /// <summary>All five bases. None of their names contains another, so scanning for them cannot double-count one spell.</summary>
    public static readonly IReadOnlyList<string> BaseElements =
        new[] { "Fire", "Ice", "Acid", "Lightning", "Dark" };

    /// <summary>
    /// The number of distinct bases named across a wizard's spells' elements.
    /// </summary>
    public static int DistinctBaseElements(IEnumerable<string> elementNames)
    {
        // Each base counts once, so two Fire spells count as one element.
        var found = new HashSet<string>();
        foreach (var name in elementNames)
        {
            if (name == null)
            {
                continue;
            }

            foreach (var element in BaseElements)
            {
                // A case-sensitive substring test: an element name holding two bases counts both.
                if (name.Contains(element, StringComparison.Ordinal))
                {
                    found.Add(element);
                }
            }
        }

        return found.Count;
    }

    /// <summary>The total bonus for a count of elements, capped at <see cref="MaxElements"/>.</summary>
    public static float BonusPercent(int distinctElements, float percentPerElement = DefaultPercentPerElement) =>
        Math.Clamp(distinctElements, 0, MaxElements) * percentPerElement;
}

/// <summary>
/// Tracks the Prism bonus already applied and hands out only the increase each time it is asked.
/// </summary>
public sealed class PrismTracker
{
    private readonly float _percentPerElement;

    public PrismTracker(float percentPerElement = Prism.DefaultPercentPerElement)
    {
        // Rejects NaN and infinity as well as zero and negatives.
        if (!float.IsFinite(percentPerElement) || percentPerElement <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(percentPerElement), percentPerElement, "must be above 0");
        }

        _percentPerElement = percentPerElement;
    }

    /// <summary>The bonus currently applied, so it is never applied twice.</summary>
    public float Applied { get; private set; }

    /// <summary>The distinct elements behind <see cref="Applied"/>.</summary>
    public int Elements { get; private set; }

    /// <returns>The extra to add now; 0 when the bonus did not grow.</returns>
    public float Update(int distinctElements)
    {
        var wanted = Prism.BonusPercent(distinctElements, _percentPerElement);
        // The bonus never shrinks: losing an element returns 0 and leaves Applied and Elements
        // where they were.
        if (wanted <= Applied)
        {
            return 0;
        }

        // E.g. Applied 8 (two elements), now three: wanted 12, so 4 is handed out.
        var delta = wanted - Applied;
        Applied = wanted;
        // Clamped like the bonus, so it never exceeds MaxElements.
        Elements = Math.Clamp(distinctElements, 0, Prism.MaxElements);
        return delta;
    }
}
