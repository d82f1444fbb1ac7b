using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace LegendaryLoot;

/// <summary>
///   Generated art for unique items: the slot foil with its sparkles, and the tooltip frame with its crests.
/// </summary>
public static class UniqueStyle
{
    /// <summary>
    /// Used as the 9-slice border on all four sides of the 96 px frame, leaving a 36 px centre that
    /// stretches.
    /// </summary>
    public const int FrameBorder = 30;

    private static Color Hex(string h)
    {
        ColorUtility.TryParseHtmlString(h, out var c);
        return c;
    }

    private static Texture2D NewTex(int w, int h)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        // Clamp keeps bilinear filtering from blending the opposite edge into the border pixels.
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        return t;
    }

    /// <summary>
    /// at must ascend and match cols in length. A t below the first stop gives the first colour,
    /// and one above the last stop gives the last. With at {0, 1}, t = 0.25 is a quarter of the way
    /// from cols[0] to cols[1].
    /// </summary>
    private static Color Ramp(float t, float[] at, Color[] cols)
    {
        if (t <= at[0]) return cols[0];
        for (var i = 1; i < at.Length; i++)
        {
            if (t <= at[i]) return Color.Lerp(cols[i - 1], cols[i], (t - at[i - 1]) / (at[i] - at[i - 1]));
        }

        return cols[cols.Length - 1];
    }

    // ------- slot foil --------------------------------------------------------

    private static Sprite _foil;

    /// <summary>
    ///   The foil behind a unique's slot: a dark rounded-square gradient that gives way to a
    ///   diagonal gleam toward the rim, with faint noise on top.
    /// </summary>
    public static Sprite SlotFoil()
    {
        // Built once and cached; rebuilt only if Unity has destroyed the sprite.
        if (_foil != null) return _foil;

        const int n = 64;
        var tex = NewTex(n, n);
        var inner = Hex("#2e1c0d");
        var outer = Hex("#5e3e1d");
        var bright = Hex("#e2d2a6");
        var dim = Hex("#3a2508");

        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                // Pixel centres: for n = 64, x = 0 gives u = 0.0078 and x = 63 gives 0.9922.
                float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                var dx = Mathf.Abs(u * 2f - 1f);
                var dy = Mathf.Abs(v * 2f - 1f);
                // anisotropic p-norm distance from centre: rounds the diamond off without making it a ring
                var d = Mathf.Pow(Mathf.Pow(dx, 4f) + Mathf.Pow(dy, 4f), 0.25f);
                // d is 0 at the centre, 1 at the edge midpoints and about 1.19 in the corners, so
                // the smoothstep is already saturated before the corners.
                var c = Color.Lerp(inner, outer, Mathf.SmoothStep(0f, 1f, d));

                var t = Mathf.Clamp01((1f - u + v) * 0.5f); // dark bottom-right -> bright top-left
                var gleam = Color.Lerp(dim, bright, t);

                // edge weight: the gleam takes over toward the rim
                var wgt = Mathf.Clamp01((d - 0.78f) / 0.4f);
                // Smoothstep of the ramp. At an edge midpoint (d = 1) the ramp is 0.55 and the
                // weight about 0.58. Pixels with d below 0.78 get no gleam.
                wgt = wgt * wgt * (3f - 2f * wgt);
                c = Color.Lerp(c, gleam, wgt);

                // faint noise so the foil doesn't look flat
                var noise = Mathf.PerlinNoise((x + y) * 0.45f, (x - y) * 0.04f + 7.3f);
                // This scales alpha as well; the next line overwrites it.
                c *= Mathf.Lerp(0.93f, 1.05f, noise);
                c.a = 0.97f;
                tex.SetPixel(x, y, c);
            }
        }

        // SetPixel writes only to the CPU copy, and Apply uploads it.
        tex.Apply();
        return _foil = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
    }

    // ------- frame (96px, 30px border) ------------------------------------------

    private static Sprite _frame;
    private static Sprite _sparkle;
    private static Sprite _crest;

    /// <summary>One white star - alpha is its shape, colour comes from the Image tint.</summary>
    public static Sprite Sparkle()
    {
        if (_sparkle != null) return _sparkle;

        const int n = 32;
        var tex = NewTex(n, n);
        const float c = n / 2f;
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                // 0 at the centre, 1 at the texture edge.
                var dx = Mathf.Abs(x + 0.5f - c) / c;
                var dy = Mathf.Abs(y + 0.5f - c) / c;
                // four-point star from |x|^0.5 + |y|^0.5 = const, plus a faint round glow on top
                var star = Mathf.Clamp01(1f - (Mathf.Sqrt(dx) + Mathf.Sqrt(dy)) * 0.95f);
                var round = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy)) * 0.35f;
                var a = Mathf.Clamp01(star * 2.2f + round * round);
                // Near-white so that the Image colour sets the final tint.
                tex.SetPixel(x, y, new Color(1f, 0.98f, 0.88f, a));
            }
        }

        tex.Apply();
        return _sparkle = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
    }

    /// <summary>Twinkling stars over the foil - created on demand, hidden when not wanted.</summary>
    public static void SetSparkles(Image background, bool on)
    {
        if (background == null) return;
        var existing = background.transform.Find("LLA_Sparkles");
        if (!on)
        {
            // Deactivated only when active, and never destroyed, so turning the sparkles back on
            // reuses them.
            if (existing != null && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
            return;
        }

        if (existing == null)
        {
            // clip the stars to the slot
            if (background.GetComponent<RectMask2D>() == null) background.gameObject.AddComponent<RectMask2D>();
            var go = new GameObject("LLA_Sparkles", typeof(RectTransform));
            go.transform.SetParent(background.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one; // full rect
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // Its Awake builds the stars.
            go.AddComponent<UniqueSparkles>();
            existing = go.transform;
        }

        if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
    }

    public static Sprite Frame()
    {
        if (_frame != null) return _frame;

        const int n = 96, b = FrameBorder;
        var tex = NewTex(n, n);
        var ink = Hex("#1e1204");
        var copper = Hex("#ffeba6");
        var gold = Hex("#d9ae45");
        var seam = Hex("#7a5212");
        var crease = Hex("#e8c463");
        var glint = Hex("#fffbe6");
        var hot = Hex("#f2b630");

        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                // Pixels from the nearest texture edge, 0 on the rim. The rings are: 0-1 ink, 2-6
                // bevel, 7 ink, 8 empty, 9-10 crease, 11 faint ink, and 12 inward transparent so
                // the box shows through. All of them lie inside the 30 px border, so slicing never
                // stretches their width.
                var edge = Mathf.Min(Mathf.Min(x, y), Mathf.Min(n - 1 - x, n - 1 - y));
                var c = Color.clear;

                // --- outer copper ring: ink outline, bevel, ink core, highlight, shadow
                if (edge <= 1) c = ink;
                else if (edge <= 6)
                {
                    // Edge 2 gives 0 and edge 6 gives 1.
                    var t = (edge - 2) / 4f; // 0 outer .. 1 inner
                    // copper outside fading to seam inside, lit on one diagonal half
                    c = Color.Lerp(copper, seam, t);
                    var sheen = x < n / 2 ? (y > n / 2 || x < y) : (y > n / 2 && (n - 1 - x) > (n - 1 - y));
                    c = Color.Lerp(c, sheen ? copper : seam, 0.2f);
                }
                else if (edge == 7) c = ink;
                else if (edge == 9 || edge == 10) c = crease;
                else if (edge == 11) c = new Color(ink.r, ink.g, ink.b, 0.6f);

                // --- the knot: a squared-diamond at each corner
                var mx = Mathf.Min(x, n - 1 - x);
                // mx and my mirror every corner onto the bottom-left one, so a single knot test
                // draws all four.
                var my = Mathf.Min(y, n - 1 - y);
                // The diamond is centred 11 px in from both edges with radius 11, so it ends 22 px
                // in, inside the unstretched border. It is drawn after the rings and overwrites
                // them.
                var m = Mathf.Abs(mx - 11) + Mathf.Abs(my - 11);
                if (m <= 11)
                {
                    // m of 10-11 is the ink outline. The m == 5 case below is an inner ink ring
                    // around the core.
                    if (m >= 10) c = ink;
                    else
                    {
                        var t = m / 10f;
                        c = Color.Lerp(copper, gold, t);       // copper face, gold rim
                        // mx + my > 22 is the half of the diamond facing the tooltip centre.
                        if (mx + my > 22) c = Color.Lerp(c, seam, 0.35f); // seal fold
                        if (m <= 4) c = Color.Lerp(glint, hot, m / 4f);   // hot core
                        if (m == 5) c = ink;
                    }
                }
                else
                {
                    // --- short copper strands along the edges next to each knot
                    bool h1 = mx >= 22 && mx <= 32 && (my == 3 || my == 4);
                    bool h2 = my >= 22 && my <= 32 && (mx == 3 || mx == 4);
                    if (h1 || h2) c = copper;
                }

                tex.SetPixel(x, y, c);
            }
        }

        tex.Apply();
        // The border vector is left, bottom, right, top in pixels. ApplyFrame draws this sprite
        // Sliced.
        _frame = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(b, b, b, b));
        return _frame;
    }

    public static Sprite Crest()
    {
        if (_crest != null) return _crest;

        // 64 x 20 matches the crest size set in SetCrests.
        const int w = 64, h = 20;
        var tex = NewTex(w, h);
        var ink = Hex("#1e1204");
        var copper = Hex("#ffeba6");
        var gold = Hex("#d9ae45");
        var glint = Hex("#fff4c8");

        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                // a big centre lobe flanked by two small ones
                Color pick = Color.clear;
                // Each lobe is (centre x, half width, half height). A pixel is inside when the
                // diamond measure m is at most 1.
                foreach (var lobe in new[] { (32, 14f, 9f), (12, 6f, 5f), (52, 6f, 5f) })
                {
                    float m = Mathf.Abs(x + 0.5f - lobe.Item1) / lobe.Item2 + Mathf.Abs(y + 0.5f - h / 2f) / lobe.Item3;
                    if (m > 1f) continue;
                    pick = m > 0.82f ? ink : Color.Lerp(copper, gold, m); // ink outline, copper to gold inside
                    // Only the centre lobe gets the bright core.
                    pick = lobe.Item1 == 32 && m < 0.35f ? glint : pick;
                    // The first lobe containing the pixel wins.
                    break;
                }

                tex.SetPixel(x, y, pick);
            }
        }

        tex.Apply();
        return _crest = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
    }

    /// <summary>Two crests, centred on the top and bottom edges of the frame.</summary>
    public static void SetCrests(Image frame, bool on)
    {
        if (frame == null) return;
        foreach (var name in new[] { "LLA_CrestTop", "LLA_CrestBottom" })
        {
            var existing = frame.transform.Find(name);
            if (!on)
            {
                // The crests follow the same rule as the sparkles: hidden, never destroyed.
                if (existing != null && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
                continue;
            }

            if (existing == null)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(frame.transform, false);
                var rt = (RectTransform)go.transform;
                var top = name.EndsWith("Top");
                // Anchored to the middle of the top or bottom edge.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, top ? 1f : 0f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(64, 20);
                rt.anchoredPosition = new Vector2(0, top ? -3f : 3f); // spanning the copper, not the outer edge
                var img = go.AddComponent<Image>();
                img.sprite = Crest();
                img.raycastTarget = false;
                existing = go.transform;
            }

            if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
        }
    }
}

