/*
 * Hooks the game's character, block, status-effect, dodge and update methods with Harmony so the
 * local player's powers run at set moments. Each hook builds a PowerContext and calls
 * PowerEngine.Run with an event name. Outgoing hits get damage buffs and a crit roll after onHit.
 * Incoming hits get immunity and damage-taken scaling after whenHit, and onLethal may cancel a
 * killing blow. Kills are detected on whichever peer sees the health drop and forwarded by routed
 * RPC to the peer owning the attacker, where onKill runs.
 */
using HarmonyLib;
using LegendaryLoot.Effects;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    public static class PowerPatches
    {
        /// <summary>
        /// Routed RPC name, registered in Patch_RegisterKill and invoked in Patch_KillReport, so
        /// both ends must use this same string.
        /// </summary>
        private const string KillRpc = "LLA_Kill";

        private static bool IsLocal(Character c)
        {
            return c != null && c == Player.m_localPlayer;
        }

        /// <summary>
        /// Builds the context for an event between the local player and another character, with
        /// defaults when target or hit is null: zero damage, full health and origin position. Stars
        /// are level minus one, clamped at zero, so a level 3 creature gives 2.
        /// </summary>
        private static PowerContext ForTarget(Player self, Character target, HitData hit)
        {
            return new PowerContext
            {
                Self = self,
                Target = target,
                Hit = hit,
                Damage = hit != null ? hit.GetTotalDamage() : 0f,
                TargetIsBoss = target != null && target.IsBoss(),
                TargetStars = target != null ? Mathf.Max(0, target.GetLevel() - 1) : 0,
                TargetHealthPercent = target != null ? target.GetHealthPercentage() : 1f,
                Position = target != null ? target.transform.position : Vector3.zero
            };
        }

        // ---- outgoing hits (when you damage something) ------------------------

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPriority(HarmonyLib.Priority.VeryHigh)]
        private static class Patch_Damage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Only PlayerHit hits pass, so explosion and meteor damage from Projectiles, which
                // uses HitType.Undefined, never re-enters this path.
                if (hit == null || hit.m_hitType != HitData.HitType.PlayerHit) return;

                Player attacker = hit.GetAttacker() as Player;
                // Only the local player's hits on non-player characters trigger powers, and
                // self-hits are skipped.
                if (attacker == null || !IsLocal(attacker) || __instance == attacker || __instance.IsPlayer())
                {
                    return;
                }

                // ctx.Damage is read before any scaling below, so onHit powers see the hit's raw
                // total. They can also set ForceCrit for the crit roll.
                PowerContext ctx = ForTarget(attacker, __instance, hit);
                ctx.Weapon = attacker.GetCurrentWeapon();
                ctx.FromThrow = Areas.InThrownHit;
                PowerEngine.Run("onHit", ctx);

                // Bonuses are percents summed before one multiply. Berserk adds 50 at full health,
                // rising to 200 at zero health. At 25% health, missing is 0.75, which adds 162.5.
                // With a 20 damage buff the total is 182.5, which scales the hit by 2.825.
                float dealt = Buffs.Get("damage") + Areas.ZoneBonus(attacker, "damage");
                if (Buffs.Has("berserk"))
                {
                    float missing = 1f - attacker.GetHealthPercentage();
                    dealt += Mathf.Lerp(50f, 200f, missing);
                }
                if (dealt > 0f) hit.m_damage.Modify(1f + dealt / 100f);

                // Rolled last, after the percent bonus has already been applied to hit.
                Crits.Roll(attacker, __instance, hit, ctx.ForceCrit);
            }
        }

        // ---- incoming hits (when you're hit) -----------------------------------

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Patch_WhenHit
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Acts only when the damaged character is the local player.
                if (!IsLocal(__instance) || hit == null) return;
                Player me = (Player)__instance;

                // Immunity empties the hit before any power runs, so whenHit does not fire for
                // immune hits.
                if (Buffs.Has("immune"))
                {
                    hit.m_damage = default;
                    return;
                }

                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker == me) return;

                // Here the attacker fills the Target slot, so whenHit powers read the attacker's
                // boss flag, stars and position.
                PowerContext ctx = ForTarget(me, attacker, hit);
                PowerEngine.Run("whenHit", ctx);

                // damageTaken is a percent change, and the multiplier is clamped at zero. So -30
                // gives 0.7, and -150 gives 0 rather than a negative factor.
                float taken = Buffs.Get("damageTaken");
                if (taken != 0f) hit.m_damage.Modify(Mathf.Max(0f, 1f + taken / 100f));
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class Patch_Lethal
        {
            /// <summary>
            /// Runs only when the hit's total is at least the local player's current health. If an
            /// onLethal power sets PreventDeath, the hit is emptied and the player is healed to
            /// full. Otherwise the hit proceeds untouched.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!IsLocal(__instance) || hit == null) return;
                if (hit.GetTotalDamage() < __instance.GetHealth()) return;

                PowerContext ctx = new PowerContext { Self = (Player)__instance, Hit = hit, Damage = hit.GetTotalDamage() };
                PowerEngine.Run("onLethal", ctx);
                if (!ctx.PreventDeath) return;

                hit.m_damage = default;
                __instance.Heal(__instance.GetMaxHealth(), true);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        private static class Patch_Block
        {
            /// <summary>
            /// Captures, before BlockAttack runs, whether the block timer is in its first 0.25
            /// seconds; that window is what counts as a parry.
            /// </summary>
            private static void Prefix(Humanoid __instance, out bool __state)
            {
                __state = __instance.m_blockTimer >= 0f && __instance.m_blockTimer < 0.25f;
            }

            private static void Postfix(Humanoid __instance, bool __result, HitData hit, Character attacker, bool __state)
            {
                // Runs only for a successful block by the local player. onBlock always fires
                // first, and onParry follows inside the window, both sharing one context.
                if (!__result || !IsLocal(__instance)) return;
                PowerContext ctx = ForTarget((Player)__instance, attacker, hit);
                PowerEngine.Run("onBlock", ctx);
                if (__state) PowerEngine.Run("onParry", ctx);
            }
        }

        // ---- kill attribution --------------------------------------------------

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Patch_KillReport
        {
            /// <summary>
            /// Shares RPC_Damage with Patch_WhenHit. The prefix snapshots health so the postfix can
            /// tell this call took a living non-player character to zero or below. That reports
            /// each death once, not again on later hits to a corpse.
            /// </summary>
            private static void Prefix(Character __instance, out float __state)
            {
                __state = __instance.GetHealth();
            }

            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (hit == null || __state <= 0f || __instance.GetHealth() > 0f || __instance.IsPlayer()) return;
                if (hit.m_attacker.IsNone()) return;

                ZDO attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
                if (attacker == null) return;

                bool boss = __instance.IsBoss();
                int stars = Mathf.Max(0, __instance.GetLevel() - 1);
                // The owner of the attacker's ZDO is the peer controlling the attacker. The kill
                // runs here when that is this peer, and is otherwise sent there with the boss
                // flag, stars, attacker id and position.
                long owner = attacker.GetOwner();
                Vector3 pos = __instance.transform.position;

                if (owner == ZNet.GetUID())
                {
                    OnKill(boss, stars, hit.m_attacker, pos);
                }
                else
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, KillRpc, boss, stars, hit.m_attacker, pos);
                }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Patch_RegisterKill
        {
            private static void Postfix()
            {
                // Registers the kill RPC when a game starts, and resets buffs at the same point.
                ZRoutedRpc.instance.Register<bool, int, ZDOID, Vector3>(KillRpc, (long sender, bool boss, int stars, ZDOID attacker, Vector3 pos) =>
                {
                    OnKill(boss, stars, attacker, pos);
                });
                Buffs.Clear();
            }
        }

        /// <summary>
        /// Reached both locally and from the RPC, and runs onKill only when the local player's
        /// ZDOID matches the reported attacker. Health percent is zero, and no Target or Hit is
        /// set.
        /// </summary>
        private static void OnKill(bool boss, int stars, ZDOID attacker, Vector3 pos)
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.GetZDOID() != attacker) return;

            PowerContext ctx = new PowerContext
            {
                Self = me,
                Weapon = me.GetCurrentWeapon(),
                TargetIsBoss = boss,
                TargetStars = stars,
                TargetHealthPercent = 0f,
                Position = pos
            };
            PowerEngine.Run("onKill", ctx);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Patch_Tick
        {
            private static void Postfix(Player __instance)
            {
                // Drives PowerEngine.Tick once per local player Update.
                if (IsLocal(__instance)) PowerEngine.Tick(__instance);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static class Patch_NoRegen
        {
            private static void Postfix(SEMan __instance, ref float regenMultiplier)
            {
                // Berserk stops all health regeneration, alongside its damage bonus that grows as
                // health drops.
                if (IsLocal(__instance.m_character) && Buffs.Has("berserk")) regenMultiplier = 0f;
            }
        }

        [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
        private static class Patch_Immunity
        {
            private static readonly string[] ImmunityNames =
                { "Burning", "Freezing", "Frost", "Cold", "Wet", "Poison", "Tared" };

            /// <summary>
            /// Compares the incoming effect hash with each listed name's stable hash. When the
            /// local player has a positive Immune stat for that name, such as ImmunePoison for
            /// Poison, the original method is skipped and no effect is returned.
            /// </summary>
            private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
            {
                if (!IsLocal(__instance.m_character)) return true;
                foreach (string name in ImmunityNames)
                {
                    if (nameHash == name.GetStableHashCode() && PlayerStats.Get((Player)__instance.m_character, "Immune" + name) > 0f)
                    {
                        __result = null;
                        return false;
                    }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RPC_HitWhileDodging))]
        private static class Patch_Dodge
        {
            private static void Postfix(Player __instance)
            {
                // Fires onDodge for the local player after a hit lands during a dodge.
                if (__instance != Player.m_localPlayer) return;
                PowerEngine.Run("onDodge", new PowerContext { Self = __instance, Weapon = __instance.GetCurrentWeapon() });
            }
        }
    }
}
