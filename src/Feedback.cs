using System;
using System.Globalization;
using HarmonyLib;
using LegendaryLoot.Core;
using TMPro;
using UnityEngine;

namespace LegendaryLoot;

/// <summary>Sound when a magic item drops: clearly different from vanilla loot sounds.
/// Only freshly dropped items play it, not items that are loaded again from the world.</summary>
public static class DropSound
{
    public const string File = "magicdrop.ogg";          // in the audio folder, for magic drops
    public const string UniqueFile = "uniqueitemsound.ogg"; // for unique drops, if the file is present
    public const string DropTimeKey = "LLA.dropTime";
    private const double FreshSeconds = 5;

    /// <summary>Call just before drop.Drop(). Marks the item as "fresh loot", time marked by server.</summary>
    public static void MarkFresh(ItemDrop.ItemData item)
    {
        if (ZNet.instance == null) return;
        // Stored as text with one decimal in invariant culture, the same format TryPlay parses.
        item.m_customData[DropTimeKey] = ZNet.instance.GetTimeSeconds()
            .ToString("0.0", CultureInfo.InvariantCulture);
    }

    private static void TryPlay(ItemDrop drop)
    {
        var item = drop.m_itemData;
        if (item?.m_customData == null || ZNet.instance == null || !item.IsMagic()) return;
        if (!item.m_customData.TryGetValue(DropTimeKey, out var when)) return;
        if (!double.TryParse(when, NumberStyles.Float, CultureInfo.InvariantCulture, out var t)) return;
        // Start also runs for items loaded from the world, so only items marked within the last 5
        // s play. For example, a mark at 100.0 and a Start at 102.3 gives an age of 2.3, so the
        // sound plays.
        if (ZNet.instance.GetTimeSeconds() - t > FreshSeconds) return; // old item from world file, not fresh drop

        // Falls back to the normal magic sound when the unique file is not loaded.
        var usingUnique = item.GetMagic()?.Tier == Tier.Unique && SoundLibrary.Get(UniqueFile) != null;
        SoundLibrary.PlayAt(usingUnique ? UniqueFile : File, drop.transform.position);
    }

    [HarmonyPatch(typeof(ItemDrop), "Start")]
    private static class Patch_Start
    {
        private static void Postfix(ItemDrop __instance) => TryPlay(__instance);
    }
}

/// <summary>Gold look for our unique items in the GUI: tooltip names, character sheet
/// and messages. A vertical gold gradient with a slow wave, plus a bright sweep every few seconds.
/// Characters drawn in the marker color are recolored before rendering, and the text is
/// redrawn every frame while the marker is present. Uses unscaled time because game time
/// stands still in menus.</summary>
public class GoldShine : MonoBehaviour
{
    /// <summary>Turns the gold look for the whole text on or off.</summary>
    public static void SetWhole(TMP_Text text, bool whole)
    {
        if (text == null) return;
        var shine = text.GetComponent<GoldShine>();
        if (shine == null)
        {
            // Turning the look off never adds a component. An existing component stays, with Whole
            // cleared.
            if (!whole) return;
            shine = text.gameObject.AddComponent<GoldShine>();
        }
        shine.Whole = whole;
    }

    /// <summary>Adds the component to a text; parts drawn in the marker color (see Wrap) then turn gold.</summary>
    public static void Attach(TMP_Text text)
    {
        if (text != null && text.GetComponent<GoldShine>() == null)
            text.gameObject.AddComponent<GoldShine>();
    }
    public const string LinkId = "lla_gold";
    /// <summary>
    /// Must match Marker byte for byte (255, 215, 1), since Recolor compares the rendered rgb
    /// exactly.
    /// </summary>
    private const string MarkerHex = "#FFD701"; // marker color, recognized again in the rendered vertices
    private static readonly Color32 Marker = new(255, 215, 1, 255);
    // Gradient colors, from top to bottom:
    private static readonly Color Top = new(1f, 0.98f, 0.86f);
    private static readonly Color Mid = new(1f, 0.76f, 0.16f);
    private static readonly Color Bottom = new(0.52f, 0.26f, 0.03f);
    // Seconds between sweeps, and the duration of one sweep.
    private const float Period = 6f;
    private const float SweepTime = 0.9f;
    private const float BandWidth = 0.3f;
    private const float Highlight = 1f;

    /// <summary>Wraps text in the marker color and link tag, so it is drawn gold.</summary>
    public static string Wrap(string text) => "<color=" + MarkerHex + "><link=\"" + LinkId + "\">" + text + "</link></color>";

    private TMP_Text _text;
    private bool _logged;
    /// <summary>Whole text gets the gradient immediately, not only when the marker is found.</summary>
    public bool Whole;

    private void Awake()
    {
        _text = GetComponent<TMP_Text>();
        // Requires a TMP_Text on the same object. The handler is removed again in OnDestroy.
        _text.OnPreRenderText += Recolor;
    }

    private void OnDestroy()
    {
        if (_text != null) _text.OnPreRenderText -= Recolor;
    }

