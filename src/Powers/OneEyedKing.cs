using System.Collections.Generic;
using HarmonyLib;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    // One-Eyed King. Casting this unique weapon's summon arms a rise for six seconds; the next
    // creature of one of the summoned prefabs that starts under the caster's ownership becomes
    // the King - bigger, with more health and more damage, stored on its ZDO so every client
    // sees the same one.
    public static class OneEyedKing
    {
        public const string Id = "OneEyedKing";
        public const string KeyKing = "LLA_King";
        public const string KeyHealth = "LLA_KingHealth";
        public const string KeyDamage = "LLA_KingDamage";
        public const string KeyScale = "LLA_KingScale";
        public const string KeyOwner = "LLA_KingOwner";

        // Armed on casting the weapon, and only for the prefabs it spawns.
        private static readonly HashSet<string> PendingPrefabs = new HashSet<string>();
        private static float _pendingUntil;

        /// <summary>
        /// Searched on every read. It is null when no unique has this Id, and then the stat
        /// defaults in Rise apply.
        /// </summary>
        private static UniqueDef Def
        {
            get
            {
                foreach (UniqueDef d in DataStore.Uniques)
                {
                    if (d.Id == Id)
                    {
                        return d;
                    }
                }
                return null;
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Patch_Register
        {
            private static void Postfix()
            {
                Effects.UniqueEffects.Register(Id);
            }
        }

        // The weapon spawns through SpawnAbility; it is capped at one, and the rise is armed for
        // whatever it spawns.
        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
        private static class Patch_Cast
        {
            private static void Postfix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
            {
                // Only the local player's casts arm a rise.
                if (owner == null || owner != Player.m_localPlayer || item == null)
                {
                    return;
                }
                MagicItem magic = item.GetMagic();
                if (magic == null || !magic.IsUnique || magic.UniqueId != Id)
                {
                    return;
                }
                // Turned off so the weapon's level cannot lift the cap of one.
                __instance.m_setMaxInstancesFromWeaponLevel = false;
                __instance.m_maxSpawned = 1;
                __instance.m_minToSpawn = 1;
                __instance.m_maxToSpawn = 1;
                // Cleared so prefabs from an earlier cast cannot rise.
                PendingPrefabs.Clear();
                foreach (GameObject prefab in __instance.m_spawnPrefab)
                {
                    if (prefab != null)
                    {
                        PendingPrefabs.Add(prefab.name);
                    }
                }
                _pendingUntil = Time.time + 6f;
            }
        }

        // Humanoid has its own Start, so both it and Character's are patched.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Start))]
        private static class Patch_RiseHumanoid
        {
            private static void Postfix(Humanoid __instance)
            {
                Rise(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Start))]
        private static class Patch_Rise
        {
            private static void Postfix(Character __instance)
            {
                Rise(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Start))]
        private static class Patch_Look
        {
            private static void Postfix(Character __instance)
            {
                Look(__instance);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Start))]
        private static class Patch_LookHumanoid
        {
            private static void Postfix(Humanoid __instance)
            {
                Look(__instance);
            }
        }

        /// <summary>
        /// Both Start patches call this, but the first call clears the window, so a creature that
        /// passes through both rises once.
        /// </summary>
        private static void Rise(Character creature)
        {
            // Only the owner raises it, or two clients would make two kings.
            if (Time.time > _pendingUntil || creature.m_nview == null || !creature.m_nview.IsValid() ||
                !creature.m_nview.IsOwner())
            {
                return;
            }
            // Only what the weapon spawned may rise, not whatever else happens to start nearby.
            if (!PendingPrefabs.Contains(Utils.GetPrefabName(creature.gameObject)))
            {
                return;
            }
            // Cleared at once so one cast raises exactly one creature.
            _pendingUntil = 0f;
            UniqueDef def = Def;
            ZDO zdo = creature.m_nview.GetZDO();
            // 0 without a local player; Dismiss then removes nothing.
            long owner = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // Whatever this owner raised before goes first, so there is only ever one King.
            Dismiss(creature, owner);
            zdo.Set(KeyKing, true);
            zdo.Set(KeyOwner, owner);
            // Stats travel on the ZDO, so every client reads the same health, damage and size;
            // each is a percentage bonus from the unique's values.
            zdo.Set(KeyHealth, 1f + (def?.Value("health", 100f) ?? 100f) / 100f);
            // With the defaults, health 100 gives ×2, damage 150 gives ×2.5 and size 50 gives
            // ×1.5.
            zdo.Set(KeyDamage, 1f + (def?.Value("damage", 150f) ?? 150f) / 100f);
            zdo.Set(KeyScale, 1f + (def?.Value("size", 50f) ?? 50f) / 100f);
            // SetupMaxHealth has already run by the time Start does, so health is raised here
            // and filled in.
            creature.SetupMaxHealth();
            // SetupMaxHealth's patch reads KeyHealth from the ZDO, so the keys must be written
            // before that call. Health is then filled to the new maximum.
            creature.SetHealth(creature.GetMaxHealth());
            Apply(creature);
            Plugin.Debug("[Powers] One-Eyed King: the champion rises.");
        }

        // Removes any earlier King raised by the same owner, with its death effects.
        private static void Dismiss(Character keep, long owner)
        {
            if (owner == 0L || ZNetScene.instance == null)
            {
                return;
            }
            // Iterates a copy because destroying characters could change the live collection.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c == keep || c.m_nview == null || !c.m_nview.IsValid())
                {
                    continue;
                }
                ZDO zdo = c.m_nview.GetZDO();
                if (!zdo.GetBool(KeyKing) || zdo.GetLong(KeyOwner) != owner)
                {
                    continue;
                }
                if (!c.m_nview.IsOwner())
                {
                    // A King owned elsewhere is claimed so this client owns it when destroying it.
                    c.m_nview.ClaimOwnership();
                }
                c.m_deathEffects?.Create(c.transform.position, c.transform.rotation, c.transform, 1f);
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        private static void Apply(Character c)
        {
            float s = c.m_nview.GetZDO().GetFloat(KeyScale, 1f);
            // A missing or non-positive scale leaves the size alone.
            if (s > 0f)
            {
                c.transform.localScale = Vector3.one * s;
            }
        }

        // Every client scales a King to its size when it loads.
        private static void Look(Character c)
        {
            // Apply only sets an absolute scale, so running from both Start patches does no harm.
            if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetBool(KeyKing))
            {
                Apply(c);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static class Patch_Name
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                if (__instance.m_nview != null && __instance.m_nview.IsValid() &&
                    __instance.m_nview.GetZDO().GetBool(KeyKing))
                {
                    // Every King gets this name, whatever creature it is.
                    __result = "<color=#D4AF37>One-Eyed King</color>";
                }
            }
        }

        // Max health is set up from the prefab, so the King's multiplier is applied after it.
        [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        private static class Patch_Health
        {
            private static void Postfix(Character __instance)
            {
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() ||
                    !__instance.m_nview.IsOwner())
                {
                    return;
                }
                float m = __instance.m_nview.GetZDO().GetFloat(KeyHealth, 1f);
                // Non-Kings read the default 1 and are left alone; the margin absorbs float
                // rounding.
                if (m > 1.001f)
                {
                    __instance.SetMaxHealth(__instance.GetMaxHealth() * m);
                }
            }
        }

        // Hits dealt by a King have all their damage types multiplied.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Patch_Damage
        {
            private static void Prefix(HitData hit)
            {
                Character attacker = hit?.GetAttacker();
                if (attacker == null || attacker.m_nview == null || !attacker.m_nview.IsValid())
                {
                    return;
                }
                // Read from the attacker's ZDO, so every client that runs Damage applies the same
                // multiplier.
                float m = attacker.m_nview.GetZDO().GetFloat(KeyDamage, 1f);
                if (m > 1.001f)
                {
                    // Scales every damage type together: at 2.5, a 20-damage hit becomes 50.
                    hit.m_damage.Modify(m);
                }
            }
        }
    }
}
