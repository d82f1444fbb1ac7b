namespace LegendaryLoot.Powers;

/// <summary>The debuffs a power can put on a creature; each is its own status effect.</summary>
public enum DebuffKind
{
    Slow,
    Paralyze,
    Bleed,
    Vulnerable,
    Drained,
}
