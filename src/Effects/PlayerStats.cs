// PlayerStats.cs - derived player stats: the magnitude of each affix summed over equipped
// magic gear. Cached per player for the current frame; hooks query this instead of
// walking the equipment themselves.
using System;
using System.Collections.Generic;
using LegendaryLoot.Core;
using LegendaryLoot.Powers;

namespace LegendaryLoot.Effects
{
    public static class PlayerStats
    {
        class Entry
        {
            /// <summary>
            /// frameCount is never -1, so a new entry is always computed on first use.
            /// </summary>
            public int Frame = -1;
            public readonly Dictionary<string, float> Totals = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        }

        static readonly Dictionary<Humanoid, Entry> Cache = new Dictionary<Humanoid, Entry>();

        // Sum of an affix's value over all equipped magic gear (0 if the player isn't wearing any)
        public static float Get(Humanoid h, string affixId)
        {
            if (h == null) return 0f;
            float totals;
            if (!GetEntry(h).Totals.TryGetValue(affixId, out totals)) return 0f;
            return totals;
        }

        public static bool Has(Humanoid h, string affixId)
        {
            // Zero or negative totals count as not having the affix.
            return Get(h, affixId) > 0f;
        }

        static Entry GetEntry(Humanoid h)
        {
            Entry entry;
            if (!Cache.TryGetValue(h, out entry))
            {
                // Clearing drops every cached player at once, and each one is rebuilt on its next
                // lookup.
                if (Cache.Count > 64) Cache.Clear(); // players are few; this never matters in practice
                entry = new Entry();
                Cache[h] = entry;
            }
            // Totals are rebuilt at most once per frame per humanoid. A gear change made after the
            // rebuild shows up the next frame.
            if (entry.Frame == UnityEngine.Time.frameCount) return entry;

            entry.Frame = UnityEngine.Time.frameCount;
            entry.Totals.Clear();
            foreach (ItemDrop.ItemData item in EquippedItems(h))
            {
                MagicItem magic = item.GetMagic();
                if (magic == null) continue;
                foreach (RolledAffix affix in magic.Affixes)
                {
                    float total;
                    // A missing affix starts at 0, and the same affix on several items adds up: +5
                    // on the helmet and +3 on the chest give 8.
                    entry.Totals.TryGetValue(affix.Id, out total);
                    entry.Totals[affix.Id] = total + affix.Value;
                }
                // Passive power stats go into the same totals after the item's own affixes.
                PowerEngine.AddPassiveStats(magic, entry.Totals);
            }
            return entry;
        }

        /// <summary>
        /// Slot order is fixed. The iterator is lazy, so a null h throws on the first step, not on
        /// the call.
        /// </summary>
        public static IEnumerable<ItemDrop.ItemData> EquippedItems(Humanoid h)
        {
            if (h.m_rightItem != null) yield return h.m_rightItem;
            if (h.m_leftItem != null) yield return h.m_leftItem;
            if (h.m_chestItem != null) yield return h.m_chestItem;
            if (h.m_legItem != null) yield return h.m_legItem;
            if (h.m_helmetItem != null) yield return h.m_helmetItem;
            if (h.m_shoulderItem != null) yield return h.m_shoulderItem;
            if (h.m_utilityItem != null) yield return h.m_utilityItem;
            if (h.m_trinketItem != null) yield return h.m_trinketItem;
        }
    }
}
