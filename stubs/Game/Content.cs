// Plain stand-in for the game's content: a small catalogue of prefabs (items, recipes, creatures,
// pieces, effects, locations) that names what this project's code and default data files name,
// with the fields the code reads. Prefabs sit under an inactive root, as the game's prefabs stay
// out of the scene until they are instantiated.
using System.Collections.Generic;
using UnityEngine;
using Faction = Character.Faction;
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

    /// <summary>Creatures: name, shown name, base health, faction.</summary>
    static readonly (string Name, string Shown, float Health, Faction Faction)[] Creatures =
    {
        ("Greyling", "Greyling", 20, Faction.ForestMonsters), ("Greydwarf", "Greydwarf", 40, Faction.ForestMonsters),
        ("Skeleton", "Skeleton", 20, Faction.Undead), ("Draugr", "Draugr", 20, Faction.Undead),
        ("Wolf", "Wolf", 80, Faction.MountainMonsters), ("Bat", "Bat", 20, Faction.MountainMonsters),
        ("Goblin", "Goblin", 20, Faction.PlainsMonsters), ("Deathsquito", "Deathsquito", 20, Faction.PlainsMonsters),
        ("Seeker", "Seeker", 20, Faction.MistlandsMonsters), ("Tick", "Tick", 20, Faction.MistlandsMonsters),
        ("Charred_Melee", "Charred_Melee", 20, Faction.Demon), ("Dverger", "$enemy_dverger", 10, Faction.Dverger),
        ("Boar", "$enemy_boar", 10, Faction.AnimalsVeg), ("Neck", "$enemy_neck", 5, Faction.AnimalsVeg),
        ("Greydwarf_Shaman", "$enemy_greydwarf_shaman", 60, Faction.ForestMonsters), ("Troll", "$enemy_troll", 600, Faction.ForestMonsters),
        ("Blob", "$enemy_blob", 50, Faction.Undead), ("Leech", "$enemy_leech", 60, Faction.Undead),
        ("Abomination", "$enemy_abomination", 800, Faction.Undead), ("Drake", "$enemy_drake", 100, Faction.MountainMonsters),
        ("Fenring", "$enemy_fenring", 150, Faction.MountainMonsters), ("StoneGolem", "$enemy_stonegolem", 1000, Faction.MountainMonsters),
        ("GoblinBrute", "$enemy_goblinbrute", 800, Faction.PlainsMonsters), ("Gjall", "$enemy_gjall", 1500, Faction.MistlandsMonsters),
        ("Charred_Archer", "$enemy_charred_archer", 400, Faction.Demon), ("Morgen", "$enemy_morgen", 2500, Faction.Demon),
    };

    /// <summary>Bosses: name, shown name, base health, the global key their defeat sets.</summary>
    static readonly (string Name, string Shown, float Health, string Key)[] Bosses =
    {
        ("Eikthyr", "Eikthyr", 500, "defeated_eikthyr"), ("gd_king", "The Elder", 2500, "defeated_gdking"),
        ("Bonemass", "$enemy_bonemass", 5000, "defeated_bonemass"), ("Dragon", "$enemy_dragon", 7500, "defeated_dragon"),
        ("GoblinKing", "$enemy_goblinking", 10000, "defeated_goblinking"), ("SeekerQueen", "$enemy_seekerqueen", 12500, "defeated_queen"),
        ("Fader", "$enemy_fader", 20000, "defeated_fader"),
    };

    public static void Build()
    {
        if (Root != null) return;
        Root = new GameObject("_Prefabs");
        Root.SetActive(false);
        ZNetView.m_forceDisableInit = true;
        try
        {
            // The player prefab here has only a net view, a rigidbody and the Player component,
            // far fewer parts than the game's player prefab carries.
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

            // Creatures and bosses; the areas add their drops and parts.
            foreach (var c in Creatures) Creature(c.Name, c.Shown, c.Health, c.Faction);
            foreach (var b in Bosses)
            {
                var boss = Creature(b.Name, b.Shown, b.Health, Faction.Boss).GetComponent<Character>();
                boss.m_boss = true;
                boss.m_defeatSetGlobalKey = b.Key;
            }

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
        // Parented first, so the components wait under the inactive root and never wake.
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
        // Every item gets the same blank 1x1 sprite as its only icon, where the game's items carry
        // drawn icons.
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

    /// <summary>A creature with its AI, drops, a collider and a body: a renderer, an animator and
    /// level looks for levels 2 and 3.</summary>
    public static GameObject Creature(string name, string shown, float health, Faction faction, bool humanoid = true)
    {
        var go = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(Collider), humanoid ? typeof(Humanoid) : typeof(Character), typeof(MonsterAI), typeof(CharacterDrop));
        var c = go.GetComponent<Character>();
        c.m_name = shown;
        c.m_health = health;
        c.m_faction = faction;
        go.GetComponent<MonsterAI>().m_minAttackInterval = 2f;
        var body = Child("Visual", go.transform);
        foreach (var type in new[] { typeof(SkinnedMeshRenderer), typeof(Animator), typeof(LevelEffects) }) body.AddComponent(type);
        body.GetComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = name + "_mat" };
        foreach (float scale in new[] { 1.1f, 1.2f })
        {
            var star = Child("star" + scale, body.transform);
            star.SetActive(false);
            body.GetComponent<LevelEffects>().m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = scale, m_enableObject = star });
        }
        Prefabs.Add(go);
        return go;
    }

    /// <summary>An effect prefab with these parts, made when the catalogue lacks it.</summary>
    public static GameObject EffectPrefab(string name, params System.Type[] parts)
    {
        var go = Find(name);
        if (go == null) Prefabs.Add(go = Prefab(name, parts));
        return go;
    }

    /// <summary>An effect list of the named effect prefab, scaled with the effect.</summary>
    public static EffectList Effect(string prefab) =>
        new() { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = EffectPrefab(prefab), m_scale = true } } };

    /// <summary>An empty child, parented before anything is added so nothing in it wakes.</summary>
    public static GameObject Child(string name, Transform parent, Vector3 at = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    public static GameObject Find(string name) => Prefabs.Find(p => p.name == name);
}
