using System.Collections.Generic;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Effects;
using UnityEngine;

namespace LegendaryLoot.Loot;

public static class AffixRoller
{
    /// <summary>
    /// Picks affixes for an item, measuring each one's value inside the
    /// tier's own span. A bad roll of a tier is therefore never worth as
    /// much as a good roll of the tier above it.
    /// </summary>
    public static MagicItem Roll(ItemDrop.ItemData item, Tier tier, UniqueDef unique = null)
    {
        var magic = new MagicItem { Tier = tier };
        // Case-insensitive, so the same affix id cannot be picked twice under different casing.
        var used = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        if (tier == Tier.Unique)
        {
            // A unique tier with no unique to name produces nothing.
            if (unique == null)
            {
                return null;
            }
            magic.UniqueId = unique.Id;
        }

        int count = Tiers.AffixCount(tier);
        // The pool is built once. Picks already made are excluded through the used set, not by
        // removal.
        var pool = GetEligibleAffixes(item, tier);

        for (int i = 0; i < count; i++)
        {
            var def = PickWeighted(pool, used);
            if (def == null)
            {
                // The pool ran out, so the item keeps fewer affixes than the tier allows.
                break;
            }

            used.Add(def.Id);
            magic.Affixes.Add(new RolledAffix(def.Id, RollValue(def, tier)));
        }

        // A non-unique item with no affixes stays plain. A unique is kept even with none.
        if (magic.Affixes.Count == 0 && tier != Tier.Unique)
        {
            return null;
        }

        return magic;
    }

    public static List<AffixDef> GetEligibleAffixes(ItemDrop.ItemData item, Tier tier)
    {
        var result = new List<AffixDef>();
        var cat = ItemClassifier.Classify(item.m_shared);
        string skill = ItemClassifier.SkillName(item.m_shared.m_skillType);

        foreach (var def in DataStore.Affixes)
        {
            // An affix with no span for this tier never rolls at that tier.
            if (def.RangeFor(tier) == null)
            {
                continue;
            }
            // An affix nobody has written an effect for must never roll: it
            // would reach the player as something the game then ignores.
            if (!AffixEffects.IsImplemented(def.Id))
            {
                continue;
            }
            if (!Fits(def.AllowedOn, def.AllowedSkills, def.RequiredSkills, cat, skill))
            {
                continue;
            }
            if (!MeetsRequirements(def, item))
            {
                continue;
            }
            result.Add(def);
        }

        return result;
    }

    /// <summary>
    /// Whether an affix fits an item, given the category and skill that item
    /// falls under.
    /// 
    /// Entries of the target list are "Category" or "Category+Skill". The
    /// target list and the skill list are offered as a union; with neither
    /// set, the affix fits everything. A required skill list must then
    /// contain the item's skill. Items whose category uses no skill count
    /// as skill "None".
    /// </summary>
    public static bool Fits(List<string> allowedOn, List<string> allowedSkills, List<string> requiredSkills, ItemCategory cat, string skill)
    {
        if (!UsesSkill(cat))
        {
            skill = "None";
        }

        bool hasRestriction = (allowedOn != null && allowedOn.Count > 0) || (allowedSkills != null && allowedSkills.Count > 0);
        // Either list can admit the item. With allowedOn ["Shield"] and allowedSkills ["Axes"],
        // both shields and axe-skill items fit.
        bool allowed = !hasRestriction
            || (allowedOn != null && MatchesTarget(allowedOn, cat.ToString(), skill))
            || (allowedSkills != null && Contains(allowedSkills, skill));
        if (!allowed)
        {
            return false;
        }

        if (requiredSkills != null && requiredSkills.Count > 0 && !Contains(requiredSkills, skill))
        {
            return false;
        }

        return true;
    }

    private static bool UsesSkill(ItemCategory cat)
    {
        // The game reports a skill on shields and on tools it never uses as a
        // weapon, which is how "shield" came to be a weapon skill at all.
        return cat < ItemCategory.Shield || cat > ItemCategory.Fishing;
    }

