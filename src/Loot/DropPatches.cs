using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Enemies;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LegendaryLoot.Loot;

// Where the loot dice get rolled.
//
// Creatures without a ragdoll drop their roll at CharacterDrop.OnDeath.
// Creatures that leave a ragdoll roll at Ragdoll.Setup, keep the roll on the
// ragdoll's ZDO, and spawn it when the ragdoll spills its loot.
public static class DropPatches
{
    /// <summary>
    /// The same key is written by PublishUniqueFind and read by GetUniqueFind.
    /// </summary>
    public const string UniqueFindZdoKey = "LLA.uniqueFind";
    const string RagdollLootKey = "LLA.ragdollLoot";

    /// <summary>
    /// OwnerId 0 means the drop is reserved for no one.
    /// </summary>
    public struct PendingDrop
    {
        public LootRoller.Result Result;
        public long OwnerId;
        public string OwnerName;
    }

    // Never allocate per kill: the swarms this runs on are hundreds of deaths
    // long.
    static readonly List<Player> NearbyPlayers = new();

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    static class Patch_OnDeath
    {
        static void Postfix(CharacterDrop __instance)
        {
            if (!__instance.m_dropsEnabled) return;
            var drops = DropPatches.RollFor(__instance);
            if (drops == null) return;

            Vector3 pos = __instance.m_character.GetCenterPoint() +
                          __instance.transform.TransformVector(__instance.m_spawnOffset);
            foreach (var d in drops) DropPatches.Spawn(d.Result, pos, d.OwnerId, d.OwnerName);
        }
    }

    // Rolled while the creature's state is still at hand, then stored on the
    // ragdoll until it drops its loot.
    [HarmonyPatch(typeof(Ragdoll), "Setup")]
    static class Patch_RagdollSetup
    {
        static void Postfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            if (characterDrop == null || !__instance.m_dropItems) return;
            ZDO zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
            if (zdo == null) return;

