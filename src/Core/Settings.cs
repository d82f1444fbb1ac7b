namespace LegendaryLoot.Core
{
    /// <summary>The "Unique chance" setting: a multiplier on the biome's Unique chance.</summary>
    public enum UniqueChancePreset
    {
        Off,
        Half,
        Normal,
        Triple,
        Ten,
        Always,
    }

    /// <summary>The "Tooltip font" setting. Designed must stay first (0).</summary>
    public enum TooltipFont
    {
        Designed,
        Norse,
        Vanilla,
    }
}
