using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using LegendaryLoot.Core;
using LegendaryLoot.Powers;
using ServerSync;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace LegendaryLoot.Data
{
    // All tuning lives in YAML files in the config folder. Edit the file, save, and the change takes
    // effect without a restart. The files are synced from the server, so every player on the server
    // uses the server's copy.
    public static class DataStore
    {
        /// <summary>
        /// All data files and the .defaults stamp sit directly in this folder, because the watcher
        /// does not look into subfolders.
        /// </summary>
        public static readonly string Folder = Path.Combine(Paths.ConfigPath, "LegendaryLootARPG");

        public static List<AffixDef> Affixes = new List<AffixDef>();
        public static List<UniqueDef> Uniques = new List<UniqueDef>();
        public static LootTables Loot = new LootTables();
        public static VendorTables Vendors = new VendorTables();
        public static QuestFile Quests = new QuestFile();
        public static EventFile Events = new EventFile();
        public static EnemyFile Enemies = new EnemyFile();
        /// <summary>
        /// Lookups ignore case, so an id written in any case still resolves.
        /// </summary>
        public static readonly Dictionary<string, AffixDef> AffixById =
            new Dictionary<string, AffixDef>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, UniqueDef> UniqueById =
            new Dictionary<string, UniqueDef>(StringComparer.OrdinalIgnoreCase);

        private static readonly string[] FileNames =
            {
                "affixes.yml",
                "uniques.yml",
                "loot.yml",
                "powers.yml",
                "vendors.yml",
                "quests.yml",
                "enemies.yml",
                "events.yml"
            };

        private static readonly Dictionary<string, CustomSyncedValue<string>> Synced =
            new Dictionary<string, CustomSyncedValue<string>>();
        public static event Action Reloaded;

        public static void Init(Plugin plugin)
        {
            Directory.CreateDirectory(Folder);
            foreach (var file in FileNames)
            {
                var path = Path.Combine(Folder, file);
                // This must run before the file is read below, so the synced value starts from the
                // updated copy.
                UpdateFromDefault(file, path);
                // The "data:" + file name identifies this value between server and clients, so the
                // naming has to match on both sides.
                var synced = new CustomSyncedValue<string>(Plugin.ConfigSync, "data:" + file, File.ReadAllText(path));
                var captured = file;
                // This fires when the server sends its copy or a local reload assigns one, and it
                // reparses that file.
                synced.ValueChanged += () => Parse(captured, synced.Value);
                Synced[file] = synced;
                // The file is parsed once now so the tables are filled before any sync arrives.
                Parse(file, synced.Value);
            }

            // The watcher raises its events on a worker thread, so the handlers only queue the
            // path and ProcessPending does the work.
            _watcher = new FileSystemWatcher(Folder, "*.yml")
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _watcher.Changed += OnFileChanged;
            // Created covers editors that save by writing a new file in place of the old one.
            _watcher.Created += OnFileChanged;
        }

        private static FileSystemWatcher _watcher;

        // Which built-in version of each file was last written to YOUR copy. Keeping this apart from the
        // file matters: comparing your copy with the default tells you what you have but not why it
        // differs, so it cannot be told apart from something you typed yourself.
        private static string StampPath => Path.Combine(Folder,".defaults");

        // A copy that exactly matches a previous version's default is untouched, so it can be replaced
        // without losing anything. Edited copies are left alone; copies from before this existed are
        // saved as a .bak and replaced with the new default.
        private static void UpdateFromDefault(string file, string path)
        {
            var fresh = ReadDefault(file);
            // Without a built-in copy, the file is neither written nor stamped.
            if (string.IsNullOrEmpty(fresh)) return;
            // Stamps are read and written again for each file, so entries written earlier in this
            // same pass are kept.
            var stamps = ReadStamps();
            var freshHash = Hash(fresh);
            try
            {
                // A missing file gets the default and falls through to be stamped.
                if (!File.Exists(path)) { File.WriteAllText(path, fresh); }
                else
                {
                    var current = Hash(File.ReadAllText(path));
                    // When the copy already equals the default, nothing is written, but the stamp
                    // is still refreshed below.
                    if (current != freshHash)
                    {
                        string previous;
                        if (stamps.TryGetValue(file, out previous) && previous == current)
                        {
                            // The version on disk is one this mod wrote and the user never edited it,
                            // so this version's default replaces it.
                            File.WriteAllText(path, fresh);
                            Plugin.Log.LogInfo(file + " updated to this version's built-in copy.");
                        }
                        else if (!stamps.ContainsKey(file))
                        {
                            // No record of what was written here. Either it predates this mechanism or the
                            // stamp file was deleted; the side by side copy is therefore the only way of
                            // finding out what changed in the copy you were given.
                            File.Copy(path, path + ".bak", overwrite: true);
                            File.WriteAllText(path, fresh);
                            Plugin.Log.LogInfo(file + " updated to this version's built-in copy. " +
                                "Your previous copy is saved as " + file + ".bak.");
                        }
                        else
                        {
                            Plugin.Log.LogInfo(file + " has your own edits, so it was kept. " +
                                "Delete it to get this version's built-in copy.");
                            // Returning before the stamp update keeps the older default's hash.
                            // The edited copy is then kept in later versions too, until it is
                            // deleted or matches that hash again.
                            return;
                        }
                    }
                }
                // This is reached after a write or when the copy already matched. A failed write
                // skips it through the catch.
                stamps[file] = freshHash;
                WriteStamps(stamps);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't update " + file + ": " + e.Message);
            }
        }

        private static Dictionary<string, string> ReadStamps()
        {
            var stamps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(StampPath)) return stamps;
                foreach (var raw in File.ReadAllLines(StampPath))
                {
                    // Lines without '=', or starting with it, are ignored, and that includes the
                    // header comment. Key and value are trimmed.
                    int at = raw.IndexOf('=');
                    if (at > 0) stamps[raw.Substring(0, at).Trim()] = raw.Substring(at + 1).Trim();
                }
            }
            catch (Exception) { }
            return stamps;
        }

        private static void WriteStamps(Dictionary<string, string> stamps)
        {
            var lines = new List<string> { "# Which built-in version of each data file was last written here. Don't edit." };
            foreach (var kv in stamps) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(StampPath, lines.ToArray());
        }

        private static string Hash(string text)
        {
            // Independent of how git checked the file out, so the message can't be caused by that.
            var trimmed = text.Replace("\r\n", "\n").TrimEnd();
            // Line endings and trailing whitespace are ignored, so a copy differing only in CRLF
            // or a final newline hashes the same. The result is uppercase hex without dashes.
            // Stamps compare as strings, so changing this format makes every stamp stop matching.
            using (var sha = SHA1.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(trimmed))).Replace("-", "");
        }

        /// <summary>
        /// Camel case maps a field such as Id to the key id. Unknown keys are ignored, so files
        /// with extra fields still load.
        /// </summary>
        private static readonly IDeserializer Yaml = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        /// <summary>
        /// This queue is filled from the watcher's thread and emptied on the main thread.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<string> PendingFiles =
            new System.Collections.Concurrent.ConcurrentQueue<string>();

        private static void OnFileChanged(object sender, FileSystemEventArgs e) => PendingFiles.Enqueue(e.FullPath);

        /// <summary>
        /// Call this from the Unity main thread, since reloading reparses and replaces shared
        /// tables.
        /// </summary>
        public static void ProcessPending()
        {
            // Funnel edits onto the Unity main thread.
            string path;
            while (PendingFiles.TryDequeue(out path)) Reload(path);
        }

        private static void Reload(string fullPath)
        {
            // Only the file name is used, and names not in FileNames are ignored.
            var file = Path.GetFileName(fullPath);
            CustomSyncedValue<string> synced;
            if (!Synced.TryGetValue(file, out synced)) return;
            // A client that has received the files from the server is not the source of truth and the
            // server's copy is what is actually being played; editing has to go through the server.
            if (!Plugin.ConfigSync.IsSourceOfTruth) return;
            try
            {
                // If the editor still holds the file, the IOException is swallowed and the change
                // waits for another event on that file.
                var text = File.ReadAllText(fullPath);
                if (text == synced.Value) return; // Our own write-back feedback.
                // Assigning raises ValueChanged, which reparses the file, and ServerSync sends the
                // text to connected clients.
                synced.AssignLocalValue(text);
                Plugin.Log.LogInfo("Reloaded " + file + ".");
            }
            catch (IOException) { }
        }

        private static void Parse(string file, string text)
        {
            try
            {
                switch (file)
                {
                    case "affixes.yml":
                        // An empty document deserializes to null and becomes an empty list. If
                        // deserializing throws, the assignment never happens and the previous list
                        // stays.
                        Affixes = Yaml.Deserialize<List<AffixDef>>(text) ?? new List<AffixDef>();
                        AffixById.Clear();
                        // Entries without an Id are left out of the lookup. With duplicate ids,
                        // the later entry wins.
                        foreach (var a in Affixes) if (!string.IsNullOrEmpty(a.Id)) AffixById[a.Id] = a;
                        break;
                    case "uniques.yml":
                        Uniques = Yaml.Deserialize<List<UniqueDef>>(text) ?? new List<UniqueDef>();
                        UniqueById.Clear();
                        foreach (var u in Uniques) if (!string.IsNullOrEmpty(u.Id)) UniqueById[u.Id] = u;
                        break;
                    case "powers.yml":
                        var powers = Yaml.Deserialize<PowersFile>(text) ?? new PowersFile();
                        // Built-in powers are merged in before PowerStore sees the file.
                        MergeDefaultPowers(powers);
                        PowerStore.Load(powers);
                        break;
                    case "enemies.yml":
                        Enemies = Yaml.Deserialize<EnemyFile>(text) ?? new EnemyFile();
                        Enemies.Prepare();
                        break;
                    case "events.yml":
                        Events = Yaml.Deserialize<EventFile>(text) ?? new EventFile();
                        Events.Prepare();
                        break;
                    case "quests.yml":
                        Quests = Yaml.Deserialize<QuestFile>(text) ?? new QuestFile();
                        Quests.Prepare();
                        break;
                    case "vendors.yml":
                        Vendors = Yaml.Deserialize<VendorTables>(text) ?? new VendorTables();
                        Vendors.Prepare();
                        break;
                    case "loot.yml":
                        Loot = Yaml.Deserialize<LootTables>(text) ?? new LootTables();
                        MergeDefaults(Loot);
                        Loot.Prepare();
                        break;
                }
                Plugin.Debug("Parsed " + file + ".");
                // This is raised once per parsed file, including once for each file during Init.
                if (Reloaded != null) Reloaded();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not read " + file + ": " + e.Message + ". Keeping the previous version.");
            }
        }

        // A powers file written before a power existed must still get it, so the built-in powers the
        // copy lacks are added from the shipped default.
        private static PowersFile _defaultPowers;

        private static void MergeDefaultPowers(PowersFile powers)
        {
            try
            {
                // The shipped default does not change while running, so it is read once. After a
                // failure it stays null and is tried again on the next parse.
                if (_defaultPowers == null)
                    _defaultPowers = Yaml.Deserialize<PowersFile>(ReadDefault("powers.yml")) ?? new PowersFile();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Built-in powers.yml could not be read: " + e.Message);
                return;
            }
            powers.Affixes = powers.Affixes ?? new Dictionary<string, List<PowerDef>>();
            powers.Uniques = powers.Uniques ?? new Dictionary<string, List<PowerDef>>();

            var added = AddMissing(_defaultPowers.Affixes, powers.Affixes)
                      + AddMissing(_defaultPowers.Uniques, powers.Uniques);
            if (added > 0)
                Plugin.Log.LogInfo("powers.yml: added " + added + " built-in powers your copy didn't have yet.");
        }

        private static int AddMissing(Dictionary<string, List<PowerDef>> from, Dictionary<string, List<PowerDef>> to)
        {
            // Only whole missing keys are added. An existing key keeps the user's list even if it
            // holds fewer powers.
            if (from == null) return 0;
            var have = new HashSet<string>(to.Keys, StringComparer.OrdinalIgnoreCase);
            int added = 0;
            // Keys match regardless of case. Deleting a built-in key from the copy only brings it
            // back on the next parse. The added lists are the cached default's own objects, not
            // copies.
            foreach (var kv in from) if (!have.Contains(kv.Key)) { to[kv.Key] = kv.Value; added++; }
            return added;
        }

        // A data file written before an item or biome was added still needs it, or those enemies
        // would simply never drop anything. Merging against the shipped copy fixes that without the
        // overrides file having to be kept in sync by hand.
        private static void MergeDefaults(LootTables loot)
        {
            LootTables defaults;
            // The default is parsed again on every loot reload. Any failure skips the merge, and
            // the copy is used as written.
            try { defaults = Yaml.Deserialize<LootTables>(ReadDefault("loot.yml")); }
            catch { return; }
            if (defaults == null) return;

            // Keys already in the copy win and missing keys come from the default, so removing a
            // default key from loot.yml does not remove it.
            loot.CreatureBiomes = Merge(loot.CreatureBiomes, defaults.CreatureBiomes);
            loot.MaterialBiomes = Merge(loot.MaterialBiomes, defaults.MaterialBiomes);
            loot.ItemBiomes = Merge(loot.ItemBiomes, defaults.ItemBiomes);
            loot.ExcludedItems = loot.ExcludedItems ?? new List<string>();
            // Default exclusions are always added back, so an item the default excludes cannot be
            // re-enabled by editing the copy. Contains compares case-sensitively here.
            if (defaults.ExcludedItems != null)
                foreach (var i in defaults.ExcludedItems)
                    if (!loot.ExcludedItems.Contains(i)) loot.ExcludedItems.Add(i);
        }

        private static Dictionary<string, string> Merge(Dictionary<string, string> mine, Dictionary<string, string> defaults)
        {
            mine = mine ?? new Dictionary<string, string>();
            if (defaults != null)
                foreach (var kv in defaults)
                    if (!mine.ContainsKey(kv.Key)) mine[kv.Key] = kv.Value;
            return mine;
        }

        private static string ReadDefault(string file)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("LegendaryLoot.Defaults." + file))
            {
                if (s == null) return "";
                using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
        }
    }

    public class AffixDef
    {
        public string Id;
        public string Name;
        public string Tooltip;
        // Affixes with the same Group never both appear on one item. Lets suffixes stay mutually exclusive
        // without wiring that rule into every affix by hand.
        public string Group;
        public bool Toggle;
        // Value ranges per tier, keyed by the tier's value tier as a string.
        public Dictionary<string, List<float>> Values = new Dictionary<string, List<float>>();
        // Rarity weight.
        public float Weight = 1f;
        // Valid inventory categories (Item, Helmet, Armor, Shield, Weapons)
        public List<string> AllowedOn = new List<string>();
        // Restricts the affix to a particular weapon tree.
        public List<string> AllowedSkills = new List<string>();
        public List<string> RequiredSkills = new List<string>();
        // Other affixes the item must already roll for this one to be eligible.
        public List<string> Requires = new List<string>();

        // The range for the tier an item dropped at.
        public List<float> RangeFor(Tier tier)
        {
            if (Values == null) return null;
            List<float> r;
            // The key is ValueTier's result as text, so the YAML keys must be written that way. A
            // missing, null or empty range gives null.
            return (Values.TryGetValue(Tiers.ValueTier(tier).ToString(), out r) && r != null && r.Count > 0) ? r : null;
        }
    }

    public class UniqueDef
    {
        public string Id;
        public string Name;
        // Appears in the item's own tooltip.
        public string Description;
        // Weight override for when this unique is offered
        public float Weight = 1f;
        // Minimum biome to appear
        public string MinBiome = "Meadows";
        public bool Enabled = true;
        // Valid equipment slots, as LootContext names them: Item, Helmet, Armor, Shield, Weapons.
        public List<string> AllowedOn = new List<string>();
        // A mastery branch the wearer must have, as on affixes. Empty means any.
        public List<string> AllowedSkills = new List<string>();
        // A mastery assignment the wearer must already have, as on affixes.
        public List<string> RequiredSkills = new List<string>();
        // Restricts the unique to particular item kinds, as prefab names with the "$item_" prefix
        // optional (e.g. HelmetDvergerHood, SwordLeech). Empty means any item in an allowed slot.
        public List<string> Items = new List<string>();
        // Named numbers for the unique's effects, read through Value.
        public Dictionary<string, float> Values = new Dictionary<string, float>();

        // Whether an item may carry this unique at all. Knives and arrows are bucketed into the Weapons
        // category by the game, so slot alone would let a dagger wear a melee sword's effect.
        public bool AllowsItem(ItemDrop.ItemData.SharedData shared)
        {
            // A null or empty Items list allows every item.
            if (Items == null || Items.Count == 0) return true;
            string name = (shared != null ? shared.m_name : null) ?? "";
            // Each entry matches m_name with or without the "$item_" prefix, ignoring case, so
            // SwordLeech matches $item_swordleech.
            foreach (var wanted in Items)
                if (string.Equals(name, "$item_" + wanted, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // Reads one entry of Values, falling back to what the effect would have used on every tier.
        public float Value(string key, float fallback)
        {
            float v;
            // A missing key or a null Values returns the fallback.
            return Values != null && Values.TryGetValue(key, out v) ? v : fallback;
        }
    }
}
