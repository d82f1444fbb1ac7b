/*
 * Registers the mod's developer console commands by patching the game's terminal setup, so that
 * each command exists once the terminal initialises. Five commands (lla-drop, lla-tier,
 * lla-unique, lla-affix) go through Register, which takes an optional leading repeat count, runs
 * the body that many times and prints one tally afterwards. The rest are plain console commands
 * that parse their own words. Shared static state (_quiet, _lastMessage, _spawned, Tally) is reset
 * by Register before each run and updated by Say and SpawnOne while the run lasts. Creature, affix
 * and unique names are matched through Normalize, so case, spaces and punctuation don't matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Effects;
using LegendaryLoot.Enemies;
using LegendaryLoot.Events;
using LegendaryLoot.Loot;
using Random = UnityEngine.Random;

namespace LegendaryLoot
{
    /// <summary>
    /// Harmony runs Postfix after Terminal.InitTerminal, which is when the game's own commands are
    /// built; the commands below are created at that point.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    public static class Commands
    {
        /// <summary>
        /// Upper limit for Register's repeat count, and the number of simulated kills in
        /// lla-kill100.
        /// </summary>
        const int MaxCount = 100;
        /// <summary>
        /// Items spawned per tier during the current Register run, filled by SpawnOne and printed
        /// in the summary; cleared at the start of each run.
        /// </summary>
        static readonly Dictionary<Tier, int> Tally = new Dictionary<Tier, int>();
        /// <summary>
        /// True while Register repeats a body more than once: Say then stores messages without
        /// printing them, and SpawnOne scatters the drops.
        /// </summary>
        static bool _quiet;
        /// <summary>
        /// Last message passed to Say in the current run, shown alone if a repeated run spawned
        /// nothing.
        /// </summary>
        static string _lastMessage;
        static int _spawned;

        /// <summary>
        /// Each Register call and each new Terminal.ConsoleCommand adds one command; the trailing
        /// true on most of them is the game's cheat flag for that command.
        /// </summary>
        static void Postfix()
        {
            // Register has already removed any leading count, so args[1] is the first real
            // argument here.
            Register("lla-drop", "[biome|boss] [stars] - Legendary Loot: roll a guaranteed drop here", (args, t) =>
            {
                var player = Player.m_localPlayer;
                if (player == null) return;

                // "boss" moves the biome and stars one slot to the right: "lla-drop boss meadows
                // 3" gives bi = 2, biome from args[2] and stars 3 from args[3].
                var boss = args.Length > 1 && args[1].Equals("boss", StringComparison.OrdinalIgnoreCase);
                var bi = boss ? 2 : 1;
                // With no argument at that slot, or a word that isn't a known biome, the biome of
                // the player's position is used.
                var biome = ParseBiome(args, bi, player.transform.position);
                // A stars value that is missing or not a number gives 0; numbers outside 0..5 are
                // clamped, so 9 becomes 5.
                var stars = args.Length > bi + 1 && int.TryParse(args[bi + 1], out var n) ? Mathf.Clamp(n, 0, 5) : 0;

                // Guaranteed asks the roller for a drop on every call; unique-find chance comes
                // from the player's Luck stat.
                var result = LootRoller.Roll(new LootRoller.Context
                {
                    BiomeStep = biome,
                    Stars = stars,
                    Boss = boss,
                    Guaranteed = true,
                    UniqueFind = PlayerStats.Get(player, "Luck"),
                    Source = "lla-drop"
                });
                if (result == null) { Say(t, "Nothing fit (check the log)."); return; }

                SpawnOne(result, player);
                Say(t, $"Dropped {Tiers.GetLabel(result.Magic.Tier)} {result.Prefab.name} ({DataStore.Loot.BiomeAt(biome)}, {stars} stars).");
            });

            // In repeat mode, "lla-tier 10 Rare" spawns ten Rare items, because Register takes the
            // first number as the count.
            Register("lla-tier", "<Uncommon|Magic|Rare|Epic|Legendary|Unique> [biome] - Legendary Loot: spawn an item of a tier", (args, t) =>
            {
                var player = Player.m_localPlayer;
                // Enum.TryParse is case-insensitive here, so "rare" works; Tier.None is refused
                // because it names no tier.
                if (player == null || args.Length < 2 || !Enum.TryParse(args[1], true, out Tier tier) || tier == Tier.None)
                {
                    Say(t, "Usage: lla-tier <Uncommon|Magic|Rare|Epic|Legendary|Unique> [biome]");
                    return;
                }
                var biome = ParseBiome(args, 2, player.transform.position);

                // Up to 50 random tries: each picks ranged or melee by coin flip, then a random
                // item from that pool, and moves on to the next try if the item can't take the
                // tier.
                for (var attempt = 0; attempt < 50; attempt++)
                {
                    var ranged = Random.value < 0.5f;
                    var pool = ItemPool.Get(biome, ranged);
                    if (pool == null || pool.Count == 0) continue;
                    var pick = pool[Random.Range(0, pool.Count)];

                    // A bare ItemData holding only the shared data is enough for the affix roller
                    // to judge the item type.
                    var data = new ItemDrop.ItemData { m_shared = pick.Shared };
                    // For Unique, a Unique that fits this item and biome must be found first; if
                    // none fits, the try is spent and another item is drawn.
                    var forced = tier == Tier.Unique ? AffixRoller.PickUnique(pick.Shared, biome) : null;
                    if (tier == Tier.Unique && forced == null) continue;

                    var magic = AffixRoller.Roll(data, tier, forced);
                    if (magic == null) continue;
                    SpawnOne(new LootRoller.Result { Prefab = pick.Prefab, Magic = magic }, player);
                    Say(t, "Spawned " + Tiers.GetLabel(tier) + " " + pick.Prefab.name + ".");
                    return;
                }
                // Reached only after all 50 tries fail, so the hint is kept for the Unique case.
                Say(t, tier == Tier.Unique
                    ? "No Unique fits here. Turn on 'Unfinished Uniques (testing)' in the config to test Uniques before their powers are coded."
                    : "Couldn't find an item that fits.");
            });

            Register("lla-unique", "<UniqueId> [item] - Legendary Loot: spawn a specific Unique on a random item it fits (or one whose name contains [item])", (args, t) =>
            {
                var player = Player.m_localPlayer;
                UniqueDef def = null;
                // def is assigned inside the condition, so later code can rely on it being
                // non-null once this check passes.
                if (player == null || args.Length < 2 || (def = FindUnique(args[1])) == null)
                {
                    Say(t, $"Usage: lla-unique <UniqueId> [item], e.g. lla-unique jarlslayer, or lla-unique thunderstroke spear. " +
                           $"IDs are the names without spaces or punctuation; capitals don't matter.");
                    return;
                }
                var itemFilter = args.Length >= 3 ? args[2] : null;
                // MinBiome empty or "Any" means no floor; a negative BiomeStep result is raised to
                // 0 so it also filters nothing.
                var minBiome = string.IsNullOrEmpty(def.MinBiome) || def.MinBiome == "Any" ? 0 : Mathf.Max(0, DataStore.Loot.BiomeStep(def.MinBiome));
                const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

                // Builds the full list of items this Unique could sit on before rolling, rather
                // than drawing at random as lla-tier does.
                var candidates = new List<ItemPool.Entry>();
                var seen = new HashSet<string>();
                // Biomes are walked from the last step down, so when the same prefab appears in
                // several pools, seen keeps its highest-biome entry and drops the later copies.
                for (var b = DataStore.Loot.BiomeOrder.Count - 1; b >= 0; b--)
                    foreach (var ranged in new[] { true, false })
                    {
                        var pool = ItemPool.Get(b, ranged);
                        if (pool == null) continue;
                        foreach (var e in pool)
                        {
                            // HashSet.Add returns false for a name already recorded, which skips
                            // duplicates.
                            if (!seen.Add(e.Prefab.name)) continue;
                            // The item must match the Unique's allowed categories and skills, pass
                            // its own item check and come from at least the minimum biome.
                            if (!AffixRoller.Fits(def.AllowedOn, def.AllowedSkills, def.RequiredSkills, e.Category,
                                    ItemClassifier.SkillName(e.Shared.m_skillType)) || !def.AllowsItem(e.Shared) || e.BiomeStep < minBiome) continue;
                            // The optional filter matches either the prefab name or the localised
                            // display name, ignoring case; for example "spear" can match by either
                            // one.
                            if (itemFilter != null &&
                                e.Prefab.name.IndexOf(itemFilter, IgnoreCase) < 0 &&
                                Localization.instance.Localize(e.Shared.m_name).IndexOf(itemFilter, IgnoreCase) < 0) continue;
                            candidates.Add(e);
                        }
                    }

                // Draws candidates at random without putting them back, so each item is tried at
                // most once before the command gives up.
                while (candidates.Count > 0)
                {
                    var r = Random.Range(0, candidates.Count);
                    var pick = candidates[r];
                    candidates.RemoveAt(r);
                    // The Unique def is passed as the forced power, so the roll gives this Unique
                    // or null.
                    var magic = AffixRoller.Roll(new ItemDrop.ItemData { m_shared = pick.Shared }, Tier.Unique, def);
                    if (magic == null) continue;
                    SpawnOne(new LootRoller.Result { Prefab = pick.Prefab, Magic = magic }, player);
                    // The power counts as coded when code registers the ID or powers.yml gives it a
                    // power; the testing switch alone does not.
                    var coded = UniqueEffects.IsRegistered(def.Id) || Powers.PowerStore.HasUnique(def.Id);
                    Say(t, $"Spawned {def.Name} on {pick.Prefab.name}." + (coded ? "" : " Its power isn't coded yet, so it does nothing."));
                    return;
                }
                Say(t, itemFilter != null ? $"No item matching '{itemFilter}' fits {def.Name}." : $"No item in the loot pool fits {def.Name}.");
            });

            Register("lla-affix", "<affix> [tier] - Legendary Loot: spawn an item that has this affix (default tier Legendary)", (args, t) =>
            {
                var player = Player.m_localPlayer;
                // FindAffix accepts the affix ID or its display name; fewer than two words leaves
                // def null and shows the usage text.
                AffixDef def = args.Length >= 2 ? FindAffix(args[1]) : null;
                if (player == null || def == null)
                {
                    Say(t, "Usage: lla-affix <affix> [tier], e.g. lla-affix echo or lla-affix explosivearrows rare. " +
                           "Use the affix ID or its name; capitals, spaces and punctuation don't matter.");
                    return;
                }
                var tier = Tier.Legendary;
                // The out variable is written only when a third word is given; without one the
                // tier stays Legendary. Unique is refused because it comes from Unique defs, not
                // affixes.
                if (args.Length >= 3 && (!Enum.TryParse(args[2], true, out tier) || tier == Tier.None || tier == Tier.Unique))
                {
                    Say(t, "Tier must be Uncommon, Magic, Rare, Epic or Legendary.");
                    return;
                }
                // A null range means the affix has no value band for this tier and so can't roll
                // there.
                if (def.RangeFor(tier) == null)
                {
                    Say(t, $"{def.Id} can't roll at {tier}.");
                    return;
                }

                // Any pool item the affix can roll on, any biome.
                for (var b = DataStore.Loot.BiomeOrder.Count - 1; b >= 0; b--)
                    foreach (var ranged in new[] { true, false })
                    {
                        var pool = ItemPool.Get(b, ranged);
                        if (pool == null) continue;
                        foreach (var e in pool)
                        {
                            // Only the affix's category and skill rules are checked here; the
                            // first matching item, searching from the highest biome down, is the
                            // one spawned.
                            if (!AffixRoller.Fits(def.AllowedOn, def.AllowedSkills, def.RequiredSkills, e.Category,
                                    ItemClassifier.SkillName(e.Shared.m_skillType))) continue;

                            // If the normal roll gives nothing, an empty MagicItem of the chosen
                            // tier is used, so the affix can still be added below.
                            var magic = AffixRoller.Roll(new ItemDrop.ItemData { m_shared = e.Shared }, tier, null) ?? new MagicItem { Tier = tier };
                            // When the roll didn't already give this affix, it replaces the last
                            // rolled affix, keeping the affix count the tier rolled; an empty list
                            // just gets it appended.
                            if (!magic.Affixes.Exists(a => string.Equals(a.Id, def.Id, StringComparison.OrdinalIgnoreCase)))
                            {
                                var extra = new RolledAffix(def.Id, AffixRoller.RollValue(def, tier));
                                if (magic.Affixes.Count > 0) magic.Affixes[magic.Affixes.Count - 1] = extra;
                                else magic.Affixes.Add(extra);
                            }
                            SpawnOne(new LootRoller.Result { Prefab = e.Prefab, Magic = magic }, player);
                            var coded = AffixEffects.IsImplemented(def.Id);
                            Say(t, $"Spawned {Tiers.GetLabel(tier)} {e.Prefab.name} with {def.Id}." +
                                   (coded ? "" : " That affix isn't coded yet, so it does nothing."));
                            return;
                        }
                    }
                Say(t, $"No item in the loot pool can carry {def.Id}.");
            });

            // Not wrapped by Register, so there is no leading repeat count; the count is the
            // second number.
            new Terminal.ConsoleCommand("lla-enemy", "<stars> [count] [random affixes] <creature> [affix...] - Legendary Loot: spawn enemies, e.g. lla-enemy 4 3 greydwarf fire-infused " +
                                          "(three 4-star Fire-infused Greydwarfs) or lla-enemy 4 3 2 greydwarf (three with 2 random affixes)", args =>
            {
                var t = args.Context;
                var player = Player.m_localPlayer;
                if (player == null) return;
                var numbers = new List<int>();
                var names = new List<string>();
                // Words are split by type: numbers in order are stars, count and random affix
                // count; every other word is an affix or the creature name.
                for (var i = 1; i < args.Args.Length; i++)
                    if (int.TryParse(args.Args[i], out var n)) numbers.Add(n); else names.Add(args.Args[i]);

                GameObject prefab = null;
                var forced = new List<string>();
                foreach (var raw in names)
                {
                    // Infusions are tried before other effects, so a word matching both is taken
                    // as an infusion.
                    var match = FindKey(DataStore.Enemies.Infusions.Keys, raw)
                        ?? FindKey(DataStore.Enemies.Effects.Keys, raw);
                    if (match != null) { forced.Add(match); continue; }
                    // Only the first word that isn't an affix is looked up as a creature; once one
                    // is found, later unknown words are passed over without a search.
                    if (prefab == null)
                        foreach (var p in ZNetScene.instance.m_prefabs)
                            if (p != null && p.GetComponent<Character>() != null && Normalize(p.name) == Normalize(raw)) { prefab = p; break; }
                    if (prefab == null) { t.AddString("'" + raw + "' isn't a creature or an enemy affix."); return; }
                }
                if (prefab == null || numbers.Count == 0)
                {
                    t.AddString("Usage: lla-enemy <stars> [count] [random affixes] <creature> [affix...], e.g. lla-enemy 4 3 greydwarf fire-infused, or lla-enemy 4 3 2 greydwarf");
                    return;
                }
                // Stars 0..10, count 1..30 and random affixes 0..6; for example "4 3 2" gives
                // three 4-star creatures with two random affixes each.
                var stars = Mathf.Clamp(numbers[0], 0, 10);
                var amount = numbers.Count > 1 ? Mathf.Clamp(numbers[1], 1, 30) : 1;
                var rolled = numbers.Count > 2 ? Mathf.Clamp(numbers[2], 0, 6) : 0;

                var groups = new List<string>();
                for (var i = 0; i < amount; i++)
                {
                    // Each creature starts from the forced affixes and rolls its own random ones,
                    // so a group can differ.
                    var picks = new List<string>(forced);
                    var pool = new List<string>(DataStore.Enemies.Effects.Keys);
                    // Infusions join the random pool only if no forced affix is an infusion, and
                    // choosing one infusion removes the rest, so each creature carries at most one
                    // infusion.
                    if (!picks.Exists(DataStore.Enemies.Infusions.ContainsKey)) pool.AddRange(DataStore.Enemies.Infusions.Keys);
                    // Removing affixes already picked means a random roll never repeats a forced
                    // affix.
                    pool.RemoveAll(picks.Contains);
                    // Stops early when the pool runs out, so asking for 6 may give fewer.
                    for (var r = 0; r < rolled && pool.Count > 0; r++)
                    {
                        var key = pool[Random.Range(0, pool.Count)];
                        picks.Add(key);
                        pool.Remove(key);
                        if (DataStore.Enemies.Infusions.ContainsKey(key))
                            pool.RemoveAll(k => DataStore.Enemies.Infusions.ContainsKey(k));
                    }
                    // Spaces the creatures evenly on a 2 m circle around a point 5 m ahead, 1 m
                    // up: three creatures sit at 0, 120 and 240 degrees, and a single one sits on
                    // the point.
                    var angle = i * Mathf.PI * 2f / amount;
                    var at = player.transform.position + player.transform.forward * 5f +
                             new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (amount > 1 ? 2f : 0f) + Vector3.up;
                    var character = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
                    // Game level is stars + 1, as level 1 is a creature with no stars; the same
                    // value goes into LLA_Stars.
                    character.SetLevel(stars + 1);
                    var zdo = character.m_nview.GetZDO();
                    zdo.Set("LLA_Stars", stars + 1);
                    // Affix keys are stored comma-joined in the creature's network data; an empty
                    // string means no affixes.
                    zdo.Set("LLA_Aff", string.Join(",", picks));
                    groups.Add(picks.Count > 0 ? string.Join(" ", picks) : "plain");
                }
                t.AddString(string.Format("Spawned {0} {1}-star {2}: {3}.", amount, stars, prefab.name, string.Join("; ", groups)));
            }, true);

            new Terminal.ConsoleCommand("lla-uniqueenemy", "<creature> [stars] [boss affix] [affix] | timer [seconds] - Legendary Loot: spawn a unique enemy, e.g. lla-uniqueenemy greydwarf 2 twin quick; lla-uniqueenemy timer shows or sets the overworld timer", args =>
            {
                var t = args.Context;
                var player = Player.m_localPlayer;
                if (player == null) return;

                // "timer" as the first word switches to showing, or with a number setting, the
                // overworld unique-enemy timer instead of spawning.
                if (args.Args.Length > 1 && args.Args[1].Equals("timer", StringComparison.OrdinalIgnoreCase))
                {
                    // Parsed with the invariant culture so "1.5" reads as one and a half whatever
                    // the system's number format.
                    if (args.Args.Length > 2 && float.TryParse(args.Args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                        UniqueEnemies.SetTimer(seconds);
                    t.AddString(UniqueEnemies.Ready ? "Unique enemy ready: the next creature that spawns naturally within range becomes one."
                        : $"Next unique enemy in {UniqueEnemies.MinutesLeft:0.0} minutes outside bases and dungeons" + (UniqueEnemies.Paused(player) ? " (paused here)." : "."));
                    return;
                }

                GameObject prefab = null;
                // -1 marks stars as not given; a number word sets it (clamped 0..10) and a later
                // number replaces an earlier one.
                var stars = -1;
                string boss = null, affix = null;
                for (var i = 1; i < args.Args.Length; i++)
                {
                    var raw = args.Args[i];
                    if (int.TryParse(raw, out var n)) { stars = Mathf.Clamp(n, 0, 10); continue; }
                    // Boss affixes are checked before normal affixes, and only one of each is
                    // kept: a later match replaces an earlier one.
                    var bossMatch = FindKey(DataStore.Enemies.BossAffixes.Keys, raw);
                    if (bossMatch != null) { boss = bossMatch; continue; }
                    var match = FindKey(DataStore.Enemies.Infusions.Keys, raw)
                        ?? FindKey(DataStore.Enemies.Effects.Keys, raw);
                    if (match != null) { affix = match; continue; }
                    if (prefab == null)
                        foreach (var p in ZNetScene.instance.m_prefabs)
                            if (p != null && p.GetComponent<Character>() != null && Normalize(p.name) == Normalize(raw)) { prefab = p; break; }
                    if (prefab == null) { t.AddString("'" + raw + "' isn't a creature or an enemy affix."); return; }
                }
                if (prefab == null) { t.AddString("Usage: lla-uniqueenemy <creature> [stars] [boss affix] [affix], e.g. lla-uniqueenemy greydwarf 2 twin quick; or lla-uniqueenemy timer [seconds]"); return; }

                t.AddString(UniqueEnemies.DebugSpawn(prefab, stars, boss, affix));
            }, true);

            new Terminal.ConsoleCommand("lla-boss", "<boss> [stars] [affix...] - Legendary Loot: spawn a boss with stars and affixes, e.g. lla-boss eikthyr 2 twin quick fire-infused " +
                                                    "(no stars or affixes: it rolls like a natural one)", args =>
            {
                var t = args.Context;
                var player = Player.m_localPlayer;
                if (player == null) return;
                GameObject prefab = null;
                // -1 means no stars were given; together with no affixes this leaves the boss to
                // roll as a natural spawn.
                var stars = -1;
                var affixes = new List<string>();
                for (var i = 1; i < args.Args.Length; i++)
                {
                    var raw = args.Args[i];
                    // Bosses take 0..5 stars here, unlike the 0..10 of the other enemy commands.
                    if (int.TryParse(raw, out var n)) { stars = Mathf.Clamp(n, 0, 5); continue; }
                    // All three affix tables are searched, in order infusion, effect, boss affix;
                    // each match is added, so several affixes can be given.
                    var match = FindKey(DataStore.Enemies.Infusions.Keys, raw)
                        ?? FindKey(DataStore.Enemies.Effects.Keys, raw)
                        ?? FindKey(DataStore.Enemies.BossAffixes.Keys, raw);
                    if (match != null) { affixes.Add(match); continue; }
                    if (prefab == null)
                        foreach (var p in ZNetScene.instance.m_prefabs)
                        {
                            // The creature search accepts only prefabs whose Character is flagged
                            // as a boss.
                            var c = p != null ? p.GetComponent<Character>() : null;
                            if (c != null && c.m_boss && Normalize(p.name) == Normalize(raw)) { prefab = p; break; }
                        }
                    if (prefab == null) { t.AddString("'" + raw + "' isn't a boss or an enemy affix (bosses: Eikthyr, gd_king, Bonemass, Dragon, GoblinKing, SeekerQueen, Fader)."); return; }
                }
                if (prefab == null) { t.AddString("Usage: lla-boss <boss> [stars] [affix...], e.g. lla-boss eikthyr 2 twin quick fire-infused"); return; }

                // Spawns 12 m ahead, further than lla-enemy's 5 m, leaving room for a larger body.
                var at = player.transform.position + player.transform.forward * 12f + Vector3.up;
                var boss = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
                // Returns before writing any network data, so the spawned boss is left to its
                // natural rolls.
                if (stars < 0 && affixes.Count == 0) { t.AddString("Spawned " + prefab.name + " (rolled like a natural one)."); return; }
                var zdo = boss.m_nview.GetZDO();
                // Stars not given but affixes given stores level 1, a 0-star boss.
                zdo.Set("LLA_Stars", Mathf.Max(0, stars) + 1);
                zdo.Set("LLA_Aff", string.Join(",", affixes));
                zdo.Set("LLA_Boss", true);
                // Called after the ZDO values are set, so the health scaling can use the stars and
                // affixes just written.
                BossScaling.ApplyHealth(boss);
                t.AddString(string.Format("Spawned a {0}-star {1}: {2}.", Mathf.Max(0, stars), prefab.name,
                    affixes.Count > 0 ? string.Join(" ", affixes) : "no affixes"));
            }, true);

            new Terminal.ConsoleCommand("lla-locations", "[text] - Legendary Loot: list this world's location names (dungeons, camps...) containing the text", args =>
            {
                // With no text the empty filter is passed to the location list.
                var filter = args.Args.Length > 1 ? args.Args[1] : "";
                var list = Vendors.QuestBoard.ListLocations(filter);
                // The list goes to the console in 900-character pieces, while the log gets it
                // whole.
                foreach (var chunk in Chunks(list, 900)) args.Context.AddString(chunk);
                Plugin.Log.LogInfo("lla-locations " + filter + ": " + list);
            }, true);

            new Terminal.ConsoleCommand("lla-delve", "- Legendary Loot: inside a dungeon, place a delve chest at the deepest spot and say what it found", args =>
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                if (!player.InInterior()) { args.Context.AddString("Go inside a dungeon first."); return; }
                // On success, the placed chest is marked with a Legendary light shaft so it can be
                // found; the message is printed either way.
                var ok = Vendors.QuestBoard.PlaceChest(player, "TreasureChest_forestcrypt", "test", out var chest, out var msg);
                if (ok) LightShaft.Mark(chest, Tier.Legendary);
                args.Context.AddString((ok ? "Placed: " : "Failed: ") + msg);
                Plugin.Log.LogInfo("lla-delve: " + msg);
            }, true);

            new Terminal.ConsoleCommand("lla-event", "[Horde|Champion|Ambush|Shrine|Defend|Boss] - Legendary Loot: list world events, or place one 30 m ahead (host or single player)", args =>
            {
                // With no argument it lists the events; otherwise the word is handed on as the
                // event to place.
                if (args.Args.Length < 2) { args.Context.AddString(WorldEvents.DebugList()); return; }
                args.Context.AddString(WorldEvents.DebugSpawn(args.Args[1]));
            }, true);

            new Terminal.ConsoleCommand("lla-hunted", "[apex|normal] - Legendary Loot: start a Hunted event on you now", args =>
            {
                args.Context.AddString(Hunted.Debug(args.Args.Length > 1 ? args.Args[1] : null));
            }, true);

            new Terminal.ConsoleCommand("lla-chestpings", "[clear] - Legendary Loot: list (or clear) your reward chest map pings", args =>
            {
                // The argument is lower-cased first, so "Clear" behaves like "clear".
                args.Context.AddString(ChestPings.Debug(args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : null));
            });

            // Runs its own loop of MaxCount rolls rather than going through Register.
            new Terminal.ConsoleCommand("lla-kill100", "[biome] [stars] - Legendary Loot: simulate 100 kills and count the drops", args =>
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                var biome = ParseBiome(args.Args, 1, player.transform.position);
                var stars = args.Args.Length > 2 && int.TryParse(args.Args[2], out var n) ? Mathf.Clamp(n, 0, 5) : 0;

                // Indexed by the integer value of each drop's Tier; the summary reads slots 1 to 6
                // as the six colours and leaves slot 0 out.
                var counts = new int[7];
                var drops = 0;
                for (var i = 0; i < MaxCount; i++)
                {
                    // Without Guaranteed, a null result counts as a kill that dropped nothing.
                    var r = LootRoller.Roll(new LootRoller.Context { BiomeStep = biome, Stars = stars, Source = "kill100" });
                    if (r == null) continue;
                    drops++;
                    counts[(int)r.Magic.Tier]++;
                }

                args.Context.AddString(
                    $"{DataStore.Loot.BiomeAt(biome)}, {stars} stars: {drops} drops from 100 kills. " +
                    $"Green {counts[1]}, Blue {counts[2]}, Yellow {counts[3]}, Purple {counts[4]}, Orange {counts[5]}, Unique {counts[6]}");
            }, true);
        }

        /// <summary>
        /// Looks up by normalised ID first, and only if no ID matches, by normalised display name
        /// with the "+X%", "X%" and "+X" placeholders removed, so "+X% Fire Damage" answers to
        /// "firedamage".
        /// </summary>
        static AffixDef FindAffix(string text)
        {
            var wanted = Normalize(text);
            // Text that normalises to nothing matches no affix, instead of matching a def whose ID
            // or name also normalises to nothing.
            if (wanted.Length == 0) return null;
            foreach (var def in DataStore.Affixes)
                if (Normalize(def.Id) == wanted) return def;
            foreach (var def in DataStore.Affixes)
                if (Normalize((def.Name ?? "").Replace("+X%", "").Replace("X%", "").Replace("+X", "")) == wanted) return def;
            return null;
        }

        /// <summary>
        /// Matches the normalised dictionary key or the Unique's display name; the first pair that
        /// matches in dictionary order is returned.
        /// </summary>
        static UniqueDef FindUnique(string text)
        {
            var wanted = Normalize(text);
            foreach (var pair in DataStore.UniqueById)
                if (Normalize(pair.Key) == wanted || Normalize(pair.Value.Name) == wanted) return pair.Value;
            return null;
        }

        /// <summary>
        /// Returns the original, un-normalised key so it can be used in later lookups; if several
        /// keys normalise the same, the last one seen wins. Null means no match.
        /// </summary>
        static string FindKey(IEnumerable<string> keys, string raw)
        {
            string match = null;
            foreach (var k in keys)
                if (Normalize(k) == Normalize(raw)) match = k;
            return match;
        }

        /// <summary>
        /// Splits text into pieces of at most size characters; "abcde" with size 2 gives "ab",
        /// "cd", "e", and empty text gives none.
        /// </summary>
        static IEnumerable<string> Chunks(string text, int size)
        {
            for (var start = 0; start < text.Length; start += size)
                yield return text.Substring(start, Math.Min(size, text.Length - start));
        }

        /// <summary>
        /// Keeps letters and digits only, lower-cased: "Fire-infused" and "fire infused" both
        /// become "fireinfused". Null or empty gives "".
        /// </summary>
        static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var letters = new StringBuilder();
            foreach (var c in s) if (char.IsLetterOrDigit(c)) letters.Append(char.ToLowerInvariant(c));
            return letters.ToString();
        }

        /// <summary>
        /// Wraps a command body so that "name N ..." runs it N times (at most MaxCount); the count
        /// word is removed, so the body still sees its own first argument at index 1.
        /// </summary>
        static void Register(string name, string description, Action<string[], Terminal> body)
        {
            new Terminal.ConsoleCommand(name, "[count] " + description, args =>
            {
                var bodyArgs = args.Args;
                var count = 1;
                // Only a positive whole number in the first slot counts as a repeat count;
                // otherwise the body runs once with the arguments unchanged.
                if (bodyArgs.Length > 1 && int.TryParse(bodyArgs[1], out var repeat) && repeat > 0)
                {
                    count = Mathf.Min(repeat, MaxCount);
                    var rest = new List<string>(bodyArgs);
                    rest.RemoveAt(1);
                    bodyArgs = rest.ToArray();
                }

                // Repeat state is reset before every run, since the fields are static and shared
                // by all Register commands.
                _quiet = count > 1;
                _lastMessage = null;
                _spawned = 0;
                Tally.Clear();
                // The finally restores normal printing even if a body throws, so later commands
                // are not left silent.
                try { for (var i = 0; i < count; i++) body(bodyArgs, args.Context); }
                finally { _quiet = false; }

                // A single run has already printed through Say, so no summary is added.
                if (count <= 1) return;
                if (_spawned == 0) { args.Context.AddString(_lastMessage ?? "Nothing spawned."); return; }

                var parts = new List<string>();
                // Dictionary order decides the order of tiers in the summary, for example "Spawned
                // 8 of 10: 5 Magic, 3 Rare."
                foreach (var pair in Tally) parts.Add($"{pair.Value} {Tiers.GetLabel(pair.Key)}");
                args.Context.AddString($"Spawned {_spawned} of {count}: {string.Join(", ", parts)}.");
            }, true);
        }

        /// <summary>
        /// Every message is stored so that a silent repeated run can still report the last reason
        /// nothing spawned.
        /// </summary>
        static void Say(Terminal t, string message)
        {
            _lastMessage = message;
            if (!_quiet) t.AddString(message);
        }

        /// <summary>
        /// Drops the item 2.5 m in front of the player and 1 m up; in repeat mode each drop is
        /// shifted up to 2 m sideways so a batch doesn't land in one spot.
        /// </summary>
        static void SpawnOne(LootRoller.Result r, Player p)
        {
            var spread = _quiet ? UnityEngine.Random.insideUnitCircle * 2f : Vector2.zero;
            var at = p.transform.position + p.transform.forward * 2.5f + new Vector3(spread.x, 1f, spread.y);
            DropPatches.Spawn(r, at, p);
            _spawned++;
            // TryGetValue leaves c at 0 for a tier not yet counted, so the first item of a tier
            // stores 1.
            Tally.TryGetValue(r.Magic.Tier, out var c);
            Tally[r.Magic.Tier] = c + 1;
        }

        /// <summary>
        /// A negative BiomeStep is treated as an unknown name, which falls back to the biome at the
        /// given position.
        /// </summary>
        static int ParseBiome(string[] args, int index, Vector3 position)
        {
            if (args.Length > index)
            {
                var step = DataStore.Loot.BiomeStep(args[index]);
                if (step >= 0) return step;
            }
            return DropPatches.GetCreatureBiomeStep("", position);
        }
    }
}