    private void LateUpdate()
    {
        var t = _text.text;
        // Without Whole, the redraw only happens while the raw text contains the marker hex.
        if (!Whole && (t == null || t.IndexOf(MarkerHex, StringComparison.OrdinalIgnoreCase) < 0)) return;
        // Redraw every frame so the animation keeps running.
        _text.havePropertiesChanged = true;
        _text.SetVerticesDirty();
    }

    private void Recolor(TMPro.TMP_TextInfo info)
    {
        if (info == null) return;
        // Sweep and wave use actual time, because in Valheim menus Game.timeScale is 0.
        var now = Time.unscaledTime;
        // The sweep runs during the first 0.9 s of each 6 s period. For example, now = 12.45 gives
        // phase 0.5, which puts the band centre at 0.5, the middle of the text.
        var phase = (now % Period) / SweepTime;
        var sweeping = phase <= 1f;
        // The band starts 0.3 left of the text and ends 0.3 right of it, so it enters and leaves
        // fully.
        var bandCenter = Mathf.Lerp(-BandWidth, 1 + BandWidth, phase);

        if (Whole)
        {
            // The whole text is gilded, whatever its own colors.
            Gild(info, 0, info.characterCount - 1, now, sweeping, bandCenter);
            return;
        }

        int start = -1;
        // The loop runs one past the last character so that a segment reaching the end is still
        // closed.
        for (int i = 0; i <= info.characterCount; i++)
        {
            bool mark = false;
            if (i < info.characterCount)
            {
                var ci = info.characterInfo[i];
                if (ci.isVisible)
                {
                    // Only the first vertex colour is checked. Any text drawn exactly in the
                    // marker colour is gilded as well.
                    var colors = info.meshInfo[ci.materialReferenceIndex].colors32;
                    if (colors != null && ci.vertexIndex < colors.Length)
                    {
                        var c = colors[ci.vertexIndex];
                        mark = c.r == Marker.r && c.g == Marker.g && c.b == Marker.b;
                    }
                }
                else if (start >= 0) continue; // space within gold segment doesn't end it
            }
            if (mark && start < 0) start = i;
            else if (!mark && start >= 0)
            {
                Gild(info, start, i - 1, now, sweeping, bandCenter);
                start = -1;
            }
        }

        if (!_logged && Plugin.DebugLogging?.Value == true)
        {
            // Logged once per text, only with debug logging on.
            _logged = true;
            Plugin.Debug("GoldShine active on " + name);
        }
    }

    /// <summary>Colors characters first to last: vertical gradient among gold shades
    /// (top brightest) plus sweep moving through line on top.</summary>
    private static void Gild(TMPro.TMP_TextInfo info, int first, int last, float now, bool sweeping, float bandCenter)
    {
        last = Mathf.Min(last, info.characterCount - 1);
        if (last < first) return;
        // X range of the gilded characters, for the horizontal sweep and wave.
        float minX = float.MaxValue, maxX = float.MinValue;
        for (int i = first; i <= last; i++)
        {
            var ci = info.characterInfo[i];
            if (!ci.isVisible) continue;
            if (ci.bottomLeft.x < minX) minX = ci.bottomLeft.x;
            if (ci.topRight.x > maxX) maxX = ci.topRight.x;
        }
        // At least 1, so the division stays finite even when nothing in the range is visible.
        var width = Mathf.Max(1f, maxX - minX);

        for (int i = first; i <= last; i++)
        {
            var ci = info.characterInfo[i];
            if (!ci.isVisible) continue;
            var colors = info.meshInfo[ci.materialReferenceIndex].colors32;
            var verts = info.meshInfo[ci.materialReferenceIndex].vertices;
            var vi = ci.vertexIndex;
            // All four corner vertices must be in range before any are written.
            if (colors == null || verts == null || vi + 3 >= colors.Length) continue;
            // Each of the four corners separately, so gradient and sweep run across the character.
            var ascender = ci.ascender;
            var descender = ci.descender;
            for (int v = 0; v < 4; v++)
            {
                var corner = verts[vi + v];
                // Height is measured against the line's ascender and descender, not the glyph box,
                // so equal heights get equal shades across letters.
                var h = Mathf.InverseLerp(descender, ascender, corner.y); // 0 bottom, 1 top
                var shine = h > 0.5f ? Color.Lerp(Mid, Top, (h - 0.5f) * 2f) : Color.Lerp(Bottom, Mid, h * 2f);
                // Slow wave along x over time.
                var wave = Mathf.Sin(((corner.x - minX) / width) * 9f - now * 3.5f) * 0.5f + 0.5f;
                shine = Color.Lerp(shine, Top, wave * 0.35f);
                if (sweeping)
                {
                    // Sweep moves along x, shifted a little by the corner's height so the band is slanted.
                    var d = (corner.x - minX) / width + (h - 0.5f) * 0.12f;
                    var lit = Mathf.Clamp01(1f - Mathf.Abs(d - bandCenter) / BandWidth);
                    // Smoothstep softens the band edges, e.g. 0.5 stays 0.5 and 0.25 becomes about
                    // 0.16.
                    lit *= lit * (3f - 2f * lit);
                    shine = Color.Lerp(shine, Color.white, lit * Highlight);
                }

                var alpha = colors[vi + v].a; // keep char's own transparency
                var c = (Color32)shine;
                c.a = alpha;
                colors[vi + v] = c;
            }
        }
    }
}
