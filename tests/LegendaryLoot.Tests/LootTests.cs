using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LegendaryLoot.Tests;

public class LootTests
{
    /// <summary>The world as the loot tests use it: creatures, kills, players, drops, settings.</summary>
    private static class W
    {
        public static Player Me => Player.m_localPlayer;

        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) => _undo = undo;
            public void Dispose() => _undo();
        }

        /// <summary>Starts the world at midday, so no night bonus joins the rolls.</summary>
        public static void Start(int seed)
        {
            TestGame.Start();
            EnvMan.instance.SetDayFraction(0.5f);
            Random.InitState(seed);
        }

        public static IDisposable Setting<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        /// <summary>Sets a field of the loaded loot tables for the test.</summary>
        public static IDisposable Loot(string field, object value)
        {
            var f = typeof(LootTables).GetField(field);
            object old = f.GetValue(DataStore.Loot);
            f.SetValue(DataStore.Loot, value);
            return new Undo(() => f.SetValue(DataStore.Loot, old));
        }

        /// <summary>Edits a data file as an admin would and waits for the hot reload; undone the same way.</summary>
        public static IDisposable Edit(string file, Func<string, string> change)
        {
            string path = Path.Combine(DataStore.Folder, file), original = File.ReadAllText(path);
            void Write(string text)
            {
                int mark = TestGame.LogMark();
                File.WriteAllText(path, text);
                Assert.True(TestGame.WaitForLog(mark, "Reloaded " + file + "."));
            }
            Write(change(original));
            return new Undo(() => Write(original));
        }

        /// <summary>A creature as spawned, its stars already rolled (so no random stars or affixes).</summary>
        public static Character Creature(string prefab, Vector3 at, int stars = 0, bool unique = false)
        {
            var c = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
            ZDO zdo = c.m_nview.GetZDO();
            zdo.Set("LLA_Stars", stars + 1);
            if (unique) zdo.Set("LLA_Unique", true);
            c.SetLevel(stars + 1);
            Engine.Frame();
            return c;
        }

        public static void Twins(Character a, Character b)
        {
            a.m_nview.GetZDO().Set("LLA_Twin", b.GetZDOID());
            b.m_nview.GetZDO().Set("LLA_Twin", a.GetZDOID());
        }

        public static Player OtherPlayer(long id, string name, Vector3 at)
        {
            var p = Object.Instantiate(Content.PlayerPrefab, at, Quaternion.identity).GetComponent<Player>();
            p.SetPlayerID(id, name);
            return p;
        }

        /// <summary>A killing blow through the game's damage path.</summary>
        public static void Kill(Character c, Character by)
        {
            var hit = new HitData { m_point = c.transform.position };
            hit.m_damage.m_blunt = 1e7f;
            hit.SetAttacker(by);
            c.Damage(hit);
        }

        /// <summary>The magic drops that appear while the action runs.</summary>
        public static List<ItemDrop> Drops(Action act)
        {
            var before = new HashSet<ItemDrop>(ItemDrop.s_instances);
            act();
            return ItemDrop.s_instances.Where(d => !before.Contains(d) && d.m_itemData.IsMagic()).ToList();
        }

        public static string Owner(ItemDrop d) => d.m_itemData.m_customData.TryGetValue(PersonalLoot.OwnerKey, out var o) ? o : null;

        public static int Step(ItemDrop d) => ItemPool.GetItemBiomeStep(d.m_itemData.m_dropPrefab);

        public static void Remove(IEnumerable<Component> things)
        {
            foreach (var c in things.Where(c => c != null)) ZNetScene.instance.Destroy(c.gameObject);
            Engine.Frame();
        }

        public static List<ItemDrop.ItemData> Inventory(string prefab) =>
            Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToList();

        /// <summary>Every item of the loot pool with the biome step it was filed under.</summary>
        public static Dictionary<string, int> Pool()
        {
            var all = new Dictionary<string, int>();
            for (int step = 0; step < DataStore.Loot.BiomeOrder.Count; step++)
                foreach (bool weapons in new[] { true, false })
                    foreach (var e in ItemPool.Get(step, weapons) ?? new List<ItemPool.Entry>())
                        all[e.Prefab.name] = e.BiomeStep;
            return all;
        }

        public static LootRoller.Result Roll(int step, int stars = 0, bool boss = false) =>
            LootRoller.Roll(new LootRoller.Context { BiomeStep = step, Stars = stars, Boss = boss, Guaranteed = true, Source = "test" });
    }

    [Fact]
    public void AKillDropsGearByChanceBiomeAndStarsReservedToTheKillerOnceWithOrWithoutRagdoll()
    {
        W.Start(1);
        using var debug = W.Setting(Plugin.DebugLogging, true);
        using var b = W.Loot(nameof(LootTables.DropChanceBase), 0f);
        using var s = W.Loot(nameof(LootTables.DropChancePerBiomeStep), 0f);
        using var p = W.Loot(nameof(LootTables.DropChancePerStar), 0.5f);
        var spawned = new List<Component>();
        try
        {
            int mark = TestGame.LogMark();
            var plain = W.Creature("Greyling", new Vector3(3, 0, 3));
            Assert.Empty(W.Drops(() => W.Kill(plain, W.Me)));
            Assert.Contains("[Loot] Greyling (0 stars): no drop (0% chance)", TestGame.LogSince(mark));

            var starred = W.Creature("Greyling", new Vector3(3, 0, 3), stars: 2);
            var drop = Assert.Single(W.Drops(() => W.Kill(starred, W.Me)));
            spawned.Add(drop);
            Assert.Equal(0, W.Step(drop));
            Assert.Equal(W.Me.GetPlayerID().ToString(), W.Owner(drop));
            Assert.Contains("[Loot] Greyling (2 stars): ", TestGame.LogSince(mark));

            // A ragdoll holds the roll until it spills its loot, once. Skeletons are BlackForest's.
            var skeleton = W.Creature("Skeleton", new Vector3(2000, 0, 0), stars: 2);
            Assert.Empty(W.Drops(() => W.Kill(skeleton, W.Me)));
            var ragdoll = Object.FindObjectsOfType<Ragdoll>().Single(r => r.name.StartsWith("Skeleton_ragdoll"));
            spawned.Add(ragdoll);
            var held = W.Drops(() =>
            {
                ragdoll.SpawnLoot(ragdoll.transform.position);
                ragdoll.SpawnLoot(ragdoll.transform.position);
            });
            spawned.AddRange(held);
            drop = Assert.Single(held);
            Assert.Equal(1, W.Step(drop));
            Assert.Equal(W.Me.GetPlayerID().ToString(), W.Owner(drop));
        }
        finally { W.Remove(spawned); }
    }

    [Fact]
    public void ABossDropsForEachPlayerInRangeAndNothingWhileItsTwinLives()
    {
        W.Start(2);
        var near = W.OtherPlayer(4242, "Astrid", new Vector3(10, 0, 0));
        var far = W.OtherPlayer(4343, "Bjorn", new Vector3(300, 0, 0));
        var spawned = new List<Component> { near, far };
        try
        {
            var boss = W.Creature("Eikthyr", new Vector3(0, 0, 5));
            var drops = W.Drops(() => W.Kill(boss, W.Me));
            spawned.AddRange(drops);
            Assert.Equal(2, drops.Count(d => W.Owner(d) == W.Me.GetPlayerID().ToString()));
            Assert.Equal(2, drops.Count(d => W.Owner(d) == "4242"));
            Assert.Equal(4, drops.Count);

            var first = W.Creature("Eikthyr", new Vector3(0, 0, 5));
            var second = W.Creature("Eikthyr", new Vector3(0, 0, 5));
            W.Twins(first, second);
            Assert.Empty(W.Drops(() => W.Kill(first, W.Me)));
            Engine.Frame();
            using var range = W.Setting(Plugin.BossLootRange, 10f);
            drops = W.Drops(() => W.Kill(second, W.Me));
            spawned.AddRange(drops);
            Assert.Equal(2, drops.Count);
            Assert.All(drops, d => Assert.Equal(W.Me.GetPlayerID().ToString(), W.Owner(d)));
        }
        finally { W.Remove(spawned); }
    }

    [Fact]
    public void AUniqueEnemyDropsSeveralGuaranteedDropsAndTheLastTwinPays()
    {
        W.Start(3);
        var spawned = new List<Component>();
        try
        {
            var first = W.Creature("Greyling", new Vector3(4, 0, 4), stars: 2, unique: true);
            var second = W.Creature("Greyling", new Vector3(4, 0, 4), stars: 2, unique: true);
            W.Twins(first, second);
            Assert.Empty(W.Drops(() => W.Kill(first, W.Me)));
            Engine.Frame();
            var drops = W.Drops(() => W.Kill(second, W.Me));
            spawned.AddRange(drops);
            Assert.Equal(Mathf.Max(1, DataStore.Enemies.Uniques.Drops), drops.Count);
            Assert.True(drops.Count > 1);
            Assert.All(drops, d => Assert.Equal(W.Me.GetPlayerID().ToString(), W.Owner(d)));
        }
        finally { W.Remove(spawned); }
    }
}
