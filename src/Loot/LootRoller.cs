using System;
using System.Collections.Generic;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using UnityEngine;

namespace LegendaryLoot.Loot
{
    /// <summary>Decides the drop chance and the item to drop for a source from its biome step, stars
    /// and per-drop modifiers.</summary>
    public static class LootRoller
    {
        /// <summary>The chance that anything rolls at all: base + biome + stars (× user multiplier,
        /// × swarm factor if from a horde swarm, × the per-drop multiplier if set).</summary>
        public static float DropChance(in Context ctx)
        {
            LootTables t = DataStore.Loot;
            // The linear part is summed before any scaling. With base 0.1, 0.05 per step at step 2
            // and 0.02 per star at 2 stars, the sum is 0.1 + 0.1 + 0.04 = 0.24. A user multiplier
            // of 1.5 then gives 0.36.
            float chance = t.DropChanceBase + t.DropChancePerBiomeStep * ctx.BiomeStep + t.DropChancePerStar * ctx.Stars;
            chance *= Plugin.DropMultiplier.Value;
            if (ctx.Swarm) chance *= t.SwarmDropMultiplier;
            if (ctx.DropMultiplier > 0f) chance *= ctx.DropMultiplier;   // per-drop bonus (mob type %)
            // A stack of multipliers cannot go past 1, and a negative sum gives 0.
            return Mathf.Clamp01(chance);
        }

        /// <summary>Rolls a full item: drop chance → biome x/x+1 → weapon/armor by the share →
        /// unique first, otherwise tier. Returns null on a miss or when no affix fits.</summary>
        public static Result? Roll(Context ctx)
        {
            LootTables t = DataStore.Loot;
            // Guaranteed drops skip the chance roll entirely. Every other drop needs a roll below
            // the chance.
            if (!ctx.Guaranteed && UnityEngine.Random.value >= DropChance(in ctx))
                return null;

            // The drop's biome: the source's own by default; with the option on, there is a chance
            // the drop comes from the next biome.
            int step = ctx.BiomeStep;
            // The last biome in BiomeOrder has no next biome, so its step never moves.
            if (Plugin.NextBiomeDrops.Value && UnityEngine.Random.value < t.NextBiomeChance && step < t.BiomeOrder.Count - 1)
                step++;

            bool weapon = UnityEngine.Random.value < Plugin.WeaponShare.Value;
            // If the chosen kind has no pool at this step, the other kind is used, so a step with
            // only armor still drops armor.
            var pool = ItemPool.Get(step, weapon) ?? ItemPool.Get(step, !weapon);
            if (pool == null || pool.Count == 0) return null;

            // The unique gate is taken before the tier roll.
            bool unique = UnityEngine.Random.value * 100f < UniqueChancePercent(in ctx);

            var entry = pool[UnityEngine.Random.Range(0, pool.Count)];
            UniqueDef? uniqueDef = null;
            if (unique)
            {
                uniqueDef = AffixRoller.PickUnique(entry.Shared, step);
                // The rolled item may have no unique: prefer an item from the pool that does.
                if (uniqueDef == null)
                {
                    // This scan runs only when the first pick had no unique. If nothing in the
                    // pool fits, the entry stays and uniqueDef stays null, which leads to
                    // Legendary below.
                    var fits = new List<ItemPool.Entry>();
                    foreach (var candidate in pool)
                        if (AffixRoller.AnyUniqueFits(candidate.Shared, step)) fits.Add(candidate);
                    if (fits.Count > 0)
                    {
                        entry = fits[UnityEngine.Random.Range(0, fits.Count)];
                        uniqueDef = AffixRoller.PickUnique(entry.Shared, step);
                    }
                }
            }

            // A unique drop takes the Unique tier; a won unique gate without a unique stays Legendary.
            Tier tier;
            if (uniqueDef != null) tier = Tier.Unique;
            else
            {
                // The tier roll and both bumps use the source's step and quality. A won gate skips
                // the roll and the bump.
                tier = unique ? Tier.Legendary : RollTier(ctx.BiomeStep, ctx.Quality);
                // A chance to bump one tier up: a fixed chance for a boss's drop, otherwise by stars.
                if (!unique)
                {
                    if (ctx.Boss)
                    {
                        if (UnityEngine.Random.value < t.BossTierBumpChance) tier = Tiers.Bump(tier, 1);
                    }
                    else
                    {
                        // per star, capped; the quality factor scales on top of it, never past 100%
                        float c = Mathf.Min(t.StarBumpPerStar * ctx.Stars, t.StarBumpMax);
                        // Quality of 1 or less leaves c as it is. Example: 0.1 per star at 3 stars
                        // is 0.3, capped at 0.25 by a max of 0.25; quality 2 makes it 0.5.
                        if (ctx.Quality > 1f) c = Mathf.Min(1f, c * ctx.Quality);
                        if (UnityEngine.Random.value < c) tier = Tiers.Bump(tier, 1);
                    }
                }
            }

            // This item carries only the shared data and exists so the affix roller can test fits.
            // The result hands back the prefab instead.
            var item = new ItemDrop.ItemData { m_shared = entry.Shared };
            var magic = AffixRoller.Roll(item, tier, uniqueDef);
            // No affix fits the item at this tier: try a lesser tier.
            while (magic == null && tier > Tier.White && tier != Tier.Unique)
            {
                // Steps down one enum value at a time and stops at White. A Unique tier is never
                // lowered.
                tier--;
                magic = AffixRoller.Roll(item, tier, null);
            }
            // Null when not even White gets an affix.
            if (magic == null) return null;

            // One debug line per drop (source + item + tier + affixes).
            Plugin.Debug("[Loot] " + ctx.Source + ": " + Tiers.GetLabel(magic.Tier) + " " + entry.Prefab.name
                         + (magic.IsUnique ? " (" + magic.UniqueId + ")" : "") + " ["
                         + string.Join(", ", magic.Affixes.ConvertAll(a => a.Id + "=" + a.Value)) + "]");
            return new Result { Prefab = entry.Prefab, Magic = magic };
        }