    private static bool MatchesTarget(List<string> list, string category, string skill)
    {
        foreach (string entry in list)
        {
            // Only the first '+' splits the entry into category and skill.
            int joint = entry.IndexOf('+');
            if (joint < 0)
            {
                if (string.Equals(entry, category, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                continue;
            }

            if (string.Equals(entry.Substring(0, joint), category, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(entry.Substring(joint + 1), skill, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool Contains(List<string> list, string value)
    {
        foreach (string entry in list)
        {
            if (string.Equals(entry, value, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether the item has everything the affix depends on.</summary>
    private static bool MeetsRequirements(AffixDef def, ItemDrop.ItemData item)
    {
        if (def.Requires == null)
        {
            return true;
        }

        // Requirement names not listed below are ignored and never block the affix.
        foreach (string need in def.Requires)
        {
            var d = item.m_shared.m_damages;
            switch (need)
            {
                case "frostDamage": if (d.m_frost <= 0f) return false; break;
                case "fireDamage": if (d.m_fire <= 0f) return false; break;
                case "lightningDamage": if (d.m_lightning <= 0f) return false; break;
                case "poisonDamage": if (d.m_poison <= 0f) return false; break;
                case "spiritDamage": if (d.m_spirit <= 0f) return false; break;
                case "chopDamage": if (d.m_chop <= 0f) return false; break;
                case "secondaryAttack": if (!item.HaveSecondaryAttack()) return false; break;
                // Only items that slow the wearer qualify. Zero or a bonus fails.
                case "movementPenalty": if (item.m_shared.m_movementModifier >= 0f) return false; break;
            }
        }
        return true;
    }

    private static AffixDef PickWeighted(List<AffixDef> pool, HashSet<string> used)
    {
        float total = 0f;
        foreach (var d in pool)
        {
            if (!used.Contains(d.Id))
            {
                // A negative weight counts as zero, and that affix can then only be chosen by
                // rounding.
                total += Mathf.Max(0f, d.Weight);
            }
        }
        if (total <= 0f)
        {
            return null;
        }

        // With weights 3 and 1 the total is 4. A roll of 3.2 passes the first (0.2 left) and lands
        // on the second.
        float roll = Random.value * total;
        AffixDef last = null;
        foreach (var d in pool)
        {
            if (used.Contains(d.Id))
            {
                continue;
            }
            if (d.Weight > 0f) last = d;
            roll -= Mathf.Max(0f, d.Weight);
            if (roll <= 0f)
            {
                return d;
            }
        }
        // Float rounding can leave a sliver of the roll: it goes to the last weighted affix.
        return last;
    }

    /// <summary>
    /// A value inside the tier's own span for this affix. Whole-number spans
    /// roll whole numbers; others roll to one decimal.
    /// </summary>
    public static float RollValue(AffixDef def, Tier tier)
    {
        if (def.Toggle)
        {
            return 1f;
        }

        var range = def.RangeFor(tier);
        float min = range[0];
        // A single-value span always rolls that value.
        float max = range.Count > 1 ? range[1] : range[0];

        // A reversed range is read the right way round.
        if (max < min)
        {
            (min, max) = (max, min);
        }

        bool whole = Mathf.Approximately(min, Mathf.Round(min))
            && Mathf.Approximately(max, Mathf.Round(max));

        // The integer Random.Range excludes its upper bound, hence the +1: span 5–10 gives 5
        // through 10. A span of 1.5–3 could roll 2.37, stored as 2.4.
        return whole ? Random.Range((int)min, (int)max + 1) : Mathf.Round(Random.Range(min, max) * 10f) / 10f;
    }

    // ---------------------------------------------------------------- uniques

    /// <summary>Picks a unique whose slot, type and biome all fit the item.</summary>
    public static UniqueDef PickUnique(ItemDrop.ItemData.SharedData shared, int biomeStep)
    {
        var cat = ItemClassifier.Classify(shared);
        var skill = ItemClassifier.SkillName(shared.m_skillType);

        var candidates = new List<UniqueDef>();
        float total = 0f;

        foreach (var u in DataStore.Uniques)
        {
            if (!u.Enabled)
            {
                continue;
            }
            // An incomplete unique must never drop: it would reach the
            // player as an item with nothing where its effects should be.
            if (!UniqueEffects.IsImplemented(u.Id))
            {
                continue;
            }

            // An empty MinBiome or "Any" means the unique can drop from the first biome onward.
            int minStep = (string.IsNullOrEmpty(u.MinBiome) || u.MinBiome == "Any")
                ? 0
                : DataStore.Loot.BiomeStep(u.MinBiome);
            if (minStep > biomeStep)
            {
                continue;
            }

            if (!Fits(u.AllowedOn, u.AllowedSkills, u.RequiredSkills, cat, skill))
            {
                continue;
            }
            // The unique's own item requirements apply on top of the slot list.
            if (!u.AllowsItem(shared))
            {
                continue;
            }

            candidates.Add(u);
            total += Mathf.Max(0f, u.Weight);
        }

        if (total <= 0f)
        {
            return null;
        }

        float roll = Random.value * total;
        foreach (var u in candidates)
        {
            roll -= Mathf.Max(0f, u.Weight);
            if (roll <= 0f)
            {
                return u;
            }
        }
        // Reached only when float rounding leaves the roll slightly above zero after the loop.
        return candidates[candidates.Count - 1];
    }

    public static bool AnyUniqueFits(ItemDrop.ItemData.SharedData shared, int biomeStep)
    {
        return PickUnique(shared, biomeStep) != null;
    }
}
