namespace SpellBrigadeArcane.Core;

/// <summary>The four enchantments.</summary>
public enum ArcaneId { Volley, Reach, Attunement, Alchemy }
