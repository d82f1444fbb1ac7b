namespace LegendaryLoot;

/// <summary>The parts of a tooltip that TooltipFonts gives their own font.</summary>
public enum FontRole
{
    Title,
    Description,
    Heading,
    Label,
    Value,
    Affix,
    SkillName,
    /// <summary>Plain body text; no font file of its own, so it is drawn in the Label font.</summary>
    Body = Label,
}
