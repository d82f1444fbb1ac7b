using System.IO;
using System.Reflection;
using UnityEngine;

namespace LegendaryLoot;

/// <summary>
/// Procedural panel art shared by every screen. A PNG placed next to the plugin replaces a piece;
/// missing or unreadable files fall back to the procedural art, so a broken install still shows panels.
/// </summary>
public static class Weathering
{
    /// <summary>
    /// Each sprite is built once and cached for the rest of the session; only the tooltip wash can
    /// be cleared, through ResetTooltipWash.
    /// </summary>
    private static Sprite _slotGradient, _tooltipWash, _frame, _glow;

    // Border, in source pixels, given to a custom tooltip_frame.png.
    public const int FrameBorder = 24;

    /// <summary>Baked inner shadow: nothing along the outer 6px, then a soft bloom that fades toward the
    /// centre, its reach and strength varied by noise. Tintable white; 9-slice with 44px borders.</summary>
    public static Sprite InnerGlow()
    {
        if (_glow != null) return _glow;
        Texture2D tex = NewTexture(128, 128);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // Distance to the nearest edge, measured Chebyshev so the bloom follows the corners.
                float edge = Mathf.Min(Mathf.Min(x, y), Mathf.Min(127 - x, 127 - y));
                float glow = 0f;
                if (edge >= 6f)
                {
                    // t is 0 at the 6px inset and reaches 1 thirty pixels further in.
                    float t = (edge - 6f) / 30f;
                    // Noise changes the reach and the strength, so the bloom wears unevenly.
                    float reach = Mathf.Lerp(0.6f, 1.25f, Noise(x / 7f, y / 7f, 21.3f));
                    float worn = Mathf.Lerp(0.7f, 1f, Noise(x / 2f, y / 2f, 8.8f));
                    // With reach 1 and no wear, the bloom has fallen to about exp(-3.2), roughly
                    // 4%, at t = 1.
                    glow = Mathf.Clamp01(Mathf.Exp(-t * 3.2f / reach) * worn);
                    // Fade in over the first 2px past the inset.
                    glow *= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((edge - 6f) / 2f));
                }
                // Alpha peaks at 0.9, so even the strongest bloom lets a little of the panel
                // through.
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, glow * 0.9f));
            }
        tex.Apply();
        // The 44px borders keep the bloom band (6px inset plus about 30px of falloff) out of the
        // stretched centre.
        _glow = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(44, 44, 44, 44));
        return _glow;
    }

    // Soft four-octave noise, 0..1.
    private static float Noise(float x, float y, float seed)
    {
        // The amplitudes 0.5 + 0.25 + 0.125 + 0.0625 sum to 0.9375, the divisor below.
        float n = 0f, amp = 0.5f, freq = 1f;
        for (int o = 0; o < 4; o++)
        {
            // The y offset uses seed * 1.7 so the x and y lookups don't slide along the same
            // diagonal.
            n += amp * Mathf.PerlinNoise(x * freq + seed, y * freq + seed * 1.7f);
            amp *= 0.5f;
            freq *= 2.1f;
        }
        // PerlinNoise can stray slightly outside 0..1, hence the clamp after normalising.
        return Mathf.Clamp01(n / 0.9375f);
    }

    // Mostly dark with occasional bright flecks: eroded metal catching the light.
    private static float Scratches(float x, float y)
    {
        float s = Mathf.PerlinNoise(x * 0.6f + 31f, y * 18f + 7f);
        // Only the top 18% of the noise shows, giving flecks of at most (1 - 0.82) * 3 = 0.54.
        return s > 0.82f ? (s - 0.82f) * 3f : 0f;
    }

    /// <summary>Panel detail: a vertical gradient from strong at row 0 to faint at the last row, pitted
    /// with eroded spots and scratches. Tintable sprite (white); alpha multiplies the tint.</summary>
    public static Sprite SlotGradient()
    {
        if (_slotGradient != null) return _slotGradient;
        const int W = 64, H = 64;
        Texture2D tex = NewTexture(W, H);
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // t runs 0 at row 0 to 1 at row 63.
                float t = y / (float)(H - 1);
                // Falloff: 80% alpha at row 0, 4% at the last row, eaten away in patches.
                float falloff = Mathf.Lerp(0.8f, 0.04f, Mathf.Pow(t, 0.75f));
                // Erosion keeps between 55% and 100% of the falloff.
                float erosion = Mathf.Lerp(0.55f, 1f, Noise(x / 14f, y / 14f, 3.1f));
                // Scratches take off at most 0.54 * 0.25 = 0.135 alpha.
                float a = Mathf.Clamp01(falloff * erosion - Scratches(x / 8f, y / 8f) * 0.25f);
                float bright = Mathf.Lerp(0.8f, 1f, Noise(x / 6f, y / 6f, 9.4f));
                tex.SetPixel(x, y, new Color(bright, bright, bright, a));
            }
        tex.Apply();
        _slotGradient = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f));
        return _slotGradient;
    }

    public static Sprite TooltipWash()
    {
        if (_tooltipWash != null) return _tooltipWash;

        // A tooltip_background.png replaces the whole wash.
        _tooltipWash = LoadOverride("tooltip_background.png", 0);
        // An override wash is used as is; the pattern file and the strength setting don't apply to
        // it.
        if (_tooltipWash != null) return _tooltipWash;

        // Otherwise the shading comes from tooltip_texture.png, or the procedural rock without it.
        float[,] pattern = LoadPattern("tooltip_texture.png", 256, 512) ?? RockPattern(256, 512);
        // The pattern's mean: the strength setting lerps from it toward the pattern itself.
        float lum = 0f; foreach (float v in pattern) lum += v; lum /= pattern.Length;
        // k = 0 gives flat mean gray, k = 1 the full pattern.
        float k = Mathf.Clamp01(Plugin.TooltipTextureStrength.Value);
        Texture2D tex = NewTexture(256, 512);
        // The gradient line is tilted 8 degrees.
        float ang = 8f * Mathf.Deg2Rad;
        for (int y = 0; y < 512; y++)
            for (int x = 0; x < 256; x++)
            {
                // t runs from about 1 at row 0 to 0 at row 511, tilted across x.
                float t = Mathf.Clamp01((511f - y) / 511f * Mathf.Cos(ang)
                    + (x - 128f) / 512f * Mathf.Sin(ang));
                float gray = Mathf.Lerp(lum, pattern[x, y], k);
                // Smoothstep of t, so alpha eases in and out instead of changing linearly.
                float u = t * t * (3f - 2f * t);
                // Alpha is the smoothstepped gradient.
                tex.SetPixel(x, y, new Color(gray, gray, gray, u));
            }
        tex.Apply();
        _tooltipWash = Sprite.Create(tex, new Rect(0, 0, 256, 512), new Vector2(0.5f, 0.5f));
        return _tooltipWash;
    }

    // Clears the baked wash, freeing its sprite and texture, so a reload picks the changed texture
    // or strength back up.
    public static void ResetTooltipWash()
    {
        if (_tooltipWash != null) { Object.Destroy(_tooltipWash.texture); Object.Destroy(_tooltipWash); }
        _tooltipWash = null;
    }

    // The procedural rock: domain-warped ridged fbm stepped into six soft bands, then embossed and
    // varied by a mild noise tint. Values 0.15..1.
    private static float[,] RockPattern(int w, int h)
    {
        // g is the stepped height field used for embossing; rock is a per-pixel tint multiplier.
        float[,] g = new float[w, h], rock = new float[w, h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int py = h - 1 - y;                                    // flip: pattern is +y up
                // Ridged noise, warped by a softer fbm so cracks and ridges meander instead
                // of running parallel.
                float wx = x / 60f + 1.8f * Noise(x / 70f, py / 70f, 4.1f);
                float wy = py / 60f + 1.8f * Noise(x / 70f + 9f, py / 70f + 3f, 6.3f);
                float ridged = Ridged(wx, wy, 2.2f, 5);
                float ridged2 = Ridged(wx * 2.7f, wy * 2.7f, 7.7f, 4);
                float grain = Noise(x / 2.2f, py / 2.2f, 11.1f);       // fine grain
                float n = 0.6f * ridged + 0.3f * ridged2 + 0.1f * grain;
                // Step into six facets with a smooth transition between levels.
                float idx = Mathf.Floor(n * 6f);
                // Within a band the first third ramps to the next level and the rest holds flat. n
                // = 0.55: 3.3 -> (3 + 0.9) / 6 = 0.65; n = 0.6 -> 4/6.
                float stepped = (idx + Mathf.Clamp01((n * 6f - idx) * 3f)) / 6f;
                // Blending in the raw n keeps a little slope on the flat facets.
                g[x, y] = 0.55f * n + 0.45f * stepped;
                // Slight tint variation so it's not a single flat shade.
                rock[x, y] = Mathf.Clamp(1f - (Noise(wx * 1.3f, wy * 1.3f, 3.3f) - 0.35f) * 1.2f, 0.55f, 1f);
            }
        // Emboss: the gradient against a fixed light direction.
        float[,] pat = new float[w, h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float dx = g[Mathf.Min(x + 1, w - 1), y] - g[Mathf.Max(x - 1, 0), y];
                // Rows are reversed against dx (y-1 minus y+1) to match the flip above. Edge
                // pixels use one-sided differences.
                float dy = g[x, Mathf.Max(y - 1, 0)] - g[x, Mathf.Min(y + 1, h - 1)];
                // Centred on 0.
                float edge = Mathf.Clamp((-dx - dy) * 7f, -0.4f, 0.4f);
                // The result is clamped to 0.15..1, the range the summary gives.
                pat[x, y] = Mathf.Clamp((0.35f + 0.6f * g[x, y] + edge) * rock[x, y],
                    0.15f, 1f);
            }
        return pat;
    }

    // A grayscale pattern file, resampled 0..1 to the target grid. Values only.
    private static float[,] LoadPattern(string file, int w, int h)
    {
        Sprite s = LoadOverride(file, 0);
        if (s == null) return null;
        Texture2D tex = s.texture;
        float[,] pat = new float[w, h];
        try
        {
            for (int py = 0; py < h; py++)
                for (int px = 0; px < w; px++)
                {
                    // Bilinear sample at the cell's center, so the image isn't point-scaled.
                    Color c = tex.GetPixelBilinear((px + 0.5f) / w, (py + 0.5f) / h);
                    pat[px, py] = c.grayscale;  // alpha in the source file is ignored
                }
        }
        catch (UnityException) // "not readable": texture wasn't configured as readable
        {
            Plugin.Log.LogWarning($"Couldn't read {file}; using the built-in rock pattern.");
            return null;
        }
        // Only the sampled values are kept.
        finally { Object.Destroy(tex); Object.Destroy(s); }
        return pat;
    }

    // Ridged noise: abs(2*noise-1) is a V-valley, so 1 minus it is a bright spine.
    // Each octave is damped by the one before, so ridges merge instead of saturating into a
    // uniform lattice, and low areas stay dark.
    private static float Ridged(float x, float y, float seed, int octaves)
    {
        // prev starts at 1 so the first octave is undamped.
        float n = 0f, amp = 0.5f, freq = 1f, total = 0f, prev = 1f;
        for (int o = 0; o < octaves; o++)
        {
            float v = Mathf.PerlinNoise(x * freq + seed, y * freq + seed * 1.3f);
            float r = 1f - Mathf.Abs(2f * v - 1f);
            r = r * r * prev;           // smooth falloff from the ridge spine
            prev = Mathf.Clamp01(r * 1.6f);
            n += amp * r;
            total += amp;
            amp *= 0.5f;
            freq *= 2.1f;
        }
        // r never exceeds 1, so dividing by the summed amplitudes keeps the result in 0..1.
        return n / total;
    }

    /// <summary>Panel edge: a dark outline, a noisy bronze band with a lit inner line, a shadow
    /// fading inward, and a rivet at each corner. 9-slice with 14px borders.</summary>
    public static Sprite Frame()
    {
        if (_frame != null) return _frame;
        // A custom frame gets FrameBorder (24px) borders, not the 14px of the procedural one.
        _frame = LoadOverride("tooltip_frame.png", FrameBorder);
        if (_frame != null) return _frame;
        const int W = 64;
        Texture2D tex = NewTexture(W, W);
        var outline = new Color(0.06f, 0.045f, 0.03f, 1f);
        var bronze = new Color(0.47f, 0.35f, 0.19f, 1f);
        var lit = new Color(0.82f, 0.66f, 0.38f, 1f);
        for (int y = 0; y < W; y++)
            for (int x = 0; x < W; x++)
            {
                // Rings by edge distance: 0 outline, 1-3 bronze, 4 lit line, 5 outline, 6-9 shadow
                // from 0.55 down to 0.1375 alpha, then clear.
                int edge = Mathf.Min(Mathf.Min(x, y), Mathf.Min(W - 1 - x, W - 1 - y));
                // Per-pixel brightness noise so the bands don't read as flat.
                float roll = Mathf.Lerp(0.7f, 1.1f, Noise(x / 5f, y / 5f, 4.4f));
                Color c;
                if (edge == 0) c = outline;
                else if (edge <= 3) c = bronze * roll;
                else if (edge == 4) c = lit * roll;
                else if (edge == 5) c = outline;
                else if (edge <= 9) c = new Color(0f, 0f, 0f, Mathf.Lerp(0.55f, 0f, (edge - 6) / 4f));
                else c = Color.clear;
                // Rivet centres are (7,7), (7,56), (56,7) and (56,56); a radius of 5 ends at pixel
                // 12, inside the 14px unstretched border.
                int rivetX = x < 32 ? 7 : W - 8;
                int rivetY = y < 32 ? 7 : W - 8;
                int rivetDist = Mathf.Abs(x - rivetX) + Mathf.Abs(y - rivetY);
                if (rivetDist <= 5)
                    c = rivetDist <= 1 ? lit : rivetDist <= 3 ? bronze * roll : outline;
                // Multiplying by roll (up to 1.1) scales alpha too, so it is capped back at 1.
                if (c.a > 0f) c.a = Mathf.Min(1f, c.a);
                tex.SetPixel(x, y, c);
            }
        tex.Apply();
        _frame = Sprite.Create(tex, new Rect(0, 0, W, W), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(14, 14, 14, 14));
        return _frame;
    }

    // -- Overrides -------------------------------------------------------------------------------
    // A PNG next to the dll (in textures/, loose, or in LegendaryLootARPG/textures) overrides the
    // procedural art: tooltip_frame.png (9-slice, edges get `border`), tooltip_background.png,
    // tooltip_texture.png.

    internal static Sprite LoadOverride(string file, int border = 0)
    {
        // Without a directory, the candidates below become paths relative to the working
        // directory.
        string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        // The first file that exists and decodes wins, in this order.
        foreach (string candidate in new[]
        {
            Path.Combine(pluginDir, "textures", file),                 // textures next to the dll
            Path.Combine(pluginDir, file),                     // loose next to the dll
            Path.Combine(pluginDir, "LegendaryLootARPG", "textures", file),
        })
        {
            if (!File.Exists(candidate)) continue;
            // LoadImage resizes this 2x2 placeholder to the file's size.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            // A file that doesn't decode falls through to the next candidate.
            if (!LoadImage(tex, File.ReadAllBytes(candidate))) continue;
            Plugin.Log.LogInfo($"Using custom {file} ({tex.width}x{tex.height}).");
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }
        return null;
    }

    // ImageConversion.LoadImage lives in UnityEngine.ImageConversionModule, which isn't referenced;
    // resolve it by name so the build doesn't take a new assembly.
    private static bool LoadImage(Texture2D tex, byte[] data)
    {
        // Looked up on every call; yields null when the module isn't loaded, which disables every
        // override.
        var ic = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
        var m = ic?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        if (m == null)
        {
            Plugin.Log.LogWarning("UnityEngine.ImageConversion.LoadImage not found; custom textures are off.");
            return false;
        }
        return (bool)m.Invoke(null, new object[] { tex, data });
    }

    private static Texture2D NewTexture(int w, int h)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        return tex;
    }
}
