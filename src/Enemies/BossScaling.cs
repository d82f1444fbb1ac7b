/*
 * Picks, once per eligible boss, a star count and a list of effect keys, stores both with a boss
 * flag on the creature's ZDO, then heals it to its new maximum. Boss-only affixes come from their
 * own pool first, then one star variant per star from the regular effects and infusions, after
 * Without strips the excluded keys. HealthMultiplier and DamageMultiplier turn a star count into a
 * linear factor.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Enemies
{
    // Raid-style bosses: eligible bosses roll 0..MaxStars stars, one star variant per star,
    // and up to BossAffixes boss-only affixes. Health and damage grow per star.
    public static class BossScaling
    {
        private static LegendaryLoot.Data.EnemyFile Data { get { return LegendaryLoot.Data.DataStore.Enemies; } }

        private static LegendaryLoot.Data.BossSettings S
        {
            get { return LegendaryLoot.Data.DataStore.Enemies.Bosses; }
        }

        /// <summary>
        /// The global enemy switch and the boss switch must both be on; tamed creatures and
        /// excluded prefab names never qualify.
        /// </summary>
        public static bool Eligible(Character c)
        {
            return Data.Enabled && S.Enabled && !c.IsTamed()
                && !Data.ExcludedSet.Contains(Utils.GetPrefabName(c.gameObject));
        }

        public static void Roll(Character c, ZDO zdo)
        {
            string prefabName = Utils.GetPrefabName(c.gameObject);
            // Each star needs one more successful draw at StarChance percent, up to the cap; at 50
            // percent a boss gets zero stars half the time.
            int maxStars = Mathf.Clamp(S.MaxStars, 0, 5);
            float chance = S.StarChance / 100f;

            int stars = 0;
            while (stars < maxStars && UnityEngine.Random.value < chance)
                stars++;

            int step = EnemyScaling.BiomeStepAt(c.transform.position);
            var keys = new List<string>();

            // Boss-only affixes first from their own pool.
            List<string> affSkip;
            // A boss with no entry leaves affSkip null, which Without treats as nothing to skip.
            S.ExcludedAffixes.TryGetValue(prefabName, out affSkip);
            var affPool = Without(Data.BossAffixes, affSkip);
            int bossAffixes = Mathf.Max(0, S.BossAffixes);
            for (int i = 0; i < bossAffixes; i++)
            {
                // Removing each pick stops an affix from being chosen twice; a null pick ends the
                // loop early.
                string key = EnemyScaling.Pick(affPool, 99, step);
                if (key == null) break;
                keys.Add(key);
                affPool.Remove(key);
            }

            // Regular star variants next.
            var effects = Without(Data.Effects, S.ExcludedEffects);
            var infusions = Without(Data.Infusions, S.ExcludedEffects);
            for (int i = 0; i < stars; i++)
            {
                // Infusions are merged over effects on every pass, so an infusion replaces an
                // effect with the same key.
                var pool = new Dictionary<string, Dictionary<string, float>>(effects);
                foreach (KeyValuePair<string, Dictionary<string, float>> p in infusions)
                    pool[p.Key] = p.Value;
                string key = EnemyScaling.Pick(pool, stars, step);
                if (key == null) break;
                keys.Add(key);
                effects.Remove(key); // same effect only once
                if (infusions.ContainsKey(key))
                    infusions.Clear(); // at most one infusion
            }

            // The stored value is one above the rolled stars, so a zero-star boss is saved as 1.
            zdo.Set("LLA_Stars", stars + 1);
            zdo.Set("LLA_Aff", string.Join(",", keys));
            zdo.Set("LLA_Boss", true);
            ApplyHealth(c);
            Plugin.Debug(string.Format("[Enemies] Boss {0}: {1} stars, {2}",
                prefabName, stars, string.Join(" ", keys)));
        }

        // Recompute max health and heal to full.
        public static void ApplyHealth(Character c)
        {
            c.SetupMaxHealth();
            c.SetHealth(c.GetMaxHealth());
        }

        public static float HealthMultiplier(int stars)
        {
            // A negative setting counts as zero; at 50 per star, 2 stars give 1 + 0.5 * 2 = 2.
            return 1f + Mathf.Max(0f, S.HealthPerStar) / 100f * stars;
        }

        public static float DamageMultiplier(int stars)
        {
            return 1f + Mathf.Max(0f, S.DamagePerStar) / 100f * stars;
        }

        private static Dictionary<string, Dictionary<string, float>> Without(
            Dictionary<string, Dictionary<string, float>> table, List<string> skip)
        {
            // Builds a new outer dictionary that callers may change; the inner dictionaries are
            // shared, not copied, and keys match the skip list ignoring case.
            var f = new Dictionary<string, Dictionary<string, float>>();
            foreach (KeyValuePair<string, Dictionary<string, float>> kv in table)
            {
                bool skipped = false;
                if (skip != null)
                    foreach (string s in skip)
                        if (string.Equals(s, kv.Key, StringComparison.OrdinalIgnoreCase))
                        { skipped = true; break; }
                if (!skipped) f[kv.Key] = kv.Value;
            }
            return f;
        }
    }
}
