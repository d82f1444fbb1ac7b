/*
 * Plugin entry point that binds the configuration entries, registers most of them with server
 * sync, loads data and sounds, and applies the assembly's Harmony patches. Awake fixes the order:
 * config entries first, then DataStore.Init, then sound loading that reads the vendor stalls
 * DataStore provides, and PatchAll last. Other classes read the static ConfigEntry fields and call
 * Debug for optional logging. Update hands each frame to DataStore.ProcessPending, and OnDestroy
 * removes this mod's patches.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LegendaryLoot.Core;
using LegendaryLoot.Data;
using LegendaryLoot.Loot;
using LegendaryLoot.Visuals;
using ServerSync;
using UnityEngine;
using LegendaryLoot.Vendors;

namespace LegendaryLoot;

[BepInPlugin(ModGuid, ModName, ModVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "MiviTix.LegendaryLootARPG";
    public const string ModName = "Legendary Loot and ARPG";
    public const string ModVersion = "0.0.61";

    /// <summary>
    /// Set at the start of Awake; static readers elsewhere see null until the plugin has woken.
    /// </summary>
    public static Plugin Instance;
    public static BepInEx.Logging.ManualLogSource Log;

    /// <summary>
    /// One shared sync object for every entry added through config; ModRequired and
    /// MinimumRequiredVersion are the version checks ServerSync applies between server and clients.
    /// </summary>
    public static readonly ConfigSync ConfigSync = new(ModGuid) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = "0.0.61", ModRequired = true };
    public static ConfigEntry<bool> ServerConfigLocked;
    /// <summary>
    /// Not synced, so each player turns loot-roll logging on for their own log only.
    /// </summary>
    public static ConfigEntry<bool> DebugLogging;

    // Loot
    public static ConfigEntry<float> DropMultiplier;
    public static ConfigEntry<UniqueChancePreset> UniqueChance;
    public static ConfigEntry<float> UniqueDropRate;   // 1x-5x, multiplies the final Unique chance (after the loot.yml scale)
    public static ConfigEntry<bool> NextBiomeDrops;    // low chance that a drop comes from the next biome
    public static ConfigEntry<float> EnemyCount;       // 1x (normal) to 3x
    public static ConfigEntry<float> WeaponShare;
    public static ConfigEntry<float> PersonalLootMinutes;
    public static ConfigEntry<float> BossLootRange;
    public static ConfigEntry<bool> CraftedItemsRoll;
    public static ConfigEntry<bool> UnfinishedUniques; // testing only: drop Uniques before their named power is coded
    public static ConfigEntry<bool> ResetQuests;       // button: drops all quests, refills today's offers
    public static ConfigEntry<bool> BossHealthNumbers;
    public static ConfigEntry<bool> RecipeSearchEnabled;
    public static ConfigEntry<bool> AlwaysModKeyboard; // controller typing: mod keyboard even on Steam Deck

    // Scaling
    public static ConfigEntry<float> HealthPerExtraPlayer; // % more health per extra nearby player (0 = off)
    public static ConfigEntry<float> ExtraPlayerRange;     // how close counts as "near" them

    // Visuals
    public static ConfigEntry<bool> ShowLightShafts;
    public static ConfigEntry<TooltipFont> TooltipFontChoice;
    public static ConfigEntry<bool> TooltipFrame;
    public static ConfigEntry<float> TooltipTextureStrength; // how much the rocky wash shows on magic tooltips (0-1)
    public static ConfigEntry<float> TooltipMaxHeight;       // tooltip cap, share of screen height; longer scrolls

    private Harmony _harmony;

    /// <summary>
    /// The null check lets this be read before Awake binds the entry, returning false in that case.
    /// </summary>
    public static bool AllUniquesForTesting => UnfinishedUniques != null && UnfinishedUniques.Value;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Bound directly rather than through config, so it gets no sync suffix and is registered
        // as the locking entry instead of a normal synced one; its value decides whether synced
        // entries follow the server.
        ServerConfigLocked = Bind<bool>("1 - General", "Lock configuration", true,
            "If on, only server admins can change synced settings, and every player uses the server's values.");
        ConfigSync.AddLockingConfigEntry(ServerConfigLocked);
        DebugLogging = config<bool>("1 - General", "Debug logging", false,
            "Writes every loot roll to the BepInEx log. Useful while testing.", synced: false);

        // AcceptableValueRange makes BepInEx clamp values outside the range, so a value of 10 in
        // the config file is read as 3.
        DropMultiplier = config<float>("2 - Loot", "Drop chance multiplier", 1f,
            new ConfigDescription("Multiplies the chance that a kill drops gear. 1 = normal.",
                new AcceptableValueRange<float>(0.1f, 3f)));
        UniqueChance = config<UniqueChancePreset>("2 - Loot", "Unique chance", UniqueChancePreset.Normal,
            "How often Uniques drop. Normal uses the biome table; Always makes every drop Unique (for testing).");
        UniqueDropRate = config<float>("2 - Loot", "Unique drop rate", 1f,
            new ConfigDescription("Multiplies every Unique chance, 1x to 5x (after loot.yml's uniqueChanceScale, which halves them by default).",
                new AcceptableValueRange<float>(1f, 5f)));
        NextBiomeDrops = config<bool>("2 - Loot", "Drops from the next biome", false,
            "Off: gear drops only come from the biome you're in. On: a small chance (loot.yml nextBiomeChance, 3%) that a drop comes from the next biome up.");
        WeaponShare = config<float>("2 - Loot", "Weapon share", 0.5f,
            new ConfigDescription("Share of drops that are weapons. The rest are armor and trinkets.",
                new AcceptableValueRange<float>(0f, 1f)));
        PersonalLootMinutes = config<float>("2 - Loot", "Personal loot minutes", 5f,
            new ConfigDescription("Minutes a drop stays reserved for its owner before anyone can pick it up.",
                new AcceptableValueRange<float>(0f, 60f)));
        BossLootRange = config<float>("2 - Loot", "Boss loot range", 50f,
            new ConfigDescription("Players within this many metres of a boss when it dies get their own boss drops.",
                new AcceptableValueRange<float>(10f, 200f)));
        CraftedItemsRoll = config<bool>("2 - Loot", "Crafted items roll affixes", true,
            "Crafted weapons, armor and trinkets roll a tier and affixes like a 0-star drop from the item's biome.");
        UnfinishedUniques = config<bool>("2 - Loot", "Unfinished Uniques (testing)", false,
            "Lets Uniques drop before their named power is coded, so you can test names, colors and tooltips. Their power does nothing yet.");
        // Unsynced, so each player ticks it for themselves.
        ResetQuests = config<bool>("4 - Vendors", "Reset my quests", false,
            "Tick this to drop all your active quests (and their map pins) and bring back every quest offer for today. It unticks itself. For testing, or a fresh start.",
            synced: false);
        // Setting Value back to false inside the handler raises SettingChanged again; the early
        // return on false stops that second call from resetting twice, so the box works as a
        // one-shot button.
        ResetQuests.SettingChanged += (_, __) =>
        {
            if (!ResetQuests.Value) return;
            QuestBoard.ResetAll();
            ResetQuests.Value = false;
        };

        ShowLightShafts = config<bool>("3 - Visuals", "Light shafts", true,
            "Show a beam of light in the tier's color above dropped gear.", synced: false);
        TooltipFontChoice = config<TooltipFont>("3 - Visuals", "Tooltip font", TooltipFont.Designed,
            "Fonts for item tooltips. Designed: Spectral SC and Faculty Glyphic (bundled, free fonts). Norse: Valheim's runic font. Vanilla: no change.",
            synced: false);
        TooltipFrame = config<bool>("3 - Visuals", "Tooltip frame", true,
            "Draw a worn bronze frame around item tooltips.", synced: false);
        TooltipTextureStrength = config<float>("3 - Visuals", "Tooltip texture strength", 0.30f,
            new ConfigDescription("How much of the rocky texture shows in magic item tooltips. 0 = smooth color, 1 = full texture. To use your own pattern, put tooltip_texture.png (greys) in the mod's textures folder.",
                new AcceptableValueRange<float>(0f, 1f)),
            synced: false);
        // Any change to the strength calls Weathering.ResetTooltipWash, so the wash is not left at
        // the old strength.
        TooltipTextureStrength.SettingChanged += (_, __) => Weathering.ResetTooltipWash();
        TooltipMaxHeight = config<float>("3 - Visuals", "Tooltip max height", 0.80f,
            new ConfigDescription("Tallest an item tooltip can be, as a share of the screen height. Longer tooltips scroll with the mouse wheel or the right stick.",
                new AcceptableValueRange<float>(0.3f, 0.95f)),
            synced: false);
        RecipeSearchEnabled = config<bool>("3 - Visuals", "Recipe search", true,
            "A search box above the crafting list (controller: press the right stick to type; Steam's keyboard opens in Big Picture).", synced: false);
        AlwaysModKeyboard = config<bool>("3 - Visuals", "Always use mod keyboard", false,
            "Controller typing: off = Steam's keyboard in Steam Big Picture / SteamOS and the mod's own keyboard everywhere else; on = always the mod's.",
            synced: false);
        BossHealthNumbers = config<bool>("3 - Visuals", "Boss health numbers", true,
            "Show the boss's health as numbers (current / max) on the boss health bar.", synced: false);
        EnemyCount = config<float>("5 - Enemies", "Enemy count", 1f,
            new ConfigDescription("Multiplies how many creatures spawn, 1x (normal) to 3x: overworld spawns, raids, nests, camps, dungeons, Horde waves and Hunted packs. Bosses, Apex Predators and the other events are never multiplied.",
                new AcceptableValueRange<float>(1f, 3f)));
        HealthPerExtraPlayer = config<float>("5 - Enemies", "Health per extra player", 30f,
            new ConfigDescription("Percent more health creatures get for each additional player near them (bosses and unique enemies included). 2 players: +30%, 3 players: +60%. 0 = off.",
                new AcceptableValueRange<float>(0f, 200f)));
        ExtraPlayerRange = config<float>("5 - Enemies", "Extra player range", 50f,
            new ConfigDescription("Players within this many metres of a creature count for its extra health.",
                new AcceptableValueRange<float>(10f, 200f)));

        // Has to come before the stall loop below, which reads DataStore.Vendors.
        DataStore.Init(this);
        SoundLibrary.Load(this, "magicdrop.ogg", "uniqueitemsound.ogg", "ravenattack.ogg", "thrashersound.ogg", "windfurysound.ogg", "throatcuttersound.ogg", "mistcloaksound.ogg");
        // stall voice lines: every voice named by a stall is loaded
        foreach (var st in DataStore.Vendors.Stalls.Values)
            if (st != null && !string.IsNullOrEmpty(st.Voice))
                SoundLibrary.LoadPrefix(this, st.Voice);
        // Patching comes last, so patched methods do not run before the config entries and data
        // exist.
        _harmony = new Harmony(ModGuid);
        _harmony.PatchAll();
        Log.LogInfo($"{ModName} {ModVersion} loaded.");
    }

    /// <summary>
    /// Calls DataStore.ProcessPending once per frame, from Unity's main thread.
    /// </summary>
    private void Update() => DataStore.ProcessPending();

    /// <summary>
    /// UnpatchAll with this mod's id removes only the patches made under it. The null-conditional
    /// covers an Awake that failed before creating it.
    /// </summary>
    private void OnDestroy() => _harmony?.UnpatchAll(ModGuid);

    /// <summary>
    /// Plain bind with no sync registration and no suffix; used only for the lock entry.
    /// </summary>
    private ConfigEntry<T> Bind<T>(string group, string name, T value, string description)
        => Config.Bind(group, name, value, new ConfigDescription(description));

    /// <summary>
    /// Overload for a string description: it wraps the text in a ConfigDescription with no value
    /// range and hands off to the overload below. Because synced defaults to true, entries follow
    /// the server unless the call passes synced: false.
    /// </summary>
    private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synced = true)
        => config(group, name, value, new ConfigDescription(description), synced);

    private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synced = true)
    {
        // The suffix is added to the text written to the config file, e.g. "Multiplies the chance
        // that a kill drops gear. 1 = normal. [Synced with server]".
        var suffix = synced ? " [Synced with server]" : " [Not synced with server]";
        // A new ConfigDescription is built because its Description text cannot be set on the one
        // passed in; the value range and tags are carried over, so limits such as 0.1 to 3 still
        // apply.
        var full = new ConfigDescription(description.Description + suffix, description.AcceptableValues, description.Tags);
        var entry = Config.Bind(group, name, value, full);
        // Unsynced entries are still added to ConfigSync, but with SynchronizedConfig set to false
        // so each player keeps their own value.
        ConfigSync.AddConfigEntry(entry).SynchronizedConfig = synced;
        return entry;
    }

    /// <summary>
    /// Writes to the BepInEx log only when debug logging is bound and turned on; calls made before
    /// Awake binds it are dropped silently.
    /// </summary>
    public static void Debug(string message)
    {
        if (DebugLogging != null && DebugLogging.Value)
            Log.LogInfo(message);
    }
}