            List<PendingDrop> list = DropPatches.RollFor(characterDrop);
            if (list == null || list.Count == 0) return;
            // The roll is kept on the ZDO rather than in memory, so it stays with the ragdoll
            // until SpawnLoot reads it back.
            zdo.Set(RagdollLootKey, DropPatches.Pack(list));
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "SpawnLoot")]
    static class Patch_RagdollSpawnLoot
    {
        static void Postfix(Ragdoll __instance, Vector3 center)
        {
            ZDO zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
            if (zdo == null) return;

            string packed = zdo.GetString(RagdollLootKey, "");
            if (string.IsNullOrEmpty(packed)) return;
            // Cleared before anything spawns, so a second SpawnLoot on this ragdoll finds an empty
            // key and the drops come out only once.
            zdo.Set(RagdollLootKey, "");

            foreach (PendingDrop d in DropPatches.Unpack(packed))
                DropPatches.Spawn(d.Result, center + Vector3.up * 0.5f, d.OwnerId, d.OwnerName);
        }
    }

    static List<PendingDrop> RollFor(CharacterDrop characterDrop)
    {
        Character character = characterDrop.m_character;
        // Players and tamed creatures never roll. A null return means no roll, not an empty one.
        if (character == null || character.IsPlayer() || character.IsTamed()) return null;
        if (EnemyScaling.NoLoot(character)) return null;

        string prefabName = Utils.GetPrefabName(character.gameObject);
        int biomeStep = GetCreatureBiomeStep(prefabName, character.transform.position);
        // Level 1 counts as zero stars. For example, level 3 with a loot star bonus of 1 gives 3,
        // and the result is capped at 5.
        int stars = Mathf.Clamp(character.GetLevel() - 1 + EnemyScaling.LootStarBonus(character), 0, 5);
        List<PendingDrop> list = new();

        // Bosses roll separately for every nearby player.
        if (character.IsBoss())
        {
            // While its twin still lives this one drops nothing; the last of
            // the pair pays out.
            if (UniqueEnemies.TwinAlive(character)) return null;

            AffixRuntime bossAffix = EnemyScaling.Of(character);
            // Bosses ignore their level. Their stars come only from the affix, and a boss with no
            // affix gets 0.
            stars = bossAffix != null ? Mathf.Clamp(bossAffix.Stars, 0, 5) : 0;

            // The list is shared across kills, so it is emptied before each query.
            NearbyPlayers.Clear();
            Player.GetPlayersInRange(character.transform.position, Plugin.BossLootRange.Value, NearbyPlayers);

            // With no player in range this returns an empty list and the boss drops nothing.
            foreach (Player player in NearbyPlayers)
            {
                for (int rolls = 0; rolls < DataStore.Loot.BossDropsPerPlayer; rolls++)
                {
                    var bossContext = new LootRoller.Context
                    {
                        BiomeStep = biomeStep,
                        Stars = stars,
                        Boss = true,
                        Guaranteed = true,
                        UniqueFind = GetUniqueFind(player),
                        Source = $"boss {prefabName} for {player.GetPlayerName()}",
                    };
                    // Bosses get the night bonus only when the Night.Bosses setting is on. Their
                    // unique multiplier is set to the quality value, not multiplied by it.
                    if (Night.Active && DataStore.Enemies.Night.Bosses)
                    {
                        // Night.Quality is a percentage on top of 1. For example, 50 gives 1.5.
                        // Negative values count as 0, which gives 1.
                        bossContext.Quality = 1 + Mathf.Max(0, DataStore.Enemies.Night.Quality) / 100f;
                        bossContext.UniqueMultiplier = bossContext.Quality;
                    }

                    LootRoller.Result rolled = LootRoller.Roll(bossContext);
                    if (rolled != null)
                        list.Add(new PendingDrop
                        {
                            Result = rolled,
                            OwnerId = player.GetPlayerID(),
                            OwnerName = player.GetPlayerName(),
                        });
                }
            }

            return list;
        }

        // This is null when the last hit did not come from a player. The drop then carries owner 0
        // and is reserved for nobody.
        Player killer = character.m_lastHit?.GetAttacker() as Player;

        var affix = EnemyScaling.Of(character);
        if (affix != null && affix.Unique)
        {
            // While its twin still lives this one drops nothing; the last of
            // the pair pays out.
            if (UniqueEnemies.TwinAlive(character)) return null;

            UniqueEnemySettings cfg = DataStore.Enemies.Uniques;
            // Uniques add their own LootStars and may reach 8, not 5. For example, level 2 with no
            // bonus and LootStars 3 gives 4.
            int uniqueStars = Mathf.Clamp(character.GetLevel() - 1 + EnemyScaling.LootStarBonus(character) + cfg.LootStars, 0, 8);

            // A Drops value of 0 or below still gives one roll.
            for (int roll = 0; roll < Mathf.Max(1, cfg.Drops); roll++)
            {
                var uniqueContext = new LootRoller.Context
                {
                    BiomeStep = biomeStep,
                    Stars = uniqueStars,
                    Guaranteed = true,
                    UniqueMultiplier = Mathf.Max(1f, cfg.UniqueChanceMultiplier),
                    UniqueFind = GetUniqueFind(killer),
                    Source = $"unique {prefabName} ({uniqueStars} loot stars)",
                };
                if (Night.Active)
                {
                    uniqueContext.Quality = 1 + Mathf.Max(0, DataStore.Enemies.Night.Quality) / 100f;
                    // The night quality multiplies the configured unique multiplier. For example,
                    // 2 × 1.5 gives 3.
                    uniqueContext.UniqueMultiplier *= uniqueContext.Quality;
                }

                LootRoller.Result rolled = LootRoller.Roll(uniqueContext);
                if (rolled != null)
                    list.Add(new PendingDrop
                    {
                        Result = rolled,
                        OwnerId = killer != null ? killer.GetPlayerID() : 0,
                        OwnerName = killer?.GetPlayerName(),
                    });
            }

            return list;
        }

        var context = new LootRoller.Context
        {
            BiomeStep = biomeStep,
            Stars = stars,
            Swarm = DataStore.Loot.IsSwarm(prefabName),
            UniqueFind = GetUniqueFind(killer),
            Source = $"{prefabName} ({stars} stars)",
        };
        if (Night.Active)
        {
            float quality = 1 + Mathf.Max(0, DataStore.Enemies.Night.Quality) / 100f;
            context.Quality = quality;
            // An unset multiplier (0) counts as 1, so at night quality 1.5 this gives 1.5.
            context.UniqueMultiplier = (context.UniqueMultiplier > 0 ? context.UniqueMultiplier : 1) * quality;
        }

        if (affix != null && affix.Apex)
        {
            // Both Hunted multipliers are held at 1 or more, so an apex never drops worse than a
            // plain kill.
            context.DropMultiplier = Mathf.Max(1, DataStore.Events.Hunted.DropMultiplier);
            // Apex replaces the night multiplier but folds the night quality back in. For example,
            // a Hunted multiplier of 3 at quality 1.5 gives 4.5.
            context.UniqueMultiplier = Mathf.Max(1, DataStore.Events.Hunted.UniqueMultiplier) * (context.Quality > 1 ? context.Quality : 1);
            context.Source = $"apex {prefabName} ({stars} stars)";
        }

        LootRoller.Result result = LootRoller.Roll(context);
        if (result != null)
            list.Add(new PendingDrop
            {
                Result = result,
                OwnerId = killer != null ? killer.GetPlayerID() : 0,
                OwnerName = killer?.GetPlayerName(),
            });
        else
            // A death that rolls no drop is the confusing silent case. Saying
            // so turns "nothing happened" into "the odds rolled badly".
            Plugin.Debug($"[Loot] {context.Source}: no drop ({LootRoller.DropChance(in context) * 100f:0.#}% chance)");
        return list;
    }

    // One line per drop: prefab, owner id, owner name and magic, tab-separated.
    static string Pack(List<PendingDrop> drops)
    {
        StringBuilder sb = new();
        foreach (PendingDrop d in drops)
            sb.Append(d.Result.Prefab.name).Append('\t')
              .Append(d.OwnerId).Append('\t')
              .Append((d.OwnerName ?? "").Replace('\t', ' ').Replace('\n', ' ')).Append('\t')
              .Append(d.Result.Magic.Serialize()).Append('\n');
        return sb.ToString();
    }

    static IEnumerable<PendingDrop> Unpack(string packed)
    {
        foreach (string line in packed.Split('\n'))
        {
            string[] parts = line.Split('\t');
            // The trailing newline leaves an empty last line, and it is skipped here like any line
            // with fewer than four fields.
            if (parts.Length < 4) continue;

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(parts[0]) : null;
            MagicItem magic = MagicItem.Deserialize(parts[3]);
            // A prefab this ObjectDB doesn't know, or magic that won't deserialize, drops that
            // line.
            if (prefab == null || magic == null) continue;

            // An owner id that won't parse stays 0, and the item then spawns reserved for nobody.
            long.TryParse(parts[1], out long ownerId);
            yield return new PendingDrop
            {
                Result = new LootRoller.Result { Prefab = prefab, Magic = magic },
                OwnerId = ownerId,
                OwnerName = parts[2],
            };
        }
    }

    public static ItemDrop Spawn(LootRoller.Result result, Vector3 pos, long ownerId, string ownerName)
    {
        Quaternion rotation = Quaternion.Euler(0f, Random.Range(0, 360), 0f);
        Vector3 offset = Random.insideUnitSphere * 0.5f;
        // The offset is kept in the upper half of a sphere of radius 0.5, so the item never starts
        // below the spawn point.
        offset.y = Mathf.Abs(offset.y);

        GameObject go = UnityEngine.Object.Instantiate(result.Prefab, pos + offset, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;

        drop.m_itemData.SetMagic(result.Magic);
        if (ownerId != 0) PersonalLoot.Reserve(drop.m_itemData, ownerId, ownerName);
        DropSound.MarkFresh(drop.m_itemData);
        // Saved after the magic and reservation are set, so the item data written out includes
        // them.
        drop.Save();

        Rigidbody body = go.GetComponent<Rigidbody>();
        if (body != null)
        {
            Vector3 push = Random.insideUnitSphere;
            if (push.y < 0f) push.y = -push.y;
            // VelocityChange ignores the item's mass, so every drop gets the same upward-biased
            // kick of up to 5.
            body.AddForce(push * 5f, ForceMode.VelocityChange);
        }

        LightShaft.Attach(drop);
        return drop;
    }

    public static ItemDrop Spawn(LootRoller.Result result, Vector3 pos, Player owner) =>
        Spawn(result, pos, owner != null ? owner.GetPlayerID() : 0, owner?.GetPlayerName());

    // Unique Find is the player's whole Luck as it stands right now (gear,
    // food and buffs count). The local player is read directly; anyone else
    // through the value they published on their ZDO.
    static float GetUniqueFind(Player p)
    {
        if (p == null) return 0f;
        // The local player's luck is read live. Anyone else is read from the value
        // PublishUniqueFind wrote, and reads 0 if none was ever written.
        if (p == Player.m_localPlayer)
            return LegendaryLoot.Effects.PlayerStats.Get(p, "Luck") +
                   LegendaryLoot.Powers.Buffs.Get("uniqueFind");

        ZDO zdo = p.m_nview != null ? p.m_nview.GetZDO() : null;
        if (zdo == null) return 0f;
        return zdo.GetFloat(UniqueFindZdoKey, 0f);
    }

    public static int GetCreatureBiomeStep(string prefabName, Vector3 position)
    {
        LootTables loot = DataStore.Loot;
        // A configured creature biome beats the world position. A name that BiomeStep can't
        // resolve falls through to the world.
        if (loot.CreatureBiomes != null && loot.CreatureBiomes.TryGetValue(prefabName, out string named))
        {
            int biome = loot.BiomeStep(named);
            if (biome >= 0) return biome;
        }

        // Without a world generator the creature counts as Meadows. A biome missing from the order
        // gives step 0.
        Heightmap.Biome fromWorld = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position) : Heightmap.Biome.Meadows;
        int step = loot.BiomeStep(fromWorld.ToString());
        return step >= 0 ? step : 0;
    }
}

