using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    // What powers.yml holds: lists of powers by affix and by unique.
    //
    // A power is a trigger that names the moment, conditions that gate it, effects that do the
    // work, and `chance` / `every` / `cooldown` / `charges` that limit how often it fires.
    public class PowersFile
    {
        public Dictionary<string, List<PowerDef>> Affixes = new Dictionary<string, List<PowerDef>>();
        public Dictionary<string, List<PowerDef>> Uniques = new Dictionary<string, List<PowerDef>>();
    }

    public class PowerDef
    {
        // When the power fires; "passive" unless given.
        public string Trigger = "passive";
        // Conditions that gate it, by name.
        public Dictionary<string, string> Conditions = new Dictionary<string, string>();
        // How rare and how often: the chance to fire, every how many triggers, seconds of
        // cooldown, and how many charges it has.
        public string Chance;
        /// <summary>
        /// These stay text so each may be a number or a formula, read through PowerMath.
        /// </summary>
        public string Every;
        public string Cooldown;
        public string Charges;
        // The effects it does, each a map of settings.
        public List<Dictionary<string, string>> Effects = new List<Dictionary<string, string>>();
        [NonSerialized] public string Key;
    }

    // Numbers arrive either as a plain number or as a formula over the value being read:
    // "X", "X*0.2", "X/4", "X+1", "X-1".
    public static class PowerMath
    {
        public static float Eval(string text, float x, float fallback = 0f)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }
            string s = text.Trim().Replace(" ", "");
            // A plain number wins and ignores x. The invariant culture reads "0.5" the same in
            // every locale, and with spaces stripped "X * 0.2" works too.
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float plain))
            {
                return plain;
            }
            if (s.Equals("X", StringComparison.OrdinalIgnoreCase))
            {
                return x;
            }
            // Exactly one operator right after X, then a number. "X*0.2" with x = 50 gives 10 and
            // "X*-1" gives -50, while "2*X" or "X*2+1" fall through to the warning.
            if (s.Length > 2 && (s[0] == 'X' || s[0] == 'x') &&
                float.TryParse(s.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
            {
                switch (s[1])
                {
                    case '*': return x * n;
                    // Dividing by zero returns x unchanged.
                    case '/': return n == 0f ? x : x / n;
                    case '+': return x + n;
                    case '-': return x - n;
                }
            }
            Plugin.Log.LogWarning($"powers.yml: can't read the number '{text}'. Using {fallback}.");
            return fallback;
        }

        public static float Get(Dictionary<string, string> map, string key, float x, float fallback = 0f)
        {
            if (map == null || !map.TryGetValue(key, out string text))
            {
                // A missing key returns the fallback silently; only text that is present but
                // unreadable logs a warning.
                return fallback;
            }
            return Eval(text, x, fallback);
        }

        // The text under a key, trimmed, or the fallback when it is missing or blank.
        public static string GetText(Dictionary<string, string> map, string key, string fallback = null)
        {
            return map != null && map.TryGetValue(key, out string text) && !string.IsNullOrWhiteSpace(text)
                ? text.Trim()
                : fallback;
        }

        public static bool Has(Dictionary<string, string> map, string key)
        {
            // True even when the value is blank, unlike GetText.
            return map != null && map.ContainsKey(key);
        }
    }

    // Handed to every power. Trigger hooks fill in the source, the weapon and the target; the
    // effects read and write what they need here, so a power never needs to know which hook it
    // was fired from.
    public class PowerContext
    {
        public Player Self;            // who the item is attached to
        public Character Target;       // who they hit, if anyone
        public HitData Hit;            // the hit itself, when there is one
        public Attack Attack;          // the attack behind it
        public ItemDrop.ItemData Weapon;
        public float Damage;           // the hit's damage, if it has one
        public bool TargetIsBoss;
        public int TargetStars;
        public float TargetHealthPercent = 1f;
        public bool ForceCrit;
        public bool PreventDeath;
        public float ExtraPercent = 100f;
        public int ExtraProjectiles;
        public float Spread;
        public bool Pierce;
        public float ExplosivePercent;
        public bool Recall;
        public int PierceMax;
        public float PierceFalloff;
        public float PierceStamina;
        public int SplitCount;
        public float SplitPercent;
        public float ExplosiveRadius = 3f;
        public Vector3 Position;       // where a blast is centred
        public bool FromThrow;
    }
}
