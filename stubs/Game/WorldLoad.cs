// Plain stand-in for the game's world loading: this stand-in's own routine builds the single-player
// world the way the game's scene does (managers, the content catalogue, the HUD, the console), then
// the game's own Game.Start spawns the local player at the origin on the first frame.
using UnityEngine;

public static partial class World
{
    public static GameObject Main;
    /// <summary>The game's console; lines typed by the host or a test run through it.</summary>
    public static Terminal Console;

    public static void Load()
    {
        if (Main != null) return;
        Content.Build();
        Main = new GameObject("_GameMain");
        Main.AddComponent<ZNet>();
        Main.AddComponent<ZoneSystem>();
        Main.AddComponent<EnvMan>();
        Main.AddComponent<AudioMan>();

        var scene = Dormant<ZNetScene>("_ZNetScene");
        scene.m_prefabs.AddRange(Content.Prefabs);
        scene.gameObject.SetActive(true);
        var db = Dormant<ObjectDB>("_ObjectDB");
        db.m_items.AddRange(Content.Items);
        db.m_recipes.AddRange(Content.Recipes);
        db.m_StatusEffects.AddRange(Content.StatusEffects);
        db.gameObject.SetActive(true);

        var hud = new GameObject("_Hud");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Minimap>();
        hud.AddComponent<EnemyHud>();
        hud.AddComponent<InventoryGui>();
        hud.AddComponent<StoreGui>();
        hud.AddComponent<Chat>();
        // Each area's part of the scene, in WorldLoad.<Area>.cs.
        LoadLoot(hud);
        LoadPowers(hud);
        LoadEnemies(hud);
        LoadEvents(hud);
        LoadVendors(hud);
        LoadQuests(hud);
        LoadInterface(hud);

        var game = Dormant<Game>("_Game");
        game.m_playerPrefab = Content.PlayerPrefab;
        game.gameObject.SetActive(true);
        Console = new GameObject("_Console").AddComponent<Terminal>();
        Engine.Frame();
    }

    static partial void LoadLoot(GameObject hud);
    static partial void LoadPowers(GameObject hud);
    static partial void LoadEnemies(GameObject hud);
    static partial void LoadEvents(GameObject hud);
    static partial void LoadVendors(GameObject hud);
    static partial void LoadQuests(GameObject hud);
    static partial void LoadInterface(GameObject hud);

    /// <summary>A component on an inactive object, to be filled before it wakes.</summary>
    static T Dormant<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    /// <summary>Runs one console line as typed, then a few frames.</summary>
    public static void Run(string line, int frames = 3)
    {
        Console.TryRunCommand(line);
        Engine.Frames(frames);
    }
}
