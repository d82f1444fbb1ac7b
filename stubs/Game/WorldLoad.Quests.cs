// Plain stand-in for the game's world generation of the locations the quests name, written from
// this project's calls: each location is recorded with the zone system at its spot, and a location
// with a dungeon is placed there, its interior above it, as the game does when its zone loads.
using UnityEngine;

public static partial class World
{
    static partial void LoadQuests(GameObject hud)
    {
        foreach (var l in Content.QuestLocations)
        {
            var location = Content.Locations.Find(z => z.m_prefabName == l.Name);
            var at = new Vector3(l.X, 0f, l.Z);
            ZoneSystem.instance.RegisterLocation(location, at, true);
            if (location.m_prefab != null) Object.Instantiate(location.m_prefab, at, Quaternion.identity).name = l.Name;
        }
    }
}