// Publishes the local player's Unique Find on their own ZDO whenever their
// modifiers are recomputed, so a kill resolved on another peer reads the
// value as it stands.
[HarmonyPatch(typeof(Player), nameof(Player.UpdateModifiers))]
public static class PublishUniqueFind
{
    static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        // Only the owner of the ZDO writes to it.
        if (__instance.m_nview is not { } view || !view.IsOwner()) return;

        float luck = LegendaryLoot.Effects.PlayerStats.Get(__instance, "Luck") +
                     LegendaryLoot.Powers.Buffs.Get("uniqueFind");
        // Written only when the value differs from what the ZDO holds, so an unchanged luck adds no
        // ZDO updates. A ZDO without one reads -1, so the first real value goes out.
        if (Mathf.Approximately(luck, view.GetZDO()?.GetFloat(DropPatches.UniqueFindZdoKey, -1f) ?? -1f)) return;
        view.GetZDO()?.Set(DropPatches.UniqueFindZdoKey, luck);
    }
}

public static class ItemPool
{
    // Drops nothing should ever carry, on top of the player's own exclusions.
    static readonly HashSet<string> BuiltInExclusions = new()
    {
        "Tankard", "TankardAnniversary", "Tankard_dvergr", "TankardOdin",
        "SpearChitin", "KnifeButcher",
    };

