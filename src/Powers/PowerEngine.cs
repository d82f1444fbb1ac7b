/*
 * Runs the powers attached to equipped magic items when the game reports a trigger. For each item
 * it looks up power definitions by rolled affix id and by unique id. A power fires only after
 * passing its trigger name, cooldown, conditions, everyN counter and chance roll; its effects then
 * act on the player, the target, the hit or flags on the shared PowerContext. Cooldowns, remaining
 * charges, everyN counts, "every" schedules and targets already used by firstHitBelowHealth live
 * in static collections keyed by PowerDef.Key, so every item carrying the same power shares them.
 * Tick must be called regularly: it records the last movement time and drives "every" powers on
 * their own timers. Passive powers never fire through Run; AddPassiveStats folds them into stat
 * totals instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using LegendaryLoot.Core;
using LegendaryLoot.Effects;
using Stats = LegendaryLoot.Effects.PlayerStats;

namespace LegendaryLoot.Powers
{
    public static class PowerEngine
    {
        /// <summary>
        /// Maps a power key to the Time.time at which it may fire again. A key with no entry means
        /// the power is ready.
        /// </summary>
        static readonly Dictionary<string, float> CooldownUntil = new Dictionary<string, float>();
        /// <summary>
        /// Holds the time of the next attempt for each "every" power. The first tick that sees a
        /// key only fills in this value.
        /// </summary>
        static readonly Dictionary<string, float> NextEvery = new Dictionary<string, float>();
        /// <summary>
        /// Targets already used by firstHitBelowHealth, one entry per target. The whole set is
        /// cleared once it holds more than 512 ids, after which any target can qualify again.
        /// </summary>
        static readonly HashSet<ZDOID> Executed = new HashSet<ZDOID>();
        /// <summary>
        /// Counts qualifying events per power key for the everyN condition. The count is reset to 0
        /// each time the power gets through.
        /// </summary>
        static readonly Dictionary<string, int> Counters = new Dictionary<string, int>();
        /// <summary>
        /// Charges left for powers with more than one charge. A missing key means the power is
        /// fully loaded.
        /// </summary>
        static readonly Dictionary<string, int> UsesLeft = new Dictionary<string, int>();
        /// <summary>
        /// Set by Tick whenever the player moves faster than 0.5 m/s; the selfStillFor condition
        /// measures time from it.
        /// </summary>
        public static float LastMovedTime;

        /// <summary>
        /// Fires every power that matches the trigger on every equipped magic item. For each item,
        /// affix powers run first, with the affix's rolled value as x; the unique power list runs
        /// after them with x = 0.
        /// </summary>
        public static void Run(string trigger, PowerContext ctx)
        {
            Player self = ctx.Self;
            if (self == null) return;

            foreach (ItemDrop.ItemData item in Stats.EquippedItems(self))
            {
                MagicItem magic = item.GetMagic();
                if (magic == null) continue;

                // For hit, kill, shoot and attack triggers, an item classified as a weapon is
                // skipped unless it is the weapon in the context. Hits made with one weapon
                // therefore never fire another equipped weapon's powers. Non-weapon items always
                // take part, and so do all items when ctx.Weapon is null.
                bool weaponTrigger = ItemClassifier.IsWeaponCategory(ItemClassifier.Classify(item.m_shared));
                bool attackTrigger = trigger == "onHit" || trigger == "onKill" || trigger == "onShoot" || trigger == "onAttack";
                if (weaponTrigger && attackTrigger && ctx.Weapon != null && ctx.Weapon != item) continue;
                foreach (RolledAffix affix in magic.Affixes)
                    if (PowerStore.Affixes.TryGetValue(affix.Id, out List<PowerDef> powers))
                        RunList(powers, trigger, ctx, affix.Value);

                if (magic.IsUnique && PowerStore.Uniques.TryGetValue(magic.UniqueId, out List<PowerDef> unique))
                    RunList(unique, trigger, ctx, 0f);
            }
        }

        /// <summary>
        /// Returns whether at least one power in the list fired; TickList uses that to choose its
        /// next delay. The checks run in this order: trigger name (case-insensitive), cooldown,
        /// conditions, everyN, then chance. Because of that order, everyN counts only events that
        /// passed every condition.
        /// </summary>
        static bool RunList(List<PowerDef> powers, string trigger, PowerContext ctx, float x)
        {
            bool fired = false;
            foreach (PowerDef p in powers)
            {
                if (!string.Equals(p.Trigger, trigger, StringComparison.OrdinalIgnoreCase)) continue;
                if (!Ready(p, x) || !ConditionsMet(p, ctx, x)) continue;
                if (p.Conditions.TryGetValue("everyN", out string nText))
                {
                    // The value is rounded and clamped to at least 1, so 0 or a negative value
                    // lets every qualifying event through. With "3", events one and two store
                    // counts 1 and 2 and are skipped; the third resets the count to 0 and goes on.
                    int n = Mathf.Max(1, Mathf.RoundToInt(PowerMath.Eval(nText, x, 1f)));
                    Counters.TryGetValue(p.Key, out int count);
                    if (++count < n) { Counters[p.Key] = count; continue; }
                    Counters[p.Key] = 0;
                }
                // Chance is a percentage checked against a roll of Random.value × 100. With "25",
                // the power goes on only when the roll is below 25. An empty Chance always passes.
                // A failed roll still uses up the everyN count reset above.
                if (!string.IsNullOrEmpty(p.Chance) && UnityEngine.Random.value * 100f >= PowerMath.Eval(p.Chance, x, 100f)) continue;

                // The cooldown starts before the effects run, so it applies even when an effect
                // finds nothing to act on.
                StartCooldown(p, x);
                // Effects run in list order on the same context, so a later effect sees the flags
                // and hit changes made by earlier ones.
                foreach (var e in p.Effects) Apply(e, ctx, x);
                fired = true;
            }
            return fired;
        }

        /// <summary>
        /// A power is ready when it has no recorded cooldown or when the current time has reached
        /// the stored deadline.
        /// </summary>
        static bool Ready(PowerDef p, float x) =>
            !CooldownUntil.TryGetValue(p.Key, out float until) || Time.time >= until;

        /// <summary>
        /// A cooldown of 0 or less does nothing, and charges are not tracked for it. With cooldown
        /// 10 and charges 3, the first two firings store 2 and then 1 with no lockout. The third
        /// firing removes the entry and locks the power for 10 s, after which it is loaded with 3
        /// charges again. Charges come back only all together after the lockout, not one at a time.
        /// </summary>
        static void StartCooldown(PowerDef p, float x)
        {
            float cooldown = PowerMath.Eval(p.Cooldown, x, 0f);
            if (cooldown <= 0f) return;
            int charges = Mathf.Max(1, Mathf.RoundToInt(PowerMath.Eval(p.Charges, x, 1f)));
            if (charges > 1)
            {
                if (!UsesLeft.TryGetValue(p.Key, out int left)) left = charges;
                left--;
                if (left > 0) { UsesLeft[p.Key] = left; return; }     // still loaded, no lockout
                UsesLeft.Remove(p.Key);
            }
            CooldownUntil[p.Key] = Time.time + cooldown;
        }

        /// <summary>
        /// Every listed condition must hold for the power to fire; the first failing one returns
        /// false. A threshold t is worked out separately for each condition from its text.
        /// </summary>
        static bool ConditionsMet(PowerDef p, PowerContext ctx, float x)
        {
            // Values "true" and "false" become 1 and 0; anything else but weaponDamage's damage type
            // is evaluated as a number.
            // Keys with no case below pass unchecked.
            foreach (KeyValuePair<string, string> cond in p.Conditions)
            {
                // A null condition value is treated as an empty string.
                string raw = (cond.Value ?? "").Trim();
                float t = raw.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1f
                    : raw.Equals("false", StringComparison.OrdinalIgnoreCase) ? 0f
                    : cond.Key == "weaponDamage" ? 0f
                    : PowerMath.Eval(raw, x, 0f);

                // The target may be null, for example in the context TickList builds. Each case
                // that reads the target checks for null first; self is used without a check.
                Character target = ctx.Target;
                Player self = ctx.Self;
                switch (cond.Key)
                {
                    case "notBoss":              if (ctx.TargetIsBoss) return false; break;
                    case "targetBoss":           if (!ctx.TargetIsBoss) return false; break;
                    // Compares the star count with t. With "2", targets with 0 or 1 star fail.
                    case "targetMinStars":       if (ctx.TargetStars < t) return false; break;
                    // TargetHealthPercent is read as a fraction and scaled to percent. With "30",
                    // a target at 0.25 (25) passes and one at 0.30 (30) fails, because the test
                    // needs a value strictly below t.
                    case "targetBelowHealth":    if (ctx.TargetHealthPercent * 100f >= t) return false; break;
                    // The 0.999 cut-off lets a target count as full even when its health fraction
                    // is a little under 1.
                    case "targetFullHealth":     if (ctx.TargetHealthPercent < 0.999f) return false; break;
                    case "targetStaggered":      if (target == null || !target.IsStaggering()) return false; break;
                    case "targetSlowed":
                        if (target == null) return false;
                        // A target counts as slowed when it is staggering or has a Slow or
                        // Paralyze debuff.
                        if (!target.IsStaggering() && !Debuffs.Has(target, DebuffKind.Slow) &&
                            !Debuffs.Has(target, DebuffKind.Paralyze)) return false;
                        break;
                    case "firstHitBelowHealth":
                    {
                        // Fires once per target below the health threshold. A second hit on a
                        // target already in Executed fails even if it is still low.
                        if (target == null || target.m_nview == null || ctx.TargetHealthPercent * 100f >= t) return false;
                        // A target with no ZDO gets ZDOID.None, so all such targets share a single
                        // entry.
                        ZDOID id = target.m_nview.GetZDO()?.m_uid ?? ZDOID.None;
                        if (Executed.Contains(id)) return false;
                        if (Executed.Count > 512) Executed.Clear();
                        Executed.Add(id);
                        break;
                    }
                    // Compares the player's health fraction, scaled to percent, with t; it passes
                    // only below t.
                    case "selfBelowHealth":      if (self.GetHealthPercentage() * 100f >= t) return false; break;
                    // Max stamina is clamped to at least 1 so the division cannot be by zero. The
                    // stamina percentage must be strictly above t.
                    case "selfStaminaAbove":     if (self.GetStamina() / Mathf.Max(1f, self.GetMaxStamina()) * 100f <= t) return false; break;
                    case "selfMoving":           if (self.GetVelocity().magnitude < 0.5f) return false; break;
                    // Needs Tick to keep LastMovedTime current. With "3", the player must have
                    // stood at or under 0.5 m/s for at least 3 seconds.
                    case "selfStillFor":         if (Time.time - LastMovedTime < t) return false; break;
                    case "fromBehind":
                    {
                        if (target == null) return false;
                        Vector3 dir = target.transform.position - self.transform.position;
                        // Passes only when the target faces away from the player (its facing
                        // points along the line from the player to it), so the blow lands on its back.
                        if (Vector3.Dot(target.transform.forward, dir) <= 0f) return false;
                        break;
                    }
                    // Passes only while the player's current attack is a secondary attack.
                    case "secondaryAttack":     if (!self.m_currentAttackIsSecondary) return false; break;
                    case "comboHit":
                    {
                        Attack attack = self.m_currentAttack;
                        // t is a 1-based hit number in the combo, while m_currentAttackCainLevel
                        // is compared with t − 1. With "3", the condition passes when that field
                        // equals 2.
                        if (attack == null || attack.m_currentAttackCainLevel != Mathf.RoundToInt(t) - 1) return false;
                        break;
                    }
                    // FromThrow is set on the context by whoever built it; a hit that is not from
                    // a throw fails here.
                    case "thrown":               if (!ctx.FromThrow) return false; break;
                    case "targetRooted":         if (target == null || !Debuffs.Has(target, DebuffKind.Paralyze)) return false; break;
                    case "inCombat":
                    {
                        bool fighting = false;
                        // t is the search radius in metres, with 25 used when t is 0 or less. So
                        // "false" searches 25 m, while "true" becomes t = 1 and searches only 1 m.
                        foreach (Character c in Areas.EnemiesNear(self, self.transform.position, t > 0f ? t : 25f))
                        {
                            BaseAI ai = c.GetBaseAI();
                            // The player counts as fighting when any enemy in range has an AI that
                            // is alerted.
                            if (ai != null && ai.IsAlerted()) { fighting = true; break; }
                        }
                        if (!fighting) return false;
                        break;
                    }
                    case "weaponDamage":
                        // Reads the raw condition text, not t; WeaponHas lower-cases it before
                        // matching.
                        if (ctx.Weapon == null || !WeaponHas(ctx.Weapon, cond.Value)) return false;
                        break;
                    // The count for everyN is kept in RunList after all conditions pass, so
                    // nothing is checked here.
                    case "everyN":
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when the weapon's damage has a positive amount of the named type. Names are
        /// matched case-insensitively; an unknown name or null returns false.
        /// </summary>
        static bool WeaponHas(ItemDrop.ItemData weapon, string type)
        {
            HitData.DamageTypes dmg = weapon.GetDamage();
            switch ((type ?? "").ToLowerInvariant())
            {
                case "fire":      return dmg.m_fire > 0f;
                case "frost":     return dmg.m_frost > 0f;
                case "lightning": return dmg.m_lightning > 0f;
                case "poison":    return dmg.m_poison > 0f;
                case "spirit":    return dmg.m_spirit > 0f;
                case "blunt":     return dmg.m_blunt > 0f;
                case "slash":     return dmg.m_slash > 0f;
                case "pierce":    return dmg.m_pierce > 0f;
            }
            return false;
        }

        /// <summary>
        /// Carries out one effect, chosen by its exact "type" string. Types with no case are
        /// ignored. Numeric parameters go through PowerMath with the power's x, and each call
        /// supplies its own third argument. Hit-changing effects do nothing when ctx.Hit is null.
        /// </summary>
        static void Apply(Dictionary<string, string> e, PowerContext ctx, float x)
        {
            string type = PowerMath.GetText(e, "type", "");
            Player self = ctx.Self;
            Character target = ctx.Target;
            switch (type)
            {
                case "heal":
                {
                    // Heal is the sum of three parts. Example: amount 5, plus 10% of damage 80
                    // (8), plus 2% of max health 200 (4), gives 17. Nothing happens when the total
                    // is 0 or less.
                    float amt = PowerMath.Get(e, "amount", x, 0f)
                        + ctx.Damage * PowerMath.Get(e, "percentOfDamage", x, 0f) / 100f
                        + self.GetMaxHealth() * PowerMath.Get(e, "percentOfMaxHealth", x, 0f) / 100f;
                    if (amt > 0f) self.Heal(amt, true);
                    break;
                }
                case "stamina":
                    self.AddStamina(PowerMath.Get(e, "amount", x, 0f));
                    break;
                case "addDamage":
                    // Scales every damage type on the hit by one multiplier; percent 20 gives ×
                    // 1.2.
                    if (ctx.Hit != null) ctx.Hit.m_damage.Modify(1f + PowerMath.Get(e, "percent", x, 0f) / 100f);
                    break;
                case "sneakDamage":
                    if (ctx.Hit != null && ctx.Weapon != null)
                        ctx.Hit.m_damage.Modify(Mathf.Max(1f, ctx.Weapon.m_shared.m_backstabBonus));
                    break;
                case "backstabBonus":
                    if (ctx.Hit != null) ctx.Hit.m_backstabBonus *= 1f + PowerMath.Get(e, "percent", x, 0f) / 100f;
                    break;
                case "forceCrit":
                    // Only sets a flag on the context; what it does depends on the caller that
                    // reads it after Run.
                    ctx.ForceCrit = true;
                    break;
                case "currentHealthDamage":
                    if (ctx.Hit != null && target != null)
                    {
                        // Against bosses, bossPercent is used, falling back to percent when it is
                        // absent. The amount is added as untyped damage based on current health:
                        // 5% of a target at 400 health adds 20.
                        float pct = ctx.TargetIsBoss ? PowerMath.Get(e, "bossPercent", x, PowerMath.Get(e, "percent", x, 0f))
                             : PowerMath.Get(e, "percent", x, 0f);
                        ctx.Hit.m_damage.m_damage += target.GetHealth() * pct / 100f;
                    }
                    break;
                case "slow":
                    // Bosses are slowed only when "bosses" is exactly the lowercase text "true".
                    if (target != null && (PowerMath.GetText(e, "bosses", null) == "true" || !ctx.TargetIsBoss))
                        Debuffs.Send(target, DebuffKind.Slow, PowerMath.Get(e, "percent", x, 0f),
                                     PowerMath.Get(e, "duration", x, 2f), 1);
                    break;
                case "paralyze":
                    if (target != null && !ctx.TargetIsBoss)
                        Debuffs.Send(target, DebuffKind.Paralyze, 100f, PowerMath.Get(e, "duration", x, 1f), 1);
                    break;
                case "bleed":
                    if (target != null)
                    {
                        // The bleed total is a share of the triggering damage, and maxStacks is
                        // cut to an int. With 40% of 50 damage, 20 is sent over the duration.
                        float totalDamage = ctx.Damage * PowerMath.Get(e, "percentOfDamage", x, 0f) / 100f;
                        Debuffs.Send(target, DebuffKind.Bleed, totalDamage, PowerMath.Get(e, "duration", x, 2f),
                                     (int)PowerMath.Get(e, "maxStacks", x, 1f));
                    }
                    break;
                case "vulnerable":
                    if (target != null)
                        Debuffs.Send(target, DebuffKind.Vulnerable, PowerMath.Get(e, "percent", x, 0f),
                                     PowerMath.Get(e, "duration", x, 5f), 1);
                    break;
                case "reflect":
                    if (target != null && !target.IsDead())
                    {
                        // Builds a fresh hit from the player at the target's centre, carrying only
                        // untyped damage worked out as a share of ctx.Damage.
                        HitData refl = new HitData
                        {
                            m_attacker = self.GetZDOID(),
                            m_point = target.GetCenterPoint(),
                            m_hitType = HitData.HitType.Undefined,
                        };
                        refl.m_damage.m_damage = ctx.Damage * PowerMath.Get(e, "percentOfDamage", x, 0f) / 100f;
                        if (refl.m_damage.m_damage > 0f) target.Damage(refl);
                    }
                    break;
                case "reduceDamage":
                    if (ctx.Hit != null)
                        ctx.Hit.m_damage.Modify(1f - Mathf.Clamp01(PowerMath.Get(e, "percent", x, 0f) / 100f));
                    break;
                case "buff":
                    Buffs.Add(PowerMath.GetText(e, "stat", ""), PowerMath.Get(e, "value", x, 0f),
                              PowerMath.Get(e, "duration", x, 5f), (int)PowerMath.Get(e, "maxStacks", x, 1f));
                    break;
                case "preventDeath":
                    ctx.PreventDeath = true;
                    break;
                case "extraProjectiles":
                    // Projectile counts add up across effects and spread keeps the largest value.
                    // ExtraPercent keeps the smallest, so the weakest setting wins. Pierce can
                    // only be switched on here, never off.
                    ctx.ExtraProjectiles += Mathf.Max(0, Mathf.RoundToInt(PowerMath.Get(e, "count", x, 2f)));
                    ctx.Spread = Mathf.Max(ctx.Spread, PowerMath.Get(e, "spread", x, 10f));
                    ctx.ExtraPercent = Mathf.Min(ctx.ExtraPercent, PowerMath.Get(e, "percent", x, 100f));
                    if (PowerMath.GetText(e, "pierce", null) == "true") ctx.Pierce = true;
                    break;
                case "pierce":
                    ctx.Pierce = true;
                    // Pierce limits take the highest max and falloff seen, while stamina cost per
                    // hit adds up across effects.
                    ctx.PierceMax = Mathf.Max(ctx.PierceMax, Mathf.RoundToInt(PowerMath.Get(e, "max", x, 0f)));
                    ctx.PierceFalloff = Mathf.Max(ctx.PierceFalloff, PowerMath.Get(e, "falloff", x, 0f));
                    ctx.PierceStamina += PowerMath.Get(e, "staminaPerHit", x, 0f);
                    break;
                case "explosive":
                    // Explosion percent adds up across effects; radius keeps the largest, with 3 m
                    // used when it is not given.
                    ctx.ExplosivePercent += PowerMath.Get(e, "percent", x, 0f);
                    ctx.ExplosiveRadius = Mathf.Max(ctx.ExplosiveRadius, PowerMath.Get(e, "radius", x, 3f));
                    break;
                case "nova":
                {
                    // The centre is the target, the kill position, a point radius metres ahead, or
                    // the player. "target" with no target and "kill" with no position (a zero
                    // vector) both fall back to the player's position.
                    string at = PowerMath.GetText(e, "at", "self");
                    float r = PowerMath.Get(e, "radius", x, 4f);
                    Vector3 center = at == "target" && target != null ? target.transform.position
                                   : at == "kill" && ctx.Position != Vector3.zero ? ctx.Position
                                   : at == "ahead" ? self.transform.position + self.transform.forward * r
                                   : self.transform.position;
                    // The nova's size is a flat amount plus a share of the triggering damage. It
                    // can also add a share of the current blocker's block power at the player's
                    // Blocking skill level.
                    float mag = PowerMath.Get(e, "amount", x, 0f)
                              + ctx.Damage * PowerMath.Get(e, "percentOfDamage", x, 0f) / 100f;
                    float blockPct = PowerMath.Get(e, "percentOfBlockPower", x, 0f);
                    if (blockPct > 0f)
                    {
                        ItemDrop.ItemData sh = self.GetCurrentBlocker();
                        if (sh != null) mag += sh.GetBlockPower(self.GetSkillFactor(Skills.SkillType.Blocking)) * blockPct / 100f;
                    }
                    // Areas.Typed turns the damage type name and size into a damage set. The
                    // weapon's skill type is passed along, or None when there is no weapon.
                    Areas.Nova(self, center, r,
                        Areas.Typed(PowerMath.GetText(e, "damageType", ""), mag),
                        PowerMath.Get(e, "stagger", x, 0f),
                        PowerMath.GetText(e, "fx", "fire"), WeaponSkill(ctx),
                        PowerMath.GetText(e, "sound", null));
                    break;
                }
                case "strike":
                    if (target != null && !target.IsDead())
                    {
                        // Works out its size the same way as nova, but hits only the current
                        // target, and only if that target is alive.
                        float mag = PowerMath.Get(e, "amount", x, 0f) + ctx.Damage * PowerMath.Get(e, "percentOfDamage", x, 0f) / 100f;
                        float blockPct = PowerMath.Get(e, "percentOfBlockPower", x, 0f);
                        if (blockPct > 0f)
                        {
                            ItemDrop.ItemData blk = self.GetCurrentBlocker();
                            if (blk != null) mag += blk.GetBlockPower(self.GetSkillFactor(Skills.SkillType.Blocking)) * blockPct / 100f;
                        }
                        string fx = PowerMath.GetText(e, "fx", "lightning");
                        // The lightning fx also draws a bolt from 6 m above the target's centre
                        // down to it.
                        if (fx == "lightning")
                            Bolt.Draw(target.GetCenterPoint() + Vector3.up * 6f, target.GetCenterPoint());
                        Fx.Play(fx, target.GetCenterPoint(), 0.7f);
                        Areas.HitOne(self, target, Areas.Typed(PowerMath.GetText(e, "damageType", "lightning"), mag),
                            self.transform.position, PowerMath.Get(e, "stagger", x, 0f), WeaponSkill(ctx));
                    }
                    break;
                case "chainLightning":
                    if (target != null)
                    {
                        // Defaults to 30% of the triggering damage. Several casts happen only for
                        // thrown hits, and always at least one.
                        float mag = ctx.Damage * PowerMath.Get(e, "percentOfDamage", x, 30f) / 100f;
                        int casts = ctx.FromThrow ? Mathf.Max(1, Mathf.RoundToInt(PowerMath.Get(e, "thrownCasts", x, 1f))) : 1;
                        for (int i = 0; i < casts; i++)
                            Areas.ChainLightning(self, target, mag,
                                Mathf.RoundToInt(PowerMath.Get(e, "jumps", x, 3f)),
                                PowerMath.Get(e, "range", x, 8f));
                    }
                    break;
                case "lob":
                {
                    // Lobs at the target, or at a point 8 m ahead when there is none. The item
                    // text may list several names split by '|'.
                    Vector3 center = target != null ? target.transform.position : self.transform.position + self.transform.forward * 8f;
                    string itemText = PowerMath.GetText(e, "item", "BombOoze");
                    Areas.Lob(self, center, itemText.Split('|'),
                              PowerMath.GetText(e, "summon", null),
                              PowerMath.Get(e, "duration", x, 20f),
                              Mathf.RoundToInt(PowerMath.Get(e, "max", x, 2f)));
                    break;
                }
                case "slowNearby":
                    // Unlike slow, this checks each nearby enemy's own IsBoss, not the context's
                    // boss flag.
                    foreach (Character c in Areas.EnemiesNear(self, self.transform.position, PowerMath.Get(e, "radius", x, 5f)))
                        if (!c.IsBoss() || PowerMath.GetText(e, "bosses", null) == "true")
                            Debuffs.Send(c, DebuffKind.Slow, PowerMath.Get(e, "percent", x, 20f), PowerMath.Get(e, "duration", x, 1.5f), 1);
                    break;
                case "zone":
                    // The zone goes at the context position when it is set, otherwise at the
                    // player's feet.
                    Areas.AddZone(ctx.Position != Vector3.zero ? ctx.Position : self.transform.position,
                        PowerMath.Get(e, "radius", x, 5f), PowerMath.Get(e, "duration", x, 6f),
                        PowerMath.GetText(e, "stat", "damage"), PowerMath.Get(e, "value", x, 20f));
                    break;
                case "seasons":
                    if (ctx.Hit != null)
                        Areas.BoostType(ref ctx.Hit.m_damage,
                            Areas.CurrentSeason(PowerMath.Get(e, "period", x, 5f)),
                            1f + PowerMath.Get(e, "percent", x, 25f) / 100f);
                    break;
                case "elementalDamage":
                {
                    if (ctx.Hit == null) break;
                    // Adds damage of the named type equal to a share of the triggering damage. 20%
                    // of 50 adds 10 fire.
                    HitData.DamageTypes extraType = Areas.Typed(PowerMath.GetText(e, "damageType", "fire"),
                        ctx.Damage * PowerMath.Get(e, "percent", x, 0f) / 100f);
                    ctx.Hit.m_damage.Add(extraType, 1);
                    break;
                }
                case "recall":
                    ctx.Recall = true;
                    break;
                case "extraAttack":
                    ExtraAttacks.Strike(self, target, ctx.Hit, Mathf.RoundToInt(PowerMath.Get(e, "count", x, 1f)),
                        PowerMath.GetText(e, "fx", "thrasher"));
                    break;
                case "adrenaline":
                    // Adds a flat amount of adrenaline, 10 when none is given.
                    self.AddAdrenaline(PowerMath.Get(e, "amount", x, 10f));
                    break;
                case "storeBurst":
                    if (target != null)
                        Specials.StoreBurst(self, target,
                            ctx.Damage * PowerMath.Get(e, "percent", x, 30f) / 100f,
                            PowerMath.Get(e, "delay", x, 3f),
                            PowerMath.Get(e, "radius", x, 3f),
                            PowerMath.GetText(e, "fx", "fire"),
                            PowerMath.Get(e, "fxScale", x, 1f),
                            PowerMath.GetText(e, "sound", null));
                    break;
                case "drain":
                    if (target != null)
                        Debuffs.Send(target, DebuffKind.Drained, PowerMath.Get(e, "heal", x, 5f),
                                     PowerMath.Get(e, "duration", x, 3f), 1);
                    break;
                case "blink":
                    Specials.Blink(self, PowerMath.Get(e, "distance", x, 8f), target);
                    break;
                case "refundCost":
                    // The resource to refund defaults to "eitr", and the context's attack is
                    // passed along.
                    Specials.Refund(self, ctx.Attack, PowerMath.GetText(e, "resource", "eitr"));
                    break;
                case "split":
                    // When several split effects apply, the largest count and the largest percent
                    // are kept.
                    ctx.SplitCount = Mathf.Max(ctx.SplitCount, Mathf.RoundToInt(PowerMath.Get(e, "count", x, 3f)));
                    ctx.SplitPercent = Mathf.Max(ctx.SplitPercent, PowerMath.Get(e, "percent", x, 30f));
                    break;
                case "vanish":
                    Specials.Vanish(self, PowerMath.Get(e, "duration", x, 4f), PowerMath.Get(e, "radius", x, 30f),
                        PowerMath.GetText(e, "fx", "poison"), PowerMath.GetText(e, "sound", null));
                    break;
                case "shield":
                    Specials.Shield(self, PowerMath.Get(e, "percentMaxHealth", x, 10f), PowerMath.Get(e, "duration", x, 15f));
                    break;
                case "root":
                {
                    // Roots every non-boss enemy within the radius by sending Paralyze with
                    // strength 0. Fx and sound are played once at the player.
                    float r = PowerMath.Get(e, "radius", x, 10f);
                    float dur = PowerMath.Get(e, "duration", x, 8f);
                    Plugin.Debug($"Root: enemies within {r} m for {dur} s");
                    Fx.Broadcast(PowerMath.GetText(e, "fx", "poison"), self.transform.position, 1f);
                    Specials.Sound(PowerMath.GetText(e, "sound", null), self.transform.position);
                    foreach (Character c in Areas.EnemiesNear(self, self.transform.position, r))
                        if (!c.IsBoss()) Debuffs.Send(c, DebuffKind.Paralyze, 0f, dur, 1);
                    break;
                }
                case "meteor":
                    // Calls a meteor down on a living target, sized at a share of the triggering
                    // damage (150% by default).
                    if (target != null && !target.IsDead())
                        Projectiles.Meteor(self, target,
                            ctx.Damage * PowerMath.Get(e, "percentOfDamage", x, 150f) / 100f);
                    break;
                case "coinDamage":
                    if (ctx.Hit != null)
                        ctx.Hit.m_damage.Modify(1f + Specials.CoinBonus(self,
                            PowerMath.Get(e, "max", x, 25f), PowerMath.Get(e, "scale", x, 1000f)) / 100f);
                    break;

                case "summon":
                {
                    string at = PowerMath.GetText(e, "at", "self");
                    // Without a valid target or kill point, summons appear 1.5 m to the player's
                    // right and 1.5 m behind.
                    Vector3 center = at == "target" && target != null ? target.transform.position
                                   : at == "kill" && ctx.Position != Vector3.zero ? ctx.Position
                                   : self.transform.position + self.transform.right * 1.5f - self.transform.forward * 1.5f;
                    int count = Mathf.Max(1, Mathf.RoundToInt(PowerMath.Get(e, "count", x, 1f)));
                    string id = PowerMath.GetText(e, "creature", "Wolf");
                    float hitDamage = 0f;
                    // When weaponDamagePercent is positive, each summon carries that share of the
                    // total damage of the context weapon, or of the current weapon if there is
                    // none in the context.
                    float hitPct = PowerMath.Get(e, "weaponDamagePercent", x, 0f);
                    if (hitPct > 0f)
                    {
                        ItemDrop.ItemData weapon = ctx.Weapon ?? self.GetCurrentWeapon();
                        if (weapon != null)
                            hitDamage = weapon.GetDamage().GetTotalDamage() * hitPct / 100f;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        // Each summon is scattered within 1.5 m when there are several, or 0.5 m
                        // for a single one, and raised 0.5 m.
                        Vector2 off = UnityEngine.Random.insideUnitCircle * (count > 1 ? 1.5f : 0.5f);
                        Summons.Spawn(self, id, center + new Vector3(off.x, 0.5f, off.y),
                            PowerMath.Get(e, "duration", x, 20f),
                            PowerMath.Get(e, "damageMult", x, 1f),
                            PowerMath.Get(e, "healthMult", x, 1f),
                            PowerMath.Get(e, "scale", x, 1f),
                            Mathf.RoundToInt(PowerMath.Get(e, "max", x, count)),
                            PowerMath.GetText(e, "group", id), hitDamage,
                            PowerMath.GetText(e, "invulnerable", null) == "true",
                            PowerMath.GetText(e, "look", null));
                    }
                    // The raven sound plays once at the centre, not once per summon.
                    if (PowerMath.GetText(e, "look", null) == "raven")
                        RavenSound.Broadcast(RavenSound.File, center);
                    break;
                }
            }
        }

        /// <summary>Finds an equipped item's effect of this type, if any.</summary>
        public static bool FindEffect(Player p, string type, out Dictionary<string, string> effect, out float x)
        {
            // Checks items in equipped order. For each item, the unique power list is searched
            // before the affixes, and the first effect whose type matches wins. A match from a
            // unique list leaves x at 0; an affix match returns that affix's rolled value. Effects
            // match whatever trigger their power has.
            effect = null;
            x = 0f;
            foreach (ItemDrop.ItemData item in Stats.EquippedItems(p))
            {
                MagicItem magic = item.GetMagic();
                if (magic == null) continue;
                if (magic.IsUnique && PowerStore.Uniques.TryGetValue(magic.UniqueId, out List<PowerDef> unique))
                    if (Find(unique, type, out effect)) return true;
                foreach (RolledAffix affix in magic.Affixes)
                    if (PowerStore.Affixes.TryGetValue(affix.Id, out List<PowerDef> powers) && Find(powers, type, out effect))
                    { x = affix.Value; return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns the first effect in list order whose type matches case-insensitively, and sets
        /// effect to null when nothing matches.
        /// </summary>
        static bool Find(List<PowerDef> powers, string type, out Dictionary<string, string> effect)
        {
            foreach (PowerDef p in powers)
                foreach (Dictionary<string, string> e in p.Effects)
                    if (string.Equals(PowerMath.GetText(e, "type", ""), type, StringComparison.OrdinalIgnoreCase))
                    { effect = e; return true; }
            effect = null;
            return false;
        }

        /// <summary>
        /// Passes the context weapon's skill type to damage helpers, or None when the context has
        /// no weapon.
        /// </summary>
        static Skills.SkillType WeaponSkill(PowerContext ctx) => ctx.Weapon == null ? Skills.SkillType.None : ctx.Weapon.m_shared.m_skillType;

        // ---------------------------------------------------------------- passives

        /// <summary>Stat lines put by passive powers, added into the given totals.</summary>
        public static void AddPassiveStats(MagicItem magic, Dictionary<string, float> totals)
        {
            // Unique passives add in with x = 0, and affix passives add in with each affix's
            // rolled value.
            if (magic.IsUnique && PowerStore.Uniques.TryGetValue(magic.UniqueId, out List<PowerDef> unique))
                AddPassives(unique, 0f, totals);
            foreach (RolledAffix affix in magic.Affixes)
                if (PowerStore.Affixes.TryGetValue(affix.Id, out List<PowerDef> powers))
                    AddPassives(powers, affix.Value, totals);
        }

        static void AddPassives(List<PowerDef> powers, float x, Dictionary<string, float> totals)
        {
            foreach (PowerDef p in powers)
            {
                // Only powers with the "passive" trigger count; all other powers in the list are
                // skipped.
                if (!string.Equals(p.Trigger, "passive", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (Dictionary<string, string> e in p.Effects)
                {
                    string type = PowerMath.GetText(e, "type", "");
                    if (type == "slowAura")
                    {
                        // Slow auras merge by taking the widest radius and adding the percentages.
                        // Auras of 5 m / 20% and 8 m / 10% give 8 m and 30%.
                        totals.TryGetValue("SlowAuraRadius", out float r);
                        totals["SlowAuraRadius"] = Mathf.Max(r, PowerMath.Get(e, "radius", x, 5f));
                        totals.TryGetValue("SlowAuraPercent", out float percent);
                        totals["SlowAuraPercent"] = percent + PowerMath.Get(e, "percent", x, 20f);
                        continue;
                    }
                    // An immunity becomes the stat "Immune" + its "to" text with value 1, so
                    // duplicate immunities add up past 1. Effects without a stat name are skipped.
                    string stat = type == "immunity" ? "Immune" + PowerMath.GetText(e, "to", "")
                                : PowerMath.GetText(e, "stat", null);
                    if (string.IsNullOrEmpty(stat)) continue;
                    float v = (type == "immunity") ? 1f : PowerMath.Get(e, "value", x, 0f);
                    totals.TryGetValue(stat, out float cur);
                    // Values add onto whatever the totals dictionary already holds, so totals from
                    // several items add up when the caller passes the same dictionary.
                    totals[stat] = cur + v;
                }
            }
        }

        // ---------------------------------------------------------------- every

        /// <summary>Periodic update of the player's timed powers and auras.</summary>
        public static void Tick(Player self)
        {
            // Uses the same 0.5 m/s threshold as selfMoving.
            if (self.GetVelocity().magnitude > 0.5f) LastMovedTime = Time.time;
            Areas.AuraTick(self);
            Specials.Tick(self);
            // SeasonMotes gets the seasons period, at least 1 s, when any equipped item has a
            // seasons effect, and 0 otherwise.
            SeasonMotes.Tick(self,
                FindEffect(self, "seasons", out Dictionary<string, string> s, out float sx)
                    ? Mathf.Max(1f, PowerMath.Get(s, "period", sx, 5f)) : 0f);
            foreach (ItemDrop.ItemData item in Stats.EquippedItems(self))
            {
                MagicItem magic = item.GetMagic();
                if (magic == null) continue;
                foreach (RolledAffix affix in magic.Affixes)
                    if (PowerStore.Affixes.TryGetValue(affix.Id, out List<PowerDef> powers))
                        TickList(powers, self, affix.Value);
                if (magic.IsUnique && PowerStore.Uniques.TryGetValue(magic.UniqueId, out List<PowerDef> unique))
                    TickList(unique, self, 0f);
            }
        }

        /// <summary>"30" -> every 30 s. "10-20" -> a fresh random wait between 10 and 20 s each time.</summary>
        static float Interval(string every, float x)
        {
            // The "lo-hi" form draws a new random wait each call, and either order works. Results
            // are never under 0.25 s. A negative single number such as "-5" splits into an empty
            // part that fails to parse, so it goes to the plain evaluation, which defaults to 10.
            if (!string.IsNullOrEmpty(every))
            {
                string[] dash = every.Split('-');
                if (dash.Length == 2 &&
                    float.TryParse(dash[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float lo) &&
                    float.TryParse(dash[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float hi))
                    return Mathf.Max(0.25f, UnityEngine.Random.Range(Mathf.Min(lo, hi), Mathf.Max(lo, hi)));
            }
            return Mathf.Max(0.25f, PowerMath.Eval(every, x, 10f));
        }

        static void TickList(List<PowerDef> powers, Player self, float x)
        {
            foreach (PowerDef p in powers)
            {
                if (!string.Equals(p.Trigger, "every", StringComparison.OrdinalIgnoreCase)) continue;
                // The first tick that sees a power only schedules it, so an "every" power never
                // fires on that first pass.
                if (!NextEvery.TryGetValue(p.Key, out float next))
                    NextEvery[p.Key] = Time.time + Interval(p.Every, x);
                else if (Time.time >= next)
                {
                    // The power is run alone, with a new context that holds only the player.
                    // Conditions that need a target fail, while cooldown, everyN and chance still
                    // apply.
                    bool fired = RunList(new List<PowerDef> { p }, "every", new PowerContext { Self = self }, x);
                    // A power that did not fire retries quickly rather than waiting out a full interval.
                    NextEvery[p.Key] = Time.time + (fired ? Interval(p.Every, x) : 0.5f);
                }
            }
        }

        // ---------------------------------------------------------------- validation

        public static readonly HashSet<string> KnownTriggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "passive", "onHit", "onKill", "onShoot", "onAttack", "whenHit", "onBlock", "onParry",
            "onLethal", "onDodge", "every",
        };

        /// <summary>
        /// Effect names are matched here case-insensitively, while Apply matches the type string
        /// exactly.
        /// </summary>
        public static readonly HashSet<string> KnownEffects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "stat", "heal", "stamina", "addDamage", "sneakDamage", "backstabBonus", "forceCrit",
            "currentHealthDamage", "slow", "paralyze", "bleed", "vulnerable", "reflect", "reduceDamage",
            "buff", "preventDeath", "immunity", "extraProjectiles", "pierce", "explosive", "meteor",
            "nova", "strike", "chainLightning", "lob", "slowNearby", "zone", "seasons", "elementalDamage",
            "recall", "slowAura", "summon", "extraAttack", "adrenaline", "storeBurst", "drain", "blink",
            "refundCost", "split", "vanish", "feathers", "shield", "root", "coinDamage",
        };

        /// <summary>
        /// Condition names are matched here case-insensitively; ConditionsMet matches keys exactly
        /// and lets unknown keys pass.
        /// </summary>
        public static readonly HashSet<string> KnownConditions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "notBoss", "targetBoss", "targetMinStars", "targetBelowHealth", "targetFullHealth",
            "targetStaggered", "targetSlowed", "firstHitBelowHealth", "selfBelowHealth",
            "selfStaminaAbove", "selfMoving", "selfStillFor", "fromBehind", "secondaryAttack",
            "weaponDamage", "comboHit", "thrown", "everyN", "inCombat", "targetRooted",
        };
    }
}
