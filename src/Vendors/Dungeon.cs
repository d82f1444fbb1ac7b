using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Vendors;

/// <summary>
/// The dungeon a point is inside: every room under the nearest room's generator. One generator is
/// one dungeon instance, so two copies of the same dungeon stay apart.
/// </summary>
public class Dungeon
{
    public Room Entrance;

    /// <summary>The room nearest the point, and every room of its generator.</summary>
    public static Dungeon At(Vector3 pos)
    {
        var d = new Dungeon();
        // A snapshot: Contains only knows rooms that existed when At ran.
        d._all = UnityEngine.Object.FindObjectsOfType<Room>();

        Room nearest = null;
        float best = float.MaxValue;
        foreach (var r in d._all)
        {
            if (r == null) continue;
            float sq = (r.transform.position - pos).sqrMagnitude;
            if (sq < best) { best = sq; nearest = r; }
        }

        // The nearest room's generator decides the instance.
        var gen = nearest != null ? nearest.GetComponentInParent<DungeonGenerator>() : null;
        if (gen != null)
        {
            d.Name = gen.name;
            foreach (var r in gen.GetComponentsInChildren<Room>())
            {
                d.Rooms.Add(r);
                d._mine.Add(r);
                // The first entrance room in child order is kept.
                if (r.m_entrance && d.Entrance == null) d.Entrance = r;
            }
        }
        else if (nearest != null)
        {
            // A room with no generator forms a dungeon of one, and Name stays "?".
            d.Rooms.Add(nearest);
            d._mine.Add(nearest);
        }
        return d;
    }

    /// <summary>Whether a position is inside THIS instance. Proximity to its own rooms, not to any
    /// other instance's, so two copies of the same dungeon never hand each other a player.</summary>
    public bool Contains(Vector3 pos)
    {
        Room nearest = null;
        float best = float.MaxValue;
        foreach (var r in _all)
        {
            // Skips rooms destroyed since the snapshot.
            if (r == null) continue;
            float sq = (r.transform.position - pos).sqrMagnitude;
            if (sq < best) { best = sq; nearest = r; }
        }
        // The point must be nearest to one of this instance's rooms and within 40 units (1600
        // squared).
        return nearest != null && _mine.Contains(nearest) && best < 40f * 40f;
    }

    public readonly List<Room> Rooms = new List<Room>();
    public string Name = "?";

    private readonly HashSet<Room> _mine = new HashSet<Room>();
    private Room[] _all = new Room[0];
}
