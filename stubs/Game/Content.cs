// Plain stand-in for the game's content: a small catalogue of prefabs (items, recipes, creatures,
// pieces, effects, locations) that names what this project's code and default data files name,
// with the fields the code reads. Prefabs sit under an inactive root, as the game's prefabs stay
// out of the scene until they are instantiated.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;

public static partial class Content
{
    public static GameObject Root;
    public static readonly List<GameObject> Prefabs = new();
    public static readonly List<GameObject> Items = new();
    public static readonly List<Recipe> Recipes = new();
    public static readonly List<StatusEffect> StatusEffects = new();
    public static readonly Dictionary<string, CraftingStation> Stations = new();
    public static GameObject PlayerPrefab;

    public static void Build()
    {
        if (Root != null) return;
        Root = new GameObject("_Prefabs");
        Root.SetActive(false);
        ZNetView.m_forceDisableInit = true;
        try
        {
            PlayerPrefab = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(Player));
            Prefabs.Add(PlayerPrefab);

            // Materials.
            Material("Wood", "$item_wood");
            Material("Coins", "$item_coins", 999, 0f);
            Material("Resin", "$item_resin");
            Material("Flint", "$item_flint");
            Material("LeatherScraps", "$item_leatherscraps");

            // Gear: name, type, skill, damage or armour, station, materials.
            Weapon("AxeFlint", ItemType.OneHandedWeapon, SkillType.Axes, "slash 15 chop 20", "piece_workbench", "Wood", 4, "Flint", 6);
            Weapon("Club", ItemType.OneHandedWeapon, SkillType.Clubs, "blunt 12", "piece_workbench", "Wood", 6);
            Armor("ArmorLeatherChest", ItemType.Chest, 6, "piece_workbench", "LeatherScraps", 6);

            // Each area's content, in Content.<Area>.cs.
            AddLoot();
            AddPowers();
            AddEnemies();
            AddEvents();
            AddVendors();
            AddQuests();
            AddInterface();
        }
        finally { ZNetView.m_forceDisableInit = false; }
    }

    static partial void AddLoot();
    static partial void AddPowers();
    static partial void AddEnemies();
    static partial void AddEvents();
    static partial void AddVendors();
    static partial void AddQuests();
    static partial void AddInterface();

    public static GameObject Prefab(string name, params System.Type[] components)
    {
        // Parented first, so the components stay asleep as a prefab's do.
        var go = new GameObject(name);
        go.transform.SetParent(Root.transform, false);
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    public static ItemDrop Item(string name, string token, ItemType type, SkillType skill = SkillType.None)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
        var drop = go.GetComponent<ItemDrop>();
        var s = drop.m_itemData.m_shared;
        s.m_name = token;
        s.m_itemType = type;
        s.m_skillType = skill;
        s.m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) };
        Items.Add(go);
        Prefabs.Add(go);
        return drop;
    }

    public static ItemDrop Material(string name, string token, int stack = 50, float weight = 1f)
    {
        var drop = Item(name, token, ItemType.Material);
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_shared.m_weight = weight;
        return drop;
    }

    /// <summary>A weapon with damages written as "type amount" pairs, e.g. "slash 15 chop 20".</summary>
    public static ItemDrop Weapon(string name, ItemType type, SkillType skill, string damages, string station, params object[] materials)
    {
        var drop = Item(name, "$item_" + name.ToLowerInvariant(), type, skill);
        object d = drop.m_itemData.m_shared.m_damages;
        var parts = damages.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < parts.Length; i += 2)
            typeof(HitData.DamageTypes).GetField("m_" + parts[i]).SetValue(d, float.Parse(parts[i + 1], System.Globalization.CultureInfo.InvariantCulture));
        drop.m_itemData.m_shared.m_damages = (HitData.DamageTypes)d;
        AddRecipe(drop, station, materials);
        return drop;
    }

    public static ItemDrop Armor(string name, ItemType type, float armor, string station, params object[] materials)
    {
        var drop = Item(name, "$item_" + name.ToLowerInvariant(), type);
        drop.m_itemData.m_shared.m_armor = armor;
        AddRecipe(drop, station, materials);
        return drop;
    }

    /// <summary>A recipe at the named station from (material name, amount) pairs.</summary>
    public static Recipe AddRecipe(ItemDrop item, string station, params object[] materials)
    {
        if (station == null) return null;
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_craftingStation = Station(station);
        var reqs = new List<Piece.Requirement>();
        for (int i = 0; i + 1 < materials.Length; i += 2)
            reqs.Add(new Piece.Requirement { m_resItem = Find((string)materials[i]).GetComponent<ItemDrop>(), m_amount = (int)materials[i + 1] });
        recipe.m_resources = reqs.ToArray();
        Recipes.Add(recipe);
        return recipe;
    }

    public static CraftingStation Station(string name)
    {
        if (Stations.TryGetValue(name, out var station)) return station;
        station = Prefab(name, typeof(ZNetView), typeof(CraftingStation)).GetComponent<CraftingStation>();
        station.m_name = "$" + name;
        Prefabs.Add(station.gameObject);
        return Stations[name] = station;
    }

    public static GameObject Find(string name) => Prefabs.Find(p => p.name == name);
}
