using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using LegendaryLoot.Core;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace LegendaryLoot;

public static class TooltipFonts
{
    // ---------------------------------------------------------------- loading

    private static readonly Dictionary<FontRole, string> Files = new()
    {
        { FontRole.Title, "SpectralSC-ExtraBold.ttf" },
        { FontRole.Description, "SpectralSC-Italic.ttf" },
        { FontRole.Heading, "SpectralSC-Bold.ttf" },        // section lead-ins
        { FontRole.Label, "SpectralSC-Medium.ttf" },        // property names
        { FontRole.Value, "FacultyGlyphic-Regular.ttf" },   // the numbers and runes
        { FontRole.Affix, "SpectralSC-Regular.ttf" },       // affix text
        { FontRole.SkillName, "SpectralSC-SemiBold.ttf" },  // skill names
    };

    private static readonly Dictionary<FontRole, TMP_FontAsset> Fonts = [];

    private static bool _loaded;
    private static TMP_FontAsset _fallback;

    // True if the mod's fonts are in use. They can fail to load (missing font,
    // failed atlas), in which case the in-game fonts are used everywhere.
    public static bool Active => Plugin.TooltipFontChoice.Value == TooltipFont.Designed && EnsureLoaded();

    public static TMP_FontAsset Get(FontRole role)
    {
        return EnsureLoaded() && Fonts.TryGetValue(role, out TMP_FontAsset font) ? font : null;
    }

    // Wrap, with the right treatment of linebreaks — TMP is inconsistent about
    // whether < font> covers a newline, depending on the font's features.
    public static string Wrap(FontRole role, string text)
    {
        // Label text is never wrapped, and while the mod's fonts are inactive nothing is wrapped,
        // so the game's markup is returned unchanged.
        if (!Active || string.IsNullOrEmpty(text) || role == FontRole.Label)
        {
            return text;
        }
        // The name must match the one Load gives the asset and registers with
        // MaterialReferenceManager, or TMP cannot resolve the font tag.
        string open = $"<font=\"{AssetName(role)}\">";
        switch (role)
        {
            case FontRole.Description:
                // smallcaps is closed around the <font> and re-opened after it.
                return "</smallcaps>" + open + text + "</font><smallcaps>";
            case FontRole.Value:
                // Values are drawn a little smaller than the surrounding text.
                return open + "<size=" + ValueSize + ">" + text + "</size></font>";
            default:
                return open + text + "</font>";
        }
    }

    // Wraps the text in small caps, unless it already starts with them.
    public static string SmallCaps(string text)
    {
        // The prefix check keeps a second call on the same text from nesting another pair of
        // small-caps tags.
        return !Active || string.IsNullOrEmpty(text) || text.StartsWith("<smallcaps>", StringComparison.Ordinal)
            ? text
            : "<smallcaps>" + text + "</smallcaps>";
    }

    // Our fonts' fallback is the game's body font — set it from any text that
    // uses it.
    public static void SetFallback(TMP_FontAsset gameFont)
    {
        // Passing the same font again is a no-op, as is passing null.
        if (gameFont == null || _fallback == gameFont)
        {
            return;
        }
        _fallback = gameFont;
        foreach (TMP_FontAsset font in Fonts.Values)
        {
            // Several roles can share the label asset, so the Contains check keeps the game font
            // from being added to one table more than once.
            if (font.fallbackFontAssetTable != null && !font.fallbackFontAssetTable.Contains(gameFont))
            {
                font.fallbackFontAssetTable.Add(gameFont);
            }
        }
    }

    private static string AssetName(FontRole role)
    {
        return "LLA-" + role;
    }

