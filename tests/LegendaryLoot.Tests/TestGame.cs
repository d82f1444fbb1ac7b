using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using UnityEngine;
using Xunit;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LegendaryLoot.Tests;

/// <summary>
/// Starts the plug-in and the single-player world once per test run, as the host does, and keeps
/// the log. Also runs the host program in its own process for tests that need a fresh start, and
/// holds the helpers the areas' tests share.
/// </summary>
public static class TestGame
{
    public static readonly List<string> Log = new();
    public static string ConfigPath { get; private set; }
    static bool _started;
    static readonly List<string> Said = new();
    static readonly List<GameObject> Spawned = new();
    static readonly List<ItemDrop.ItemData> Given = new();
    static readonly IDeserializer Yaml = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).IgnoreUnmatchedProperties().Build();

    private sealed class Listener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { lock (Log) Log.Add(e.Data?.ToString() ?? ""); }
    }

    public static void Start()
    {
        if (_started) return;
        _started = true;
        ConfigPath = Path.Combine(Path.GetTempPath(), "lla-tests-" + Guid.NewGuid().ToString("N"), "config");
        Paths.ConfigPath = ConfigPath;
        BepInEx.Logging.Logger.Listeners.Add(new Listener());
        Application.logMessageReceived += (text, _, _) => { lock (Said) Said.Add(text); };
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        World.Load();
        Terminal.m_cheat = true;
        // No hunt rolls in the shared world; a test that wants them turns them on in its own copy of the data.
        DataStore.Events.Hunted.Enabled = false;
    }

    /// <summary>Runs a console line as typed and returns the console's new lines.</summary>
    public static string Run(string line, int frames = 3)
    {
        Start();
        int before = World.Console.m_chatBuffer.Count;
        World.Run(line, frames);
        return string.Join("\n", World.Console.m_chatBuffer.Skip(before));
    }

    public static int LogMark() { lock (Log) return Log.Count; }
    public static string LogSince(int mark) { lock (Log) return string.Join("\n", Log.Skip(mark)); }

    /// <summary>Starts the host program with its config folder, feeds it the lines, returns what it printed.</summary>
    public static string Host(string configPath, params string[] lines)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "host.dll")}\" \"{configPath}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi);
        foreach (var l in lines) p.StandardInput.WriteLine(l);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>Runs frames until the log has the text after the mark; false after the timeout.</summary>
    public static bool WaitForLog(int mark, string text, float seconds = 10f)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            Engine.Frame();
            if (LogSince(mark).Contains(text)) return true;
            System.Threading.Thread.Sleep(20);
        }
        return false;
    }

    public static string TempFolder() => Path.Combine(Path.GetTempPath(), "lla-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>What the game has told the player (its messages, as logged) since the mark.</summary>
    public static int SaidMark() { lock (Said) return Said.Count; }
    public static List<string> SaidLines(int mark) { lock (Said) return Said.Skip(mark).ToList(); }
    public static string SaidSince(int mark) => string.Join("\n", SaidLines(mark));

    /// <summary>Runs its action when disposed: a test's change put back.</summary>
    public sealed class Undo : IDisposable
    {
        readonly Action _undo;
        public Undo(Action undo) => _undo = undo;
        public void Dispose() => _undo();
    }

    public static IDisposable Setting<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        entry.Value = value;
        return new Undo(() => entry.Value = old);
    }

    /// <summary>A fresh copy of a data file as the plug-in reads it, for a test to change and swap in.</summary>
    public static T ReadData<T>(string file) => Yaml.Deserialize<T>(File.ReadAllText(Path.Combine(DataStore.Folder, file)));

    /// <summary>Edits a data file as an admin would and waits for the hot reload; undone the same way.</summary>
    public static IDisposable EditData(string file, Func<string, string> change)
    {
        string path = Path.Combine(DataStore.Folder, file), original = File.ReadAllText(path);
        void Write(string text)
        {
            int mark = LogMark();
            File.WriteAllText(path, text);
            Assert.True(WaitForLog(mark, "Reloaded " + file + "."));
        }
        var undo = new Undo(() => Write(original));
        try { Write(change(original)); }
        catch { undo.Dispose(); throw; }
        return undo;
    }

    /// <summary>Leaves the object to CleanUp.</summary>
    public static GameObject Track(GameObject go)
    {
        Spawned.Add(go);
        return go;
    }

    /// <summary>An instance of the prefab as the game spawns it: awake now, set up, started on the next frame.</summary>
    public static GameObject Spawn(string prefab, Vector3 at, float yaw = 0f, Action<GameObject> setup = null)
    {
        var go = Track(Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.Euler(0f, yaw, 0f)));
        setup?.Invoke(go);
        Engine.Frame();
        return go;
    }

    /// <summary>A creature spawned so: its ZDO can be filled before it starts, as a peer would receive it.</summary>
    public static Character Creature(string prefab, Vector3 at, Action<ZDO> zdo = null, int level = 0) =>
        Spawn(prefab, at, 0f, go =>
        {
            var c = go.GetComponent<Character>();
            zdo?.Invoke(c.m_nview.GetZDO());
            if (level > 0) c.SetLevel(level);
        }).GetComponent<Character>();

    public static Player OtherPlayer(long id, string name, Vector3 at)
    {
        var p = Track(Object.Instantiate(Content.PlayerPrefab, at, Quaternion.identity)).GetComponent<Player>();
        p.SetPlayerID(id, name);
        return p;
    }

    /// <summary>A slash from one to the other (or the given blow), sent to the target's owner as the
    /// game does; returns the health it took.</summary>
    public static float Hit(Character from, Character to, float slash = 10f, HitData hit = null)
    {
        if (hit == null)
        {
            hit = new HitData { m_point = to.GetCenterPoint() };
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(from);
        }
        float before = to.GetHealth();
        to.Damage(hit);
        return before - to.GetHealth();
    }

    public static void Kill(Character c, Character by = null)
    {
        var hit = new HitData { m_point = c.transform.position };
        hit.m_damage.m_damage = 1e7f;
        hit.SetAttacker(by);
        c.Damage(hit);
    }

    /// <summary>A new item of the prefab with the magic, if any, in the player's bags (in the slot, if given).</summary>
    public static ItemDrop.ItemData Give(string prefab, MagicItem magic = null, Vector2i? slot = null)
    {
        var item = Player.m_localPlayer.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "", slot ?? new Vector2i(-1, -1), false, true, true);
        item.SetMagic(magic);
        Given.Add(item);
        return item;
    }

    public static ItemDrop.ItemData Equip(string prefab, MagicItem magic)
    {
        var item = Give(prefab, magic);
        Assert.True(Player.m_localPlayer.EquipItem(item));
        return item;
    }

    /// <summary>Meets the trader standing before the player (spawned there if none is) and opens its
    /// store, as the player's interaction does.</summary>
    public static void OpenStore(string prefab)
    {
        if (StoreGui.IsVisible()) StoreGui.instance.Hide();
        var trader = Spawned.Where(g => g != null && g.name.StartsWith(prefab)).Select(g => g.GetComponent<Trader>()).FirstOrDefault(t => t != null)
            ?? Spawn(prefab, new Vector3(0f, 0f, 2f)).GetComponent<Trader>();
        Assert.True(trader.Interact(Player.m_localPlayer, false, false));
    }

    /// <summary>Puts the shared world back after a test: the store and the inventory closed, what was
    /// given taken back, what was spawned or tracked destroyed, the player at the origin.</summary>
    public static void CleanUp()
    {
        var me = Player.m_localPlayer;
        if (StoreGui.IsVisible()) StoreGui.instance.Hide();
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        foreach (var item in Given)
        {
            me.UnequipItem(item, false);
            me.GetInventory().RemoveItem(item);
        }
        foreach (var go in Spawned) if (go != null) ZNetScene.instance.Destroy(go);
        Given.Clear();
        Spawned.Clear();
        me.transform.position = Vector3.zero;
        Engine.Frame();
    }
}