    public class Entry
    {
        public GameObject Prefab;
        public ItemDrop.ItemData.SharedData Shared;
        public ItemCategory Category;
        public int BiomeStep;
    }

    // Indexed by resolved biome step. A creature off the named habitat (a wolf
    // in the Heath) still drops gear from its own climate's tier rather than
    // nothing; a step with nothing cached falls back to the step below it.
    static List<Entry>[] _weapons;
    static List<Entry>[] _armor;

    // Each item's biome step, resolved once and kept for the session; a
    // prefab that carries no biome of its own rolls up the chain of what its
    // recipe needs.
    static readonly Dictionary<string, int> ItemBiomeCache = new();

    // Built on first use each session, after ObjectDB has loaded.
    static ObjectDB _builtFor;

    // A weapon whose recipe needs nothing but these is wooden.
    static readonly HashSet<string> WoodMaterials = new(StringComparer.OrdinalIgnoreCase)
    {
        "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood",
    };

    /// <summary>
    /// A data reload forces a full rebuild on the next call.
    /// </summary>
    static ItemPool() => DataStore.Reloaded += () => _builtFor = null;

    public static List<Entry> Get(int biomeStep, bool weapons)
    {
        EnsureBuilt();
        List<Entry>[] table = weapons ? _weapons : _armor;
        if (table == null || table.Length == 0) return null;

        // The exact step, then down.
        biomeStep = Mathf.Clamp(biomeStep, 0, table.Length - 1);
        for (int i = biomeStep; i >= 0; i--)
            if (table[i].Count > 0) return table[i];
        return null;
    }

