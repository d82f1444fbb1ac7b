// Plain stand-in for the game's content that the vendors' code and vendors.yml name, written from
// this project's calls: the traders, the chests, the Hammer and its pieces, the fermenter, the
// stall's blueprint pieces, vendor and goods, the boss that gates them, a knife and a staff.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public static partial class Content
{
    static partial void AddVendors()
    {
        // The traders whose prefab names hold the keys of vendors.yml's shops.
        foreach (string name in new[] { "Haldor", "Hildir", "BogWitch" })
        {
            var go = Find(name);
            if (go == null) Prefabs.Add(go = Prefab(name, typeof(ZNetView), typeof(Trader)));
            go.GetComponent<Trader>().m_name = name;
        }
        Find("Haldor").GetComponent<Trader>().m_items.Add(new Trader.TradeItem
            { m_prefab = Find("Resin").GetComponent<ItemDrop>(), m_stack = 10, m_price = 20 });

        // Chests (the sell box borrows their background), the floor and the fire of the blueprint.
        foreach (string name in new[] { "piece_chest_wood", "piece_chest_blackmetal" })
            if (Find(name) == null)
            {
                var chest = VendorPiece(name, typeof(Container)).GetComponent<Container>();
                chest.m_bkg = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
                chest.m_bkg.name = name + "_bkg";
            }
        var floor = (Find("wood_floor_1x1") ?? VendorPiece("wood_floor_1x1")).GetComponent<Piece>();
        floor.m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Find("vfx_Place_wood_floor") ?? Prefab("vfx_Place_wood_floor") } };
        if (Find("fire_pit") == null)
        {
            var fire = VendorPiece("fire_pit", typeof(Fireplace)).GetComponent<Fireplace>();
            GameObject Part(string name, bool active)
            {
                var part = new GameObject(name);
                part.transform.SetParent(fire.transform, false);
                part.SetActive(active);
                return part;
            }
            fire.m_enabledObject = Part("_enabled", false);
            fire.m_enabledObjectHigh = Part("_enabled_high", false);
            fire.m_fullObject = Part("_full", false);
            fire.m_halfObject = Part("_half", false);
            fire.m_emptyObject = Part("_empty", true);
        }

        // The Hammer and the pieces it builds; stalls join its table.
        var hammer = Find("Hammer")?.GetComponent<ItemDrop>() ?? Item("Hammer", "$item_hammer", ItemType.Tool);
        var table = hammer.GetComponent<PieceTable>() ?? hammer.gameObject.AddComponent<PieceTable>();
        hammer.m_itemData.m_shared.m_buildPieces = table;
        foreach (string name in new[] { "wood_floor_1x1", "piece_chest_wood", "fire_pit" })
            table.m_pieces.Add(Find(name));

        // The stall's goods: a mead brewed in the fermenter from a base cooked in the cauldron, a
        // dish from the cauldron and, once Eikthyr is beaten, his antler.
        var meadBase = Find("MeadBaseTasty")?.GetComponent<ItemDrop>() ?? Material("MeadBaseTasty", "$item_meadbasetasty", 10);
        if (Recipes.Find(r => r.m_item == meadBase) == null) AddRecipe(meadBase, "piece_cauldron", "Resin", 2);
        var mead = Find("MeadTasty")?.GetComponent<ItemDrop>() ?? Item("MeadTasty", "$item_meadtasty", ItemType.Consumable);
        mead.m_itemData.m_shared.m_maxStackSize = 10;
        var dish = Find("QueensJam")?.GetComponent<ItemDrop>() ?? Item("QueensJam", "$item_queensjam", ItemType.Consumable);
        dish.m_itemData.m_shared.m_maxStackSize = 10;
        dish.m_itemData.m_shared.m_food = 14f;
        if (Recipes.Find(r => r.m_item == dish) == null) AddRecipe(dish, "piece_cauldron", "Resin", 1);
        if (Find("HardAntler") == null) Material("HardAntler", "$item_hardantler");
        if (Find("fermenter") == null)
            VendorPiece("fermenter", typeof(Fermenter)).GetComponent<Fermenter>().m_conversion.Add(
                new Fermenter.ItemConversion { m_from = meadBase, m_to = mead });

        // The boss that gates the antler, and the stall's vendor.
        var boss = (Find("Eikthyr") ?? VendorCreature("Eikthyr")).GetComponent<Character>();
        boss.m_boss = true;
        if (string.IsNullOrEmpty(boss.m_defeatSetGlobalKey)) boss.m_defeatSetGlobalKey = "defeated_eikthyr";
        if (Find("Dverger") == null) VendorCreature("Dverger");

        // A knife for a second type at Haldor's, and a staff for the Bog Witch, whose Unique gamble
        // needs a magic weapon.
        Weapon("KnifeEmberling", ItemType.OneHandedWeapon, SkillType.Knives, "pierce 10", "piece_workbench", "Wood", 2, "Flint", 4);
        Weapon("StaffEmberling", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, "fire 20", "piece_workbench", "Wood", 4, "Resin", 2);
    }

    /// <summary>A networked piece with the given components.</summary>
    static GameObject VendorPiece(string name, params System.Type[] components)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(Piece));
        foreach (var type in components) go.AddComponent(type);
        go.GetComponent<Piece>().m_name = "$piece_" + name.ToLowerInvariant();
        Prefabs.Add(go);
        return go;
    }

    static GameObject VendorCreature(string name)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(Humanoid), typeof(CharacterDrop));
        go.GetComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
        Prefabs.Add(go);
        return go;
    }
}