        /// <summary>A crafted item's roll: the item's biome step, unique gate, otherwise tier.
        /// Null when no affix fits.</summary>
        public static MagicItem? RollForCrafted(ItemDrop.ItemData item, GameObject prefab)
        {
            int step = ItemPool.GetItemBiomeStep(prefab);
            // An item with no known biome rolls as the first biome.
            if (step < 0) step = 0;
            var ctx = new Context { BiomeStep = step, Stars = 0, Source = "crafted " + prefab.name };
            bool unique = UnityEngine.Random.value * 100f < UniqueChancePercent(in ctx);
            UniqueDef? def = unique ? AffixRoller.PickUnique(item.m_shared, step) : null;
            // Crafted items get no boss or star bump and no quality weighting.
            Tier tier = def != null ? Tier.Unique : unique ? Tier.Legendary : RollTier(step);
            var magic = AffixRoller.Roll(item, tier, def);
            while (magic == null && tier > Tier.White && tier != Tier.Unique)
            {
                tier--;
                magic = AffixRoller.Roll(item, tier, null);
            }
            if (magic != null) magic.Crafted = true;   // smithed gear, told from a dropped one
            return magic;
        }

        /// <summary>The unique gate's chance in percent. Off: never; Always: every time. An explicit
        /// per-drop percent overrides the rest. Otherwise the biome's base chance (1 if not listed)
        /// plus a per-star chance and the drop's Unique Find, scaled by the preset; a boss's drop
        /// times BossUniqueMultiplier, other drops capped at UniqueChanceCap (both scaled by the
        /// per-source multiplier if set). Everything is scaled by UniqueChanceScale and the
        /// configured Unique Drop Rate, and capped at 100.</summary>
        public static float UniqueChancePercent(in Context ctx)
        {
            LootTables t = DataStore.Loot;
            UniqueChancePreset preset = Plugin.UniqueChance.Value;
            if (preset == UniqueChancePreset.Off) return 0f;
            if (preset == UniqueChancePreset.Always) return 100f;
            // The Unique Drop Rate is clamped to 1..5, so it can only raise the chance. A negative
            // UniqueChanceScale gives 0, which turns every preset other than Off and Always into
            // 0%.
            float shift = Mathf.Max(0f, t.UniqueChanceScale) * Mathf.Clamp(Plugin.UniqueDropRate.Value, 1f, 5f);
            // An explicit percent ignores the preset, the biome, the boss factor and the cap, but
            // still takes the shift.
            if (ctx.UniquePercent > 0f) return Mathf.Min(100f, ctx.UniquePercent * shift);
            string biome = t.BiomeAt(ctx.BiomeStep);
            // A biome missing from the table counts as 1%.
            float raw = t.UniqueBaseChance != null && t.UniqueBaseChance.TryGetValue(biome, out var baseChance) ? baseChance : 1f;
            raw += t.UniqueChancePerStar * ctx.Stars + ctx.UniqueFind;
            switch (preset)
            {
                case UniqueChancePreset.Half:   raw *= 0.5f; break;
                case UniqueChancePreset.Triple: raw *= 3f; break;
                case UniqueChancePreset.Ten:    raw *= 10f; break;
            }
            // A boss drop bypasses UniqueChanceCap and the per-source multiplier. Example: raw 2,
            // Triple gives 6, a boss multiplier of 5 gives 30, and a shift of 1 leaves 30%.
            if (ctx.Boss) return Mathf.Min(100f, raw * t.BossUniqueMultiplier * shift);
            // The cap is scaled by the same multiplier, so raising the multiplier lifts both the
            // chance and its ceiling.
            if (ctx.UniqueMultiplier > 0f) return Mathf.Min(100f, Mathf.Min(raw * ctx.UniqueMultiplier, t.UniqueChanceCap * ctx.UniqueMultiplier) * shift);
            return Mathf.Min(100f, Mathf.Min(raw, t.UniqueChanceCap) * shift);
        }

