/*
 * Harmony patches that fold magic-item affixes and player stat totals into the game's own
 * calculations: weapon damage, armor, block power, food-based max health, stamina and eitr, carry
 * weight, regeneration, skill levels, movement and stamina-use modifiers, and the local player's
 * incoming damage. Item patches read an item's affixes through GetMagic or GetAffix, and player
 * patches read summed totals through PlayerStats.Get, keyed by id strings. Percent stats are whole
 * numbers divided by 100 before use. UniqueEffects is a case-insensitive registry that decides
 * whether a unique id counts as having an effect.
 */
using HarmonyLib;
using UnityEngine;
using LegendaryLoot.Core;
using LegendaryLoot.Powers;

namespace LegendaryLoot.Effects
{
    // Damage creation. Additive elemental damage is added inside GetDamage rather than at impact, so
    // it benefits from skill scaling and the on-screen tooltip.
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
    public static class Patch_GetDamage
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // Items without magic data keep the game's damage unchanged.
            var m = __instance.GetMagic();
            if (m == null) return;
            // The total is taken once, before any affix is added, so every additive affix scales
            // off the base damage and not off earlier additions. For example, with a total of 50,
            // AddFireDamage 20 adds 10 fire and AddFrostDamage 10 adds 5 frost, both computed from
            // 50.
            var total = __result.GetTotalDamage();
            var percent = 0f;
            foreach (var a in m.Affixes)
            {
                var k = a.Value / 100f;
                switch (a.Id)
                {
                    case "AddFireDamage": __result.m_fire += total * k; break;
                    case "AddFrostDamage": __result.m_frost += total * k; break;
                    case "AddLightningDamage": __result.m_lightning += total * k; break;
                    case "AddPoisonDamage": __result.m_poison += total * k; break;
                    case "AddSpiritDamage": __result.m_spirit += total * k; break;
                    case "AddBluntDamage": __result.m_blunt += total * k; break;
                    case "AddSlashingDamage":
                        __result.m_slash += total * k;
                        // Axes also get the same amount as chop damage, so the slashing bonus
                        // carries over to chopping.
                        if (__instance.m_shared.m_skillType == Skills.SkillType.Axes) __result.m_chop += total * k;
                        break;
                    // ModifyDamage entries are summed here and applied once after the loop. Values
                    // of 10 and 15 give 0.25, which becomes a single ×1.25.
                    case "ModifyDamage": percent += k; break;
                }
            }
            // This runs after the additions, so the multiplier also scales the added elemental
            // damage. Only a positive sum is applied, so a net negative percentage leaves damage
            // as it was.
            if (percent > 0f) __result.Modify(1f + percent);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) })]
    public static class Patch_GetArmor
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            // ModifyArmor is a flat amount, not a percent. Zero or negative values are ignored.
            var flat = __instance.GetAffix("ModifyArmor");
            if (flat > 0f) __result += flat;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new[] { typeof(int) })]
    public static class Patch_GetBaseBlockPower
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var p = __instance.GetAffix("ModifyBlockPower");
            var player = Player.m_localPlayer;
            // The mastery bonus counts only for the local player and only when this exact item is
            // equipped. Unequipped items show just the affix part. Affix 20 plus mastery 10 gives
            // ×1.3.
            if (player != null && player.IsItemEquiped(__instance))
                p += Powers.AttackSpeed.MasteryBonus(player, Skills.SkillType.Blocking);
            if (p > 0f) __result *= 1f + p / 100f;
        }
    }

    // Food summing is the established way to give Valheim bonus health, stamina and eitr.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class Patch_GetTotalFoodValue
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Flat bonuses are added first so the percent bonuses below scale them too.
            hp += PlayerStats.Get(__instance, "IncreaseHealth");
            stamina += PlayerStats.Get(__instance, "IncreaseStamina");
            eitr += PlayerStats.Get(__instance, "IncreaseEitr");

            var hpP = PlayerStats.Get(__instance, "HealthPercent");
            // The percent applies to food health plus base health. With 100 from food and flat
            // bonuses, base 25 and HealthPercent 10, hp rises by 12.5. Eitr has no percent stat
            // here.
            if (hpP != 0f) hp += (hp + __instance.m_baseHP) * hpP / 100f;
            var stP = PlayerStats.Get(__instance, "StaminaPercent");
            if (stP != 0f) stamina += (stamina + __instance.m_baseStamina) * stP / 100f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    public static class Patch_GetMaxCarryWeight
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // The percent multiplier comes before the flat bonus, so AddCarryWeight is not scaled.
            // 300 with hercules 50 becomes 450, then the flat amount is added.
            var herc = PlayerStats.Get(__instance, "hercules");
            if (herc > 0f) __result *= 1f + herc / 100f;
            __result += PlayerStats.Get(__instance, "AddCarryWeight");
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
    public static class Patch_HealthRegen
    {
        private static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            var p = __instance.m_character as Player;
            // Only players are affected. A value of 25 multiplies regeneration by 1.25, and a
            // negative value would lower it.
            if (p != null) regenMultiplier *= 1f + PlayerStats.Get(p, "ModifyHealthRegen") / 100f;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
    public static class Patch_StaminaRegen
    {
        private static void Postfix(SEMan __instance, ref float staminaMultiplier)
        {
            var p = __instance.m_character as Player;
            if (p != null) staminaMultiplier *= 1f + PlayerStats.Get(p, "ModifyStaminaRegen") / 100f;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
    public static class Patch_EitrRegen
    {
        private static void Postfix(SEMan __instance, ref float eitrMultiplier)
        {
            var p = __instance.m_character as Player;
            if (p != null) eitrMultiplier *= 1f + PlayerStats.Get(p, "ModifyEitrRegen") / 100f;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySkillLevel))]
    public static class Patch_SkillLevel
    {
        private static void Postfix(SEMan __instance, Skills.SkillType skill, ref float level)
        {
            var p = __instance.m_character as Player;
            if (p == null) return;
            // AddAllSkills stacks with the skill-specific bonus. Jump, Sneak, Run and Swim share
            // one movement stat.
            var add = PlayerStats.Get(p, "AddAllSkills");
            switch (skill)
            {
                case Skills.SkillType.Swords: add += PlayerStats.Get(p, "AddSwordsSkill"); break;
                case Skills.SkillType.Knives: add += PlayerStats.Get(p, "AddKnivesSkill"); break;
                case Skills.SkillType.Clubs: add += PlayerStats.Get(p, "AddClubsSkill"); break;
                case Skills.SkillType.Polearms: add += PlayerStats.Get(p, "AddPolearmsSkill"); break;
                case Skills.SkillType.Spears: add += PlayerStats.Get(p, "AddSpearsSkill"); break;
                case Skills.SkillType.Bows: add += PlayerStats.Get(p, "AddBowsSkill"); break;
                case Skills.SkillType.Crossbows: add += PlayerStats.Get(p, "AddCrossbowsSkill"); break;
                case Skills.SkillType.Unarmed: add += PlayerStats.Get(p, "AddUnarmedSkill"); break;
                case Skills.SkillType.Blocking: add += PlayerStats.Get(p, "AddBlockingSkill"); break;
                case Skills.SkillType.Jump:
                case Skills.SkillType.Sneak:
                case Skills.SkillType.Run:
                case Skills.SkillType.Swim:
                    add += PlayerStats.Get(p, "AddMovementSkills"); break;
                case Skills.SkillType.ElementalMagic: add += PlayerStats.Get(p, "AddElementalMagicSkill"); break;
                case Skills.SkillType.BloodMagic: add += PlayerStats.Get(p, "AddBloodMagicSkill"); break;
            }
            // Skill types not listed in the switch still receive AddAllSkills.
            level += add;
        }
    }

    // Movement and stamina drain are adjusted in the modifier arrays rather than at the arithmetic site.
    [HarmonyPatch(typeof(Player), "UpdateModifiers")]
    public static class Patch_UpdateModifiers
    {
        // A gear piece with a speed penalty contributes nothing while it carries RemoveSpeedPenalty.
        private static float UnhinderedRefund(Player p)
        {
            // Each equipped piece with a negative movement modifier and the affix adds back the
            // size of its penalty. A penalty of -0.05 gives +0.05, cancelling it in the summed
            // total.
            var refund = 0f;
            foreach (var item in PlayerStats.EquippedItems(p))
                if (item.m_shared.m_movementModifier < 0f && item.GetAffix("RemoveSpeedPenalty") > 0f)
                    refund -= item.m_shared.m_movementModifier;
            return refund;
        }
        private static void Postfix(Player __instance)
        {
            var values = __instance.m_equipmentModifierValues;
            var fields = Player.s_equipmentModifierSourceFields;
            if (values == null || fields == null) return;

            // Bounding by both arrays keeps the index inside whichever array is shorter.
            for (var i = 0; i < fields.Length && i < values.Length; i++)
            {
                // The modifier is a sum, so subtracting its fraction lowers that category's total.
                switch (fields[i].Name)
                {
                    // Movement gets three additions: the stat percent, a buff applied only for the
                    // local player, and the speed-penalty refund.
                    case "m_movementModifier":
                        values[i] += PlayerStats.Get(__instance, "ModifyMovementSpeed") / 100f;
                        if (__instance == Player.m_localPlayer)
                            values[i] += Powers.Buffs.Get("moveSpeed") / 100f;
                        values[i] += UnhinderedRefund(__instance);
                        break;
                    // Stamina-use stats are subtracted, so 20 lowers the jump stamina modifier by
                    // 0.2.
                    case "m_jumpStaminaModifier": values[i] -= PlayerStats.Get(__instance, "ModifyJumpStaminaUse") / 100f; break;
                    case "m_runStaminaModifier": values[i] -= PlayerStats.Get(__instance, "ModifySprintStaminaUse") / 100f; break;
                    case "m_dodgeStaminaModifier": values[i] -= PlayerStats.Get(__instance, "ModifyDodgeStaminaUse") / 100f; break;
                    case "m_attackStaminaModifier": values[i] -= PlayerStats.Get(__instance, "ModifyAttackStaminaUse") / 100f; break;
                    case "m_blockStaminaModifier": values[i] -= PlayerStats.Get(__instance, "ModifyBlockStaminaUse") / 100f; break;
                }
            }
        }
    }

    // Resistances live on Character but only the local player's incoming damage is read here, so each
    // client applies its own rather than every peer applying everyone's.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class Patch_Resistances
    {
        /// <summary>
        /// Caps the reduction from any one damage type at 75%.
        /// </summary>
        private const float Cap = 0.75f;

        private static void Prefix(Character __instance, HitData hit)
        {
            var p = __instance as Player;
            // Other players and creatures pass through untouched, as does a null hit.
            if (p == null || p != Player.m_localPlayer || hit == null) return;

            // General physical and elemental resistances add to each type's own resistance. Spirit
            // takes only its own stat.
            var phys = PlayerStats.Get(p, "AddPhysicalResistancePercentage");
            var elem = PlayerStats.Get(p, "AddElementalResistancePercentage");

            hit.m_damage.m_blunt *= Mult(phys + PlayerStats.Get(p, "AddBluntResistancePercentage"));
            hit.m_damage.m_slash *= Mult(phys + PlayerStats.Get(p, "AddSlashingResistancePercentage"));
            hit.m_damage.m_pierce *= Mult(phys + PlayerStats.Get(p, "AddPiercingResistancePercentage"));
            hit.m_damage.m_fire *= Mult(elem + PlayerStats.Get(p, "AddFireResistancePercentage"));
            hit.m_damage.m_frost *= Mult(elem + PlayerStats.Get(p, "AddFrostResistancePercentage"));
            hit.m_damage.m_lightning *= Mult(elem + PlayerStats.Get(p, "AddLightningResistancePercentage"));
            hit.m_damage.m_poison *= Mult(elem + PlayerStats.Get(p, "AddPoisonResistancePercentage"));
            hit.m_damage.m_spirit *= Mult(PlayerStats.Get(p, "AddSpiritResistancePercentage"));
        }

        /// <summary>
        /// The percent is clamped between 0 and the cap. Physical 30 plus blunt 60 gives 90, which
        /// clamps to 0.75 and leaves a multiplier of 0.25. A negative total clamps to 0, so damage
        /// is never increased.
        /// </summary>
        private static float Mult(float percent) => 1f - Mathf.Clamp(percent / 100f, 0f, Cap);
    }

    // Tracks which unique effects have real code behind them so the rest can be skipped cleanly.
    public static class UniqueEffects
    {
        /// <summary>
        /// Ids are compared case-insensitively, and registering the same id twice has no further
        /// effect.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Implemented =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True when the id is registered, when PowerStore has a unique power for it, or when the
        /// testing flag is on. IsRegistered checks only this registry.
        /// </summary>
        public static bool IsImplemented(string id) => Implemented.Contains(id) || PowerStore.HasUnique(id) || Plugin.AllUniquesForTesting;
        public static void Register(string id) => Implemented.Add(id);
        public static bool IsRegistered(string id) => Implemented.Contains(id);
    }
}
