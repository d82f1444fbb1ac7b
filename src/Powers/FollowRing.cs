using System.Linq;
using HarmonyLib;
using LegendaryLoot.Effects;
using UnityEngine;
namespace LegendaryLoot.Powers;

// A ground ring that follows a character, drawn with a procedural frost band.
public class FollowRing : MonoBehaviour
{
    /// <summary>
    /// Ninety-six segments keep the circle smooth at large radii without a per-frame cost that
    /// scales with size.
    /// </summary>
    private const int Points = 96;
    private const float TileLength = 1.2f; // world units per repeat of the frost band texture

    private static Material _frost;
    private LineRenderer _line;
    private Color _color;

    public static FollowRing Create(Color color)
    {
        var go = new GameObject("LLA_AuraRing");
        // The ring survives scene loads, so whoever calls Create must destroy it.
        DontDestroyOnLoad(go);
        // The 90 degree tilt points the transform's Z axis down, and with TransformZ alignment the
        // band then lies flat on the ground.
        go.transform.rotation = Quaternion.Euler(90, 0, 0);

        var line = go.AddComponent<LineRenderer>();
        line.alignment = LineAlignment.TransformZ;
        line.positionCount = Points;
        line.loop = true;
        line.useWorldSpace = true;
        line.startWidth = line.endWidth = 0.14f;
        line.textureMode = LineTextureMode.Stretch;
        line.material = FrostMaterial();
        line.startColor = line.endColor = color;

        var ring = go.AddComponent<FollowRing>();
        ring._line = line;
        ring._color = color;
        return ring;
    }

    public void Follow(Transform who, float radius)
    {
        var center = who.position;
        for (var i = 0; i < Points; i++)
        {
            var a = Mathf.PI * 2f * i / Points;
            var p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            // Each point is placed just above the terrain under it. Without a ZoneSystem or a
            // ground hit it falls back to the owner's height, and the small lift keeps it from
            // clipping into the ground.
            p.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out var h) ? h + 0.06f : center.y + 0.06f;
            _line.SetPosition(i, p);
        }

        // The frost texture repeats with the circumference so wide rings keep the same density.
        var mat = _line.material;
        // For radius 3 this gives 2π·3/1.2 ≈ 15.7, rounded to 16 repeats. Tiny rings still get at
        // least one.
        mat.mainTextureScale = new Vector2(Mathf.Max(1f, Mathf.Round(Mathf.PI * 2f * radius / TileLength)), 1f);
        mat.mainTextureOffset = new Vector2(Time.time * 0.22f, 0f);

        // Slow breathing pulse so the frost band doesn't sit perfectly still.
        var c = _color;
        // Alpha swings between 70% and 100% of the configured alpha.
        c.a = _color.a * (0.85f + 0.15f * Mathf.Sin(Time.time * 1.7f));
        _line.startColor = _line.endColor = c;
    }

    private static Material FrostMaterial()
    {
        // The texture is built once and every ring reuses it.
        if (_frost != null)
            return _frost;

        var tex = new Texture2D(256, 32, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        var pixels = new Color32[256 * 32];
        for (var x = 0; x < 256; x++)
        {
            var a = x / 256f * Mathf.PI * 2f;
            var cx = Mathf.Cos(a);
            var sz = Mathf.Sin(a);
            for (var y = 0; y < 32; y++)
            {
                // v in [-1,1] runs along the ring's width (centerline at 0).
                var v = (y + 0.5f) / 32f * 2f - 1f;
                var band = Mathf.Clamp01(1f - Mathf.Abs(v));
                // Smoothstep softens the band's edges.
                band = band * band * (3f - 2f * band);

                // Noise is sampled around a circle so the texture wraps
                // seamlessly; shifting it by v slants the frost crests
                // diagonally across the band.
                var slant = v * 0.9f;
                // Noise below 0.38 gives no frost, and full frost is reached at about 0.76.
                var crest = Mathf.Clamp01((Mathf.PerlinNoise(4f + cx * 3f + slant, 9f + sz * 3f - slant) - 0.38f) * 2.6f);
                var fretting = Mathf.PerlinNoise(17f + cx * 9f + slant * 2f, 3f + sz * 9f);
                var frost = crest * Mathf.Lerp(0.6f, 1f, fretting);

                // One bright filament along the core.
                var core = Mathf.Clamp01(1f - Mathf.Abs(v) / 0.25f) * 0.35f;

                var alpha = Mathf.Clamp01(frost * band * 0.95f + core);
                // The texture is pure white, so the visible colour comes only from the line's
                // vertex colour.
                pixels[y * 256 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }

        tex.SetPixels32(pixels);
        tex.Apply();
        _frost = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default")) { mainTexture = tex };
        return _frost;
    }

}
