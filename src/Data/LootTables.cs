/*
 * Holds loot tuning values and a biome ordering used to turn biome names into step numbers and
 * back. Prepare builds private case-insensitive sets from the skill and swarm lists. IsMagicSkill,
 * IsExcludedSkill and IsSwarm read only those sets, so they answer false until Prepare runs, and
 * later list edits go unseen until it runs again. BiomeStep and BiomeAt convert between names and
 * indices in BiomeOrder.
 */
using System;
using System.Collections.Generic;

namespace LegendaryLoot.Data
{
    /// <summary>Loot tables loaded from configuration.</summary>
    public class LootTables
    {
        /// <summary>
        /// Position in this list is the biome step: with these defaults Meadows is 0 and DeepNorth
        /// 7; Prepare does not null-check it, and BiomeStep and BiomeAt read it directly.
        /// </summary>
        public List<string> BiomeOrder = new List<string>
        {
            "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth",
        };
        /// <summary>Other biome names mapped onto a canonical biome.</summary>
        public Dictionary<string, string> BiomeAliases = new Dictionary<string, string> { { "Ocean", "Plains" } };
        public float DropChanceBase = 0.10f;
        public float DropChancePerBiomeStep = 0.03f;
        public float DropChancePerStar = 0.03f;
        public float SwarmDropMultiplier = 0.5f;
        public List<string> SwarmCreatures = new List<string> { "Tick", "Bat", "Deathsquito" };
        public float NextBiomeChance = 0.03f;
        public Dictionary<string, float> UniqueBaseChance = new Dictionary<string, float>();
        public float UniqueChancePerStar = 1f;
        public float UniqueChanceCap = 15f;
        /// <summary>Tier odds per biome.</summary>
        public Dictionary<string, List<float>> TierOdds = new Dictionary<string, List<float>>();
        public float StarBumpPerStar = 0.1f;
        public float StarBumpMax = 0.5f;
        public int BossDropsPerPlayer = 2;
        public float BossUniqueMultiplier = 3;
        public float BossTierBumpChance = 0.55f;
        public List<string> MagicSkills = new List<string> { "ElementalMagic", "BloodMagic" };
        public List<string> ExcludedSkills = new List<string> { "Pickaxes", "Fishing" };
        public List<string> ExcludedCategories = new List<string> { "Torch" };
        public List<string> ExcludedItems = new List<string>();

        /// <summary>prefab or token → canonical biome.</summary>
        public Dictionary<string, string> CreatureBiomes = new Dictionary<string, string>();
        public Dictionary<string, string> MaterialBiomes = new Dictionary<string, string>();
        public float UniqueChanceScale = 0.5f;
        public Dictionary<string, string> StationBiomes = new Dictionary<string, string>();
        public Dictionary<string, float> FeastEitr = new Dictionary<string, float>();
        public Dictionary<string, string> ItemBiomes = new Dictionary<string, string>();

        /// <summary>
        /// Built by Prepare from the public lists and null before then.
        /// </summary>
        [NonSerialized] private HashSet<string> _magicSkills;
        [NonSerialized] private HashSet<string> _excludedSkills;
        [NonSerialized] private HashSet<string> _swarm;

        public void Prepare()
        {
            _magicSkills = new HashSet<string>(MagicSkills ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            FeastEitr = FeastEitr ?? new Dictionary<string, float>();
            _excludedSkills = new HashSet<string>(ExcludedSkills ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            _swarm = new HashSet<string>(SwarmCreatures ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            ExcludedCategories = ExcludedCategories ?? new List<string>();
            ExcludedItems = ExcludedItems ?? new List<string>();
        }

        public bool IsMagicSkill(string skill) { return _magicSkills != null && _magicSkills.Contains(skill); }
        public bool IsExcludedSkill(string skill) { return _excludedSkills != null && _excludedSkills.Contains(skill); }
        public bool IsSwarm(string creature) { return _swarm != null && _swarm.Contains(creature); }

        public int BiomeStep(string biome)
        {
            // Null or empty names give -1, the same as an unknown biome.
            if (string.IsNullOrEmpty(biome))
                return -1;
            if (BiomeAliases != null && BiomeAliases.TryGetValue(biome, out var alias))
                biome = alias;
            for (int i = 0; i < BiomeOrder.Count; i++)
                if (string.Equals(BiomeOrder[i], biome, StringComparison.OrdinalIgnoreCase))
                    return i;
            // last resort: compare letters and digits only, ignoring case
            var letters = LettersOnly(biome);
            for (int i = 0; i < BiomeOrder.Count; i++)
                if (LettersOnly(BiomeOrder[i]) == letters)
                    return i;
            // -1 when neither the exact nor the letters-only comparison matches.
            return -1;
        }

        private static string LettersOnly(string s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        public string BiomeAt(int step)
        {
            // Out-of-range steps are clamped, so -1 from BiomeStep yields Meadows and 20 yields
            // DeepNorth with the default order; BiomeOrder must hold at least one entry or the
            // index lookup throws.
            return BiomeOrder[Math.Max(0, Math.Min(step, BiomeOrder.Count - 1))];
        }
    }
}