    /// <summary>
    /// Loading is tried only once per session. The mod's fonts count as usable only when the Label
    /// font loaded, since it stands in for every other role.
    /// </summary>
    private static bool EnsureLoaded()
    {
        if (_loaded)
        {
            return Fonts.ContainsKey(FontRole.Label);
        }
        // This is set before loading, so a font that fails or throws is not retried on every later
        // call.
        _loaded = true;
        foreach (KeyValuePair<FontRole, string> pair in Files)
        {
            try
            {
                TMP_FontAsset font = Load(pair.Key, pair.Value);
                if (font != null)
                {
                    Fonts[pair.Key] = font;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Couldn't load font {pair.Value}: {ex.Message}");
            }
        }
        Plugin.Log.LogInfo($"Tooltip fonts loaded: {Fonts.Count} of {Files.Count}.");
        // Any role whose font is missing falls back to the label font.
        if (Fonts.TryGetValue(FontRole.Label, out TMP_FontAsset label))
        {
            // This fill-in makes Get return the label font for every role whenever the label font
            // loaded, and null for every role otherwise.
            foreach (FontRole role in Files.Keys)
            {
                if (!Fonts.ContainsKey(role))
                {
                    Fonts[role] = label;
                }
            }
        }
        return Fonts.ContainsKey(FontRole.Label);
    }

    private static TMP_FontAsset Load(FontRole role, string file)
    {
        string path = FindFile(file);
        if (path is null)
        {
            Plugin.Log.LogWarning($"Font not found: {file} (put it in the mod's fonts folder).");
            return null;
        }
        // Face index 0, sampled at 64 points with 6 pixels of atlas padding, SDF anti-aliased,
        // into a 1024×1024 atlas.
        TMP_FontAsset font = TMP_FontAsset.CreateFontAsset(path, 0, 64, 6, GlyphRenderMode.SDFAA, 1024, 1024);
        if (font == null)
        {
            Plugin.Log.LogWarning($"Couldn't load {file}.");
            return null;
        }
        if (role == FontRole.Description)
        {
            // The description font is created without reading its font features. Wrap notes that
            // TMP's handling of newlines inside a font tag varies with those features.
            font.getFontFeatures = false;
        }
        // Give each asset and its material a unique name and hash before
        // registering it.
        font.name = AssetName(role);
        // TMP finds a font named in a font tag by this name and hash, so both must come from
        // AssetName.
        font.hashCode = TMP_TextUtilities.GetHashCode(font.name);
        if (font.material != null)
        {
            AddOutline(font.material);
            font.material.name = font.name + " Material";
            font.materialHashCode = TMP_TextUtilities.GetSimpleHashCode(font.material.name);
        }
        // SetFallback adds to this table and skips assets whose table is null.
        font.fallbackFontAssetTable ??= [];
        MaterialReferenceManager.AddFontAsset(font);
        return font;
    }

    // The in-game fonts are outlined by the shader; the stock TMP ones look like
    // dark text on a dark wood panel without it.
    private static void AddOutline(Material m)
    {
        if (m.HasProperty("_OutlineWidth"))
        {
            m.SetFloat("_OutlineWidth", OutlineWidth);
        }
        if (m.HasProperty("_OutlineColor"))
        {
            m.SetColor("_OutlineColor", new Color(0f, 0f, 0f, 1f));
        }
        if (m.HasProperty("_FaceDilate"))
        {
            m.SetFloat("_FaceDilate", 0f);
        }
        m.EnableKeyword("OUTLINE_ON");
    }

    private static string FindFile(string filename)
    {
        // If the assembly location is empty, the candidates below become paths relative to the
        // working directory.
        string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        // The first existing file wins, so a copy in the "fonts" folder beside the DLL takes
        // precedence over the others.
        foreach (string candidate in new[]
        {
            Path.Combine(dllDir, "fonts", filename),
            Path.Combine(dllDir, filename),
            Path.Combine(dllDir, "LegendaryLootARPG", "fonts", filename),
            Path.Combine(dllDir, "LegendaryLootARPG", filename),
        })
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    // ---------------------------------------------------------------- styling

    // Restyles a whole tooltip and puts small caps across all of it.
    public static string Style(string text)
    {
        // The styled marker at the start makes a second call return the text as it is.
        if (string.IsNullOrEmpty(text) || text.StartsWith(StyledMarker, StringComparison.Ordinal))
        {
            return text;
        }
        // What follows the game's tooltip: the mod's affixes, and Keen's
        // skill descriptions.
        int own = text.IndexOf(OurMarker, StringComparison.Ordinal);
        int keen = text.IndexOf(KeenCombatMarker, StringComparison.Ordinal);
        // Only the part before the earlier of the two markers counts as the game's own tooltip.
        // For example, with our marker at 100 and Keen's at 40, the cut is 40.
        int cut = own >= 0 ? own : keen >= 0 ? keen : text.Length;
        if (keen >= 0 && own >= 0 && keen < own)
        {
            cut = keen;
        }

        var sb = new StringBuilder(StyledMarker + "<smallcaps>");
        sb.Append(StyleVanilla(text.Substring(0, cut)));
        // Our affixes come first here. They are copied unstyled up to Keen's marker, and Keen's
        // block runs to the end.
        if (keen > cut)
        {
            // Keen's separator can share a line with our last affix.
            sb.Append(text, cut, keen - cut);
            sb.Append(StyleKeenCombat(text.Substring(keen)));
        }
        else if (keen == cut)
        {
            // Keen's block comes first and ends where our affixes begin, or at the end of the
            // text.
            int end = own > keen ? own : text.Length;
            sb.Append(StyleKeenCombat(text.Substring(keen, end - keen)));
            if (end < text.Length)
            {
                sb.Append(text, end, text.Length - end);
            }
        }
        else
        {
            // There is no Keen block, so the rest is copied unstyled. If there is no marker at
            // all, this appends nothing.
            sb.Append(text, cut, text.Length - cut);
        }
        return sb + "</smallcaps>";
    }

    // The game's tooltip: a display name, an italic flavour text, then stat
    // lines — "Cooldown: 5 seconds", with the number coloured, or an
    // uncoloured heading line.
    private static string StyleVanilla(string part)
    {
        string[] lines = part.Split('\n');
        // If the first line has no colon and more lines follow, every line up to the first blank
        // one gets the description font. After that, every line is a stat line.
        bool afterDisplayName = lines.Length > 1 && !lines[0].Contains(":");
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.Trim().Length == 0)
            {
                afterDisplayName = false;
            }
            else if (afterDisplayName)
            {
                // The italic tags are dropped because the description font is itself an italic
                // face.
                lines[i] = Wrap(FontRole.Description, Italic.Replace(line, ""));
            }
            else
            {
                lines[i] = StyleStatLine(line);
            }
        }
        return string.Join("\n", lines);
    }

