using HarmonyLib;
using LegendaryLoot.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LegendaryLoot;

/// <summary>
/// A short flame standing in the world above magic drops: two additive quads facing the camera, an
/// outer flame and a paler core, with a point light for the glow. Each tier keeps its own colour;
/// uniques use a fixed amber and trail sparks.
/// </summary>
public class LightShaft : MonoBehaviour
{
    private const float Height = 5f;

    private static Material _material;
    private static Material _sparkleMaterial;
    private static Texture2D _flameTexture;
    private static Mesh _quad;

    private Transform _outer;
    private Transform _core;
    private Renderer _outerRenderer;
    private Renderer _coreRenderer;
    private Light _light;
    private ParticleSystem _sparkles;
    private Tier _tier;
    private Color _color;
    private float _seed;
    private float _baseWidth;
    private float _baseHeight;
    private float _lightIntensity;
    private float _coreWhite = 0.55f;
    private MaterialPropertyBlock _block;

    /// <summary>
    /// Adds (or removes, for common gear) the flame to a dropped item.
    /// </summary>
    public static void Attach(ItemDrop drop)
    {
        // With the setting off, nothing is added and a flame already on the drop is left as it is.
        if (drop == null || !Plugin.ShowLightShafts.Value) return;
        MagicItem magic = drop.m_itemData.GetMagic();
        LightShaft existing = drop.GetComponent<LightShaft>();
        // Gear that is no longer magic loses its flame, so a drop whose data changed on load stops
        // glowing.
        if (magic == null)
        {
            if (existing != null) Destroy(existing);
            return;
        }

        if (existing == null) existing = drop.gameObject.AddComponent<LightShaft>();
        existing.Setup(magic.Tier);
    }

    /// <summary>
    /// Marks a world object with a tier flame, which follows it as it moves.
    /// </summary>
    public static LightShaft Mark(GameObject go, Tier tier)
    {
        if (go == null) return null;
        LightShaft shaft = go.GetComponent<LightShaft>() ?? go.AddComponent<LightShaft>();
        shaft.Setup(tier);
        return shaft;
    }

    /// <summary>
    /// (Re)builds the flames for a tier. Tiers keep their own colours; uniques use a fixed amber
    /// and lean less toward white at the core.
    /// </summary>
    private void Setup(Tier tier)
    {
        // Start and Load can both reach here for one drop. A repeat call for the same tier returns
        // early, and a null _outer means nothing has been built yet.
        if (_outer != null && _tier == tier) return;
        _tier = tier;

        _color = tier == Tier.Unique
            ? (Color)new Color32(0xD8, 0x86, 0x3A, 0xFF)
            : Tiers.GetColor(tier);
        _coreWhite = tier == Tier.Unique ? 0.35f : 0.55f;
        // A random seed per drop keeps neighbouring drops from flickering in step.
        _seed = Random.Range(0f, 100f);
        // This must exist before the LateUpdate call at the end, because Place writes into it.
        _block = _block ?? new MaterialPropertyBlock();

        // taller and wider with tier, so a unique visibly outshines epic from across the map
        _baseHeight = Height * (tier == Tier.Unique ? 1.25f : 0.85f + 0.05f * (int)tier);
        // Width stays at 0.29 of height. For a tier of value 3 that is 5 × (0.85 + 0.15) = 5 tall
        // and 1.45 wide; a unique is 6.25 by about 1.81.
        _baseWidth = _baseHeight * 0.29f;

        // Children are built only once. A later tier change only recolours and resizes them.
        if (_outer == null)
        {
            _outer = MakeFlame("LLA_FlameOuter", out _outerRenderer);
            _core = MakeFlame("LLA_FlameCore", out _coreRenderer);

            GameObject go = new("LLA_Glow");
            go.transform.SetParent(transform, false);
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
        }

        _light.color = _color;
        // The glow reaches 0.3 further per tier value, so tier 3 gives 2.9.
        _light.range = 2f + 0.3f * (int)tier;
        _lightIntensity = tier == Tier.Unique ? 1.6f : 1.2f;

        // AddSparkles returns at once if sparks already exist, so rebuilding a unique does not
        // stack systems. Another tier drops a unique's sparks.
        if (tier == Tier.Unique) AddSparkles(_color);
        else if (_sparkles != null) { Destroy(_sparkles.gameObject); _sparkles = null; }
        // Running the per-frame placement now means the new flame is never drawn at its default
        // scale or colour.
        LateUpdate();
    }

    /// <summary>
    /// One flame plane with its renderer, neither casting nor receiving shadows.
    /// </summary>
    private Transform MakeFlame(string name, out Renderer renderer)
    {
        GameObject go = new(name);
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = GetQuad();
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetMaterial();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        renderer = mr;
        return go.transform;
    }

    // The flames, glow and sparks are child objects: they go with the component.
    private void OnDestroy()
    {
        foreach (Component part in new Component[] { _outer, _core, _light, _sparkles })
            if (part != null) Destroy(part.gameObject);
    }

