/*
 * Extends the local player's projectile attacks through Harmony. The FireProjectileBurst prefix
 * runs onShoot, may raise the projectile count, and stores the context in static fields. The
 * Projectile.Setup postfix reads those fields once per shot to scale side shots, fan them into a
 * cone and attach a Tag. The burst postfix then restores the attack's fields and clears the
 * context, so those statics only matter within one burst. The Tag carries pierce, split, recall,
 * summon and explosion settings to the OnHit patch. Explode and Meteor are helpers built on the
 * fire staff's projectile.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    public static class Projectiles
    {
        /// <summary>
        /// Volley state shared by the two patches: the onShoot context, the next shot's index and
        /// the total shot count. _volley is null outside a modified burst, so Setup does nothing
        /// then.
        /// </summary>
        private static PowerContext _volley;
        private static int _shotIndex;
        private static int _shotCount;

        /// <summary>
        /// The attack's own projectile count and accuracy values, handed from Prefix to Postfix
        /// through __state so the Attack is left as it was.
        /// </summary>
        private class Saved
        {
            public int Projectiles;
            public float Accuracy;
            public float AccuracyMin;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        private static class Patch_Fire
        {
            private static void Prefix(Attack __instance, out Saved __state)
            {
                __state = null;
                // Cleared first so a burst that does not qualify cannot reuse an earlier context.
                _volley = null;

                Player player = __instance.m_character as Player;
                if (player == null || player != Player.m_localPlayer) return;

                PowerContext ctx = new PowerContext { Self = player, Weapon = __instance.m_weapon, Attack = __instance };
                PowerEngine.Run("onShoot", ctx);

                // With no projectile power active, __state stays null and the attack is left
                // untouched.
                if (ctx.ExtraProjectiles <= 0 && !ctx.Pierce && ctx.ExplosivePercent <= 0f && !ctx.Recall && ctx.SplitCount <= 0) return;

                __state = new Saved
                {
                    Projectiles = __instance.m_projectiles,
                    Accuracy = __instance.m_projectileAccuracy,
                    AccuracyMin = __instance.m_projectileAccuracyMin
                };

                if (ctx.ExtraProjectiles > 0)
                {
                    // At least one base projectile plus the extras, so a bow firing 1 with 2 extra
                    // fires 3. Both accuracy values are capped at 1 while the fan in Setup spreads
                    // the shots.
                    __instance.m_projectiles = Mathf.Max(1, __instance.m_projectiles) + ctx.ExtraProjectiles;
                    __instance.m_projectileAccuracy = Mathf.Min(__instance.m_projectileAccuracy, 1f);
                    __instance.m_projectileAccuracyMin = Mathf.Min(__instance.m_projectileAccuracyMin, 1f);
                }
                _volley = ctx;
                _shotIndex = 0;
                // Read after the increase, so it counts every shot Setup will see.
                _shotCount = __instance.m_projectiles;
            }

            private static void Postfix(Attack __instance, Saved __state)
            {
                _volley = null;
                if (__state == null) return;
                __instance.m_projectiles = __state.Projectiles;
                __instance.m_projectileAccuracy = __state.Accuracy;
                __instance.m_projectileAccuracyMin = __state.AccuracyMin;
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Patch_Setup
        {
            private static void Postfix(Projectile __instance, Vector3 velocity, HitData hitData)
            {
                PowerContext ctx = _volley;
                if (ctx == null) return;
                // Each Setup call in the burst takes the next index, so call order sets each
                // shot's place in the fan.
                int index = _shotIndex++;

                // Every shot except the middle one deals ExtraPercent of normal damage. The middle
                // one is index (count-1)/2 in integer division, so with 3 shots or with 4 shots,
                // index 1 keeps full damage.
                if (ctx.ExtraProjectiles > 0 && _shotCount > 1 && ctx.ExtraPercent < 100f && index != (_shotCount - 1) / 2)
                {
                    __instance.m_damage.Modify(ctx.ExtraPercent / 100f);
                }

                // Fan the volley out evenly across a horizontal cone.
                if (ctx.ExtraProjectiles > 0 && _shotCount > 1)
                {
                    // Cone width in degrees is Spread, at least 2. Shots are spaced evenly from
                    // -cone/2 to +cone/2 about the world up axis, so 3 shots with Spread 20 get
                    // yaw -10, 0 and +10.
                    float cone = Mathf.Max(2f, ctx.Spread);
                    float yaw = Mathf.Lerp(-cone * 0.5f, cone * 0.5f, (float)index / (_shotCount - 1));
                    Vector3 fanned = Quaternion.AngleAxis(yaw, Vector3.up) * velocity;
                    __instance.m_vel = fanned;
                    // Rotation follows the new velocity. A near-zero velocity is skipped since it
                    // has no direction.
                    if (fanned.sqrMagnitude > 0.001f) __instance.transform.rotation = Quaternion.LookRotation(fanned);
                }

                Tag tag = null;
                if (ctx.Pierce || ctx.ExplosivePercent > 0f || ctx.Recall || ctx.SplitCount > 0)
                {
                    // A Tag is added only when one of these four features is active. Each block
                    // below is guarded by one of the same conditions, so tag is never null where
                    // it is written.
                    tag = __instance.gameObject.AddComponent<Tag>();
                }
                if (ctx.SplitCount > 0)
                {
                    tag.SplitCount = ctx.SplitCount;
                    tag.SplitPercent = ctx.SplitPercent;
                }
                if (ctx.Recall) tag.Recall = true;
                if (ctx.Pierce)
                {
                    // Set at launch so the first character hit does not stop the projectile;
                    // Patch_OnHit decides it again on every hit.
                    __instance.m_onlyStopOnTerrain = true;
                    tag.Pierce = true;
                    tag.PierceMax = ctx.PierceMax;
                    tag.PierceFalloff = ctx.PierceFalloff;
                    tag.PierceStamina = ctx.PierceStamina;
                }
                // Needs hitData, whose damage and skill are stored as the base for the blast.
                if (ctx.ExplosivePercent > 0f && hitData != null)
                {
                    tag.ExplosivePercent = ctx.ExplosivePercent;
                    tag.ExplosiveRadius = ctx.ExplosiveRadius;
                    tag.Damage = hitData.m_damage;
                    tag.Skill = hitData.m_skill;
                }
            }
        }

        /// <summary>
        /// Per-projectile state attached at Setup and read in Patch_OnHit. Hit records characters
        /// already struck, so pierce counts each one once. HeldItem keeps the spawn item during a
        /// pass-through. Exploded latches after a summon or explosion so neither repeats.
        /// </summary>
        public class Tag : MonoBehaviour
        {
            public float ExplosivePercent;
            public float ExplosiveRadius = 3f;
            public HitData.DamageTypes Damage;
            public Skills.SkillType Skill;
            public bool Exploded;
            public bool Pierce;
            public int PierceMax;
            public float PierceFalloff;
            public float PierceStamina;
            public int SplitCount;
            public float SplitPercent;
            public bool Split;
            public ItemDrop.ItemData HeldItem;
            public readonly HashSet<Character> Hit = new HashSet<Character>();

            public Vector3 VelBefore;
            public bool PassingThrough;
            public bool Recall;
            public string Summon;
            public float SummonDuration = 20f;
            public int SummonMax = 2;
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class Patch_OnHit
        {
            private static bool Prefix(Projectile __instance, Collider collider)
            {
                Tag tag = __instance.GetComponent<Tag>();
                // Only piercing projectiles that hit a character get special handling; everything
                // else goes through the normal hit.
                if (tag == null || !tag.Pierce || collider == null) return true;

                Character hit = collider.GetComponentInParent<Character>();
                if (hit == null) return true;

                // A second contact with a character already struck skips the original hit
                // entirely, so one projectile damages each character at most once.
                if (!tag.Hit.Add(hit)) return false;

                // The projectile keeps flying while the count of struck characters is within
                // PierceMax, or without limit when PierceMax is zero or less. With PierceMax 2, it
                // passes the first two characters and stops on the third.
                __instance.m_onlyStopOnTerrain = tag.PierceMax <= 0 || tag.Hit.Count <= tag.PierceMax;

                // The vanilla hit logic turns the arrow around and embeds its tip. If we're going to keep flying, undo that afterwards.
                tag.PassingThrough = __instance.m_onlyStopOnTerrain;
                tag.VelBefore = __instance.m_vel;

                // Falloff compounds from the second character on, so 25 gives damage of 100%, then
                // 75%, then 56.25%.
                if (tag.Hit.Count > 1 && tag.PierceFalloff > 0f)
                {
                    __instance.m_damage.Modify(1f - tag.PierceFalloff / 100f);
                }
                if (tag.PierceStamina > 0f)
                {
                    Player p = __instance.m_owner as Player;
                    // Stamina is refunded only on the shooter's own game, once per new character
                    // pierced.
                    if (p != null && p == Player.m_localPlayer) p.AddStamina(tag.PierceStamina);
                }
                // If we're going to fly on, hold back the spawn item so the hit doesn't drop it.
                if (__instance.m_onlyStopOnTerrain && __instance.m_spawnItem != null)
                {
                    tag.HeldItem = __instance.m_spawnItem;
                    __instance.m_spawnItem = null;
                }

                Plugin.Debug(string.Format("Pierce: hit {0} (#{1}).", hit.m_name, tag.Hit.Count));
                return true;
            }

            private static void Postfix(Projectile __instance, Vector3 hitPoint)
            {
                Tag tag = __instance.GetComponent<Tag>();
                if (tag == null) return;

                // Puts the spawn item back after the hit, so it is still there when the projectile
                // finally stops.
                if (tag.HeldItem != null)
                {
                    __instance.m_spawnItem = tag.HeldItem;
                    tag.HeldItem = null;
                }
                if (tag.PassingThrough)
                {
                    // Restores the velocity and facing saved in Prefix and clears m_didBounce, so
                    // the projectile flies on as before the hit.
                    tag.PassingThrough = false;
                    __instance.m_vel = tag.VelBefore;
                    __instance.m_didBounce = false;
                    if (tag.VelBefore.sqrMagnitude > 0.001f) __instance.transform.rotation = Quaternion.LookRotation(tag.VelBefore);
                }

                if (tag.SplitCount > 0 && !tag.Split)
                {
                    // Splits once per projectile, on the first hit that reaches here.
                    tag.Split = true;
                    Fragments.Split(__instance, hitPoint, tag.SplitCount, tag.SplitPercent);
                }

                if (tag.Exploded) return;
                // A summon replaces the explosion: Exploded is set and the method returns on every
                // peer, so a summoning projectile never explodes. Only the shooter's game spawns
                // the summon, slightly above the hit point.
                if (!string.IsNullOrEmpty(tag.Summon))
                {
                    tag.Exploded = true;
                    Player s = __instance.m_owner as Player;
                    if (s != null && s == Player.m_localPlayer)
                    {
                        Summons.Spawn(s, tag.Summon, hitPoint + Vector3.up * 0.3f, tag.SummonDuration, 1f, 1f, 1f, tag.SummonMax, "lob:" + tag.Summon);
                    }
                    return;
                }
                if (tag.ExplosivePercent <= 0f) return;

                // Only the shooter's game runs the explosion.
                Player owner = __instance.m_owner as Player;
                if (owner == null || owner != Player.m_localPlayer) return;

                // Latched so a later hit by the same piercing projectile does not explode again.
                tag.Exploded = true;

                HitData.DamageTypes dmg = tag.Damage;
                // Blast damage is ExplosivePercent of the damage recorded at Setup, so 40 turns 50
                // fire into 20.
                dmg.Modify(tag.ExplosivePercent / 100f);
                Explode(owner, hitPoint, tag.ExplosiveRadius, dmg, tag.Skill, 0.5f);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class Patch_AttackStarted
        {
            private static void Postfix(Attack __instance, Humanoid character, bool __result)
            {
                // onAttack fires only when the attack actually started and belongs to the local
                // player.
                if (!__result) return;
                Player player = character as Player;
                if (player == null || player != Player.m_localPlayer) return;
                PowerEngine.Run("onAttack", new PowerContext { Self = player, Weapon = __instance.m_weapon, Attack = __instance });
            }
        }

        public static void Explode(Player owner, Vector3 point, float radius, HitData.DamageTypes damage, Skills.SkillType skill, float effectScale)
        {
            // The fireball's hit effect plays only when that prefab is found; the damage below
            // does not depend on it.
            Projectile fireball = Fireball();
            if (fireball != null && fireball.m_hitEffects != null)
            {
                fireball.m_hitEffects.Create(point, Quaternion.identity, null, effectScale, -1, default(ZDOID));
            }

            // Each character is damaged once even with several colliders in the sphere. The owner,
            // dead characters, players and non-enemies are skipped. HitType is Undefined, so
            // PowerPatches' outgoing-hit patch ignores these hits and adds no onHit, damage buff
            // or crit.
            HashSet<Character> hit = new HashSet<Character>();
            Collider[] colliders = Physics.OverlapSphere(point, radius);
            foreach (Collider collider in colliders)
            {
                Character c = collider.GetComponentInParent<Character>();
                if (c == null || c == owner || c.IsDead() || !hit.Add(c)) continue;
                if (c.IsPlayer() || !BaseAI.IsEnemy(owner, c)) continue;
                HitData h = new HitData();
                h.m_damage = damage;
                h.m_point = c.GetCenterPoint();
                h.m_dir = (c.transform.position - point).normalized;
                h.m_skill = skill;
                h.m_hitType = HitData.HitType.Undefined;
                h.SetAttacker(owner);
                c.Damage(h);
            }
        }

        public static void Meteor(Player owner, Character target, float damage)
        {
            if (owner == null || target == null || damage <= 0f) return;
            GameObject prefab = FireballPrefab();
            if (prefab == null) return;

            Vector3 at = target.transform.position;
            // Drops a fireball from 22 units above the target, up to 4 units off horizontally. It
            // is aimed at where the target stands now, at speed 32 and 2.2 times its normal size.
            Vector3 from = at + new Vector3(Random.Range(-4f, 4f), 22f, Random.Range(-4f, 4f));
            Vector3 shoot = (at - from).normalized * 32f;

            GameObject go = Object.Instantiate(prefab, from, Quaternion.LookRotation(shoot));
            go.transform.localScale *= 2.2f;
            IProjectile proj = go.GetComponent<IProjectile>();
            // Without a projectile component, the spawned object is destroyed through ZNetScene
            // and nothing is fired.
            if (proj == null)
            {
                ZNetScene.instance.Destroy(go);
                return;
            }

            HitData hit = new HitData();
            hit.m_hitType = HitData.HitType.Undefined;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            // Damage splits 60% fire and 40% blunt, so 100 gives 60 fire and 40 blunt.
            hit.m_damage.m_fire = damage * 0.6f;
            hit.m_damage.m_blunt = damage * 0.4f;
            hit.SetAttacker(owner);

            proj.Setup(owner, shoot, 20f, hit, null, null);

            Projectile vp = go.GetComponent<Projectile>();
            // Area of effect is raised to at least 4.
            if (vp != null) vp.m_aoe = Mathf.Max(vp.m_aoe, 4f);
        }

        /// <summary>
        /// Cached once found. A failed lookup is not cached, so later calls look again and log the
        /// warning again.
        /// </summary>
        private static GameObject _fireballPrefab;

        private static GameObject FireballPrefab()
        {
            if (_fireballPrefab != null) return _fireballPrefab;
            // Takes the projectile from the StaffFireball item's attack in ObjectDB; if any step
            // is missing, the result is null.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffFireball") : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            _fireballPrefab = drop?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
            if (_fireballPrefab == null)
            {
                Plugin.Log.LogWarning("Couldn't find the Staff of Embers fireball; meteors and explosions have no effect.");
            }
            return _fireballPrefab;
        }

        private static Projectile Fireball()
        {
            // Returns the cached prefab's Projectile component, which Explode uses for its hit
            // effect.
            GameObject p = FireballPrefab();
            return p != null ? p.GetComponent<Projectile>() : null;
        }
    }
}