    // The biome step an item belongs to: its itemBiomes entry, else its
    // materialBiomes entry, else the deepest of its recipe's ingredients and
    // crafting station. -1 when none of these apply.
    public static int GetItemBiomeStep(GameObject prefab)
    {
        if (prefab == null) return -1;
        EnsureBuilt();
        return ItemBiomeCache.TryGetValue(prefab.name, out int biome) ? biome : ComputeBiomeStep(prefab, new HashSet<string>());
    }

    static void EnsureBuilt()
    {
        ObjectDB db = ObjectDB.instance;
        // The pools are rebuilt when ObjectDB is a new instance or a reload has reset _builtFor.
        if (db == null || db == _builtFor) return;
        _builtFor = db;
        // Cached steps depend on both the config and this ObjectDB, so they are dropped together.
        ItemBiomeCache.Clear();

        LootTables cfg = DataStore.Loot;
        int steps = cfg.BiomeOrder.Count;
        _weapons = new List<Entry>[steps];
        _armor = new List<Entry>[steps];
        for (int i = 0; i < steps; i++)
        {
            _weapons[i] = new List<Entry>();
            _armor[i] = new List<Entry>();
        }

        HashSet<string> excluded = new(cfg.ExcludedItems);
        excluded.UnionWith(BuiltInExclusions);

        // Player recipes are matched by prefab name, not object identity:
        // some crafted items are clones of the table entry. Only enabled
        // recipes count as a way to obtain the item.
        HashSet<string> craftable = new();
        foreach (Recipe r in db.m_recipes)
            if (r != null && r.m_item != null && r.m_enabled) craftable.Add(r.m_item.name);

        int accepted = 0;

        foreach (GameObject prefab in db.m_items)
        {
            if (prefab == null || excluded.Contains(prefab.name)) continue;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (!ItemClassifier.CanBeMagic(shared)) continue;
            if (!string.IsNullOrEmpty(shared.m_dlc) || shared.m_tamedOnly) continue;

            // Obtainable only through a player recipe or an explicit itemBiomes
            // entry.
            bool tagged = cfg.ItemBiomes != null && cfg.ItemBiomes.ContainsKey(prefab.name);
            // Anything that isn't an enabled player recipe or an itemBiomes entry never drops.
            if (!craftable.Contains(prefab.name) && !tagged)
                continue;

            ItemCategory cat = ItemClassifier.Classify(shared);
            string gate = NotLoot(prefab, shared, cat);
            if (gate != null)
            {
                Plugin.Debug($"  Left out of drops: {prefab.name} ({gate}). It can still be crafted and roll affixes.");
                continue;
            }

            int step = GetItemBiomeStep(prefab);
            // An item that resolves to no tier stays out of both pools.
            if (step < 0) continue;

            Entry entry = new()
            {
                Prefab = prefab,
                Shared = shared,
                Category = cat,
                BiomeStep = step,
            };
            (ItemClassifier.IsWeaponCategory(cat) ? _weapons : _armor)[step].Add(entry);
            accepted++;
        }

        Plugin.Log.LogInfo($"Loot pool built: {accepted} items.");

        if (Plugin.DebugLogging.Value)
            for (int step = 0; step < steps; step++)
                foreach (Entry e in _weapons[step].Concat(_armor[step]))
                    Plugin.Debug($"  [{cfg.BiomeOrder[step]}] {e.Prefab.name} ({e.Category})");

        if (Plugin.DebugLogging.Value) for (int i = 0; i < steps; i++)
                Plugin.Debug($"  {cfg.BiomeOrder[i]}: {_weapons[i].Count} weapons, {_armor[i].Count} armor/trinkets");
    }

