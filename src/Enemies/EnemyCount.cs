/*
 * Raises enemy numbers by a configured factor clamped between 1 and 3, and changes nothing while
 * that factor is 1. Two Harmony patches enlarge the limits read by world spawning and spawn areas
 * only for the length of the original call, keeping the old values in their state and restoring
 * them in a finalizer. A third patch, after a creature spawner spawns a mob, adds copies nearby
 * tagged with the spawner's ZDO id and counts living tagged copies, so repeated spawns top up
 * instead of piling on. Boss prefabs are left out throughout.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Enemies
{
    // Flat spawn-size multiplier (Plugin.EnemyCount, 1..3). It scales world spawns and spawn
    // area limits. It also adds extra non-boss mobs beside each creature-spawner spawn.
    public static class EnemyCount
    {
        // Set on extra mobs so that each spawner's extras can be counted.
        private const string KeyExtraOf = "LLA_ExtraOf";

        private static float Multiplier
        {
            get { return Mathf.Clamp(Plugin.EnemyCount.Value, 1f, 3f); }
        }

        private static bool On
        {
            get { return Multiplier > 1.001f; }
        }

        private static int Scale(int n)
        {
            // Never lowers a value and rounds to nearest, so small counts may not grow: 1 at
            // factor 1.2 stays 1, while 3 at factor 2 becomes 6.
            return Mathf.Max(n, Mathf.RoundToInt(n * Multiplier));
        }

        // Fractional multiplier, randomized by the remainder, for admin spawns.
        public static int Multiply(int n)
        {
            if (!On || n <= 0) return n;
            // The fractional part becomes a chance of one more: 3 at factor 1.5 is 4.5, giving 4
            // or 5 with equal odds.
            float scaled = n * Multiplier;
            int whole = Mathf.FloorToInt(scaled);
            return whole + (UnityEngine.Random.value < scaled - whole ? 1 : 0);
        }

        // Average draw equals Multiplier (in total, extras + 1 on every spawn).
        private static int RollCount()
        {
            float m = Multiplier;
            int whole = Mathf.FloorToInt(m);
            // At factor 1.5 this returns 1 or 2 equally often; the caller subtracts one for the
            // mob the spawner already made.
            return whole + (UnityEngine.Random.value < m - whole ? 1 : 0);
        }

        private static bool IsBoss(GameObject prefab)
        {
            Character c = prefab != null ? prefab.GetComponent<Character>() : null;
            return c != null && c.m_boss;
        }

        // ---- Scale the spawn budget (spawners + world spawns), restored afterwards ----

        // The SpawnList update reads each SpawnData's m_maxSpawned / group sizes; swap in the
        // scaled values around it.
        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
        private static class Patch_SpawnList
        {
            private static void Prefix(List<SpawnSystem.SpawnData> spawners, out List<Saved> __state)
            {
                // A null state tells the finalizer there is nothing to restore; boss entries keep
                // their own limits.
                __state = null;
                if (!On || spawners == null) return;
                __state = new List<Saved>(spawners.Count);
                foreach (SpawnSystem.SpawnData d in spawners)
                {
                    if (d == null || IsBoss(d.m_prefab)) continue;
                    __state.Add(new Saved { Data = d, Max = d.m_maxSpawned, GroupMin = d.m_groupSizeMin, GroupMax = d.m_groupSizeMax });
                    d.m_maxSpawned = Scale(d.m_maxSpawned);
                    d.m_groupSizeMin = Scale(d.m_groupSizeMin);
                    // The maximum is raised to at least the scaled minimum so the group range
                    // stays ordered.
                    d.m_groupSizeMax = Mathf.Max(d.m_groupSizeMin, Scale(d.m_groupSizeMax));
                }
            }

            private static Exception Finalizer(Exception __exception, List<Saved> __state)
            {
                // Runs even if the original method throws, and returning the exception unchanged
                // lets it propagate as it would without the patch.
                if (__state != null)
                    foreach (Saved s in __state)
                    {
                        s.Data.m_maxSpawned = s.Max;
                        s.Data.m_groupSizeMin = s.GroupMin;
                        s.Data.m_groupSizeMax = s.GroupMax;
                    }
                return __exception;
            }
        }

        private struct Saved
        {
            public SpawnSystem.SpawnData Data;
            public int Max, GroupMin, GroupMax;
        }

        // Creature-driven area spawning: roomier m_maxNear/m_maxTotal, unless the area spawns
        // a boss.
        [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
        private static class Patch_SpawnArea
        {
            private static void Prefix(SpawnArea __instance, out Vector2Int __state)
            {
                // The -1 pair marks that nothing was changed; a single boss entry among the
                // prefabs keeps the whole area unscaled.
                __state = new Vector2Int(-1, -1);
                if (!On) return;
                foreach (SpawnArea.SpawnData d in __instance.m_prefabs)
                    if (d != null && IsBoss(d.m_prefab)) return;
                __state = new Vector2Int(__instance.m_maxNear, __instance.m_maxTotal);
                __instance.m_maxNear = Scale(__instance.m_maxNear);
                __instance.m_maxTotal = Scale(__instance.m_maxTotal);
            }

            private static Exception Finalizer(Exception __exception, SpawnArea __instance, Vector2Int __state)
            {
                if (__state.x >= 0)
                {
                    __instance.m_maxNear = __state.x;
                    __instance.m_maxTotal = __state.y;
                }
                return __exception;
            }
        }

        // ---- Extra mobs beside each creature-spawner spawn ----
        // Living extras already tagged with this spawner count against the roll, so a spawner
        // does not pile up more of them.

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        private static class Patch_CreatureSpawner
        {
            /// <summary>
            /// Below Harmony's default priority of 400, so this postfix runs after postfixes left
            /// at the default.
            /// </summary>
            [HarmonyPriority(200)]
            private static void Postfix(CreatureSpawner __instance, ZNetView __result)
            {
                if (!On || __result == null || !__result.IsValid()
                    || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                // Any exception is logged as a warning and not rethrown; extras already created
                // stay in the world.
                try
                {
                    GameObject prefab = __instance.m_creaturePrefab;
                    if (prefab == null || IsBoss(prefab)) return;
                    Character proto = __result.GetComponent<Character>();
                    if (proto == null) return;
                    ZDOID uid = __instance.m_nview.GetZDO().m_uid;
                    Vector3 center = __instance.transform.position;

                    int existing = 0;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c != null && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid()
                            && c.m_nview.GetZDO().GetZDOID(KeyExtraOf) == uid) existing++;
                    }
                    // Living tagged extras reduce the count, and a negative result spawns nothing:
                    // at factor 2 the roll is 2, giving one extra, or none while an earlier extra
                    // of this spawner is still alive.
                    int extras = RollCount() - 1 - existing;
                    for (int i = 0; i < extras; i++)
                    {
                        // Each extra lands at a random point within 2.5 units of the spawner,
                        // slightly raised, facing a random direction.
                        Vector2 off = UnityEngine.Random.insideUnitCircle * 2.5f;
                        Vector3 pos = center + new Vector3(off.x, 0.2f, off.y);
                        GameObject go = UnityEngine.Object.Instantiate(prefab, pos,
                            Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                        Character ch = go.GetComponent<Character>();
                        if (ch == null || ch.m_nview == null || !ch.m_nview.IsValid()) continue;
                        ch.m_nview.GetZDO().Set(KeyExtraOf, uid);
                        // Extras copy the level of the mob just spawned and become alerted if it
                        // already is.
                        ch.SetLevel(proto.GetLevel());
                        BaseAI ai = go.GetComponent<BaseAI>();
                        BaseAI pai = __result.GetComponent<BaseAI>();
                        if (ai != null && pai != null && pai.IsAlerted())
                            ai.SetAlerted(true);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Enemy count: " + e.Message); }
            }
        }
    }
}
