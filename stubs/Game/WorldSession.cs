// Plain stand-in for the game's session (Game, player profile) and its console (Terminal), written
// from this project's calls. Single player: the session is the server.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public GameObject m_playerPrefab;
    public Vector3 m_spawnPoint = Vector3.zero;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public bool m_shuttingDown;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Registers the game's routed RPCs, then spawns the local player when there is one to spawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
        ZRoutedRpc.instance.Register<string, int, Vector3, bool>("DiscoverLocationResponse", RPC_DiscoverLocationResponse);
        if (m_playerPrefab != null || Player.m_localPlayer != null) SpawnPlayer(m_spawnPoint);
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Makes the local player from m_playerPrefab, or moves the one there is, to the spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Player.m_localPlayer;
        if (player == null && m_playerPrefab != null)
        {
            player = UnityEngine.Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
            if (player != null) player.SetLocalPlayer();
        }
        else if (player != null)
        {
            player.transform.position = spawnPoint;
        }
        return player;
    }

    /// <summary>Writing the profile to disk is not rebuilt; the patches on it run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint) { }

    /// <summary>Saves, then leaves the world: the local player is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueLogout()
    {
        SavePlayerProfile(true);
        m_shuttingDown = true;
        Player player = Player.m_localPlayer;
        if (player != null) UnityEngine.Object.Destroy(player.gameObject);
    }

    /// <summary>Asks the server for the closest location of that name; single player answers at once
    /// through the DiscoverLocationResponse RPC.</summary>
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
    {
        if (ZoneSystem.instance == null || ZRoutedRpc.instance == null) return;
        if (ZoneSystem.instance.FindClosestLocation(name, point, out ZoneSystem.LocationInstance closest))
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, "DiscoverLocationResponse", pinName, pinType, closest.m_position, showMap);
    }

    /// <summary>The server's answer: pins the location on the map, and opens the map when asked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DiscoverLocationResponse(long sender, string pinName, int pinType, Vector3 pos, bool showMap)
    {
        if (Minimap.instance == null) return;
        Minimap.instance.AddPin(pos, (Minimap.PinType)pinType, pinName, true, false);
        if (showMap) Minimap.instance.SetMapMode(Minimap.MapMode.Large);
    }
}

public class PlayerProfile
{
    public string m_playerName = "Player";
    public long m_playerID = 1L;

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Description;
        public bool IsCheat;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false) =>
            skipAllowedCheck || !IsCheat || context.IsCheatsEnabled();

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>The game's "devcommands": enables the commands marked as cheats.</summary>
    public static bool m_cheat;
    public static bool m_terminalInitialized;

    /// <summary>The console's output lines, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    public void Awake() => InitTerminal();

    /// <summary>Registers the game's own console commands once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string n in names)
                if (commands[n].IsValid(args.Context)) args.Context.AddString(n + " " + commands[n].Description);
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public bool IsCheatsEnabled() => m_cheat;

    public void AddString(string text) => m_chatBuffer.Add(text);

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string line = text?.Trim();
        if (string.IsNullOrEmpty(line)) return;
        string name = line.Split(' ')[0].ToLowerInvariant();
        if (!commands.TryGetValue(name, out ConsoleCommand command))
        {
            if (!silentFail) AddString("'" + name + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + name + "' is a cheat command: enable devcommands first.");
            return;
        }
        command.RunAction(new ConsoleEventArgs(line, this));
    }
}

public class ConsoleEventArgs
{
    public string[] Args;
    public Terminal Context;

    public ConsoleEventArgs(string line, Terminal context)
    {
        Context = context;
        Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