    // Keen's skill block: the skill name is the first nonblank line, italic
    // lines are descriptions, the rest are stat lines.
    private static string StyleKeenCombat(string part)
    {
        string[] lines = part.Split('\n');
        bool named = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.Trim().Length == 0)
            {
                continue;
            }
            if (!named)
            {
                named = true;
                // Only the first nonblank line gets the skill-name font. Its bold tags are
                // stripped.
                lines[i] = Wrap(FontRole.SkillName, Bold.Replace(line, ""));
            }
            else if (line.Contains("<i>"))
            {
                lines[i] = Wrap(FontRole.Description, Italic.Replace(line, ""));
            }
            else
            {
                lines[i] = StyleStatLine(line);  // the cooldown block, if any
            }
        }
        return string.Join("\n", lines);
    }

    private static string StyleStatLine(string line)
    {
        // A line with a colon keeps its text and colour tags, and each coloured span gets the
        // value font. For example, "Cooldown: <color=#fc0>5</color> seconds" has only "5" wrapped.
        // A line without a colon is treated as a heading.
        return line.Contains(":")
            ? ColorValue.Replace(line, m => m.Groups[1].Value + Wrap(FontRole.Value, m.Groups[2].Value) + m.Groups[3].Value)
            : Wrap(FontRole.Heading, Bold.Replace(line, ""));
    }

    /// <summary>
    /// The lazy match takes each colour span on its own when a line has several.
    /// </summary>
    private static readonly Regex ColorValue = new(@"(<color=[^>]+>)(.*?)(</color>)", RegexOptions.Compiled);
    private static readonly Regex Bold = new(@"</?b>", RegexOptions.Compiled);
    private static readonly Regex Italic = new(@"</?i>", RegexOptions.Compiled);
    private const string ValueSize = "85%";

    // Width of the glyph outline added to each font's material.
    private const float OutlineWidth = 0.1f;

    // The mod's affixes, and where Keen Combat's block begins.
    private const string OurMarker = "<link=\"lla_affixes\">";
    /// <summary>
    /// This is an empty link, so it marks a styled tooltip without adding visible text.
    /// </summary>
    private const string StyledMarker = "<link=\"lla_styled\"></link>";
    private const string KeenCombatMarker = "<link=\"kc_skill\">";
}
