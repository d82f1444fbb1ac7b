/*
 * Holds the creature settings as public fields with defaults: star odds and caps, affix and
 * infusion values, unique enemies and their look, boss variants, and night strength. Prepare has
 * to run once the fields are set and before Get or ExcludedSet are used. It swaps null collections
 * for empty ones and builds the case-insensitive exclusion set. Get then reads one affix value by
 * searching the affix tables in a fixed order. The nested classes only carry data; only EnemyFile
 * has logic.
 */
using System;
using System.Collections.Generic;

namespace LegendaryLoot.Data
{
    /// <summary>Creature star, affix, unique, boss and night settings.</summary>
    public class EnemyFile
    {
        public bool Enabled = true;
        /// <summary>Chance (%) per spawn to get a star.</summary>
        public float StarChance = 20;
        /// <summary>Additional chance per killed boss. Capped at MaxStars.</summary>
        public float StarChancePerBoss = 2;
        public int MaxStars = 5;
        public bool UseBiomeCaps = true;
        public Dictionary<string, int> BiomeCaps = new Dictionary<string, int>();
        /// <summary>Size += this × stars.</summary>
        public float SizePerStar = 0.1f;
        public int SizeFromStars = 3;
        public float EffectChance = 100;
        public int InfusionMinStars = 3;
        public float InfusionChance = 50;
        /// <summary>Creatures that never get stars.</summary>
        public List<string> Excluded = new List<string>();
        /// <summary>Per affix: key → value.</summary>
        public Dictionary<string, Dictionary<string, float>> Effects = new Dictionary<string, Dictionary<string, float>>();
        public Dictionary<string, Dictionary<string, float>> Infusions = new Dictionary<string, Dictionary<string, float>>();
        public int AffixLootStars = 1;
        /// <summary>Aura per affix.</summary>
        public Dictionary<string, AuraDef> Auras = new Dictionary<string, AuraDef>();
        /// <summary>Named unique enemies.</summary>
        public UniqueEnemySettings Uniques = new UniqueEnemySettings();
        /// <summary>Boss variants.</summary>
        public BossSettings Bosses = new BossSettings();
        /// <summary>Per boss-only affix: key → value.</summary>
        public Dictionary<string, Dictionary<string, float>> BossAffixes = new Dictionary<string, Dictionary<string, float>>();
        public NightSettings Night = new NightSettings();

        /// <summary>
        /// Null until Prepare runs; after that it holds the Excluded names, compared without regard
        /// to case.
        /// </summary>
        [NonSerialized] public HashSet<string> ExcludedSet;