    private void LateUpdate()
    {
        if (_outer == null) return;
        Vector3 p = transform.position;
        float t = Time.time;

        // Flicker mostly sways and dims the tips: the base is welded on.
        float sway = Mathf.PerlinNoise(_seed, t * 1.6f);
        float breath = Mathf.PerlinNoise(_seed + 17f, t * 2.2f);
        float flick = Mathf.PerlinNoise(_seed + 41f, t * 3.4f);

        // straight up, turned to face the viewer, leaned by the flicker
        Quaternion facing = Quaternion.identity;
        Camera cam = Utils.GetMainCamera();
        if (cam != null)
        {
            Vector3 toCam = cam.transform.position - p;
            // Only the horizontal direction is kept, so the flame stays upright even when viewed
            // from above.
            toCam.y = 0f;
            // A camera almost straight above the drop gives a near-zero vector. LookRotation is
            // skipped then, and the flame keeps the identity facing.
            if (toCam.sqrMagnitude > 0.001f) facing = Quaternion.LookRotation(-toCam.normalized, Vector3.up);
        }

        // Noise near 0..1 centred on zero gives a lean of about ±0.0075 radians, which Place
        // converts to degrees.
        float lean = (flick - 0.5f) * 0.015f;
        // Outer flame: width 0.97–1.03 and height 0.98–1.02 of base, alpha 0.6–0.7.
        Place(_outer, _outerRenderer, p, facing, lean, _baseWidth * (0.97f + 0.06f * sway), _baseHeight * (0.98f + 0.04f * breath), _color, 0.6f + 0.1f * breath);
        // Core: 35% of the width and 90% of the height, pulled toward white by _coreWhite, with
        // alpha 0.75–0.87 so it reads brighter than the outer flame.
        Place(_core, _coreRenderer, p, facing, lean * 0.6f, _baseWidth * 0.35f * (0.96f + 0.08f * breath), _baseHeight * 0.9f * (0.98f + 0.04f * sway), Color.Lerp(_color, Color.white, _coreWhite), 0.75f + 0.12f * flick);

        // the glow against the scene is the light's own job
        if (_light != null)
        {
            _light.transform.position = p + Vector3.up * 0.4f;
            _light.intensity = _lightIntensity * (0.94f + 0.12f * flick);
        }

        // Sparks simulate in world space, so only the emitter follows the drop and sparks already
        // emitted trail behind.
        if (_sparkles != null) _sparkles.transform.position = p;
    }

    private void Place(Transform flame, Renderer r, Vector3 p, Quaternion facing, float sway, float width, float height, Color color, float alpha)
    {
        // The quad's bottom edge sits at its origin, so the base is set just under the item and
        // the lean pivots about that base.
        flame.position = p - Vector3.up * 0.2f;
        flame.rotation = facing * Quaternion.Euler(0f, 0f, sway * Mathf.Rad2Deg);

        // the mesh is 1 unit tall: lossyscale compensation keeps its world size on a scaled item
        float s = Mathf.Max(0.01f, transform.lossyScale.x);
        // Dividing by at least 0.01 keeps a zero-scaled item from giving infinite sizes. Only the
        // x scale is read.
        flame.localScale = new Vector3(width, height, 1f) / s;

        color.a = alpha;
        // Both names are set because the fallback shaders read different colour properties. The
        // one block is rewritten before each SetPropertyBlock, so both flames can share it.
        _block.SetColor("_Color", color);
        _block.SetColor("_TintColor", color);
        r.SetPropertyBlock(_block);
    }

