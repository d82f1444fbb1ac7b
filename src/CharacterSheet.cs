/*
 * Adds a "Character Sheet" entry to the top of the texts menu and builds its text from the local
 * player's live numbers: buffs, offense, defense, resources, uniques and summed gear affixes. The
 * entry is built once when the topic list is filled. A nested patch then rebuilds it every half
 * second while it is selected, and it finds the entry again by its topic. SoundLibrary loads .ogg
 * files from disk with coroutines into a shared dictionary, and plays them later through a
 * short-lived 3D AudioSource. A sound only plays once its load has finished; until then lookups
 * return null and play calls do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using LegendaryLoot.Core;
using UnityEngine;

namespace LegendaryLoot;

/// <summary>Overview of the character's real numbers and active blessings, in the same menu
/// as the status effects. Percent bonuses of our items/abilities appear as a real total
/// (armor, damage, level), or a plus line next to the item's stats where that is more exact
/// (resistances, regeneration, stamina use).</summary>
[HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
public static class CharacterSheet
{
    /// <summary>
    /// Patch_Live only refreshes the entry at index 0 when its topic equals this string, so
    /// renaming it here renames it for both patches.
    /// </summary>
    public const string Title = "Character Sheet"; // topic of the entry, also used to find it again
    // Hex colors for headings and secondary text
    private const string Header = "#FFB21E";
    private const string Muted = "#9a9a9a";

    /// <summary>
    /// Runs after the vanilla list is filled, so the sheet is prepended to whatever topics the game
    /// produced.
    /// </summary>
    private static void Postfix(TextsDialog __instance)
    {
        var player = Player.m_localPlayer;
        // Without a local player (for example in the main menu) there is nothing to describe, so
        // no entry is added.
        if (player == null || __instance.m_texts == null) return;
        // Put the sheet first in the topic list.
        __instance.m_texts.Insert(0, new TextsDialog.TextInfo(Title, Build(player)));
    }

    /// <summary>Builds the character sheet text. Used by both the menu and its live refresh.</summary>
    public static string Build(Player p)
    {
        // Sections are appended in a fixed order. Section writes a blank separator only when the
        // builder already has text, so the first heading has no leading empty line.
        var sb = new StringBuilder();
        // Each buff is a tuple of stat key, value, remaining seconds and stack count, as
        // destructured in the loop below.
        var buffs = Powers.Buffs.Current();
        var zoneBonus = Powers.Areas.ZoneBonus(p, "damage");

        // --- Active effects from powers and other sources ---
        if (buffs.Count > 0 || zoneBonus > 0f || Powers.Specials.Feathers > 0)
        {
            // The section appears only when a buff, a positive zone bonus or at least one feather
            // exists.
            Section(sb, "Active effects");
            foreach (var (stat, value, remaining, stacks) in buffs)
            {
                // A single stack shows nothing extra; three stacks add " (3 stacks)".
                var stackNote = stacks > 1 ? $" ({stacks} stacks)" : "";
                // Remaining time is rounded up, so 2.3 seconds shows as "3 s" and a buff never
                // reads 0 s while still active.
                Line(sb, BuffName(stat), BuffValue(stat, value) + stackNote + $" <color={Muted}>{Mathf.CeilToInt(remaining)} s</color>");
            }
            if (zoneBonus > 0f) Line(sb, "Circle of power", "+" + Pct(zoneBonus) + " damage");
            if (Powers.Specials.Feathers > 0) Line(sb, "Raven Mantle feathers", Powers.Specials.Feathers.ToString());
        }

        // --- Outgoing combat ---
        Section(sb, "Offense");
        var weapon = p.GetCurrentWeapon();
        // The unarmed pseudo-weapon is skipped for the name and damage lines, but it still counts
        // for the mastery skill below.
        if (weapon != null && weapon.m_shared.m_name != "$item_unarmed")
        {
            Line(sb, "Weapon", Localization.instance.Localize(weapon.m_shared.m_name));
            var d = weapon.GetDamage();
            // The total comes first, and the per-type breakdown is added only when two or more
            // damage types are present.
            Line(sb, "Weapon damage", Num(d.GetTotalDamage()) + DamageBreakdown(d));
        }
        var crit = Powers.Crits.Chance(p);
        // The "(max 55%)" note appears once the chance reaches 55.
        Line(sb, "Critical strike chance", Pct(crit) + Cap(crit >= 55f, "55%"));
        var cm = Powers.Crits.Multiplier(p);
        // Invariant culture keeps the dot decimal separator. For example, 2.25 shows as "2.25x"
        // and 2.0 as "2x".
        Line(sb, "Critical strike damage", cm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x" + Cap(cm >= 2.5f, "2.5x"));

        foreach (var item in Effects.PlayerStats.EquippedItems(p))
        {
            var m = item.GetMagic();
            // Only the first equipped Rune of Seasons is listed, because of the break.
            if (m != null && m.IsUnique && m.UniqueId == "RuneofSeasons")
            {
                var season = Powers.Areas.CurrentSeason(5f);
                // Upper-cases the first letter of the season name and keeps the rest as it is.
                Line(sb, "Rune of Seasons", char.ToUpperInvariant(season[0]) + season.Substring(1) + " +25%");
                break;
            }
        }
        // With no weapon the mastery check uses Unarmed. The bow/crossbow check further down uses
        // None instead, so it never fires unarmed.
        var skill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.Unarmed;
        var skillLevel = p.GetSkills().GetSkillLevel(skill);
        // Mastery lines appear only for skill levels above 100. A level of exactly 100 shows
        // nothing.
        if (skillLevel > 100f)
        {
            // Crossbows report reload speed, bows draw speed, and every other skill attack speed.
            var kind = skill == Skills.SkillType.Crossbows
                ? "reload speed"
                : skill == Skills.SkillType.Bows ? "draw speed" : "attack speed";
            Line(sb, "Weapon mastery", $"{Num(skillLevel)} {skill}: +{Pct(Powers.AttackSpeed.MasteryBonus(p, skill))} {kind}");
        }
        var blockLevel = p.GetSkills().GetSkillLevel(Skills.SkillType.Blocking);
        if (blockLevel > 100f) Line(sb, "Blocking mastery", Num(blockLevel) + ": +" + Pct(Powers.AttackSpeed.MasteryBonus(p, Skills.SkillType.Blocking)) + " block power");
        var atk = Powers.AttackSpeed.AttackBonus(p);
        // Values between -0.05 and 0.05 are hidden so rounding noise doesn't produce a "+0%" line.
        if (Mathf.Abs(atk) >= 0.05f) Line(sb, "Attack speed", "+" + Pct(atk));
        var wskill = weapon != null ? weapon.m_shared.m_skillType : Skills.SkillType.None;
        if (wskill == Skills.SkillType.Bows || wskill == Skills.SkillType.Crossbows)
        {
            var ds = Powers.AttackSpeed.DrawBonus(p);
            if (Mathf.Abs(ds) >= 0.05f) Line(sb, wskill == Skills.SkillType.Bows ? "Draw speed" : "Reload speed", "+" + Pct(ds));
        }

        // --- Defense ---
        Section(sb, "Defense");
        Line(sb, "Armor", Num(p.GetBodyArmor()));
        var blocker = p.GetCurrentBlocker();
        // Block power scales with the Blocking skill factor. A player without a blocker gets no
        // line.
        if (blocker != null) Line(sb, "Block armor", Num(blocker.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking))));
        // Full resistance line: our values (capped) plus vanilla (demister, root, hollow), plus immunities.
        var physResist = Effects.PlayerStats.Get(p, "AddPhysicalResistancePercentage");
        var elemResist = Effects.PlayerStats.Get(p, "AddElementalResistancePercentage");
        var vanilla = p.GetDamageModifiers();
        Resist(sb, "Blunt", physResist + Effects.PlayerStats.Get(p, "AddBluntResistancePercentage"), vanilla.m_blunt);
        Resist(sb, "Slash", physResist + Effects.PlayerStats.Get(p, "AddSlashingResistancePercentage"), vanilla.m_slash);
        Resist(sb, "Pierce", physResist + Effects.PlayerStats.Get(p, "AddPiercingResistancePercentage"), vanilla.m_pierce);
        Resist(sb, "Fire", elemResist + Effects.PlayerStats.Get(p, "AddFireResistancePercentage"), vanilla.m_fire);
        Resist(sb, "Frost", elemResist + Effects.PlayerStats.Get(p, "AddFrostResistancePercentage"), vanilla.m_frost);
        Resist(sb, "Lightning", elemResist + Effects.PlayerStats.Get(p, "AddLightningResistancePercentage"), vanilla.m_lightning);
        Resist(sb, "Poison", elemResist + Effects.PlayerStats.Get(p, "AddPoisonResistancePercentage"), vanilla.m_poison);
        Resist(sb, "Spirit", Effects.PlayerStats.Get(p, "AddSpiritResistancePercentage"), vanilla.m_spirit);
        var immune = new List<string>();
        // Each name is looked up as a stat with the "Immune" prefix, for example "ImmuneBurning",
        // and any positive value counts as immune.
        foreach (var name in new[] { "Burning", "Freezing", "Frost", "Cold", "Wet", "Poison", "Tared" })
            if (Effects.PlayerStats.Get(p, "Immune" + name) > 0f) immune.Add(name);
        if (immune.Count > 0) Line(sb, "Immune to", string.Join(", ", immune));

        // --- Resources for your health and stamina ---
        Section(sb, "Resources");
        // The regeneration note is added only for a positive bonus. A zero or negative value
        // leaves just the maximum.
        Line(sb, "Health", Num(p.GetMaxHealth()) + Bonus(Effects.PlayerStats.Get(p, "ModifyHealthRegen"), "regen"));
        Line(sb, "Stamina", Num(p.GetMaxStamina()) + Bonus(Effects.PlayerStats.Get(p, "ModifyStaminaRegen"), "regen"));
        // The Eitr line is hidden for characters whose maximum Eitr is zero.
        if (p.GetMaxEitr() > 0f) Line(sb, "Eitr", Num(p.GetMaxEitr()) + Bonus(Effects.PlayerStats.Get(p, "ModifyEitrRegen"), "regen"));
        Line(sb, "Carry weight", Num(p.GetMaxCarryWeight()));
        Line(sb, "Unique Find", Pct(Effects.PlayerStats.Get(p, "Luck")));

        // --- Generated stats and specials ---
        Section(sb, "Movement and stamina");
        // Walks the game's equipment modifier tooltip table by index and reads the matching
        // modifier, status effects included, for each one.
        var tips = Player.s_equipmentModifierTooltips;
        for (var i = 0; tips != null && i < tips.Length; i++)
        {
            var v = p.GetEquipmentModifierPlusSE(i);
            // Modifiers are fractions, so anything under 0.0005 (0.05% after scaling) is skipped.
            if (Mathf.Abs(v) < 0.0005f) continue;
            // Converts the fraction to a percent and strips the tooltip's trailing colon. For
            // example, -0.05 shows "-5%" and 0.1 shows "+10%".
            Line(sb, Localization.instance.Localize(tips[i]).TrimEnd(':'), (v > 0 ? "+" : "") + Pct(v * 100f));
        }

        var uniques = new List<string>();
        foreach (var item in Effects.PlayerStats.EquippedItems(p))
        {
            var m = item.GetMagic();
            // Unique ids with no entry in the data store are skipped silently.
            if (m == null || !m.IsUnique || !Data.DataStore.UniqueById.TryGetValue(m.UniqueId, out var u)) continue;
            uniques.Add("<color=" + Tiers.GetHex(Tier.Unique) + ">" + u.Name + "</color>: " + u.Description);
        }
        if (uniques.Count > 0)
        {
            Section(sb, "Unique powers");
            foreach (var u in uniques) sb.AppendLine(u);
        }

        // --- All magic from equipped items, combined, one line per effect ---
        var combined = new SortedDictionary<string, float>();
        foreach (var item in Effects.PlayerStats.EquippedItems(p))
        {
            var m = item.GetMagic();
            if (m == null) continue;
            foreach (var a in m.Affixes)
            {
                combined.TryGetValue(a.Id, out var existing);
                combined[a.Id] = existing + a.Value;
            }
        }
        if (combined.Count > 0)
        {
            Section(sb, "All bonuses from gear");
            var lines = new List<string>();
            // Each summed value is formatted like a single tooltip affix, so the sheet matches
            // item tooltips.
            foreach (var kvp in combined) lines.Add(TooltipPatches.FormatAffix(new RolledAffix(kvp.Key, kvp.Value)));
            // Sorted on display texts so pages are easier to read: damage, resistances, etc
            lines.Sort((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
            foreach (var l in lines) sb.AppendLine(l);
            sb.AppendLine($"<color={Muted}>Weapon bonuses (damage, procs) only apply to hits with that weapon.</color>");
        }
        else
            sb.AppendLine() .AppendLine($"<color={Muted}>No magic gear equipped.</color>");
        return sb.ToString();
    }

    // --- Name mapping ---

    private static string BuffName(string stat) => stat switch
    {
        "damage" => "Damage",
        "moveSpeed" => "Movement speed",
        "attackSpeed" => "Attack speed",
        "damageTaken" => "Damage taken",
        "critChance" => "Critical strike chance",
        "critDamage" => "Critical strike damage",
        "immune" => "Immune to damage",
        "berserk" => "Berserk",
        _ => stat
    };

    /// <summary>
    /// Immunity and berserk are on/off effects, so their value is not shown. Other buffs get an
    /// explicit sign for non-negative values; Pct already supplies the minus.
    /// </summary>
    private static string BuffValue(string stat, float v)
        => stat == "immune" || stat == "berserk" ? "active" : ((v >= 0 ? "+" : "") + Pct(v));

    // --- Formatting ---

    private static void Section(StringBuilder sb, string title)
    {
        // The blank line separates sections but is not added before the first one.
        if (sb.Length > 0) sb.AppendLine();
        sb.AppendLine($"<color={Header}><b>{title}</b></color>");
    }

    private static void Line(StringBuilder sb, string label, string value) => sb.AppendLine($"{label}: <color=orange>{value}</color>");

    /// <summary>Resistance line: "Fire resistance: 40% (max 75%)".</summary>
    private static void Resist(StringBuilder sb, string type, float percent, HitData.DamageModifier vanilla)
    {
        // Shown resistance is capped at 75. For example, a raw 90 displays "75% (max 75%)".
        var total = Mathf.Min(percent, 75f);
        // A vanilla modifier other than Normal is appended as muted text, for example "(very
        // resistant)".
        var sources = vanilla != HitData.DamageModifier.Normal ? " <color=" + Muted + ">(" + ModName(vanilla) + ")</color>" : "";
        // A type is listed only when our total is positive or a vanilla modifier applies.
        if (total <= 0f && sources.Length == 0) return;
        Line(sb, type + " resistance", Pct(total) + Cap(percent > 75f, "75%") + sources);
    }

    /// <summary>
    /// Names without a two-word mapping fall back to the lower-cased enum name.
    /// </summary>
    private static string ModName(HitData.DamageModifier m) => m switch
    {
        HitData.DamageModifier.VeryResistant => "very resistant",
        HitData.DamageModifier.SlightlyResistant => "slightly resistant",
        HitData.DamageModifier.VeryWeak => "very weak",
        HitData.DamageModifier.SlightlyWeak => "slightly weak",
        _ => m.ToString().ToLowerInvariant()
    };

    private static string DamageBreakdown(HitData.DamageTypes d)
    {
        var parts = new List<string>();
        // Damage types of 0.05 or less are ignored so empty types don't clutter the breakdown.
        void Add(string n, float v) { if (v > 0.05f) parts.Add(n + " " + Num(v)); }
        Add("blunt", d.m_blunt); Add("slash", d.m_slash); Add("pierce", d.m_pierce);
        Add("fire", d.m_fire); Add("frost", d.m_frost); Add("lightning", d.m_lightning);
        Add("poison", d.m_poison); Add("spirit", d.m_spirit);
        // With one type or none, the breakdown would only repeat the total, so it returns an empty
        // string.
        return parts.Count <= 1 ? "" : " <color=" + Muted + ">(" + string.Join(", ", parts) + ")</color>";
    }

    private static string Bonus(float pct, string what)
        => pct > 0f ? " <color=" + Muted + ">(+" + Pct(pct) + " " + what + ")</color>" : "";

    private static string Cap(bool atCap, string cap) => atCap ? $" <color={Muted}>(max {cap})</color>" : "";

    /// <summary>
    /// Whole numbers print without decimals, and others with at most one decimal. For example, 12
    /// shows "12" and 12.34 shows "12.3".
    /// </summary>
    private static string Num(float v) => v.ToString(v % 1f == 0 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes a value that is already in percent; 12.345 shows "12.3%".
    /// </summary>
    private static string Pct(float v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>The character sheet live: refreshes the content while you can see it
    /// (buffs expire and HP/stamina change without opening the menu).</summary>
    [HarmonyPatch(typeof(TextsDialog), "Update")]
    private static class Patch_Live
    {
        /// <summary>
        /// The next allowed refresh time is static, so it is shared by every TextsDialog instance.
        /// </summary>
        private static float _next;

        private static void Postfix(TextsDialog __instance)
        {
            // Limits rebuilding to twice per second. Unscaled time keeps it ticking while menus
            // pause the game.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;
            var p = Player.m_localPlayer;
            // Index 0 is where Postfix inserts the sheet, so the refresh happens only while that
            // topic is selected.
            if (p == null || __instance.m_texts == null || __instance.m_texts.Count == 0 || __instance.m_selectionIndex != 0)
                return;
            var entry = __instance.m_texts[0];
            // The topic check makes sure index 0 is still our entry and not a vanilla topic.
            if (entry == null || entry.m_topic != Title || __instance.m_textArea == null) return;
            var text = Build(p);
            // An identical text is not written again, which avoids resetting the text area
            // needlessly.
            if (text == entry.m_text) return;
            entry.m_text = text;
            // The entry keeps the raw text, while the visible area gets the localized version, as
            // when the menu shows it.
            __instance.m_textArea.text = Localization.instance.Localize(text);
        }
    }
}

/// <summary>Sounds in our mod's audio folder. We load .ogg files ourselves and play them from a
/// temporary object at the position, so sounds sound from the right distance and direction.
/// Put the file in the mod's audio folder and reference it by name from code.</summary>
public static class SoundLibrary
{
    /// <summary>
    /// Keys are file names with extension, compared case-insensitively, so "MagicDrop.ogg" and
    /// "magicdrop.ogg" are the same entry.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Clips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches mixer groups by name. A null result is stored too, but GetGroup ignores a cached null
    /// and searches again.
    /// </summary>
    private static readonly Dictionary<string, UnityEngine.Audio.AudioMixerGroup> Groups = new();
    /// <summary>
    /// Stays null until the SFX group is found; after that it is reused.
    /// </summary>
    private static UnityEngine.Audio.AudioMixerGroup _sfxGroup;

    /// <summary>Loads the listed files from the audio folder. Call once at startup, from mod code.</summary>
    public static void Load(MonoBehaviour host, params string[] files)
    {
        // Each file loads in its own coroutine on the host. Loading is asynchronous, so Get
        // returns null until that coroutine has finished.
        foreach (var f in files) host.StartCoroutine(LoadClip(f));
    }

    /// <summary>A loaded sound by file name, or null if it isn't loaded.</summary>
    public static AudioClip Get(string file) => Clips.TryGetValue(file, out var c) ? c : null;

    /// <summary>Loads every file starting with the prefix from the mod's audio folder. Example prefix: "AR_".</summary>
    public static void LoadPrefix(MonoBehaviour host, string prefix)
    {
        // The folder of the mod assembly, or an empty string when it has none.
        var asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        // Scans the audio subfolder first, then the assembly folder. Only file names are passed
        // on, so FindAudioFile decides which copy is actually read.
        foreach (var dir in new[] { Path.Combine(asmDir, "audio"), asmDir })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var path in Directory.GetFiles(dir, prefix + "*.ogg"))
                host.StartCoroutine(LoadClip(Path.GetFileName(path)));
        }
    }

    /// <summary>Names of the already loaded files that start with the prefix (useful for a random choice).</summary>
    public static List<string> FindPrefix(string prefix)
    {
        // Only clips whose load has finished are listed, so calling this right after LoadPrefix
        // can return fewer names.
        var list = new List<string>();
        foreach (var name in Clips.Keys)
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) list.Add(name);
        return list;
    }

    /// <summary>Plays a loaded sound at a point. dry = no room reverb (UI sounds, so your
    /// own buttons aren't echoed by the cellar room they're held in).</summary>
    public static void PlayAt(string file, Vector3 position, float volume = 1f, float maxDistance = 40f, bool dry = false)
    {
        var clip = Get(file);
        // An unknown or not yet loaded sound is skipped without a message.
        if (clip == null) return;
        var go = new GameObject("LLA_Audio_" + clip.name);
        go.transform.position = position;
        var src = go.AddComponent<AudioSource>();
        // A spatial blend of 1 makes the sound fully 3D, so position and distance decide volume
        // and panning.
        src.spatialBlend = 1f;
        src.maxDistance = maxDistance;
        // Linear rolloff fades the sound to silence at maxDistance.
        src.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
        if (dry)
        {
            // Dry sounds prefer the "GUI" mixer group and fall back to SFX when no such group
            // exists.
            src.outputAudioMixerGroup = GetGroup("GUI") ?? GetSfxGroup();
            src.bypassReverbZones = true;
            src.reverbZoneMix = 0f;
        }
        else src.outputAudioMixerGroup = GetSfxGroup();
        // PlayOneShot applies the volume to this clip only, not to the source.
        src.PlayOneShot(clip, volume);
        // Remove the temporary object once the clip has finished.
        UnityEngine.Object.Destroy(go, clip.length + 0.5f);
    }

    private static UnityEngine.Audio.AudioMixerGroup GetGroup(string name)
    {
        if (Groups.TryGetValue(name, out var g) && g != null) return g;
        // Returns null while the audio manager or its master mixer is not available yet. Nothing
        // is cached in that case, so a later call tries again.
        if (AudioMan.instance == null || AudioMan.instance.m_masterMixer == null) return null;
        var found = AudioMan.instance.m_masterMixer.FindMatchingGroups(name);
        g = found != null && found.Length > 0 ? found[0] : null;
        Groups[name] = g;
        return g;
    }

    private static UnityEngine.Audio.AudioMixerGroup GetSfxGroup()
    {
        // Returns the cached group, or null while the mixer is missing. In both cases it does not
        // search.
        if (_sfxGroup != null || AudioMan.instance == null || AudioMan.instance.m_masterMixer == null) return _sfxGroup;
        var found = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX");
        if (found != null && found.Length > 0) _sfxGroup = found[0];
        return _sfxGroup;
    }

    /// <summary>
    /// Candidate paths are checked in order: the audio folder, the assembly folder, then the same
    /// two inside a "LegendaryLootARPG" subfolder. The first file that exists wins.
    /// </summary>
    public static string FindAudioFile(string filename)
    {
        var asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        foreach (var c in new[]
        {
            Path.Combine(asmDir, "audio", filename),
            Path.Combine(asmDir, filename),
            Path.Combine(asmDir, "LegendaryLootARPG", "audio", filename),
            Path.Combine(asmDir, "LegendaryLootARPG", filename),
        })
            if (File.Exists(c)) return c;
        // Null means no candidate exists; LoadClip logs this as a warning.
        return null;
    }

    /// <summary>
    /// Resolves the path, loads the file through a UnityWebRequest, and stores the clip under its
    /// file name.
    /// </summary>
    private static IEnumerator LoadClip(string filename)
    {
        var path = FindAudioFile(filename);
        if (path == null)
        {
            Plugin.Log.LogWarning($"Audio file not found: {filename} (put it in the mod's audio folder)");
            yield break;
        }

        // Builds a file URI with forward slashes so Windows paths are accepted by the request.
        using var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace("\\", "/"), AudioType.OGGVORBIS);
        // The coroutine waits here until the request finishes.
        yield return request.SendWebRequest();
        if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning($"Couldn't load {filename}: {request.error}");
            yield break;
        }
        var clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
        // The clip is named without its extension, but the dictionary key keeps it. Lookups
        // therefore need the full name, such as "magicdrop.ogg".
        clip.name = Path.GetFileNameWithoutExtension(filename);
        // Loading the same file name again replaces the earlier clip.
        Clips[filename] = clip;
        Plugin.Log.LogInfo($"Sound loaded: {filename} ({clip.length:0.00} s) from {path}");
    }

}
