using LegendaryLoot.Data;

namespace LegendaryLoot.Core
{
    /// <summary>
    /// What slot an item fills. The order matters: weapon categories come before Shield and use
    /// their skill; Shield through Fishing use none.
    /// </summary>
    public enum ItemCategory
    {
        OneHanded,
        TwoHanded,
        Ranged,
        Magic,
        Shield,
        Helmet,
        Chest,
        Legs,
        Shoulder,
        Utility,
        Trinket,
        Torch,
        Tool,
        Fishing,
        Other,
    }

    public static class ItemClassifier
    {
        public static ItemCategory Classify(ItemDrop.ItemData.SharedData shared)
        {
            if (shared.m_skillType == Skills.SkillType.Fishing) return ItemCategory.Fishing;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    if (DataStore.Loot.IsMagicSkill(SkillName(shared.m_skillType))) return ItemCategory.Magic;
                    return shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ? ItemCategory.OneHanded : ItemCategory.TwoHanded;
                case ItemDrop.ItemData.ItemType.Bow: return ItemCategory.Ranged;
                case ItemDrop.ItemData.ItemType.Shield: return ItemCategory.Shield;
                case ItemDrop.ItemData.ItemType.Helmet: return ItemCategory.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return ItemCategory.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return ItemCategory.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return ItemCategory.Shoulder;
                case ItemDrop.ItemData.ItemType.Utility: return ItemCategory.Utility;
                case ItemDrop.ItemData.ItemType.Trinket: return ItemCategory.Trinket;
                case ItemDrop.ItemData.ItemType.Torch: return ItemCategory.Torch;
                case ItemDrop.ItemData.ItemType.Tool: return ItemCategory.Tool;
                default: return ItemCategory.Other;
            }
        }

        /// <summary>Weapons and shields; shields match shop types by their skill too.</summary>
        public static bool IsWeaponCategory(ItemCategory cat) => cat <= ItemCategory.Shield;

        /// <summary>The skill's name as the data files write it; a shield's is "Shield".</summary>
        public static string SkillName(Skills.SkillType skill) =>
            skill == Skills.SkillType.Blocking ? "Shield" : skill.ToString();

        /// <summary>Gear that can carry a tier: not a tool, torch or excluded skill or category.</summary>
        public static bool CanBeMagic(ItemDrop.ItemData.SharedData shared)
        {
            ItemCategory cat = Classify(shared);
            if (cat == ItemCategory.Other || cat == ItemCategory.Tool) return false;
            if (DataStore.Loot.ExcludedCategories.Exists(c => string.Equals(c, cat.ToString(), System.StringComparison.OrdinalIgnoreCase)))
                return false;
            bool usesSkill = IsWeaponCategory(cat) || cat == ItemCategory.Fishing;
            return !usesSkill || !DataStore.Loot.IsExcludedSkill(shared.m_skillType.ToString());
        }
    }
}