    private static Mesh GetQuad()
    {
        if (_quad != null) return _quad;
        _quad = new Mesh { name = "LLA_FlameQuad" };
        // The pivot is at the bottom centre: x runs −0.5..0.5 and y runs 0..1.
        _quad.vertices = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f) };
        _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        // Each triangle appears in both windings, so the quad shows from either side whatever the
        // culling.
        _quad.triangles = new[] { 0, 2, 1, 2, 3, 1, 0, 1, 2, 2, 1, 3 };
        _quad.RecalculateBounds();
        return _quad;
    }

    /// <summary>
    /// One tapered, noise-licked flame: bright through the core, gone at the jagged tip.
    /// </summary>
    private static Texture2D GetFlameTexture()
    {
        if (_flameTexture != null) return _flameTexture;

        const int w = 64;
        const int h = 256;
        Texture2D tex = new(w, h, TextureFormat.ARGB32, false);
        // Clamp keeps bilinear filtering from bleeding the tip into the base.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float yn = y / (float)(h - 1);
                float xn = x / (float)(w - 1) * 2f - 1f;
                // The flame narrows from 0.95 of the texture width at the base to 0.03 at the top.
                float width = Mathf.Lerp(0.95f, 0.03f, Mathf.Pow(yn, 1.6f));
                float spine = Mathf.Exp(-(xn / width) * (xn / width) * 2.2f);
                // Alpha fades in up to 80% of the height and out over the last 10%. At 40% height
                // the fade-in gives smoothstep 0.5 to the power 1.3, about 0.41.
                float taper = Mathf.Pow(Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(yn / 0.8f)), 1.3f)
                            * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((yn - 0.9f) / 0.1f)));
                float noise = Mathf.Lerp(0.8f, 1f, Mathf.PerlinNoise(xn * 3f + 5f, yn * 9f));
                // The texture is white with only alpha shaped, so the hue comes entirely from the
                // per-renderer colour.
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(spine * taper * noise)));
            }
        }
        tex.Apply();
        _flameTexture = tex;
        return tex;
    }

    internal static Material GetMaterial()
    {
        if (_material != null) return _material;
        // The first shader found wins, in the order listed.
        _material = new Material(Shader.Find("Legacy Shaders/Particles/Additive")
                              ?? Shader.Find("Particles/Additive")
                              ?? Shader.Find("Mobile/Particles/Additive")
                              ?? Shader.Find("Sprites/Default")
                              ?? Shader.Find("UI/Default"))
        {
            renderQueue = 3100,
            mainTexture = GetFlameTexture(),
        };
        return _material;
    }

    /// <summary>
    /// Uniques trail a quiet rain of sparks through their flame.
    /// </summary>
    private void AddSparkles(Color color)
    {
        if (_sparkles != null) return;

        GameObject go = new("LLA_UniqueSparkles");
        go.transform.SetParent(transform, false);

        // emit upward rather than off the side of the flame
        go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        _sparkles = go.AddComponent<ParticleSystem>();
        // A new ParticleSystem starts playing, and Unity rejects changing duration while it plays,
        // so it is stopped before the settings are applied.
        _sparkles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = _sparkles.main;
        main.loop = true;
        main.duration = 2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
        // Each spark picks a random colour between the tier colour and white.
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.white);
        // At 28 per second with lifetimes up to 2.4 s, about 67 sparks are alive at once, under
        // the cap.
        main.maxParticles = 80;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // A slight negative gravity makes sparks drift upward.
        main.gravityModifier = -0.05f;

        ParticleSystem.EmissionModule emission = _sparkles.emission;
        emission.rateOverTime = 28f;

        ParticleSystem.ShapeModule shape = _sparkles.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 6f;
        shape.radius = 0.18f;

        ParticleSystem.SizeOverLifetimeModule size = _sparkles.sizeOverLifetime;
        size.enabled = true;
        // Size dips and swells twice over a spark's life, which reads as a twinkle.
        AnimationCurve sparkleCurve = new(
            new Keyframe(0f, 0f),
            new Keyframe(0.15f, 1f),
            new Keyframe(0.35f, 0.4f),
            new Keyframe(0.55f, 1f),
            new Keyframe(0.8f, 0.5f),
            new Keyframe(1f, 0f));
        size.size = new ParticleSystem.MinMaxCurve(1f, sparkleCurve);

        ParticleSystem.ColorOverLifetimeModule col = _sparkles.colorOverLifetime;
        col.enabled = true;
        Gradient g = new();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = g;

        ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
        rend.material = GetSparkleMaterial();
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        rend.shadowCastingMode = ShadowCastingMode.Off;
        _sparkles.Play();
    }

    /// <summary>
    /// A soft-cored four-arm star so sparks read as twinkles rather than dots.
    /// </summary>
    internal static Material GetSparkleMaterial()
    {
        if (_sparkleMaterial != null) return _sparkleMaterial;

        Texture2D tex = new(32, 32, TextureFormat.ARGB32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                // 15.5 is the centre of a 32-pixel grid, so dx and dy span about ±0.97.
                float dx = (x - 15.5f) / 16f;
                float dy = (y - 15.5f) / 16f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float core = Mathf.Clamp01(1f - r) * 0.6f;
                // Each arm is about a ninth of the half-width thick across and fades out along its
                // length.
                float arms = Mathf.Clamp01(1f - Mathf.Abs(dx) * 9f) * Mathf.Clamp01(1f - Mathf.Abs(dy))
                           + Mathf.Clamp01(1f - Mathf.Abs(dy) * 9f) * Mathf.Clamp01(1f - Mathf.Abs(dx));
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(core * core + arms)));
            }
        }
        tex.Apply();

        // This copies the flame material's shader and render queue, with only the texture swapped.
        _sparkleMaterial = new Material(GetMaterial()) { mainTexture = tex };
        return _sparkleMaterial;
    }

    /// <summary>
    /// Dropped items, including ones recreated when a container is emptied.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Start))]
    private static class Patch_Start
    {
        private static void Postfix(ItemDrop __instance) => Attach(__instance);
    }

    /// <summary>
    /// Item data can change when a drop loads its state, so re-check afterwards.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Load))]
    private static class Patch_Load
    {
        private static void Postfix(ItemDrop __instance)
        {
            // Inactive drops are skipped here. A drop not yet enabled still has its Start ahead,
            // where Patch_Start attaches.
            if (__instance.isActiveAndEnabled) Attach(__instance);
        }
    }
}
