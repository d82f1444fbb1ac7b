/*
 * Plays named world effects, either locally or on every client through a routed RPC that is
 * registered at Game.Start. Names beginning with vfx_, fx_ or sfx_ are looked up as scene prefabs,
 * then instantiated and scaled. Any other name, and any prefab name that isn't found, goes through
 * Get, which borrows an EffectList from a named item's projectile or from a creature's attack,
 * falls back to the fireball staff's, and caches the result under the lower-cased name. FindItem
 * also serves Areas.Lob when it looks up throwable items.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    /// World effects for runes and boss specials.
    /// "fire", "frost", "lightning" and "poison" borrow a projectile's hit burst; "stomp" borrows
    /// Eikthyr's stomp blast; "vfx_*"/"fx_*"/"sfx_*" is any game prefab by name.
    public static class Fx
    {
        /// <summary>
        /// Route name shared by Broadcast and the handler registered in Patch_Register.
        /// </summary>
        private const string Rpc = "LLA_Fx";

        /// <summary>
        /// A stored null counts as a miss at lookup, so a failed name is searched again on the next
        /// call.
        /// </summary>
        private static readonly Dictionary<string, EffectList> Cache = new Dictionary<string, EffectList>();

        /// Shows the effect on every client (includes the local one).
        public static void Broadcast(string kind, Vector3 point, float scale)
        {
            if (string.IsNullOrEmpty(kind) || kind == "none") return;
            // With no routed RPC instance the effect is shown only on this client.
            if (ZRoutedRpc.instance == null) { Play(kind, point, scale); return; }
            // Target 0 addresses every peer, so the local client plays it through its own handler.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, kind, point, scale);
        }

        public static void Play(string kind, Vector3 point, float scale)
        {
            // The prefix test is case-sensitive; "none" and ordinary names fall through to Get.
            if (!string.IsNullOrEmpty(kind) && (kind.StartsWith("vfx_") || kind.StartsWith("fx_") || kind.StartsWith("sfx_")))
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind) : null;
                if (go != null)
                {
                    GameObject spawned = UnityEngine.Object.Instantiate(go, point, Quaternion.identity);
                    // Scale multiplies the prefab's own local scale and is skipped when it is 1.
                    if (!Mathf.Approximately(scale, 1f)) spawned.transform.localScale *= scale;
                    return;
                }
                Plugin.Debug($"Effect '{kind}' not found; using the fallback.");
            }

            EffectList effect = Get(kind);
            if (effect == null) return;
            // Failures are logged, never thrown to the caller.
            try { effect.Create(point, Quaternion.identity, null, scale); }
            catch (Exception e) { Plugin.Debug($"Effect '{kind}' failed: {e.Message}"); }
        }

        private static EffectList Get(string kind)
        {
            // A null kind means fire; names are lower-cased before the cache lookup.
            kind = (kind ?? "fire").ToLowerInvariant();
            if (Cache.TryGetValue(kind, out EffectList cached) && cached != null) return cached;

            EffectList list = null;
            switch (kind)
            {
                case "lightning": list = ProjectileHit("StaffLightning"); break;
                case "frost": list = ProjectileHit("StaffIceShards"); break;
                case "poison": list = ProjectileHit("BombOoze"); break;
                case "stomp": list = CreatureAttack("Eikthyr", "stomp"); break;
                // "none" returns before anything is cached or logged.
                case "none": return null;
            }
            // Unknown names and failed lookups use the fireball hit effect, which can itself be
            // null.
            if (list == null) list = ProjectileHit("StaffFireball");

            Plugin.Debug($"Effect '{kind}': {(list != null ? "found" : "missing")}");
            Cache[kind] = list;
            return list;
        }

        /// First matching item in the object database.
        public static GameObject FindItem(params string[] names)
        {
            if (ObjectDB.instance == null) return null;
            // Names are tried in order, so earlier ones take priority.
            foreach (string n in names)
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(n);
                if (go != null) return go;
            }
            return null;
        }

        private static EffectList ProjectileHit(string itemName)
        {
            GameObject item = FindItem(itemName);
            GameObject proj = item?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
            Projectile p = proj != null ? proj.GetComponent<Projectile>() : null;
            // Only a hit-effect list that actually holds effects counts as found.
            return p != null && p.m_hitEffects != null && p.m_hitEffects.HasEffects() ? p.m_hitEffects : null;
        }

        private static EffectList CreatureAttack(string creature, string attackContains)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creature) : null;
            Humanoid h = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (h == null || h.m_defaultItems == null) return null;
            foreach (GameObject g in h.m_defaultItems)
            {
                // Default items match by a case-insensitive substring of their name; the first
                // with a trigger effect wins, and its hit effect is used only if it has no trigger
                // effect.
                if (g == null || g.name.IndexOf(attackContains, StringComparison.OrdinalIgnoreCase) < 0) continue;
                Attack attack = g.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
                if (attack != null && attack.m_triggerEffect != null && attack.m_triggerEffect.HasEffects()) return attack.m_triggerEffect;
                if (attack != null && attack.m_hitEffect != null && attack.m_hitEffect.HasEffects()) return attack.m_hitEffect;
            }
            return null;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Patch_Register
        {
            private static void Postfix()
            {
                // Every client plays the effect when the call arrives.
                ZRoutedRpc.instance.Register<string, Vector3, float>(Rpc, (_, kind, point, scale) => Play(kind, point, scale));
            }
        }
    }
}