        public void Prepare()
        {
            // A collection field left null would make later lookups such as those in Get throw, so
            // each one is replaced with an empty instance; a field that already has a value is
            // kept.
            BiomeCaps = BiomeCaps ?? new Dictionary<string, int>();
            Effects = Effects ?? new Dictionary<string, Dictionary<string, float>>();
            Infusions = Infusions ?? new Dictionary<string, Dictionary<string, float>>();
            Auras = Auras ?? new Dictionary<string, AuraDef>();
            Uniques = Uniques ?? new UniqueEnemySettings();
            Bosses = Bosses ?? new BossSettings();
            // These run after Bosses is made non-null on the line above; moving them earlier could
            // dereference a null Bosses.
            Bosses.Adds = Bosses.Adds ?? new Dictionary<string, List<string>>();
            Bosses.ExcludedAffixes = Bosses.ExcludedAffixes ?? new Dictionary<string, List<string>>();
            Bosses.ExcludedEffects = Bosses.ExcludedEffects ?? new List<string>();
            BossAffixes = BossAffixes ?? new Dictionary<string, Dictionary<string, float>>();
            Night = Night ?? new NightSettings();
            // Excluded itself is only read, not replaced, so it may stay null; names that differ
            // only in case collapse into one entry, for example "Troll" and "troll".
            ExcludedSet = new HashSet<string>(Excluded ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tables are tried in the order Effects, Infusions, BossAffixes, and the first one holding
        /// the affix decides alone. Example: if Effects holds the affix without the key and
        /// Infusions holds it with key = 5, the result is fallback, not 5, because the hit in
        /// Effects stops the search.
        /// </summary>
        public float Get(string affix, string key, float fallback = 0)
        {
            Dictionary<string, float> d;
            // A failed TryGetValue leaves d null, so when no table holds the affix d stays null
            // and the fallback is returned; affix must not be null, since Dictionary lookups throw
            // on a null key.
            if (!Effects.TryGetValue(affix, out d) && !Infusions.TryGetValue(affix, out d))
                BossAffixes.TryGetValue(affix, out d);
            // A missing key also gives fallback, which defaults to 0.
            return d != null && d.TryGetValue(key, out var v) ? v : fallback;
        }
    }

    /// <summary>Unique enemy settings.</summary>
    public class UniqueEnemySettings
    {
        public bool Enabled = true;
        public float MinMinutes = 20;
        public float MaxMinutes = 40;
        public float Range = 80;
        public int DungeonMin = 1;
        public int DungeonMax = 3;
        /// <summary>Minimum stars a creature needs before it can become unique.</summary>
        public int MinStars = 2;
        public int Drops = 2;
        public float UniqueChanceMultiplier = 2;
        public int LootStars = 1;
        public UniqueLook Look = new UniqueLook();
        /// <summary>
        /// Uniques get a repeating aura by default, played every 2 seconds at full scale and
        /// following the creature.
        /// </summary>
        public AuraDef Aura = new AuraDef { Prefab = "fx_Potion_fireresist", Interval = 2, Scale = 1f, Follow = true };
    }

    /// <summary>The unique's colours, drawn over its materials.</summary>
    public class UniqueLook
    {
        public bool Enabled = true;
        public bool KeepTexture;
        public bool KeepDetail;
        /// <summary>metal, glow, or tint.</summary>
        public string Style = "metal";
        public string Color = "#FFD15A";
        /// <summary>How strong the colour pass is, 0 none to 1 full.</summary>
        public float Tint = 0.65f;
        public float Metallic = 0.6f;
        public float Smoothness = 0.6f;
        public float Emission = 0.15f;
        public float Shimmer = 0.9f;
        public float ShimmerSpeed = 0.2f;
        public int ShimmerBands = 3;
        public string Texture = "uniquecoat.png";
        public bool TextureGold = true;
        public float TextureTiling = 2f;
        public float TextureGlow = 0.6f;
        public float ScrollX = 0.03f;
        public float ScrollY = 0.08f;
        public bool Overlay = true;
        public float OverlayStrength = 1f;
        public float OverlayCutoff = 0.35f;
    }

    /// <summary>Boss variants.</summary>
    public class BossSettings
    {
        public bool Enabled = true;
        public int MaxStars = 2;
        public float StarChance = 25;
        /// <summary>+% health / +% damage per star.</summary>
        public float HealthPerStar = 10;
        public float DamagePerStar = 5;
        /// <summary>Fixed bonus for the twin bosses.</summary>
        public float TwinHealth = 50;
        public float TwinDamage = 55;
        public int BossAffixes = 1;
        public List<string> ExcludedEffects = new List<string>();
        public Dictionary<string, List<string>> ExcludedAffixes = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> Adds = new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// One visual effect repeated around a creature; Prefab is null unless set, Height defaults to
    /// 0 and Follow is off.
    /// </summary>
    public class AuraDef
    {
        public string Prefab;
        /// <summary>Seconds between plays.</summary>
        public float Interval = 0.5f;
        public float Scale = 1f;
        /// <summary>Height above the creature.</summary>
        public float Height;
        public bool Follow;
    }

    /// <summary>Night world event settings.</summary>
    public class NightSettings
    {
        public bool Enabled = true;
        public float Damage = 30;
        public float Health = 30;
        public float Quality = 50;
        public bool Bosses;
        public string NightText = "Night falls. The creatures of Valheim grow stronger...";
        public string DawnText = "Dawn breaks. The creatures of Valheim weaken.";
    }
}
