/*
 * Holds world event and hunt settings. EventFile carries the global event limits and timings, the
 * event types by key, the creatures per biome and the hunt settings, whose Predators and Packs
 * tables list weighted HuntPick entries per key. EventFile.Prepare must run after the fields are
 * set: it replaces null tables and lists with empty ones, down into each pick and each biome
 * entry. Event types, their buffs and their shrine health tables are not touched by Prepare.
 */
using System.Collections.Generic;

namespace LegendaryLoot.Data
{
    /// <summary>World event settings.</summary>
    public class EventFile
    {
        public bool Enabled = true;
        public float CheckMinutes = 10;
        public float SpawnMin = 60;
        public float SpawnMax = 120;
        public int PerPlayer = 2;
        public float NearRange = 800;
        public int CapPerPlayer = 4;
        public int CapMax = 16;
        /// <summary>Minimum spacing between events.</summary>
        public float Spacing = 250;
        /// <summary>Minimum distance from any player.</summary>
        public float BaseDistance = 50;
        public float ActivateRange = 60;
        public float LifetimeMinutes = 60;
        public float CooldownMinutes = 45;
        public float CooldownRadius = 150;
        public float CircleRadius = 80;
        public float CircleOffset = 40;
        public float LeaveRange = 120;
        public float LeaveSeconds = 90;
        public string Chest = "TreasureChest_meadows";
        public int GearRolls = 2;
        public float Gold = 10;
        public Dictionary<string, EventType> Types = new Dictionary<string, EventType>();
        /// <summary>Per biome: Creatures = plain, Champions = star enemy.</summary>
        public Dictionary<string, BiomeCreatures> Biomes = new Dictionary<string, BiomeCreatures>();
        public Dictionary<string, string> Bosses = new Dictionary<string, string>();
        public HuntedSettings Hunted = new HuntedSettings();

        /// <summary>
        /// Order matters here: each table is made non-null before its contents are walked further
        /// down.
        /// </summary>
        public void Prepare()
        {
            Types = Types ?? new Dictionary<string, EventType>();
            Biomes = Biomes ?? new Dictionary<string, BiomeCreatures>();
            Bosses = Bosses ?? new Dictionary<string, string>();
            Hunted = Hunted ?? new HuntedSettings();
            // Runs after Hunted is made non-null; the three inner collections are checked one by
            // one because any of them can be null on its own.
            Hunted.Predators = Hunted.Predators ?? new Dictionary<string, List<HuntPick>>();
            Hunted.Packs = Hunted.Packs ?? new Dictionary<string, List<HuntPick>>();
            Hunted.NoNextZone = Hunted.NoNextZone ?? new List<string>();
            // Both hunt tables share one walk; a null list or a null pick is skipped and stays in
            // place, so code reading the tables can still meet such null entries.
            foreach (var table in new[] { Hunted.Predators, Hunted.Packs })
                foreach (var list in table.Values)
                    if (list != null)
                        foreach (var p in list)
                            if (p != null)
                            {
                                // Every non-null pick ends with non-null Creatures and With lists,
                                // possibly empty.
                                p.Creatures = p.Creatures ?? new List<string>();
                                p.With = p.With ?? new List<string>();
                            }
            // Runs after Biomes is made non-null above; null biome entries are skipped and left as
            // they are.
            foreach (var b in Biomes.Values)
                if (b != null)
                {
                    b.Creatures = b.Creatures ?? new List<string>();
                    b.Champions = b.Champions ?? new List<string>();
                }
        }
    }

    /// <summary>Player hunt settings.</summary>
    public class HuntedSettings
    {
        public bool Enabled = true;
        public float Minutes = 6;
        public float Chance = 10;
        public float BaseDistance = 40;
        public float ApexChance = 50;
        public float NextZoneChance = 25;
        public int StarBonus = 2;
        public float DropMultiplier = 2;
        public float UniqueMultiplier = 3;
        public int MinWave = 2;
        public int MaxWave = 5;
        public float SpawnMin = 25;
        public float SpawnMax = 35;
        public float EscapeRange = 150;
        public float EscapeSeconds = 60;
        public float TimeoutMinutes = 10;
        public string Start = "You are being hunted!";
        public string ApexStart = "An Apex Predator hunts you!";
        public string ApexSubtitle = "A strong champion of Valheim come to test your skill.";
        public string WinText = "You survived the hunt! A reward awaits.";
        public string ApexWinText = "The Apex Predator has fallen! A reward awaits.";
        public string EscapeText = "The hunt is over.";
        /// <summary>
        /// FailText is empty by default, unlike the other message strings.
        /// </summary>
        public string FailText = "";
        public Dictionary<string, List<HuntPick>> Predators = new Dictionary<string, List<HuntPick>>();
        public Dictionary<string, List<HuntPick>> Packs = new Dictionary<string, List<HuntPick>>();
        /// <summary>Zones whose hunts never chain into the next one.</summary>
        public List<string> NoNextZone = new List<string>();
    }

    /// <summary>One table entry: weighted pick of one or more creatures with a count and star range.</summary>
    public class HuntPick
    {
        public List<string> Creatures = new List<string>();
        public float Weight = 1f;
        public int Min = 1;
        public int Max = 1;
        public int MinStars = -1;
        public int MaxStars = -1;
        public List<string> With = new List<string>();
    }

    /// <summary>Shrine buff.</summary>
    public class ShrineBuff
    {
        public string Name = "";
        public string Icon = "";
        public string Color = "#FFFFFF";
        public string Fx = "";
        public string Stat = "";
        public float Value;
        /// <summary>Announcement line when the buff starts.</summary>
        public string Text = "";
    }

    /// <summary>
    /// One event kind under a key in EventFile.Types; Prepare does not fill in its Waves, Buffs or
    /// ShrineHealth, so they keep whatever values they are given, including null.
    /// </summary>
    public class EventType
    {
        public float Weight = 1f;
        /// <summary>Display name.</summary>
        public string Name = "";
        /// <summary>Announcement shown at start.</summary>
        public string Start = "";
        public List<int> Waves = new List<int>();
        public int Escorts = 3;
        public float PerExtraPlayer = 1;
        /// <summary>Player within this distance starts the event.</summary>
        public float TriggerRange = 25;
        public int GearRolls = -1;
        public float HealthPercent = 100;
        public float DamagePercent = 100;
        public int TiersLower = 2;
        public float GoldMultiplier = 1f;
        public float Minutes = 5;
        public List<ShrineBuff> Buffs = new List<ShrineBuff>();
        /// <summary>Max health of the shrine per biome.</summary>
        public Dictionary<string, float> ShrineHealth = new Dictionary<string, float>();
        public float WaveDistance = 30;
        public float UniquePercent;
        public bool BossLoot;
    }

    /// <summary>Creatures of a biome: Creatures = plain, Champions = star enemy.</summary>
    public class BiomeCreatures
    {
        /// <summary>
        /// EventFile.Prepare makes both lists non-null for every non-null entry in Biomes.
        /// </summary>
        public List<string> Creatures = new List<string>();
        public List<string> Champions = new List<string>();
    }
}
