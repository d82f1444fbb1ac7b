/*
 * Holds quest settings: offer counts, distances, coin rewards and the hunt, camp, delve and trophy
 * definitions. Prepare must run after the fields are set. It installs three default difficulty
 * tiers when none are given and replaces null lists with empty ones, including the lists inside
 * each camp and delve.
 */
using System.Collections.Generic;

namespace LegendaryLoot.Data
{
    /// <summary>Quest offers and proximity settings.</summary>
    public class QuestFile
    {
        public int OffersPerVendor = 3;
        /// <summary>Accepted quests per vendor at most.</summary>
        public int MaxActivePerVendor = 3;
        public float ApproachDistance = 70;
        public float PinOffset = 40;
        public float AreaRadius = 60;
        public float SearchMin = 400;
        public float SearchMax = 1500;
        public bool RefillDelves = true;
        public float BountyCoins = 60;
        public float DelveCoins = 60;
        public float TrophyCoins = 40;

        public List<HuntDef> Hunts = new List<HuntDef>();
        public List<CampDef> Camps = new List<CampDef>();
        public List<DelveDef> Delves = new List<DelveDef>();
        public List<TrophyDef> Trophies = new List<TrophyDef>();
        /// <summary>Quest difficulty tiers; defaults are filled in when none are configured.</summary>
        public List<DifficultyDef> Difficulties = new List<DifficultyDef>();

        public void Prepare()
        {
            // A configured list of any length, even a single tier, is kept as is; only a null or
            // empty list gets the defaults.
            if (Difficulties == null || Difficulties.Count == 0)
            {
                // The default star ranges share their edges: Normal spans 0 to 1, Hard 1 to 3 and
                // Very Hard 3 to 5, so 1 and 3 fall in two tiers. Only Very Hard sets TierBump, to
                // 1, and coins scale 1.0, 1.5 and 2.5.
                Difficulties = new List<DifficultyDef>
                {
                    new DifficultyDef { Name = "Normal", Color = "#7CFC7C", MinStars = 0, MaxStars = 1, Coins = 1.0f },
                    new DifficultyDef { Name = "Hard", Color = "#FFA040", MinStars = 1, MaxStars = 3, Coins = 1.5f, BossBump = true },
                    new DifficultyDef { Name = "Very Hard", Color = "#FF5050", MinStars = 3, MaxStars = 5, Coins = 2.5f, TierBump = 1, BossBump = true },
                };
            }
            Hunts = Hunts ?? new List<HuntDef>();
            Camps = Camps ?? new List<CampDef>();
            Delves = Delves ?? new List<DelveDef>();
            Trophies = Trophies ?? new List<TrophyDef>();
            // Comes after Camps and Delves are made non-null above, so these loops always have a
            // list to walk.
            foreach (var c in Camps)
            {
                c.Locations = c.Locations ?? new List<string>();
                c.Creatures = c.Creatures ?? new List<string>();
            }
            // Hunts and Trophies hold no inner lists, so only camps and delves are walked.
            foreach (var d in Delves) d.Locations = d.Locations ?? new List<string>();
        }
    }

    /// <summary>Quest difficulty tier.</summary>
    public class DifficultyDef
    {
        public string Name = "Normal";
        public string Color = "#FFFFFF";
        /// <summary>Minimum stars for this tier.</summary>
        public int MinStars = 0;
        /// <summary>Maximum stars for this tier.</summary>
        public int MaxStars = 1;
        /// <summary>Coin reward multiplier.</summary>
        public float Coins = 1f;
        public int TierBump;
        public bool BossBump;
    }

    public class HuntDef
    {
        public string Title;
        public string Description = "";
        public string Creature;
        public string Biome = "Meadows";
        public int Stars = 3;
        public bool Water;
    }

    public class CampDef
    {
        public string Title;
        public string Description = "";
        public string Biome = "Meadows";
        public List<string> Locations = new List<string>();
        public List<string> Creatures = new List<string>();
        public int Count = 5;
        public int Stars = 1;
    }

    public class DelveDef
    {
        public string Title;
        public string Description = "";
        public string Biome = "BlackForest";
        public List<string> Locations = new List<string>();
        public string Found = "You found it!";
        public string Chest = "TreasureChest_forestcrypt";
    }

    public class TrophyDef
    {
        public string Title;
        public string Trophy;
        public string Description = "";
        public string Biome = "Meadows";
        public int Count = 1;
    }
}
