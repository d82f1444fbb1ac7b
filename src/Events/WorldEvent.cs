/*
 * Holds one world event's data as plain public fields; Type and Biome start empty, not null.
 */
using System;
using UnityEngine;

namespace LegendaryLoot.Events;

// A world event instance.
public class WorldEvent
{
    public int Id;
    public string Type = "";
    public string Biome = "";
    public Vector3 Pos;
    public Vector3 Circle;
    public int Step;
    public int State;
    public long Owner;
    public double Created;
}
