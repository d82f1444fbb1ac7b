/*
 * Keeps one timed entry per stat name, matched regardless of case: Add creates or extends it, Get
 * and Has count it only while Time.time is before its expiry, and Current lists live entries
 * sorted by name. Expired entries stay in the dictionary until Add replaces them or Clear runs.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LegendaryLoot.Effects;
using UnityEngine;
namespace LegendaryLoot.Powers;

// Typed runtime buff timers. Consumables park a value here for N seconds;
// the effect code reads it back. The same table lists the active timers.
public static class Buffs
{
    private class Entry
    {
        public float Value;
        public float Until;
        public int Stacks;
    }

    private static readonly Dictionary<string, Entry> Active = new Dictionary<string, Entry>(System.StringComparer.OrdinalIgnoreCase);

    public static void Add(string stat, float value, float duration, int maxStacks)
    {
        if (string.IsNullOrEmpty(stat))
            return;
        var until = Time.time + duration;
        // Only a live entry stacks; an expired one falls through and is replaced by a fresh single
        // stack.
        if (Active.TryGetValue(stat, out var entry) && Time.time < entry.Until)
        {
            // A maxStacks below 1 acts as 1. At the cap the value stops growing but the timer
            // still refreshes: value 10 with cap 2 gives 10, 20, 20.
            if (entry.Stacks < Mathf.Max(1, maxStacks))
            {
                entry.Stacks++;
                entry.Value += value; // total magnitude across stacks
            }
            entry.Until = until;
            return;
        }
        Active[stat] = new Entry { Value = value, Until = until, Stacks = 1};
    }

    public static float Get(string stat) => Active.TryGetValue(stat, out var entry) && Time.time < entry.Until ? entry.Value : 0f;

    public static bool Has(string stat) => Active.TryGetValue(stat, out var entry) && Time.time < entry.Until;

    public static void Clear() => Active.Clear();

    public static List<(string Stat, float Value, float Remaining, int Stacks)> Current()
    {
        var list = new List<(string, float, float, int)>();
        foreach (var kv in Active)
            if (Time.time < kv.Value.Until)
                list.Add((kv.Key, kv.Value.Value, kv.Value.Until - Time.time, kv.Value.Stacks));
        list.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
        return list;
    }
}
