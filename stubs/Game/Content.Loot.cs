// Plain stand-in for the game's content, loot part: the materials, stations, gear, food and
// creature drops that loot.yml and affixes.yml name, written from this project's calls and data
// files. Each gear row lands in a biome through its materials and station (loot.yml).
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public static partial class Content
{
    static partial void AddLoot()
    {
        // Materials, one or two per biome.
        foreach (var m in new[] { "Bronze", "FineWood", "Iron", "Silver", "WolfPelt", "BlackMetal", "LinenThread", "Carapace", "Eitr", "FlametalNew" })
            Material(m, "$item_" + m.ToLowerInvariant());

        // Weapons: name, type, skill, damages, station, materials.
        Weapon("KnifeFlint", ItemType.OneHandedWeapon, SkillType.Knives, "slash 8 pierce 8", "piece_workbench", "Wood", 2, "Flint", 4);
        Weapon("SpearFlint", ItemType.OneHandedWeapon, SkillType.Spears, "pierce 20", "piece_workbench", "Wood", 5, "Flint", 10);
        Weapon("Bow", ItemType.Bow, SkillType.Bows, "pierce 22", "piece_workbench", "Wood", 10, "LeatherScraps", 8);
        Weapon("SwordBronze", ItemType.OneHandedWeapon, SkillType.Swords, "slash 35", "forge", "Bronze", 8, "Wood", 2).m_itemData.m_shared.m_maxQuality = 4;
        Weapon("SpearWolfFang", ItemType.OneHandedWeapon, SkillType.Spears, "pierce 70", "piece_workbench", "Wood", 10, "Silver", 2);
        Weapon("AtgeirBronze", ItemType.Attach_Atgeir, SkillType.Polearms, "pierce 55", "forge", "Bronze", 20, "Wood", 5);
        Weapon("MaceIron", ItemType.OneHandedWeapon, SkillType.Clubs, "blunt 55", "forge", "Iron", 20, "Wood", 4);
        Weapon("Battleaxe", ItemType.TwoHandedWeapon, SkillType.Axes, "slash 70 chop 50", "forge", "Iron", 30, "Wood", 6);
        Weapon("SwordSilver", ItemType.OneHandedWeapon, SkillType.Swords, "slash 75 spirit 20", "forge", "Silver", 40, "Wood", 2);
        Weapon("AtgeirBlackmetal", ItemType.Attach_Atgeir, SkillType.Polearms, "pierce 105", "forge", "BlackMetal", 30, "Wood", 4);
        Weapon("CrossbowArbalest", ItemType.Bow, SkillType.Crossbows, "pierce 140", "blackforge", "BlackMetal", 10, "Wood", 10);
        Weapon("StaffFireball", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, "fire 100", "piece_magetable", "Eitr", 16, "Wood", 10);
        Weapon("StaffSkeleton", ItemType.TwoHandedWeapon, SkillType.BloodMagic, "blunt 20", "piece_magetable", "Eitr", 16, "Wood", 10);
        Weapon("SwordFlametal", ItemType.OneHandedWeapon, SkillType.Swords, "slash 130 fire 30", "blackforge", "FlametalNew", 10);
        Weapon("Tankard", ItemType.OneHandedWeapon, SkillType.Clubs, "blunt 1", "piece_workbench", "Resin", 2);
        Weapon("SwordCheat", ItemType.OneHandedWeapon, SkillType.Swords, "slash 9999", null);
        var shield = Armor("ShieldBronzeBuckler", ItemType.Shield, 0, "forge", "Bronze", 10, "Wood", 4);
        shield.m_itemData.m_shared.m_skillType = SkillType.Blocking;
        shield.m_itemData.m_shared.m_blockPower = 28f;

        // Armour, utility and trinkets: name, type, armour, station, materials.
        Armor("HelmetLeather", ItemType.Helmet, 2, "piece_workbench", "LeatherScraps", 6);
        Armor("ArmorLeatherLegs", ItemType.Legs, 2, "piece_workbench", "LeatherScraps", 6);
        Armor("CapeDeerHide", ItemType.Shoulder, 1, "piece_workbench", "LeatherScraps", 4);
        Armor("CapeWolf", ItemType.Shoulder, 1, "piece_workbench", "WolfPelt", 6, "Silver", 4);
        Armor("HelmetCrownGold", ItemType.Helmet, 1, "piece_workbench", "Resin", 2);
        Armor("HelmetBronze", ItemType.Helmet, 8, "forge", "Bronze", 5);
        Armor("ArmorBronzeChest", ItemType.Chest, 8, "forge", "Bronze", 5);
        Armor("TrinketBronzeHealth", ItemType.Trinket, 0, "forge", "Bronze", 4);
        Armor("ArmorIronChest", ItemType.Chest, 20, "forge", "Iron", 20).m_itemData.m_shared.m_movementModifier = -0.05f;
        Armor("ArmorWolfChest", ItemType.Chest, 20, "forge", "Silver", 20, "WolfPelt", 5);
        Armor("ArmorPaddedCuirass", ItemType.Chest, 26, "forge", "Iron", 10, "LinenThread", 20);
        Armor("ArmorCarapaceChest", ItemType.Chest, 32, "blackforge", "Carapace", 20);
        Armor("ArmorFlametalChest", ItemType.Chest, 38, "blackforge", "FlametalNew", 20);
        Armor("BeltStrength", ItemType.Utility, 0, null);
        Armor("Wishbone", ItemType.Utility, 0, null);

        // A feast whose eitr loot.yml overrides.
        var feast = Item("FeastMistlands", "$item_feastmistlands", ItemType.Consumable).m_itemData.m_shared;
        feast.m_food = 35f; feast.m_foodStamina = 35f; feast.m_foodEitr = 15f; feast.m_foodBurnTime = 3000f;

        // Each creature drops resin as its own loot; the skeleton's death effect spawns a ragdoll that
        // takes the drops.
        foreach (var c in new[] { "Greyling", "Skeleton", "Draugr", "Wolf", "Goblin", "Seeker", "Charred_Melee", "Tick", "Bat", "Deathsquito", "Eikthyr" })
            Find(c).GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Find("Resin") });
        EffectPrefab("Skeleton_ragdoll", typeof(ZNetView), typeof(Ragdoll));
        Find("Skeleton").GetComponent<Character>().m_deathEffects = Effect("Skeleton_ragdoll");
    }
}
