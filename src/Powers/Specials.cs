/*
 * Holds small powers that keep their own static, per-client state: stored-damage bursts, drain,
 * blink, cost refunds, vanish, feather charges, shields, tar resistance, swim speed and a
 * coin-scaled bonus. Drain is read from networked ZDO values. The other powers use local statics.
 * Tick must be called regularly with the local player for vanish, feather regrowth and the swim
 * bonus to work. The Game.Start postfix clears the state so nothing carries over between sessions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    // The small verbs that don't deserve a whole engine.
    public static class Specials
    {
        /// <summary>
        /// Network time in seconds until which the character counts as drained. IsDrained compares
        /// it against ZNet time.
        /// </summary>
        public const string KeyDrainedUntil = "LLA_DrainedUntil";
        /// <summary>
        /// Percentage of damage dealt to a drained character that is returned to the attacker as
        /// healing.
        /// </summary>
        public const string KeyDrainHeal = "LLA_DrainHeal";

        /// <summary>
        /// Time.time deadline for vanish. The reset value of 0 means inactive.
        /// </summary>
        private static float _vanishUntil;

        // ---- double-edged: unleash damage you stored -----------------------

        private class Stored { public float Amount; }
        /// <summary>
        /// Holds one pending burst per target. Later stores add to the same Stored object, so a
        /// single coroutine unleashes the total.
        /// </summary>
        private static readonly Dictionary<Character, Stored> StoredDamage = new Dictionary<Character, Stored>();

        /// <summary>
        /// Only the first store on a target starts the timer and fixes delay, radius and effects.
        /// Storing 30 and then 20 before the delay ends gives one burst of 50 at the first call's
        /// time plus delay.
        /// </summary>
        public static void StoreBurst(Player owner, Character target, float amount,
            float delay, float radius, string fx, float fxScale, string sound)
        {
            if (target == null || amount <= 0f) return;
            Stored s;
            if (StoredDamage.TryGetValue(target, out s)) { s.Amount += amount; return; }
            s = new Stored { Amount = amount };
            StoredDamage[target] = s;
            Plugin.Instance.StartCoroutine(Burst(owner, target, s, delay, radius, fx, fxScale, sound));
        }

        private static IEnumerator Burst(Player owner, Character target, Stored s,
            float delay, float radius, string fx, float fxScale, string sound)
        {
            yield return new WaitForSeconds(delay);
            // Removing the entry before the null checks lets a later store on this target start a
            // fresh timer.
            StoredDamage.Remove(target);
            if (owner == null || target == null) yield break;

            // A dead target's center point may be unusable, so its transform position is used
            // instead.
            Vector3 at = target.IsDead() ? target.transform.position : target.GetCenterPoint();
            Fx.Play(fx, at, fxScale);
            if (!string.IsNullOrEmpty(sound))
                RavenSound.Broadcast(sound, at);
            // The whole stored total is dealt as a nova of the given radius at that point,
            // credited to the owner.
            Areas.Nova(owner, at, radius, Areas.Typed("", s.Amount), 0f, "none", Skills.SkillType.Knives, null);
        }

        // ---- drained enemies: they can't heal, and hitting them heals you ----

        public static bool IsDrained(Character c, out float healPercent)
        {
            healPercent = 0f;
            ZDO z = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
            if (z == null || ZNet.instance == null) return false;
            // A missing key reads as 0, so a character that was never drained fails this check.
            // The drain holds while the stored time is at or after the current time.
            if (z.GetFloat(KeyDrainedUntil, 0f) < (float)ZNet.instance.GetTimeSeconds()) return false;
            healPercent = z.GetFloat(KeyDrainHeal, 0f);
            return true;
        }

        [HarmonyPatch(typeof(Character), "Heal")]
        private static class Patch_NoHealWhileDrained
        {
            /// <summary>
            /// Returning false skips Heal, so drained non-player characters cannot heal. Players
            /// always heal.
            /// </summary>
            static bool Prefix(Character __instance)
            {
                if (__instance.IsPlayer()) return true;
                float heal;
                return !IsDrained(__instance, out heal);
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Patch_DrainHeal
        {
            static void Postfix(Character __instance, HitData hit)
            {
                Player p = Player.m_localPlayer;
                if (p == null || hit == null || hit.GetAttacker() != p) return;
                float pct;
                if (!IsDrained(__instance, out pct) || pct <= 0f) return;
                // Only the local player's hits heal. For example, 80 damage at 25 percent heals
                // 20.
                float got = hit.GetTotalDamage() * pct / 100f;
                if (got > 0f) p.Heal(got, true);
            }
        }

        // ---- spirit blink -------------------------------------------

        // Jumps away from the attacker (or backwards), stopping short of anything solid.
        public static void Blink(Player p, float distance, Character attacker)
        {
            Vector3 dir = attacker != null ? p.transform.position - attacker.transform.position : -p.transform.forward;
            dir.y = 0f;
            // If the attacker stands within 0.1 m horizontally, the flattened direction is too
            // short to normalize, so the blink goes backwards instead.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : -p.transform.forward;
            Vector3 from = p.transform.position + Vector3.up * 1f;

            RaycastHit hit;
            if (Physics.SphereCast(from, 0.4f, dir, out hit, distance,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle")))
                distance = Mathf.Max(0f, hit.distance - 0.6f);
            if (distance < 1f) return;

            Vector3 to = p.transform.position + dir * distance;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(to, out ground, 1000))
                to.y = Mathf.Max(to.y, ground) + 0.1f;

            Fx.Play("frost", from, 0.8f);
            p.transform.position = to;
            if (p.m_body != null)
            {
                // The rigidbody is moved and stopped as well as the transform, so the body does
                // not carry its old momentum after the jump.
                p.m_body.position = to;
                p.m_body.velocity = Vector3.zero;
            }
            Fx.Play("frost", to + Vector3.up, 0.8f);
        }

        // Free cast: gives back what the attack cost.
        public static void Refund(Player p, Attack attack, string resource)
        {
            if (p == null || attack == null) return;
            // Any resource other than "stamina" refunds eitr.
            float amount = resource == "stamina" ? attack.m_attackStamina : attack.m_attackEitr;
            if (resource == "stamina") p.AddStamina(amount);
            else p.AddEitr(amount);
            Plugin.Debug(string.Format("Free cast: refunded {0:0.#} {1}.", amount, resource));
        }

        // ---- stolen sight: monsters no longer pick you as their target ----

        [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
        private static class Patch_Unseen
        {
            static void Postfix(ref Character __result)
            {
                // Runs after FindEnemy on this client's AI and hides only the local player, and
                // only while the vanish deadline has not passed.
                if (__result != null && __result == Player.m_localPlayer && Time.time <= _vanishUntil)
                    __result = null;
            }
        }

        /// <summary>
        /// Radius VanishTick searches for enemies, set on each Vanish.
        /// </summary>
        private static float _vanishRadius = 30f;

        public static void Vanish(Player p, float duration, float radius, string fx, string sound)
        {
            // A repeated cast replaces the deadline rather than adding to it.
            _vanishUntil = Time.time + duration;
            _vanishRadius = radius;
            Fx.Broadcast(fx, p.transform.position + Vector3.up * 0.9f, 1f);
            Sound(sound, p.transform.position);
        }

        // When the window opens (and while it lasts), shake every enemy already locked onto you,
        // so the effect is felt at once rather than only after each of them next re-acquires.
        private static void VanishTick(Player p)
        {
            if (Time.time > _vanishUntil) return;
            foreach (var c in Areas.EnemiesNear(p, p.transform.position, _vanishRadius, null))
            {
                // Only AI this client owns is changed.
                if (!c.m_nview.IsOwner()) continue;
                var ai = c.GetComponent<MonsterAI>();
                if (ai == null || ai.m_targetCreature != p) continue;
                ai.m_targetCreature = null;
                ai.SetAlerted(false);
            }
        }

        // ---- bone feathers: shots turn aside, to a point ------------

        // While you have charges, the next ranged hit on you changes its mind: no damage, no push,
        // and a feather of light in its place.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Patch_Feathers
        {
            [HarmonyPriority(Priority.High)]
            static void Prefix(Character __instance, HitData hit)
            {
                // A charge count of -1 (effect inactive) or 0 blocks nothing.
                if (hit == null || !hit.m_ranged || _feathers <= 0) return;
                var p = __instance as Player;
                if (p == null || p != Player.m_localPlayer) return;

                _feathers--;
                // A new DamageTypes is all zero, so the hit deals no damage.
                hit.m_damage = new HitData.DamageTypes();
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;

                Fx.Broadcast(_featherFx, hit.m_point, 1f);
                Sound(_featherSound, hit.m_point);
                p.Message(MessageHud.MessageType.TopLeft, "A feather turns the shot aside (" + _feathers + " left)");
            }
        }

        // The stock of charges, refilling after the regrow time while the effect is active.
        private static int _feathers = -1;
        /// <summary>
        /// Time.time at which the next charge regrows.
        /// </summary>
        private static float _nextFeather;
        private static string _featherFx = "vfx_seagull_death";
        private static string _featherSound = "sfx_archery_target_hit";

        /// <summary>
        /// Hides the -1 sentinel from callers.
        /// </summary>
        public static int Feathers { get { return Mathf.Max(0, _feathers); } }

        public static void Sound(string name, Vector3 at)
        {
            if (string.IsNullOrEmpty(name)) return;
            // Names ending in .ogg go through RavenSound's sound path. Any other name is played as
            // an effect.
            if (name.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                RavenSound.Broadcast(name, at);
            else
                Fx.Broadcast(name, at, 1f);
        }

        private static void FeatherTick(Player p)
        {
            Dictionary<string, string> f;
            float lvl;
            // With no feathers effect the stock goes back to -1, so it starts full the next time
            // the effect appears.
            if (!PowerEngine.FindEffect(p, "feathers", out f, out lvl))
            { _feathers = -1; return; }

            int max = Mathf.RoundToInt(PowerMath.Get(f, "charges", lvl, 3f));
            float regrow = PowerMath.Get(f, "regrow", lvl, 10f);
            _featherFx = PowerMath.GetText(f, "fx", "vfx_seagull_death");
            _featherSound = PowerMath.GetText(f, "sound", "sfx_archery_target_hit");

            if (_feathers < 0) { _feathers = max; _nextFeather = Time.time + regrow; }
            // While full, the regrow timer is pushed forward on every tick, so regrowth counts
            // from the first tick after a block. With 3 charges and a regrow time of 10, blocking
            // at t=4 leaves 2 charges, which return to 3 at about t=14. One charge is added per
            // regrow period.
            if (_feathers >= max) { _nextFeather = Time.time + regrow; return; }
            if (Time.time >= _nextFeather)
            {
                _feathers++;
                _nextFeather = Time.time + regrow;
            }
        }

        // A copy of the game's own shield effect, absorbing a share of your max health.
        public static void Shield(Player p, float percentMaxHealth, float duration)
        {
            if (p == null || ObjectDB.instance == null) return;
            SE_Shield template = null;
            // The first SE_Shield found in ObjectDB serves as the template.
            foreach (StatusEffect e in ObjectDB.instance.m_StatusEffects)
            {
                var s = e as SE_Shield;
                if (s != null) { template = s; break; }
            }
            if (template == null)
            {
                Plugin.Debug("Shield: no vanilla shield effect to copy.");
                return;
            }
            var shield = (SE_Shield)template.Clone();
            // With 200 max health and 25 percent, the shield absorbs 50. World-level and skill
            // scaling are zeroed, so the absorbed amount is exactly this.
            shield.m_absorbDamage = p.GetMaxHealth() * percentMaxHealth / 100f;
            shield.m_absorbDamageWorldLevel = 0f;
            shield.m_absorbDamagePerSkillLevel = 0f;
            shield.m_ttl = duration;
            p.GetSEMan().AddStatusEffect(shield, true, 0, 0f);
        }

        // Tar slows you less: the per-player stat (percent) cuts the speed penalty.
        [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
        private static class Patch_TarResist
        {
            static void Postfix(SEMan __instance, StatusEffect __result)
            {
                var se = __result as SE_Stats;
                if (se == null || __instance.m_character != Player.m_localPlayer) return;
                // Tar effects are recognised by a case-insensitive "Tared" in their name.
                if (__result.name == null || __result.name.IndexOf("Tared", StringComparison.OrdinalIgnoreCase) < 0)
                    return;
                float cut = Mathf.Clamp(
                    LegendaryLoot.Effects.PlayerStats.Get((Player)__instance.m_character, "TarSlowReduction"),
                    0f, 100f);
                // A cut of 40 multiplies the speed modifier by 0.6. A cut of 100 removes the
                // modifier entirely.
                if (cut > 0f) se.m_speedModifier *= 1f - cut / 100f;
            }
        }

        // Swimming speed bonus (percent), reapplied every tick on top of the base
        // so a bonus of 0 really is the plain swim speed.
        private static float _baseSwim = -1f;
        private static void SwimTick(Player p)
        {
            // The base speed is captured on the first tick after a reset, so the bonus never
            // compounds. A bonus of 20 gives 1.2 times the base.
            if (_baseSwim < 0f) _baseSwim = p.m_swimSpeed;
            float pct = LegendaryLoot.Effects.PlayerStats.Get(p, "SwimSpeed");
            p.m_swimSpeed = _baseSwim * (1f + pct / 100f);
        }

        // A bonus that grows with the coins carried, approaching max.
        public static float CoinBonus(Player p, float max, float scale)
        {
            if (p == null) return 0f;
            int coins = p.GetInventory().CountItems("$item_coins");
            // With max 30 and scale 100, 100 coins give about 18.96 and 0 coins give 0. A scale
            // below 1 counts as 1.
            return max * (1f - Mathf.Exp(-coins / Mathf.Max(1f, scale)));
        }

        // Per-tick upkeep for the specials.
        public static void Tick(Player p)
        {
            VanishTick(p);
            FeatherTick(p);
            SwimTick(p);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Patch_Reset
        {
            static void Postfix()
            {
                // Clearing the dictionary does not stop bursts already waiting; they still fire
                // with their stored totals.
                StoredDamage.Clear();
                _vanishUntil = 0f;
                _feathers = -1;
                _baseSwim = -1f;
            }
        }
    }
}