    // Why an item never drops as loot, or null when it may.
    static string NotLoot(GameObject prefab, ItemDrop.ItemData.SharedData shared, ItemCategory cat)
    {
        string prefabName = prefab.name;
        string name = shared.m_name ?? "";
        if (prefabName.IndexOf("crown", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("crown", StringComparison.OrdinalIgnoreCase) >= 0) return "crown";

        // Only weapons are checked for being wooden; shields and armor pass.
        if (!ItemClassifier.IsWeaponCategory(cat) || cat == ItemCategory.Shield)
            return null;

        if (prefabName.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0) return "wooden weapon";

        // A weapon built from nothing but wood is wooden too.
        Recipe recipe = FindRecipe(prefabName);
        // A weapon with no recipe, or a recipe with no ingredients, counts as not wooden.
        if (recipe?.m_resources == null || recipe.m_resources.Length == 0) return null;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req?.m_resItem != null && !WoodMaterials.Contains(req.m_resItem.gameObject.name))
                return null;
        return "wooden weapon";
    }

    static int ComputeBiomeStep(GameObject prefab, HashSet<string> visiting)
    {
        string name = prefab.name;
        if (ItemBiomeCache.TryGetValue(name, out int cached)) return cached;

        LootTables cfg = DataStore.Loot;
        int deepest = -1;

        // Prefab beats material beats recipe.
        if (cfg.ItemBiomes != null && cfg.ItemBiomes.TryGetValue(name, out string declared))
            deepest = cfg.BiomeStep(declared);
        else if (cfg.MaterialBiomes != null && cfg.MaterialBiomes.TryGetValue(name, out string material))
            deepest = cfg.BiomeStep(material);
        else if (visiting.Add(name))
        {
            Recipe recipe = FindRecipe(name);
            if (recipe?.m_resources != null)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (req?.m_resItem == null) continue;
                    int step = ComputeBiomeStep(req.m_resItem.gameObject, visiting);
                    if (step > deepest) deepest = step;
                }
            }

            // The crafting station can place the item deeper than its
            // ingredients do.
            if (recipe?.m_craftingStation != null &&
                cfg.StationBiomes != null &&
                cfg.StationBiomes.TryGetValue(recipe.m_craftingStation.gameObject.name, out string station))
            {
                int step = cfg.BiomeStep(station);
                if (step > deepest) deepest = step;
            }
        }

        // Every result is cached, including -1, so each name is resolved once per build.
        ItemBiomeCache[name] = deepest;
        return deepest;
    }

    // The recipe that makes an item, or null when nothing can.
    static Recipe FindRecipe(string itemName)
    {
        // The first match wins, and unlike the craftable set this also accepts disabled recipes.
        foreach (Recipe r in ObjectDB.instance.m_recipes)
            if (r != null && r.m_item != null && r.m_item.name == itemName) return r;
        return null;
    }
}

// Eitr given by foods, overridden from the feastEitr list. Runs on every
// ObjectDB build and on each data reload. A food that leaves the list gets
// back the value it had before it was first overridden.
public static class FeastEitr
{
    static readonly Dictionary<string, float> Original = new();

    static FeastEitr()
    {
        DataStore.Reloaded += Apply;
    }

    public static void Apply()
    {
        if (ObjectDB.instance == null || DataStore.Loot?.FeastEitr == null) return;

        // Restoring runs first, so a food taken off the list gets its recorded original value back
        // before the new overrides go on.
        foreach (KeyValuePair<string, float> restored in Original)
            if (!DataStore.Loot.FeastEitr.ContainsKey(restored.Key) && Shared(restored.Key) is { } shared)
                shared.m_foodEitr = restored.Value;

        foreach (KeyValuePair<string, float> feast in DataStore.Loot.FeastEitr)
        {
            if (Shared(feast.Key) is not { } shared) { Plugin.Debug($"feastEitr: no item called {feast.Key}."); continue; }
            // Only the first override records the original, so a later Apply never saves an
            // overridden value as the original.
            if (!Original.ContainsKey(feast.Key)) Original[feast.Key] = shared.m_foodEitr;
            // Negative values are clamped to 0.
            shared.m_foodEitr = Mathf.Max(0f, feast.Value);
        }
    }

    static ItemDrop.ItemData.SharedData Shared(string name)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab != null && prefab.GetComponent<ItemDrop>() is { } drop ? drop.m_itemData?.m_shared : null;
    }

    // Low priority, so this runs after other mods' postfixes on the same
    // methods.
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    static class Patch_Awake
    {
        [HarmonyPriority(Priority.Low)]
        static void Postfix() => Apply();
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    static class Patch_Copy
    {
        [HarmonyPriority(Priority.Low)]
        static void Postfix() => Apply();
    }
}
