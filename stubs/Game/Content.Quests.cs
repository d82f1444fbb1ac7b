// Plain stand-in for the game's content that the quests name, written from this project's calls
// and its quests.yml: the trophies, and the locations the camps and delves are sought among, each
// at a spot in its biome's ring. A dungeon location holds its interior 5000 m up, as the game keeps
// them: a generator with its rooms from the entrance inwards, spawners and a chest of its own. The
// hunt and camp creatures are the ones the other areas made.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static partial class Content
{
    /// <summary>Locations: name, biome, spot, and the creature of its dungeon's spawners (none: no dungeon).</summary>
    public static readonly (string Name, Heightmap.Biome Biome, float X, float Z, string Dweller)[] QuestLocations =
    {
        ("Greydwarf_camp1", Heightmap.Biome.BlackForest, -900f, 900f, null), ("SwampHut1", Heightmap.Biome.Swamp, 2300f, -800f, null),
        ("GoblinCamp2", Heightmap.Biome.Plains, 4300f, 500f, null), ("Crypt2", Heightmap.Biome.BlackForest, 1200f, 400f, "Skeleton"),
        ("Crypt2", Heightmap.Biome.BlackForest, -1500f, -300f, "Skeleton"), ("SunkenCrypt4", Heightmap.Biome.Swamp, 300f, 2400f, "Draugr"),
        ("MountainCave02", Heightmap.Biome.Mountain, -3300f, 600f, "Wolf"),
    };

    /// <summary>Dungeon rooms from the entrance inwards: name, spot (x, z), entrance, end cap, a
    /// spawner in it, the dungeon's own chest in it.</summary>
    static readonly (string Name, float X, float Z, bool Entrance, bool EndCap, bool Spawner, bool Chest)[] DungeonRooms =
    {
        ("entrance", 0f, 0f, true, false, false, false), ("hall", 0f, 12f, false, false, true, false),
        ("corridor", 8f, 20f, false, false, true, false), ("crypt", 0f, 30f, false, false, true, true),
        ("tomb", -10f, 34f, false, false, true, false), ("endcap", 0f, 40f, false, true, false, false),
    };

    public static readonly List<ZoneSystem.ZoneLocation> Locations = new();

    static partial void AddQuests()
    {
        foreach (var trophy in new[] { "TrophyBoar", "TrophyNeck", "TrophyGreydwarf", "TrophyDraugr", "TrophyWolf", "TrophyGoblin" })
            Item(trophy, "$item_" + trophy.ToLowerInvariant(), ItemType.Trophy).m_itemData.m_shared.m_maxStackSize = 20;

        foreach (var l in QuestLocations)
        {
            if (Locations.Exists(z => z.m_prefabName == l.Name)) continue;
            Locations.Add(new ZoneSystem.ZoneLocation
                { m_prefabName = l.Name, m_biome = l.Biome, m_prefab = l.Dweller != null ? Dungeon(l.Name, l.Dweller) : null });
        }
    }

    /// <summary>A location whose interior is a dungeon of the rooms above.</summary>
    static GameObject Dungeon(string name, string dweller)
    {
        var location = Prefab(name);
        var interior = Child(name + "_Dungeon", location.transform, new Vector3(0f, 5000f, 0f));
        interior.AddComponent<DungeonGenerator>();
        foreach (var r in DungeonRooms)
        {
            var room = Child(r.Name, interior.transform, new Vector3(r.X, 0f, r.Z)).AddComponent<Room>();
            room.m_entrance = r.Entrance;
            room.m_endCap = r.EndCap;
            if (r.Spawner)
            {
                var spawner = Child("Spawner_" + dweller, room.transform);
                spawner.AddComponent<ZNetView>();
                spawner.AddComponent<CreatureSpawner>().m_creaturePrefab = Find(dweller);
            }
            if (r.Chest)
            {
                var chest = Object.Instantiate(Find("TreasureChest_forestcrypt"), room.transform);
                chest.name = "TreasureChest_forestcrypt";
                chest.transform.localPosition = new Vector3(2f, 0f, 0f);
            }
        }
        return location;
    }
}
