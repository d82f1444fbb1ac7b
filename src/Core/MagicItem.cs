/*
 * Keeps an item's rolled tier, optional Unique id, crafted flag and affixes as one text value in
 * the item's custom data, and reads it back. Serialize writes tier|unique|crafted|pairs.
 * Deserialize returns null for any text without that shape. The extension methods are the only
 * path to the item. GetMagic parses the stored text on every call, so IsMagic and GetAffix each
 * parse it again, and changes to a returned MagicItem reach the item only through SetMagic.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LegendaryLoot.Core
{
    public class RolledAffix
    {
        public string Id;
        public float Value;

        public RolledAffix(string id, float value)
        {
            Id = id;
            Value = value;
        }
    }

    /// <summary>
    /// The tier, Unique and affixes rolled onto one item. It is kept as text in the item's custom
    /// data, so it travels with the item through saves and the network.
    /// </summary>
    public class MagicItem
    {
        public Tier Tier;
        public string UniqueId;
        public bool Crafted;
        public List<RolledAffix> Affixes = new List<RolledAffix>();

        public bool IsUnique => !string.IsNullOrEmpty(UniqueId);

        /// <summary>One line with no tabs: tier|unique|crafted|id:value;id:value</summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append((int)Tier).Append('|').Append(UniqueId ?? "").Append('|').Append(Crafted ? '1' : '0').Append('|');
            for (int i = 0; i < Affixes.Count; i++)
            {
                if (i > 0) sb.Append(';');
                // The "R" format with the invariant culture writes a float that parses back to the
                // same value, with a dot as the separator on every locale.
                sb.Append(Affixes[i].Id).Append(':').Append(Affixes[i].Value.ToString("R", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Null for text that is not a serialized MagicItem.</summary>
        public static MagicItem Deserialize(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] parts = text.Split('|');
            // Exactly four fields are required, so a '|' inside a unique or affix id makes the
            // whole text unreadable. The tier must lie between 0 and Tier.Unique's number.
            if (parts.Length != 4 || !int.TryParse(parts[0], out int tier) || tier < 0 || tier > (int)Tier.Unique)
                return null;
            var magic = new MagicItem { Tier = (Tier)tier, UniqueId = parts[1].Length > 0 ? parts[1] : null, Crafted = parts[2] == "1" };
            foreach (string pair in parts[3].Split(';'))
            {
                if (pair.Length == 0) continue;
                // The last colon splits id from value, so "a:b:1.5" gives id "a:b" and 1.5. A pair
                // with an empty id or a bad number rejects the whole item, while empty pairs (as
                // an item with no affixes leaves) are skipped above.
                int colon = pair.LastIndexOf(':');
                if (colon <= 0 || !float.TryParse(pair.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    return null;
                magic.Affixes.Add(new RolledAffix(pair.Substring(0, colon), value));
            }
            return magic;
        }
    }

    public static class MagicItemExtensions
    {
        public const string Key = "LLA.magic";

        public static MagicItem GetMagic(this ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(Key, out string text)) return null;
            return MagicItem.Deserialize(text);
        }

        public static void SetMagic(this ItemDrop.ItemData item, MagicItem magic)
        {
            if (magic == null) item.m_customData.Remove(Key);
            else item.m_customData[Key] = magic.Serialize();
        }

        public static bool IsMagic(this ItemDrop.ItemData item) => item.GetMagic() != null;

        /// <summary>The rolled value of an affix on this item, 0 when it has none.</summary>
        public static float GetAffix(this ItemDrop.ItemData item, string id)
        {
            MagicItem magic = item.GetMagic();
            if (magic == null) return 0f;
            float total = 0f;
            // Repeated ids, matched without case, add up: rolls of 5 on "Fire" and 3 on "fire"
            // give 8.
            foreach (RolledAffix a in magic.Affixes)
                if (string.Equals(a.Id, id, System.StringComparison.OrdinalIgnoreCase)) total += a.Value;
            return total;
        }
    }
}