        /// <summary>A random tier by configured per-biome odds, higher tiers weighted up by the
        /// item quality (1 or less = without).</summary>
        public static Tier RollTier(int biomeStep, float quality = 0f)
        {
            // With q = 1 every Pow term is 1, so the odds stay as configured.
            float q = quality > 1f ? quality : 1f;
            LootTables t = DataStore.Loot;
            string biome = t.BiomeAt(biomeStep);
            if (t.TierOdds == null || !t.TierOdds.TryGetValue(biome, out var odds) || odds == null || odds.Count == 0)
                return Tier.Uncommon;
            float total = 0f;
            // Only the first five entries count, as tiers 1 to 5, and negative odds count as 0.
            // Example: odds [60, 30, 10] at q = 2 weigh 60, 60, 40, for a total of 160.
            for (int i = 0; i < odds.Count && i < (int)Tier.Legendary; i++) total += Mathf.Max(0f, odds[i]) * Mathf.Pow(q, i);
            float roll = UnityEngine.Random.value * total;
            for (int i = 0; i < odds.Count && i < (int)Tier.Legendary; i++)
            {
                roll -= Mathf.Max(0f, odds[i]) * Mathf.Pow(q, i);
                // Index 0 maps to tier value 1.
                if (roll <= 0f) return (Tier)(i + 1);
            }
            // Reached only when float rounding leaves roll slightly positive; the highest listed
            // tier is returned.
            return (Tier)Mathf.Min(odds.Count, (int)Tier.Legendary);
        }

        public class Result
        {
            public GameObject Prefab = null!;
            public MagicItem Magic = null!;
        }

        public struct Context
        {
            public int BiomeStep;
            public int Stars;
            public bool Boss;
            public bool Swarm;
            public float UniqueFind;        // flat % added to this drop's unique chance
            public bool Guaranteed;         // bypass the DropChance roll
            public float UniqueMultiplier;  // per-source scale of the unique gate (<= 0: none)
            public float UniquePercent;     // an explicit unique chance (%), overriding the biome/star/boss chance
            public float DropMultiplier;    // extra drop-chance scale for this one drop (<= 0: none)
            public float Quality;           // item quality: tier odds weighted up (<= 1 = without)
            public string Source;           // for the debug log
        }
    }
}
