using System;
using System.Linq;
using HarmonyLib;
using LegendaryLoot.Effects;
using UnityEngine;
namespace LegendaryLoot.Powers;

// A line-renderer circle that hugs the terrain, pops in, holds and fades out.
public class Ring : MonoBehaviour
{
    private static Material _material;
    private static Material _fire;

    private LineRenderer _line;
    private float _born;
    private float _life;
    private float _radius;
    private float _seed;
    private Color _color;
    private bool _fiery;

    public static Material Material()
    {
        if (_material != null)
            return _material;

        // One material shared by all plain rings, so nothing ring-specific may be set on it.
        _material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive"));
        return _material;
    }

    // `fiery`: the ring is drawn with a procedural fire band that churns along
    // its circumference and shimmers with flame, instead of a flat line.
    public static GameObject Create(Vector3 center, float radius, Color color, float life, bool fiery = false)
    {
        const int segments = 96;
        var go = new GameObject("LLA_Ring");
        go.transform.position = center;
        // This is the same flat-on-ground orientation as FollowRing.
        go.transform.rotation = Quaternion.Euler(90, 0, 0);

        var line = go.AddComponent<LineRenderer>();
        line.alignment = LineAlignment.TransformZ;
        line.positionCount = segments;
        line.loop = true;
        line.useWorldSpace = true;

        for (var i = 0; i < segments; i++)
        {
            var a = Mathf.PI * 2f * i / segments;
            var p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            // Where no ground is found the point keeps the centre's height with no lift.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out var h))
                p.y = h + 0.08f;
            line.SetPosition(i, p);
        }

        if (fiery)
        {
            line.startWidth = line.endWidth = 0.16f;
            line.textureMode = LineTextureMode.Stretch;
            // Each fiery ring gets its own copy because its tiling and scrolling offset are set
            // per ring. The cached _fire stays unchanged.
            line.material = new Material(FireMaterial());
            // One flame repeat every ~0.9m around the band, at any radius —
            // keeps the flame density consistent.
            line.material.mainTextureScale = new Vector2(Mathf.Max(1f, Mathf.Round(Mathf.PI * 2f * radius / 0.9f)), 1f);
        }
        else
        {
            line.startWidth = line.endWidth = 0.12f;
            line.material = Material();
        }
        line.startColor = line.endColor = color;

        var ring = go.AddComponent<Ring>();
        ring._line = line;
        ring._born = Time.time;
        ring._life = life;
        ring._color = color;
        ring._radius = radius;
        ring._fiery = fiery;
        // The random seed offsets the noise so rings spawned together don't flicker in step.
        ring._seed = UnityEngine.Random.value * 100f;
        return go;
    }

    // A fiery ring's own material copy goes with it.
    private void OnDestroy()
    {
        if (_fiery && _line != null) Destroy(_line.material);
    }

    private void Update()
    {
        // Life is floored at 0.1s, so zero or negative life still gives a brief ring instead of a
        // division by zero.
        var t = (Time.time - _born) / Mathf.Max(0.1f, _life);
        if (t >= 1f)
        {
            Destroy(gameObject);
            return;
        }

        // Quick pop-in and fade-out either side of a hold.
        var flash = Mathf.Clamp01(t / 0.08f) * (t < 0.66f ? 1f : 1f - (t - 0.66f) / 0.34f);

        var color = _color;
        if (_fiery)
        {
            // The fire band crawls round the circumference; a noise field
            // flickers width + brightness like licking flames.
            _line.material.mainTextureOffset = new Vector2(-Time.time * 0.55f, 0f);
            var flicker = Mathf.PerlinNoise(_seed, Time.time * 6f);
            color = Color.Lerp(_color, new Color(1f, 0.75f, 0.3f), flicker * 0.45f);
            // Alpha stays between 70% and 100% of the envelope.
            color.a = Mathf.Lerp(0.7f, 1f, flicker) * flash;
            _line.startWidth = _line.endWidth = Mathf.Lerp(0.13f, 0.19f, Mathf.PerlinNoise(_seed + 9f, Time.time * 4f));
        }
        else
        {
            // Plain rings pulse between 0.4 and 0.9 alpha, times the envelope.
            color.a = (0.65f + 0.25f * Mathf.Sin(Time.time * 4f)) * flash;
        }
        _line.startColor = _line.endColor = color;
    }

    // Flame band: PerlinNoise sampled around a circle so the texture wraps
    // seamlessly. Two noise frequencies set how far each flame reaches from
    // the core line; flames taper off and glow brightest along the core.
    private static Material FireMaterial()
    {
        if (_fire != null)
            return _fire;

        const int w = 256, h = 32;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        var pixels = new Color32[w * h];
        for (var x = 0; x < w; x++)
        {
            var a = (float)x / w * Mathf.PI * 2f;
            var cx = Mathf.Cos(a);
            var cy = Mathf.Sin(a);
            var band = Mathf.PerlinNoise(5f + cx * 4f, 3f + cy * 4f);
            var detail = Mathf.PerlinNoise(21f + cx * 11f, 8f + cy * 11f);
            // Lerp clamps its input, so reach stays between 0.3 and 1 even when the weighted noise
            // sum exceeds 1.
            var reach = Mathf.Lerp(0.3f, 1f, band * 0.75f + detail * 0.35f);
            for (var y = 0; y < h; y++)
            {
                // d is 0 on the centre rows and approaches 1 at the top and bottom edges.
                var d = Mathf.Abs((y + 0.5f) / h * 2f - 1f);
                var body = Mathf.Clamp01(1f - d / reach);
                body *= body;                                  // tapered flame
                var core = Mathf.Clamp01(1f - d / 0.22f);      // tight white core
                var alpha = Mathf.Clamp01(body * 0.8f + core * 0.9f);
                var green = (byte)Mathf.Lerp(200f, 255f, core);
                var blue = (byte)(core * 255f);                // white-hot at the line
                // The colour runs from orange at the flame tips to white on the core.
                pixels[y * w + x] = new Color32(255, green, blue, (byte)(alpha * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        // The additive shaders are tried first, and Sprites/Default is the last fallback.
        _fire = new Material(Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive") ?? Shader.Find("Sprites/Default")) { mainTexture = tex };
        return _fire;
    }
}
