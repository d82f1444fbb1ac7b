// AffixEffects.cs - the single source of truth for which affixes actually DO something.
// Scrolls, loot, and traders all ask this instead of keeping their own lists.
using System;
using System.Collections.Generic;

namespace LegendaryLoot.Effects
{
    /// <summary>
    /// Scrolls, loot and traders share this one set, so adding an id here changes all three at
    /// once.
    /// </summary>
    public static class AffixEffects
    {
        // Affix IDs that currently have a real, working gameplay effect.
        static readonly HashSet<string> Implemented = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // armor/damage/block
            "ModifyArmor", "ModifyDamage", "ModifyBlockPower",
            // elemental damage
            "AddFireDamage", "AddFrostDamage", "AddLightningDamage", "AddPoisonDamage", "AddSpiritDamage",
            // damage
            "AddBluntDamage", "AddSlashingDamage",
            // resistances
            "AddBluntResistancePercentage", "AddSlashingResistancePercentage", "AddPiercingResistancePercentage",
            "AddFireResistancePercentage", "AddFrostResistancePercentage", "AddLightningResistancePercentage",
            "AddPoisonResistancePercentage", "AddSpiritResistancePercentage",
            "AddElementalResistancePercentage", "AddPhysicalResistancePercentage",
            // character stats / regen / carry / movement
            "IncreaseHealth", "IncreaseStamina", "IncreaseEitr",
            "ModifyHealthRegen", "ModifyStaminaRegen", "ModifyEitrRegen",
            "AddCarryWeight", "hercules",
            "ModifyMovementSpeed", "RemoveSpeedPenalty", "SwimSpeed",
            "ModifyJumpStaminaUse", "ModifySprintStaminaUse", "ModifyDodgeStaminaUse", "ModifyAttackStaminaUse", "ModifyBlockStaminaUse",
            // skills
            "AddSwordsSkill", "AddKnivesSkill", "AddClubsSkill", "AddPolearmsSkill", "AddSpearsSkill",
            "AddBowsSkill", "AddCrossbowsSkill", "AddUnarmedSkill", "AddBlockingSkill",
            "AddElementalMagicSkill", "AddBloodMagicSkill", "AddMovementSkills",
            // all skills
            "AddAllSkills",
            // luck / criticals / attack speed
            "Luck", "CritChance", "CritDamage", "ModifyAttackSpeed",
            // bow draw speed
            "QuickDraw",
        };

        public static bool IsImplemented(string id)
        {
            // An id counts when it is in the fixed set, was added through Register, or is known to
            // the power store as an affix.
            return Implemented.Contains(id) || Powers.PowerStore.HasAffix(id);
        }

        // Lets other code register additional effects here without editing this file.
        public static void Register(string id)
        {
            // Lookups ignore case, and duplicates are ignored. Nothing is ever removed, so a
            // registration lasts for the session.
            Implemented.Add(id);
        }
    }
}
