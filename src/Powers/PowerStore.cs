using System;
using System.Collections.Generic;

namespace LegendaryLoot.Powers
{
    /// <summary>
    /// The powers loaded from powers.yml, grouped by what the piece of gear
    /// has.
    ///
    /// An affix power can be shared by many pieces of gear, but a Unique power
    /// belongs to one item, so the two are kept apart to stop a Unique's power
    /// reaching other gear that has the same named affix.
    ///
    /// The file holds Affixes and Uniques, both of which are dictionaries from
    /// the affix's or the Unique's name to a list of powers.
    /// </summary>
    public static class PowerStore
    {
        /// <summary>
        /// Names match without regard to case, and a later name differing only in case replaces the
        /// earlier one.
        /// </summary>
        public static readonly Dictionary<string, List<PowerDef>> Affixes = new Dictionary<string, List<PowerDef>>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, List<PowerDef>> Uniques = new Dictionary<string, List<PowerDef>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True if this affix has at least one power in powers.yml.</summary>
        public static bool HasAffix(string id)
        {
            return Affixes.ContainsKey(id);
        }

        /// <summary>True if this Unique has at least one power in powers.yml.</summary>
        public static bool HasUnique(string id)
        {
            return Uniques.ContainsKey(id);
        }

        public static void Load(PowersFile file)
        {
            // Both stores are emptied before the null check, so a null file leaves no powers from
            // an earlier load.
            Affixes.Clear();
            Uniques.Clear();

            if (file == null)
            {
                return;
            }

            Add(file.Affixes, Affixes, "affix");
            Add(file.Uniques, Uniques, "Unique");

            Plugin.Log.LogInfo($"Powers loaded: {Affixes.Count} affixes, {Uniques.Count} Uniques.");
        }

        // One bad power, with an unknown trigger, condition or effect, takes
        // its whole affix or Unique down with it - that is the KnownTriggers,
        // KnownEffects and KnownConditions check against PowerEngine. Each
        // power is default-filled where the file left a piece of it out.
        private static void Add(Dictionary<string, List<PowerDef>> from, Dictionary<string, List<PowerDef>> to, string kind)
        {
            if (from == null)
            {
                return;
            }

            foreach (KeyValuePair<string, List<PowerDef>> entry in from)
            {
                // An empty or missing list is dropped without a warning, so HasAffix and HasUnique
                // report false for it.
                if (entry.Value == null || entry.Value.Count == 0)
                {
                    continue;
                }

                bool usable = true;
                // No break on the first problem, so every unknown name in the entry is logged in
                // one pass, and every power still gets its Key and defaults.
                for (int i = 0; i < entry.Value.Count; i++)
                {
                    PowerDef power = entry.Value[i];
                    // Index is the power's place in its list, so the second power of affix Burning
                    // gets "affix:Burning:1"; the kind prefix keeps an affix and a Unique of the
                    // same name apart.
                    power.Key = $"{kind}:{entry.Key}:{i}";
                    // Defaults are filled before the checks below, which would otherwise loop over
                    // a null collection.
                    power.Conditions = power.Conditions ?? new Dictionary<string, string>();
                    power.Effects = power.Effects ?? new List<Dictionary<string, string>>();

                    if (!PowerEngine.KnownTriggers.Contains(power.Trigger ?? ""))
                    {
                        Plugin.Log.LogWarning($"powers.yml: {kind} {entry.Key} uses unknown trigger '{power.Trigger}', so it stays switched off.");
                        usable = false;
                    }

                    foreach (Dictionary<string, string> effect in power.Effects)
                    {
                        string type = PowerMath.GetText(effect, "type", "");
                        if (!PowerEngine.KnownEffects.Contains(type))
                        {
                            Plugin.Log.LogWarning($"powers.yml: {kind} {entry.Key} uses unknown effect '{type}', so it stays switched off.");
                            usable = false;
                        }
                    }

                    foreach (string condition in power.Conditions.Keys)
                    {
                        if (!PowerEngine.KnownConditions.Contains(condition))
                        {
                            Plugin.Log.LogWarning($"powers.yml: {kind} {entry.Key} uses unknown condition '{condition}', so it stays switched off.");
                            usable = false;
                        }
                    }
                }

                if (usable)
                {
                    to[entry.Key] = entry.Value;
                }
            }
        }
    }
}
