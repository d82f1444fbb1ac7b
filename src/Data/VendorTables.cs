using System;
using System.Collections.Generic;
using LegendaryLoot.Core;
using UnityEngine;

namespace LegendaryLoot.Data
{
    /// <summary>Vendor merchant settings.</summary>
    public class VendorTables
    {
        /// <summary>
        /// Falls back to the key itself when TypeNames is null, lacks the key, or maps it to an
        /// empty name, so a non-null key always gets a non-null label.
        /// </summary>
        public string TypeName(string type)
        {
            return TypeNames != null && TypeNames.TryGetValue(type, out var n) && !string.IsNullOrEmpty(n) ? n : type;
        }

        /// <summary>Reroll price for alternative number n: RerollCost + RerollCostStep × n(n+1)/2.</summary>
        public int RerollPrice(int n)
        {
            // Integer math; the division is exact because n(n+1) is always even. With the defaults
            // 50 and 10: n=0 gives 50, n=1 gives 60, n=2 gives 80, n=3 gives 110.
            return RerollCost + RerollCostStep * n * (n + 1) / 2;
        }

        /// <summary>
        /// Run after loading and before any lookup. It replaces collections the config left null
        /// and rebuilds the confirm set; until it runs, NeedsConfirm stays false.
        /// </summary>
        public void Prepare()
        {
            TierSellPrice = TierSellPrice ?? new Dictionary<string, float>();
            BiomeSellMultiplier = BiomeSellMultiplier ?? new List<float>();
            BiomeBuyMultiplier = BiomeBuyMultiplier ?? new List<float>();
            Shops = Shops ?? new Dictionary<string, ShopDef>();
            TypeNames = TypeNames ?? new Dictionary<string, string>();
            BossKeys = BossKeys ?? new Dictionary<string, string>();
            Stalls = Stalls ?? new Dictionary<string, StallDef>();
            // This is a case-insensitive copy of ConfirmTiers, so later edits to that list only
            // take effect after another Prepare.
            _confirm = new HashSet<string>(ConfirmTiers ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public bool NeedsConfirm(Tier tier)
        {
            // Compares the enum name ignoring case, so "legendary" in the config still matches.
            return _confirm != null && _confirm.Contains(tier.ToString());
        }

        /// <summary>Sell price per tier (0 if the tier is not listed).</summary>
        public float TierPrice(Tier tier)
        {
            if (TierSellPrice == null)
            {
                return 0;
            }

            // Scans instead of indexing so keys match regardless of case. If two keys differ only
            // in case, the first one enumerated wins.
            foreach (var kv in TierSellPrice)
            {
                if (string.Equals(kv.Key, tier.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value;
                }
            }

            return 0;
        }

        /// <summary>Multiplier at index step, clamped to the list; 1 when the list is empty.</summary>
        public static float AtStep(List<float> list, int step)
        {
            if (list == null || list.Count == 0)
            {
                return 1f;
            }

            // Negative steps use the first entry and steps past the end reuse the last. For
            // example, step 10 on the default sell list gives 3.0.
            return list[Math.Max(0, Math.Min(step, list.Count - 1))];
        }

        public int CoinStackSize = 999999;
        public bool CoinsWeightless = true;
        /// <summary>Base sell prices per tier.</summary>
        public Dictionary<string, float> TierSellPrice = new Dictionary<string, float>
        {
            { "Uncommon", 5 }, { "Magic", 12 }, { "Rare", 30 }, { "Epic", 50 }, { "Legendary", 100 }, { "Unique", 400 },
        };
        /// <summary>Per biome step: sell price is multiplied by this value.</summary>
        public List<float> BiomeSellMultiplier = new List<float> { 1.0f, 1.25f, 1.5f, 1.75f, 2.0f, 2.25f, 2.5f, 3.0f };
        public float CraftedSellShare = 0.25f;
        /// <summary>Tiers that require a confirm before selling/salvaging.</summary>
        public List<string> ConfirmTiers = new List<string> { "Legendary", "Unique" };
        /// <summary>Per biome step: buy price is multiplied by this value.</summary>
        public List<float> BiomeBuyMultiplier = new List<float> { 1.0f, 1.5f, 2.5f, 4.0f, 6.0f, 8.0f, 11.0f, 15.0f };

        /// <summary>Personal merchant stalls.</summary>
        public Dictionary<string, StallDef> Stalls = new Dictionary<string, StallDef>();
        /// <summary>Shops by key.</summary>
        public Dictionary<string, ShopDef> Shops = new Dictionary<string, ShopDef>();
        /// <summary>Display name per shop category.</summary>
        public Dictionary<string, string> TypeNames = new Dictionary<string, string>();
        public Dictionary<string, string> BossKeys = new Dictionary<string, string>();

        public float ChosenTierPrice = 4;
        public float MysteryPrice = 40;
        public float MysteryUniqueChance = 1;
        public float MysteryNextBiomeChance = 2;
        public int RerollCost = 50;
        public int RerollCostStep = 10;
        public int SpecialsPerVendor = 2;
        public float SpecialPrice = 10;
        public int SpecialTierBump = 1;
        public float UniqueGamblePrice = 2500;
        public string UniqueGambleFrom = "AshLands";

        /// <summary>
        /// Built by Prepare and not read from the config; it is null until Prepare runs.
        /// </summary>
        [NonSerialized] private HashSet<string> _confirm;
    }

    /// <summary>Personal shop stall.</summary>
    public class StallDef
    {
        public string Category = "Misc";
        public List<string> Tags = new List<string> { "Misc", "Decor" };
        public string Name = "Stall";
        public string Description = "";
        /// <summary>NPC greeting when you open the stall.</summary>
        public string Greeting = "";
        public string Voice;
        public float VoiceChance = 25;
        public List<string> Talk = new List<string>();
        public Dictionary<string, int> Requirements = new Dictionary<string, int>();
        public string Blueprint;
        /// <summary>The NPC standing by the stall.</summary>
        public string Npc;
        public string Hat;
        /// <summary>NPC position and rotation on the stall.</summary>
        public List<float> NpcPosition = new List<float> { 0, 0, 0 };
        public float NpcRotation = 180;
        public float NpcScale = 1;
        public List<float> HatPosition = new List<float> { 0, 0, 0 };
        public List<float> HatRotation = new List<float> { 0, 0, 0 };
        public float HatScale = 1;
        public float HatLight = 1;
        public Dictionary<string, StallSell> Sells = new Dictionary<string, StallSell>();
        public List<StallItem> Items = new List<StallItem>();
        public string Icon;
        public string IconFile;
    }

    /// <summary>One line for sale on a stall.</summary>
    public class StallSell
    {
        public float Price = 10;
        public int Stack = 1;
    }

    /// <summary>An item or boss key sold at a stall.</summary>
    public class StallItem
    {
        public string Item;
        public string Boss;
        public float Price = 10;
        public int Stack = 1;
    }

    /// <summary>A shop with its label and the wares it sells.</summary>
    public class ShopDef
    {
        public string Label = "gear";
        public List<string> Sells = new List<string>();
    }
}