/// <summary>
///   Stars that fade in and out on a shared clock, phase-staggered.
/// </summary>
public class UniqueSparkles : MonoBehaviour
{
    private UnityEngine.UI.Image[] _stars;
    private RectTransform _rt;

    // where the stars sit, in anchor space
    private static readonly Vector2[] Spots = { new Vector2(0.2f, 0.78f), new Vector2(0.82f, 0.3f), new Vector2(0.7f, 0.86f) };

    void Awake()
    {
        _rt = (RectTransform)transform;
        // Stars start with no size; Update sets it each frame.
        _stars = new UnityEngine.UI.Image[Spots.Length];
        for (var i = 0; i < Spots.Length; i++)
        {
            var go = new GameObject("Star" + i, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = Spots[i];
            rt.pivot = new Vector2(0.5f, 0.5f);
            var img = go.AddComponent<UnityEngine.UI.Image>();
            img.sprite = UniqueStyle.Sparkle();
            img.raycastTarget = false;
            _stars[i] = img;
        }
    }

    private const float Cycle = 3.6f;
    private const float Twinkle = 0.7f; // most of a cycle is dark

    void Update()
    {
        // a star stays well inside the slot
        var max = Mathf.Min(_rt.rect.width, _rt.rect.height) * 0.42f;
        for (var i = 0; i < _stars.Length; i++)
        {
            // The three stars are offset by a third of the cycle, 1.2 s each. ph runs 0-1 during
            // the first 0.7 s of each 3.6 s and is above 1 for the rest, so each star is lit about
            // a fifth of the time. Unscaled time keeps them twinkling when timeScale is 0.
            var ph = ((Time.unscaledTime + i * (Cycle / _stars.Length)) % Cycle) / Twinkle;
            var img = _stars[i];
            // The Image is disabled only when it is still enabled.
            if (ph > 1f) { if (img.enabled) img.enabled = false; continue; }
            img.enabled = true;
            // The sine rises from 0 to 1 and back over one twinkle, driving size and opacity
            // together.
            var s = Mathf.Sin(ph * Mathf.PI);
            img.rectTransform.sizeDelta = new Vector2(max, max) * s;
            // Turns through 45 degrees over one twinkle.
            img.rectTransform.localRotation = Quaternion.Euler(0, 0, ph * 45f);
            img.color = new Color(1f, 1f, 1f, s);
        }
    }
}
