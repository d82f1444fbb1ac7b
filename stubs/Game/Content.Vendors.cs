// Plain stand-in for the game's content that the vendors' code and vendors.yml name, written from
// this project's calls: the traders, the chest whose background the sell box borrows, the Hammer
// and its pieces, the fermenter, the stall's blueprint pieces and goods, a knife and a staff. The
// stall's vendor and the boss that gates its goods are Content's creatures.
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
            var go = Prefab(name, typeof(ZNetView), typeof(Trader));
            go.GetComponent<Trader>().m_name = name;
            Prefabs.Add(go);
        }
        Find("Haldor").GetComponent<Trader>().m_items.Add(new Trader.TradeItem
            { m_prefab = Find("Resin").GetComponent<ItemDrop>(), m_stack = 10, m_price = 20 });

        // The chest whose background the sell box borrows, and the floor and the fire of the blueprint.
        var chest = VendorPiece("piece_chest_blackmetal", typeof(Container)).GetComponent<Container>();
        chest.m_bkg = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        chest.m_bkg.name = "piece_chest_blackmetal_bkg";
        VendorPiece("wood_floor_1x1").GetComponent<Piece>().m_placeEffect = Effect("vfx_Place_wood_floor");
        var fire = VendorPiece("fire_pit", typeof(Fireplace)).GetComponent<Fireplace>();
        GameObject Part(string name, bool active)
        {
            var part = Child(name, fire.transform);
            part.SetActive(active);
            return part;
        }
        fire.m_enabledObject = Part("_enabled", false);
        fire.m_enabledObjectHigh = Part("_enabled_high", false);
        fire.m_fullObject = Part("_full", false);
        fire.m_halfObject = Part("_half", false);
        fire.m_emptyObject = Part("_empty", true);

        // The Hammer and the pieces it builds; stalls join its table.
        var hammer = Item("Hammer", "$item_hammer", ItemType.Tool);
        var table = hammer.gameObject.AddComponent<PieceTable>();
        hammer.m_itemData.m_shared.m_buildPieces = table;
        foreach (string name in new[] { "wood_floor_1x1", "piece_chest_wood", "fire_pit" })
            table.m_pieces.Add(Find(name));

        // The stall's goods: a mead brewed in the fermenter from a base cooked in the cauldron, a
        // dish from the cauldron and, once Eikthyr is beaten, his antler.
        var meadBase = Material("MeadBaseTasty", "$item_meadbasetasty", 10);
        AddRecipe(meadBase, "piece_cauldron", "Resin", 2);
        var mead = Item("MeadTasty", "$item_meadtasty", ItemType.Consumable);
        mead.m_itemData.m_shared.m_maxStackSize = 10;
        var dish = Item("QueensJam", "$item_queensjam", ItemType.Consumable);
        dish.m_itemData.m_shared.m_maxStackSize = 10;
        dish.m_itemData.m_shared.m_food = 14f;
        AddRecipe(dish, "piece_cauldron", "Resin", 1);
        Material("HardAntler", "$item_hardantler");
        VendorPiece("fermenter", typeof(Fermenter)).GetComponent<Fermenter>().m_conversion.Add(
            new Fermenter.ItemConversion { m_from = meadBase, m_to = mead });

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
}
