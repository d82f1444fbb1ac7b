/*
 * Runs custom vendor stock: it builds shop offers from the loot pools, prices them, rolls the item
 * at purchase and keeps daily state on the player. Harmony patches hook the trader's item list,
 * affordability check, buy button and store opening, so the built offers appear ahead of the
 * normal stock. Entries builds the shelf once per cache key and fills the Offers map, which Buy
 * and IsSoldOut later read. Bought specials, the per-shop mystery cooldown and today's rerolled
 * type are stored as delimited strings in the player's custom data and parsed again on every read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;
using UnityEngine;

namespace LegendaryLoot.Vendors
{
    public static class Shop
    {
        public enum Kind { Special, Mystery, Tier, Gamble }
        /// <summary>
        /// Kind decides which fields are read: Tier only for Kind.Tier, SpecialIndex and Special
        /// only for Kind.Special (the item is rolled when the shelf is built), and SoldOut is set
        /// only on the mystery offer.
        /// </summary>
        public class Offer { public Kind Kind; public Tier Tier; public int SpecialIndex; public LootRoller.Result Special; public bool SoldOut; }

        /// <summary>
        /// Maps each trade entry built by Entries to its offer; it is cleared on every rebuild, so
        /// an entry from an earlier build is no longer found here and Patch_Buy then lets the
        /// normal buy run.
        /// </summary>
        private static readonly Dictionary<Trader.TradeItem, Offer> Offers = new Dictionary<Trader.TradeItem, Offer>();
        public static readonly TimeSpan MysteryCooldown = TimeSpan.FromHours(24);
        /// <summary>
        /// The cached shelf, valid while _builtFor is the same trader and _builtKey matches the key
        /// Entries computes.
        /// </summary>
        private static List<Trader.TradeItem> _entries;
        private static Trader _builtFor; private static string _builtKey;
        /// <summary>
        /// Item names that have an enabled recipe, rebuilt whenever ObjectDB.instance is a
        /// different object from _recipesFor.
        /// </summary>
        private static HashSet<string> _recipeItems; private static ObjectDB _recipesFor;
        private const string StateKey = "LLA.shop";
        private const string BoughtKey = "LLA.specials";
        private const string MysteryKey = "LLA.mystery";
        /// <summary>
        /// _mysteryLoaded stays true even if loading returned null, so the override file is tried
        /// only once.
        /// </summary>
        private static Sprite _mysteryIcon; private static bool _mysteryLoaded;

        /// <summary>The shop this vendor runs, matched by its prefab name; null when none matches.</summary>
        public static ShopDef ShopOf(Trader trader, out string key)
        {
            // key stays null on every path that returns null.
            key = null;
            if (trader == null) return null;
            // Matching is case-insensitive and by substring: a key "haldor" matches a prefab named
            // "Haldor_variant". If several keys match, the first in the table's enumeration order
            // wins.
            string prefab = Utils.GetPrefabName(trader.gameObject).ToLowerInvariant();
            foreach (var kv in DataStore.Vendors.Shops)
            {
                if (kv.Value == null || !prefab.Contains(kv.Key.ToLowerInvariant())) continue;
                key = kv.Key;
                return kv.Value;
            }
            return null;
        }

        // -------- everything the vendor knows about a sale: biome and buy price --------

        /// <summary>How deep a biome is for prices and loot: the deepest biome whose boss key is set, 0 before any boss.</summary>
        public static int BossStep()
        {
            // Maps a boss key to a biome name; the step is the highest BiomeStep among bosses
            // whose key is set either world-wide or as the local player's unique key.
            var map = DataStore.Vendors.BossKeys;
            int step = 0;
            Player player = Player.m_localPlayer;
            foreach (var kv in map)
            {
                if ((ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(kv.Key)) || (player != null && player.HaveUniqueKey(kv.Key)))
                    step = Mathf.Max(step, DataStore.Loot.BiomeStep(kv.Value));
            }
            return step;
        }

        /// <summary>The vendors' blood money, as a multiplier on their prices, by the step above.</summary>
        public static float BuyMultiplier()
        {
            // VendorTables.AtStep reads the multiplier table at the current boss step, so prices
            // rise with progress.
            return VendorTables.AtStep(DataStore.Vendors.BiomeBuyMultiplier, BossStep());
        }

        /// <summary>Whether the unique gamble has shown up yet: it opens in a biome deemed wealthy enough to know uniques.</summary>
        public static bool GambleUnlocked()
        {
            // A negative step for the configured biome is clamped to 0, so the gamble then counts
            // as open from the start.
            return BossStep() >= Math.Max(0, DataStore.Loot.BiomeStep(DataStore.Vendors.UniqueGambleFrom));
        }

        /// <summary>
        /// Does this loot entry count as a type the shop sells? A weapon belongs to its skill axis,
        /// so the tab "Shield" catches every shield. Cape takes the shoulder slot.
        /// </summary>
        public static bool Matches(ItemPool.Entry e, string type)
        {
            // Null or empty type matches nothing; Collect passes null only through its own branch,
            // never here.
            if (string.IsNullOrEmpty(type)) return false;
            // Weapons are compared by skill name, so every weapon using the shield skill matches
            // the tab "Shield" whatever its category.
            if (ItemClassifier.IsWeaponCategory(e.Category))
                return string.Equals(ItemClassifier.SkillName(e.Shared.m_skillType), type, StringComparison.OrdinalIgnoreCase);
            if (string.Equals(type, "Cape", StringComparison.OrdinalIgnoreCase))
                return e.Category == ItemCategory.Shoulder;
            // Everything else matches when the category's enum name equals the type, ignoring
            // case.
            return string.Equals(e.Category.ToString(), type, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The aisle to buy from: the deepest biome the shop sells from that has any of it,
        /// falling back biome by biome.
        /// </summary>
        public static List<ItemPool.Entry> Pool(ShopDef shop, string type, int step)
        {
            // Walks down from step until some biome yields entries, e.g. step 3 with nothing known
            // at 3 tries 2, then 1, then 0; the result holds entries from one biome only, and is
            // empty if none at all match.
            var list = new List<ItemPool.Entry>();
            for (int s = step; s >= 0 && list.Count == 0; s--)
                Collect(shop, type, s, list);
            return list;
        }

        /// <summary>Every sale in the deepest biome that offers any, of any type, for the mystery item.</summary>
        public static List<ItemPool.Entry> PoolAll(ShopDef shop, int step)
        {
            // Same fallback as Pool but across every type the shop sells, and without the
            // known-recipe filter.
            var list = new List<ItemPool.Entry>();
            for (int s = step; s >= 0 && list.Count == 0; s--)
                Collect(shop, null, s, list, knownOnly: false);
            return list;
        }

        // Known only: gating the stock shows nothing you could not already make.
        private static void Collect(ShopDef shop, string type, int s, List<ItemPool.Entry> list, bool knownOnly = true)
        {
            // Within one biome, unique-pool entries come first in the list, so pool[0] and the
            // first random picks can land on them.
            foreach (bool unique in new[] { true, false })   // uniques first within the biome
            {
                var all = ItemPool.Get(s, unique);
                if (all == null) continue;
                foreach (var e in all)
                {
                    // ItemPool.Get may return entries from other biomes, so only those with
                    // exactly this step are kept; Contains drops an entry already added from the
                    // other pool.
                    if (e.BiomeStep != s || list.Contains(e)) continue;
                    if (knownOnly && !Known(e)) continue;
                    // With a type, only that type; with null, any type listed in shop.Sells.
                    if (type != null ? Matches(e, type) : shop.Sells.Exists(t => Matches(e, t))) list.Add(e);
                }
            }
        }

        /// <summary>A recipe you have not learned is not stock: the card for it just waits. Learning the recipe is the way in.</summary>
        public static bool Known(ItemPool.Entry e)
        {
            // Without a local player nothing counts as known, so Pool and Types return empty
            // lists.
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            if (_recipesFor != ObjectDB.instance || _recipeItems == null)
            {
                _recipesFor = ObjectDB.instance;
                _recipeItems = new HashSet<string>();
                if (ObjectDB.instance != null)
                    foreach (Recipe r in ObjectDB.instance.m_recipes)
                        if (r != null && r.m_item != null && r.m_enabled) _recipeItems.Add(r.m_item.name);
            }
            // Items that no enabled recipe produces, such as drops, are always stock; crafted
            // items need the player to know the recipe, matched by the shared name token.
            if (!_recipeItems.Contains(e.Prefab.name)) return true;
            return player.IsRecipeKnown(e.Shared.m_name);
        }

        /// <summary>The types the shop sells that still have at least one card this biome.</summary>
        public static List<string> Types(ShopDef shop)
        {
            // Each sold type is kept only if Pool finds something for it at the current step or
            // any lower one.
            int step = BossStep();
            var open = new List<string>();
            foreach (var t in shop.Sells)
                if (Pool(shop, t, step).Count > 0) open.Add(t);
            return open;
        }

        // -------- prices: flat per tier, times the vendors' blood money --------

        public static int Price(Offer o)
        {
            // The tier price multiplies the flat price: e.g. SpecialPrice 100, TierPrice 2 and
            // blood 1.5 give 300. The mystery and gamble prices ignore tier.
            var vendors = DataStore.Vendors;
            float blood = BuyMultiplier();
            float price;
            switch (o.Kind)
            {
                case Kind.Special: price = vendors.SpecialPrice * vendors.TierPrice(o.Special.Magic.Tier) * blood; break;
                case Kind.Mystery: price = vendors.MysteryPrice * blood; break;
                case Kind.Tier: price = vendors.ChosenTierPrice * vendors.TierPrice(o.Tier) * blood; break;
                default: price = vendors.UniqueGamblePrice * blood; break;
            }
            // Rounds to the nearest coin and never goes below 1, so a zero or negative config
            // still charges one coin.
            return Mathf.Max(1, Mathf.RoundToInt(price));
        }

        /// <summary>
        /// Falls back to day 0 when there is no environment manager, which still gives a stable
        /// seed and state key.
        /// </summary>
        private static int Day => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        /// <summary>Drop the built stock so the next read rebuilds.</summary>
        public static void Refresh() { _builtKey = null; }

        // -------- the shelf --------

        /// <summary>The trade entry of the mystery item.</summary>
        public static Trader.TradeItem MysteryEntry { get; private set; }

        /// <summary>
        /// Returns the cached shelf unless something in the key changed: shop, boss step, day,
        /// today's type, bought specials, the vendor config object's hash, known recipe count, or
        /// the minutes left on the mystery cooldown.
        /// </summary>
        private static List<Trader.TradeItem> Entries(Trader trader)
        {
            ShopDef shop = ShopOf(trader, out string shopKey);
            if (shop == null || Player.m_localPlayer == null) return null;
            int step = BossStep();
            string typeToday = TodaysType(shop, shopKey, out _);
            int cool = (int)MysteryWait(shopKey).TotalMinutes;  // minute-granular key so the sold-out countdown stays current
            string key = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}",
                shopKey, step, Day, typeToday, BoughtText(), DataStore.Vendors.GetHashCode(), Player.m_localPlayer.m_knownRecipes.Count, cool);
            if (trader == _builtFor && key == _builtKey && _entries != null) return _entries;

            _builtFor = trader; _builtKey = key;
            // Rebuilding replaces every offer, so Offers and MysteryEntry must be reset before Add
            // appends to the new list.
            Offers.Clear();
            MysteryEntry = null;
            _entries = new List<Trader.TradeItem>();

            ItemDrop.ItemData special;
            for (int i = 0; i < DataStore.Vendors.SpecialsPerVendor; i++)
            {
                // Specials are indexed 0..SpecialsPerVendor-1; one already bought today is skipped
                // rather than rerolled, so the other indices keep the same items.
                if (Bought(shopKey, i.ToString(CultureInfo.InvariantCulture))) continue;
                // A special whose pool yields no affixed item is left out.
                LootRoller.Result r = RollSpecial(shop, shopKey, i, step);
                if (r == null) continue;
                special = Make(r);
                var o = new Offer { Kind = Kind.Special };
                o.SpecialIndex = i;
                o.Special = r;
                Add(o, TooltipPatches.GetDisplayName(special, Localization.instance.Localize(special.m_shared.m_name)),
                    special.GetIcon(),
                    special.GetTooltip() + "\n\n<color=#A8A8A8>Daily special: new stock tomorrow.</color>");
            }

            // Without a loaded mystery.png, the icon comes from the alphabetically first item of
            // the whole known pool.
            Sprite mysteryIcon = MysteryIcon ?? SampleIcon(shop, null, step);
            TimeSpan wait = MysteryWait(shopKey);
            string mysteryText = "A random " + shop.Label + " from " + Biome(step) + ", any type, with a small chance of one from the next biome up. Tier odds follow the last boss you defeated, with a "
                + DataStore.Vendors.MysteryUniqueChance.ToString("0.#", CultureInfo.InvariantCulture) + "% chance of a Unique.\n\n";
            if (wait > TimeSpan.Zero)
            {
                // TotalHours is truncated and Minutes is the remainder, e.g. 4h 5m 30s left shows
                // "4h 05m".
                int hours = (int)wait.TotalHours, minutes = wait.Minutes;
                mysteryText += string.Format("<color=#E06060>Sold out. Back in {0}h {1:00}m.</color>", hours, minutes);
            }
            else
            {
                mysteryText += "<color=#A8A8A8>One every 24 hours (real time).</color>";
            }
            // The mystery row stays listed while sold out; Patch_CanAfford and Buy keep it from
            // being bought.
            Add(new Offer { Kind = Kind.Mystery, SoldOut = wait > TimeSpan.Zero },
                "Mystery " + shop.Label,
                mysteryIcon, mysteryText);
            // Add appended the mystery offer last, so it is the final element here.
            MysteryEntry = _entries[_entries.Count - 1];

            if (typeToday != null)
            {
                string t = DataStore.Vendors.TypeName(typeToday);
                Sprite icon = SampleIcon(shop, typeToday, step);
                List<ItemPool.Entry> pool = Pool(shop, typeToday, step);
                // All entries in a Pool result share one biome, so the first one's step names the
                // biome the tier rows actually draw from.
                int from = pool.Count > 0 ? pool[0].BiomeStep : step;
                // Relies on the Tier enum running Uncommon through Mythic in order; one row is
                // added per tier in that range.
                for (Tier tier = Tier.Uncommon; tier <= Tier.Mythic; tier++)
                {
                    string row = Tiers.Colorize(Tiers.GetLabel(tier), tier) + " " + t;
                    Add(new Offer { Kind = Kind.Tier, Tier = tier }, row, icon,
                        "A random " + Tiers.GetLabel(tier) + " " + t.ToLowerInvariant()
                        + " from " + Biome(from) + ". Same price however well it rolls.\n\n"
                        + "<color=#A8A8A8>Reroll to see another item type.</color>");
                }
                if (GambleUnlocked())
                {
                    string row = Tiers.Colorize("Unique", Tier.Unique) + " " + t;
                    // Gamble rows appear only when a type is chosen today and the unique gamble is
                    // unlocked.
                    Add(new Offer { Kind = Kind.Gamble }, row, icon,
                        "A guaranteed Unique " + t.ToLowerInvariant() + " from " + Biome(from) + ".");
                }
            }
            return _entries;
        }

        private static void Add(Offer o, string name, Sprite icon, string tooltip)
        {
            // m_prefab stays null: these entries are not normal goods, and Patch_Buy handles them
            // through the Offers map.
            var ti = new Trader.TradeItem
            {
                m_prefab = null,
                m_stack = 1,
                m_price = Price(o),
                m_name = name,
                m_icon = icon,
                m_tooltip = tooltip,
                m_buyPlayerEffects = new EffectList()
            };
            // Price is computed now, with the current blood multiplier, and Buy charges this
            // stored m_price.
            Offers[ti] = o;
            _entries.Add(ti);
        }

        private static string Biome(int step)
        {
            // Known internal biome names get a readable form; any other name is shown as stored.
            string biome = DataStore.Loot.BiomeAt(step);
            switch (biome)
            {
                case "Meadows": return "the Meadows";
                case "BlackForest": return "the Black Forest";
                case "Swamp": return "the Swamp";
                case "Mountain": return "the Mountains";
                case "Plains": return "the Plains";
                case "Mistlands": return "the Mistlands";
                case "AshLands": return "the Ashlands";
                case "DeepNorth": return "the Deep North";
                default: return biome;
            }
        }

        private static Sprite SampleIcon(ShopDef shop, string type, int step)
        {
            // Sorting by prefab name with ordinal comparison picks the same icon every build,
            // whatever order the pool came in.
            List<ItemPool.Entry> pool = Pool(shop, type, step);
            if (pool.Count == 0) return null;
            pool.Sort((x, y) => string.CompareOrdinal(x.Prefab.name, y.Prefab.name));
            ItemDrop.ItemData.SharedData shared = pool[0].Shared;
            if (shared.m_icons == null || shared.m_icons.Length == 0) return null;
            return shared.m_icons[0];
        }

        private static Sprite MysteryIcon
        {
            get
            {
                if (!_mysteryLoaded)
                {
                    _mysteryLoaded = true;
                    // Weathering.LoadOverride loads the override image; its second argument is
                    // passed as 0.
                    _mysteryIcon = Weathering.LoadOverride("mystery.png", 0);
                }
                return _mysteryIcon;
            }
        }

        public static ItemDrop.ItemData Make(LootRoller.Result r)
        {
            // Clones the prefab's item data so the shown item does not share data with the prefab,
            // then gives it quality 1, full durability and empty custom data before the magic is
            // attached.
            ItemDrop.ItemData item = r.Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = r.Prefab;
            item.m_stack = 1;
            item.m_quality = 1;
            item.m_durability = item.GetMaxDurability();
            item.m_customData = new Dictionary<string, string>();
            item.SetMagic(r.Magic);
            return item;
        }

        private static LootRoller.Result RollSpecial(ShopDef shop, string shopKey, int index, int step)
        {
            // The seed depends only on world seed, day, shop key and special index, so the same
            // special shows all day, and reopening the store rolls the same items.
            int seed = (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) * 31 + Day * 7919 + StableHash(shopKey) * 13 + index * 104729;
            // The global Unity random state is saved and restored in finally, so seeding here does
            // not change later random rolls elsewhere.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            try
            {
                UnityEngine.Random.InitState(seed);
                Tier tier = Tiers.Bump(LootRoller.RollTier(step, 0f), DataStore.Vendors.SpecialTierBump);
                // Specials may be bumped up a tier but never become Unique; a bump that reaches
                // Unique is held at Legendary.
                if (tier == Tier.Unique) tier = Tier.Legendary;
                return RollTier(Pool(shop, null, step), tier);
            }
            finally
            {
                UnityEngine.Random.state = saved;
            }
        }

        /// <summary>
        /// A fixed string hash (23, then times 31 plus each char), used so the shop key contributes
        /// the same number across sessions.
        /// </summary>
        private static int StableHash(string s)
        {
            int hash = 23;
            foreach (char ch in s) hash = hash * 31 + ch;
            return hash;
        }

        private static LootRoller.Result RollTier(List<ItemPool.Entry> pool, Tier tier)
        {
            // Tries entries in random order without repeats until AffixRoller gives this tier;
            // returns null only if every entry refuses it, or the pool is empty.
            var left = new List<ItemPool.Entry>(pool);
            while (left.Count > 0)
            {
                int i = UnityEngine.Random.Range(0, left.Count);
                ItemPool.Entry e = left[i];
                left.RemoveAt(i);
                MagicItem magic = AffixRoller.Roll(new ItemDrop.ItemData { m_shared = e.Shared }, tier, null);
                if (magic != null) return new LootRoller.Result { Prefab = e.Prefab, Magic = magic };
            }
            return null;
        }

        private static LootRoller.Result RollUnique(List<ItemPool.Entry> pool, int step)
        {
            var left = new List<ItemPool.Entry>(pool);
            while (left.Count > 0)
            {
                int i = UnityEngine.Random.Range(0, left.Count);
                ItemPool.Entry e = left[i];
                left.RemoveAt(i);
                // Entries with no unique defined for them at this step are skipped; the first
                // entry that yields both a unique and a roll wins.
                UniqueDef def = AffixRoller.PickUnique(e.Shared, step);
                if (def == null) continue;
                MagicItem magic = AffixRoller.Roll(new ItemDrop.ItemData { m_shared = e.Shared }, Tier.Unique, def);
                if (magic != null) return new LootRoller.Result { Prefab = e.Prefab, Magic = magic };
            }
            return null;
        }

        private static LootRoller.Result Roll(Offer o, ShopDef shop, string shopKey)
        {
            int step = BossStep();
            // Type is looked up again at purchase time; the mystery uses every type.
            string type = o.Kind == Kind.Mystery ? null : TodaysType(shop, shopKey, out _);
            List<ItemPool.Entry> pool = Pool(shop, type, step);
            switch (o.Kind)
            {
                // Specials were rolled when the shelf was built, so the player gets exactly the
                // item shown in the tooltip.
                case Kind.Special: return o.Special;
                case Kind.Tier: return RollTier(pool, o.Tier);
                case Kind.Gamble: return RollUnique(pool, step);
                default:
                    // The next-biome chance is a percentage: a value of 5 moves the pool up about
                    // one purchase in twenty, but only below the last biome and only if that biome
                    // has stock, including unknown recipes.
                    if (UnityEngine.Random.value * 100f < DataStore.Vendors.MysteryNextBiomeChance && step < DataStore.Loot.BiomeOrder.Count - 1)
                    {
                        var next = new List<ItemPool.Entry>();
                        Collect(shop, null, step + 1, next, knownOnly: false);
                        if (next.Count > 0)
                        {
                            pool = next;
                            Plugin.Debug("[Shop] Mystery item from the next biome up.");
                        }
                    }
                    if (UnityEngine.Random.value * 100f < DataStore.Vendors.MysteryUniqueChance)
                    {
                        LootRoller.Result unique = RollUnique(pool, step);
                        if (unique != null) return unique;
                    }
                    // Starts from a tier rolled for this step and steps down to Uncommon until
                    // some item takes that tier; null only if none do.
                    for (Tier tier = LootRoller.RollTier(step, 0f); tier >= Tier.Uncommon; tier--)
                    {
                        LootRoller.Result r = RollTier(pool, tier);
                        if (r != null) return r;
                    }
                    return null;
            }
        }

        // -------- bought specials and mystery cooldowns, kept on the player --------

        private static string BoughtText()
        {
            Player player = Player.m_localPlayer;
            // Stored as "day;shop:index;shop:index", e.g. "12;haldor:0;haldor:2" on day 12.
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(BoughtKey, out string raw)) return "";
            return raw;
        }

        private static bool Bought(string shop, string index)
        {
            string[] parts = BoughtText().Split(';');
            // A list from another day counts as nothing bought, so specials come back each day.
            if (parts.Length < 2 || parts[0] != Day.ToString(CultureInfo.InvariantCulture)) return false;
            string entry = shop + ":" + index;
            for (int i = 1; i < parts.Length; i++)
                if (parts[i] == entry) return true;
            return false;
        }

        private static void MarkBought(string shop, string index)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            string day = Day.ToString(CultureInfo.InvariantCulture);
            string text = BoughtText();
            // Keeps today's list and appends; a list from another day is replaced by just the day,
            // e.g. "11;haldor:0" becomes "12;haldor:1" after buying index 1 on day 12.
            if (!text.StartsWith(day + ";", StringComparison.Ordinal) && text != day) text = day;
            player.m_customData[BoughtKey] = text + ";" + shop + ":" + index;
        }

        private static Dictionary<string, long> ReadMystery()
        {
            // Stored as "shopKey=ticks;..." with UTC ticks of the last mystery purchase; keys
            // compare ignoring case.
            var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(MysteryKey, out string raw)) return map;
            foreach (string part in raw.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Parts with no key before '=' or with an unparsable number are skipped.
                if (eq > 0 && long.TryParse(part.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks))
                    map[part.Substring(0, eq)] = ticks;
            }
            return map;
        }

        public static TimeSpan MysteryWait(string shopKey)
        {
            if (!ReadMystery().TryGetValue(shopKey, out long ticks)) return TimeSpan.Zero;
            // Remaining time is purchase time plus 24 hours minus now, e.g. bought 20 hours ago
            // leaves 4 hours; past the cooldown it clamps to zero.
            TimeSpan left = new DateTime(ticks, DateTimeKind.Utc) + MysteryCooldown - DateTime.UtcNow;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        private static void MarkMystery(string shopKey)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            var map = ReadMystery();
            // Overwrites only this shop's stamp and rewrites all others unchanged.
            map[shopKey] = DateTime.UtcNow.Ticks;
            var parts = new List<string>();
            foreach (var kv in map) parts.Add(kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
            player.m_customData[MysteryKey] = string.Join(";", parts);
        }

        private static Dictionary<string, KeyValuePair<string, int>> ReadState()
        {
            // Stored as "day|shop=type,rerolls|...", keyed by shop ignoring case.
            var state = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.OrdinalIgnoreCase);
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(StateKey, out string raw)) return state;
            string[] parts = raw.Split('|');
            if (parts.Length == 0 || parts[0] != Day.ToString(CultureInfo.InvariantCulture)) return state;   // a new day resets every shop
            for (int i = 1; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                if (eq <= 0) continue;
                string[] two = parts[i].Substring(eq + 1).Split(',');
                // A missing or unparsable reroll count reads as 0.
                int.TryParse(two.Length > 1 ? two[1] : "0", out int paid);
                state[parts[i].Substring(0, eq)] = new KeyValuePair<string, int>(two[0], paid);
            }
            return state;
        }

        private static void WriteState(Dictionary<string, KeyValuePair<string, int>> state)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            var sb = new StringBuilder(Day.ToString(CultureInfo.InvariantCulture));
            // The current day is written first, so ReadState accepts this data only until the day
            // changes.
            foreach (var kv in state) sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value.Key).Append(',').Append(kv.Value.Value);
            player.m_customData[StateKey] = sb.ToString();
        }

        /// <summary>Today's type for this shop: the seed it was rolled with, unless the player has rerolled.</summary>
        public static string TodaysType(ShopDef shop, string shopKey, out int rerolls)
        {
            rerolls = 0;
            List<string> shelf = Types(shop);
            if (shelf.Count == 0) return null;
            // A stored type is used only while it is still on the shelf; otherwise the seeded pick
            // applies and rerolls reads as 0.
            if (ReadState().TryGetValue(shopKey, out var s) && shelf.Contains(s.Key))
            {
                rerolls = s.Value;
                return s.Key;
            }
            int pick = (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) * 17 + Day * 6151 + StableHash(shopKey);
            // Casting to uint keeps a negative seed in range: pick -5 with 3 types becomes
            // 4294967291 % 3 = 2.
            return shelf[(int)((uint)pick % (uint)shelf.Count)];
        }

        /// <summary>What the next reroll will cost at this shop, so the caption can show it before the player clicks.</summary>
        public static int NextRerollPrice(Trader trader)
        {
            ShopDef shop = ShopOf(trader, out string shopKey);
            if (shop == null) return 0;
            TodaysType(shop, shopKey, out int rerolls);
            // RerollPrice takes the count already spent today, so the first reroll asks
            // RerollPrice(0).
            return DataStore.Vendors.RerollPrice(rerolls);
        }

        public static bool Reroll(StoreGui store)
        {
            Player player = Player.m_localPlayer;
            ShopDef shop = ShopOf(store.m_trader, out string shopKey);
            if (player == null || shop == null) return false;
            List<string> shelf = Types(shop);
            string current = TodaysType(shop, shopKey, out int rerolls);
            // With fewer than two open types there is nothing different to switch to, so nothing
            // is charged.
            if (shelf.Count < 2) { player.Message(MessageHud.MessageType.Center, "Nothing else to show yet."); return false; }
            int price = DataStore.Vendors.RerollPrice(rerolls);
            Inventory inv = player.GetInventory();
            string coin = store.m_coinPrefab.m_itemData.m_shared.m_name;
            if (inv.CountItems(coin) < price) { player.Message(MessageHud.MessageType.Center, "Rerolling costs " + Coins.Exact(price) + " coins."); return false; }
            // Removing the current type guarantees the reroll lands on a different one.
            shelf.Remove(current);
            string pick = shelf[UnityEngine.Random.Range(0, shelf.Count)];
            // Coins are taken only after the affordability check and the choice of the new type.
            inv.RemoveItem(coin, price);
            var state = ReadState();
            // Saves the new type with the reroll count raised by one, which drives the next reroll
            // price.
            state[shopKey] = new KeyValuePair<string, int>(pick, rerolls + 1);
            WriteState(state);
            store.m_buyEffects.Create(store.transform.position, Quaternion.identity);
            Plugin.Debug(string.Format("[Shop] Rerolled {0}: {1} -> {2} for {3} coins.", shopKey, current, pick, price));
            // The new type changes the cache key anyway, but Refresh makes the next read rebuild
            // regardless.
            Refresh();
            return true;
        }

        public static bool IsSoldOut(Trader.TradeItem ti) => ti != null && Offers.TryGetValue(ti, out var o) && o.SoldOut;

        private static void Buy(StoreGui store, Trader.TradeItem ti, Offer o)
        {
            Player player = Player.m_localPlayer;
            ShopDef shop = ShopOf(store.m_trader, out string shopKey);
            if (player == null || shop == null) return;
            // Only the mystery offer can be sold out; the message shows the same countdown format
            // as its tooltip.
            if (o.SoldOut) { TimeSpan w = MysteryWait(shopKey); player.Message(MessageHud.MessageType.Center, string.Format("Sold out. Back in {0}h {1:00}m.", (int)w.TotalHours, w.Minutes)); return; }

            Inventory inv = player.GetInventory();
            string coin = store.m_coinPrefab.m_itemData.m_shared.m_name;
            // Charges the price stored on the entry when the shelf was built, not a fresh Price.
            int price = ti.m_price;
            if (inv.CountItems(coin) < price) { player.Message(MessageHud.MessageType.Center, "Not enough coins."); return; }
            // Check before paying: AddItem quietly drops on a full bag, which would take the coins and leave nothing.
            if (!inv.HaveEmptySlot()) { player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inventory_full")); return; }

            // Rolling happens only after coins and space are confirmed; a failed roll costs
            // nothing.
            LootRoller.Result r = Roll(o, shop, shopKey);
            if (r == null) { player.Message(MessageHud.MessageType.Center, "The vendor has nothing like that right now."); return; }

            ItemDrop.ItemData bought = inv.AddItem(r.Prefab.name, 1, 1, 0, 0L, "");
            if (bought == null) { player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inventory_full")); return; }
            bought.SetMagic(r.Magic);   // before Changed so the inventory shows the rolled item
            inv.Changed();
            inv.RemoveItem(coin, price);   // paid only once the item is in the bag

            // Special purchases are recorded by index for today, and mystery purchases start this
            // shop's 24-hour cooldown.
            if (o.Kind == Kind.Special)
            {
                string idx = o.SpecialIndex.ToString(CultureInfo.InvariantCulture);
                MarkBought(shopKey, idx);
            }
            if (o.Kind == Kind.Mystery) MarkMystery(shopKey);

            store.m_trader.OnBought(ti);
            store.m_buyEffects.Create(store.transform.position, Quaternion.identity);
            player.ShowPickupMessage(bought, 1);
            Plugin.Debug(string.Format("[Shop] Bought {0} {1} {2}", o.Kind, Tiers.GetLabel(r.Magic.Tier),
                r.Prefab.name)
                + (r.Magic.IsUnique ? " (" + r.Magic.UniqueId + ")" : "") + string.Format(" for {0} coins.", price));
            // Marking a purchase changes the cache key; FillList then redraws the store from the
            // rebuilt shelf.
            Refresh();
            store.FillList();
        }

        // -------- patches --------

        [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
        private static class Patch_Available
        {
            /// <summary>
            /// Leaves a null vanilla list alone.
            /// </summary>
            private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
            {
                if (__result == null) return;
                // On the quests tab a shop vendor shows only quest board entries instead of goods.
                if (Tabs.Current == Tabs.Tab.Quests && ShopOf(__instance, out _) != null)
                {
                    __result = QuestBoard.Entries(__instance);
                    return;
                }
                List<Trader.TradeItem> ours = Entries(__instance);
                if (ours == null || ours.Count == 0) return;
                // Built offers go first, then the trader's normal goods.
                var all = new List<Trader.TradeItem>(ours);
                all.AddRange(__result);
                __result = all;
            }
        }

        [HarmonyPatch(typeof(StoreGui), "CanAfford")]
        private static class Patch_CanAfford
        {
            private static void Postfix(Trader.TradeItem item, ref bool __result)
            {
                // Only turns an affordable result false for a sold-out offer; it never makes
                // something affordable.
                if (__result && IsSoldOut(item)) __result = false;
            }
        }

        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        private static class Patch_Buy
        {
            private static bool Prefix(StoreGui __instance)
            {
                Trader.TradeItem ti = __instance.m_selectedItem;
                // Entries that are not built offers fall through to the normal buy; built ones
                // skip it entirely.
                if (ti == null || !Offers.TryGetValue(ti, out Offer o)) return true;
                Buy(__instance, ti, o);
                return false;
            }
        }

        [HarmonyPatch(typeof(StoreGui), "Show")]
        private static class Patch_Show
        {
            /// <summary>
            /// Opening the store always rebuilds, so the shelf reflects the current day, step and
            /// cooldown.
            /// </summary>
            private static void Prefix() { Refresh(); }
        }
    }
}
