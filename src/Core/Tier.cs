using UnityEngine;

namespace LegendaryLoot.Core
{
    /// <summary>
    /// Item tiers, in rising order. The numbers are fixed: odds index i is tier i + 1, and
    /// lla-kill100 counts by (int)tier.
    /// </summary>
    public enum Tier
    {
        None = 0,
        Normal = None,
        White = None,
        Uncommon = 1,
        Magic = 2,
        Rare = 3,
        Epic = 4,
        Legendary = 5,
        /// <summary>The highest tier a shop row sells.</summary>
        Mythic = Legendary,
        Unique = 6,
    }

    public static class Tiers
    {
        private static readonly string[] Hex = { "#FFFFFF", "#1EFF00", "#0070DD", "#FFD100", "#A335EE", "#FF8000", "#D4AF37" };

        public static string GetLabel(Tier tier) => tier == Tier.None ? "Normal" : tier.ToString();

        public static string GetHex(Tier tier) => Hex[Mathf.Clamp((int)tier, 0, Hex.Length - 1)];

        public static Color GetColor(Tier tier)
        {
            ColorUtility.TryParseHtmlString(GetHex(tier), out Color c);
            return c;
        }

        public static string Colorize(string text, Tier tier) => $"<color={GetHex(tier)}>{text}</color>";

        /// <summary>The tier whose value ranges an item rolls in: a Unique rolls in Legendary's.</summary>
        public static Tier ValueTier(Tier tier) => tier == Tier.Unique ? Tier.Legendary : tier;

        /// <summary>Uncommon 1 up to Legendary 5; a Unique gets as many as a Legendary.</summary>
        public static int AffixCount(Tier tier) => (int)ValueTier(tier);

        /// <summary>Raises a tier by steps, up to Legendary; a Unique stays Unique.</summary>
        public static Tier Bump(Tier tier, int steps)
        {
            if (tier == Tier.Unique) return tier;
            return (Tier)Mathf.Clamp((int)tier + steps, (int)Tier.Uncommon, (int)Tier.Legendary);
        }
    }
}
