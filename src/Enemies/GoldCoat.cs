using System;
using System.Collections.Generic;
using LegendaryLoot.Data;
using UnityEngine;

namespace LegendaryLoot.Enemies
{
    // Unique-creature gold effect. Style "metal" adapts the creature's own textures onto the
    // engine's Standard (metallic) shader so the gold reacts to light like an armor set; "tint"
    // keeps the old flat recolor as a fallback. Disabled = no touching material properties at all,
    // because setting a property the shader lacks (e.g. _Color on the foliage shader) darkens it.
    public static class GoldCoat
    {
        static Texture2D _shimmer; // banded emission field: bright levels light the glow directly
        static string _shimmerFor;
        static Texture2D _coat;
        static string _coatFile;
        static Shader _standard;
        static bool _searched;
        static readonly int Color = Shader.PropertyToID("_Color");
        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
        static readonly int Metallic = Shader.PropertyToID("_Metallic");
        static readonly int Glossiness = Shader.PropertyToID("_Glossiness");
        static readonly int Smoothness = Shader.PropertyToID("_Smoothness");
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");

        // Periodic bright bands, warm-shifted into the gold hue at render time.
        static Texture2D ShimmerTexture(Data.UniqueLook look)
        {
            // The texture depends only on these three values, so it is rebuilt only when one of
            // them changes.
            string key = look.ShimmerBands + "|" + look.Emission + "|" + look.Shimmer;
            if (_shimmer != null && _shimmerFor == key) return _shimmer;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat,
                name = "LLA_GoldShimmer" };
            // The floor avoids dividing by zero when both values are 0. With Emission 0.5 and
            // Shimmer 1.5, peak is 2 and baseline is 0.25. Under the emission color gold×2, the
            // dark band side gives gold×0.5 (the plain Emission) and the crests give gold×2.
            float peak = Mathf.Max(0.01f, look.Emission + look.Shimmer);
            float baseline = look.Emission / peak; // dark side of each band in neutral units
            // Zero or negative band counts still give one band.
            int bands = Mathf.Max(1, look.ShimmerBands);
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Stripes run diagonally. Moving x or y by 128 adds exactly `bands` whole
                    // periods, so the texture tiles without a seam under Repeat wrap.
                    float phase = (x + y) / 128f * bands;
                    // Raising the 0..1 wave to the 10th power leaves most of each period near 0
                    // and only a narrow bright crest. Halfway up the wave (0.5) it gives about
                    // 0.001.
                    float frac = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(phase * Mathf.PI * 2), 10f);
                    float level = Mathf.Lerp(baseline, 1f, frac);
                    pixels[y * 128 + x] = new Color(level, level, level, 1f);
                }
            tex.SetPixels(pixels);
            // Mipmaps are regenerated and the pixels stay readable.
            tex.Apply(true, false);
            _shimmer = tex;
            _shimmerFor = key;
            return tex;
        }

        // The bundled coat art (Config folder override wins), normalized to a readable texture
        // so the color write is a plain copy.
        static Texture2D CoatTexture(Data.UniqueLook look)
        {
            // A null Texture is stored as "", so "no coat" is cached like any other name.
            string file = look.Texture ?? "";
            // The result is cached per file name, a missing file included, so a failed lookup is
            // not repeated until Texture changes.
            if (_coatFile == file) return _coat;
            _coatFile = file;
            _coat = null;
            if (file.Length == 0) return null;
            Sprite sprite = Weathering.LoadOverride(file, 0);
            if (sprite == null)
            {
                Plugin.Debug("[Enemies] No " + file + "; unique enemies use the shimmer bands.");
                return null;
            }
            Texture2D source = sprite.texture;
            try
            {
                var tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Trilinear, anisoLevel = 4, name = "LLA_UniqueCoat"
                };
                // GetPixels32 throws when the source texture is not readable. The catch then uses
                // the sprite's texture itself.
                tex.SetPixels32(source.GetPixels32());
                tex.Apply(true, false);
                _coat = tex;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(file + ": " + ex.Message);
                // This sets the wrap mode on the sprite's own texture object, not on a copy.
                source.wrapMode = TextureWrapMode.Repeat;
                _coat = source;
            }
            return _coat;
        }

        // Gold scrolling: pans the armor's own artwork across the creature steadily, horizontal
        // and vertical drift rates are configurable (uniques look). Driven every frame once a unique
        // is marked, and the offset lands on the gold and overlay materials the look made.
        public static void Scroll(HashSet<Material> mats)
        {
            UniqueLook look = Data.DataStore.Enemies.Uniques.Look;
            if (look == null) return;
            Vector2 offset;
            if (CoatTexture(look) != null)
                offset = new Vector2(Mathf.Repeat(Time.time * look.ScrollX, 1f), Mathf.Repeat(Time.time * look.ScrollY, 1f));
            else
            {
                // The shimmer bands get the same drift so the movement reads on flat colors too
                if (look.Shimmer <= 0 || look.KeepTexture) return;
                float slide = Mathf.Repeat(Time.time * look.ShimmerSpeed, 1f);
                // Vertical drift runs at half the horizontal rate.
                offset = new Vector2(slide, slide * 0.5f);
            }
            // The offset goes only to materials on the Standard shader or named as the overlay
            // copy.
            foreach (Material mat in mats)
                if (mat != null && (mat.shader == _standard || mat.name == "LLA overlay")) mat.mainTextureOffset = offset;
        }

        static Shader Standard
        {
            get
            {
                // The search runs once. A missing shader is not looked up again.
                if (_searched) return _standard;
                _searched = true;
                _standard = Shader.Find("Standard");
                Plugin.Debug(_standard != null ? "[Enemies] Gold coat: using the Standard metal shader."
                    : "[Enemies] Gold coat: Standard shader not found; using the gold tint.");
                return _standard;
            }
        }

        public static void Apply(GameObject root, HashSet<Material> done)
        {
            Data.UniqueLook look = Data.DataStore.Enemies.Uniques.Look;
            if (look == null || !look.Enabled || root == null) return;
            Color gold;
            // A null or unparseable color falls back to the same default gold.
            if (!ColorUtility.TryParseHtmlString(look.Color ?? "#FFC23D", out gold)) gold = new Color(1f, 0.76f, 0.24f);
            // Any Style other than "tint" (case-insensitive), null included, means metal, but only
            // when the Standard shader exists.
            bool metal = !string.Equals(look.Style, "tint", StringComparison.OrdinalIgnoreCase) && Standard != null;
            foreach (Renderer rend in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers are touched. Particle, line and sprite
                // renderers are left alone.
                if (!(rend is SkinnedMeshRenderer) && !(rend is MeshRenderer)) continue;
                if (metal) Metal(rend, gold, look, done);
                else Tint(rend, gold, look, done);
            }
        }

        static readonly HashSet<string> Logged = new HashSet<string>();

        static void Metal(Renderer rend, Color gold, Data.UniqueLook look, HashSet<Material> done)
        {
            // Unity hands back a copy of the material array. Nothing changes on the renderer until
            // the assignment at the end.
            Material[] mats = rend.sharedMaterials;
            bool changed = false;
            Material overlay;
            for (int i = 0; i < mats.Length; i++)
            {
                Material orig = mats[i];
                // Only gold materials made here go into done, and after the first pass they are
                // what the renderer holds. The half-second re-apply passes therefore skip them
                // instead of gilding a gold copy again.
                if (orig == null || done.Contains(orig)) continue;
                // Each original slot gets its own new instance. UniqueRuntime destroys these in
                // OnDestroy.
                var m = new Material(Standard) { name = orig.name + " (LLA gold)" };
                Texture2D coat = CoatTexture(look);
                if (coat != null)
                {
                    // Coat style: the armor artwork filling the creature as its base texture.
                    // Colors back to pure white unless textureGold gilds it too, so nothing
                    // rides in from _Color.
                    Color tint = look.TextureGold ? gold : UnityEngine.Color.white;
                    m.SetTexture(MainTex, coat);
                    m.mainTextureScale = Vector2.one * Mathf.Max(0.01f, look.TextureTiling);
                    // Keep the creature's own normal map: without it everything reads flat and
                    // the hide's fur shading is lost (pass keepDetail false for a smooth surface)
                    if (look.KeepDetail && orig.HasProperty(BumpMap) && orig.GetTexture(BumpMap) != null)
                    {
                        m.SetTexture(BumpMap, orig.GetTexture(BumpMap));
                        m.EnableKeyword("_NORMALMAP");
                    }
                    m.SetColor(Color, tint);
                    m.SetFloat(Metallic, Mathf.Clamp01(look.Metallic));
                    m.SetFloat(Glossiness, Mathf.Clamp01(look.Smoothness));
                    // Shine through the artwork: the same texture as emission map, at the
                    // configured glow plus emission brightness
                    m.EnableKeyword("_EMISSION");
                    // No global illumination flags are set, so the emission brightens only the
                    // material itself.
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                    m.SetTexture(EmissionMap, coat);
                    // The emission is never negative. TextureGlow 0.3 plus Emission 0.2 gives
                    // tint×0.5, masked by the coat art.
                    m.SetColor(Emission, tint * Mathf.Max(0f, look.TextureGlow + look.Emission));
                    // The original render queue is kept so draw order matches the creature's own
                    // material.
                    m.renderQueue = orig.renderQueue;
                }
                else
                {
                    // Without KeepTexture the main texture stays empty and the surface is plain
                    // gold.
                    if (look.KeepTexture && orig.HasProperty(MainTex) && orig.GetTexture(MainTex) != null)
                    {
                        m.SetTexture(MainTex, orig.GetTexture(MainTex));
                        m.SetTextureScale(MainTex, orig.GetTextureScale(MainTex));
                        m.SetTextureOffset(MainTex, orig.GetTextureOffset(MainTex));
                    }
                    if (look.KeepDetail && orig.HasProperty(BumpMap) && orig.GetTexture(BumpMap) != null)
                    {
                        m.SetTexture(BumpMap, orig.GetTexture(BumpMap));
                        m.EnableKeyword("_NORMALMAP");
                    }
                    m.SetColor(Color, gold);
                    m.SetFloat(Metallic, Mathf.Clamp01(look.Metallic));
                    m.SetFloat(Glossiness, Mathf.Clamp01(look.Smoothness));
                    // When both values are 0 the emission keyword stays off.
                    if (look.Emission > 0 || look.Shimmer > 0)
                    {
                        // Emissive base: the gold glows on its own, and with shimmer the banded
                        // texture drives where the glow is brightest.
                        m.EnableKeyword("_EMISSION");
                        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                        if (look.Shimmer > 0)
                        {
                            m.SetTexture(EmissionMap, ShimmerTexture(look));
                            m.SetColor(Emission, gold * (look.Emission + look.Shimmer));
                        }
                        else m.SetColor(Emission, gold * look.Emission);
                    }
                    m.renderQueue = orig.renderQueue;
                }
                // Recording the new material lets later passes skip it and lets OnDestroy free it.
                done.Add(m);
                mats[i] = m;
                changed = true;
            }
            // The overlay is checked even when no slot changed, so a renderer that was already
            // gilded can still get it on a later pass.
            overlay = OverlayMaterial(look, gold);
            // HasOverlay matches by name, so repeated passes never stack a second overlay on one
            // renderer.
            if (overlay != null && !HasOverlay(mats))
            {
                // Each renderer gets its own copy of the cached base. The name is what HasOverlay
                // and Scroll look for, and the copy goes into done so this creature's OnDestroy
                // can free it.
                var copy = new Material(overlay) { name = "LLA overlay" };
                done.Add(copy);
                // A material slot beyond the mesh's submesh count makes Unity draw the last
                // submesh again with that material. This is how the additive overlay lands on top
                // of the coat.
                var grown = new List<Material>(mats) { copy };
                mats = grown.ToArray();
                changed = true;
            }
            if (changed) rend.sharedMaterials = mats;
        }

        static bool HasOverlay(Material[] mats)
        {
            foreach (Material m in mats)
                if (m != null && m.name == "LLA overlay") return true;
            return false;
        }

        static Shader _overlayShader;
        static bool _overlaySearched;

        // The game's particle shader family, preferred: an additive particle shader lays the
        // overlay over the gold like in-game effects do; any supported additive shader is the fallback.
        static Shader OverlayShader
        {
            get
            {
                // The search and its log line run once per session.
                if (_overlaySearched) return _overlayShader;
                _overlaySearched = true;
                // The list is in order of preference, and the first supported shader wins.
                foreach (string n in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive",
                    "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)",
                    "Particles/Additive (Soft)", "Unlit/Transparent" })
                {
                    Shader s = Shader.Find(n);
                    if (s != null && s.isSupported) { _overlayShader = s; break; }
                }
                var seen = new List<string>();
                // This scans every loaded shader. It collects names for the log and falls back to
                // the first supported one with "Additive" in its name.
                foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
                {
                    if (s == null) continue;
                    string n = s.name;
                    if (n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0) seen.Add(n);
                    if (_overlayShader == null && n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0
                        && s.isSupported) _overlayShader = s;
                }
                Plugin.Log.LogInfo("Unique enemy look: Standard shader " + (Standard != null ? "found" : "missing")
                    + ", overlay shader " + (_overlayShader != null ? "'" + _overlayShader.name + "'" : "missing")
                    + ". Loaded shaders: " + string.Join(", ", seen));
                return _overlayShader;
            }
        }

        static Material _overlayBase;
        static string _overlayFor;

        // Lined version of the bundled art for the additive gloss pass (light colored lines,
        // dark filler, gamma for an even tone where those lines are present).
        static Texture2D Lines(Texture2D src, float cutoff)
        {
            // The cap keeps the divisor (1 - cutoff) at 0.05 or more.
            cutoff = Mathf.Clamp(cutoff, 0f, 0.95f);
            Color32[] px = src.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                // Rec. 601 luma weights.
                float lum = (0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b) / 255f;
                // With cutoff 0.5, luma 0.75 maps to 0.5^1.3 ≈ 0.41, which is byte 104. Anything
                // at or below the cutoff becomes 0 and adds nothing.
                float v = Mathf.Pow(Mathf.Clamp01((lum - cutoff) / (1f - cutoff)), 1.3f);
                byte b = (byte)Mathf.RoundToInt(v * 255f);
                // Alpha equals the gray level, so the alpha-blended fallback shader also fades the
                // dark filler.
                px[i] = new Color32(b, b, b, b);
            }
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear,
                anisoLevel = 4, name = "LLA_UniqueCoatLines"
            };
            tex.SetPixels32(px);
            tex.Apply(true, false);
            return tex;
        }

        // Additive overlay material, drawn in the transparent queue over the gold coat.
        static Material OverlayMaterial(Data.UniqueLook look, Color gold)
        {
            if (!look.Overlay || look.OverlayStrength <= 0f) return null;
            Texture2D source = CoatTexture(look);
            Shader shader = OverlayShader;
            // Lines reads the pixels, so an unreadable coat (CoatTexture's fallback) gets no overlay.
            if (source == null || shader == null || !source.isReadable) return null;
            // The cached base is rebuilt only when one of these settings changes.
            string key = look.Color + "|" + look.OverlayStrength + "|" + look.OverlayCutoff + "|"
                + look.TextureTiling + "|" + look.TextureGold;
            if (_overlayBase != null && _overlayFor == key) return _overlayBase;
            Texture2D tex = Lines(source, look.OverlayCutoff);
            // Colors add over the armor, so the pass runs at the configured overlay strength
            Color tint = (look.TextureGold ? gold : UnityEngine.Color.white) * look.OverlayStrength;
            var m = new Material(shader)
            {
                name = "LLA overlay", renderQueue = 3100
            };
            m.mainTexture = tex;
            m.mainTextureScale = Vector2.one * Mathf.Max(0.01f, look.TextureTiling);
            // Legacy particle family tints through _TintColor (doubled by those materials, hence
            // the halving); Standard-based shaders (addons, edited copies) answer to _Color instead
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(tint.r * 0.5f, tint.g * 0.5f, tint.b * 0.5f, 0.5f));
            if (m.HasProperty(Color)) m.SetColor(Color, new Color(tint.r, tint.g, tint.b, 1f));
            _overlayBase = m;
            _overlayFor = key;
            return m;
        }

        // Plain flat recolor (uniques look style: tint)
        static void Tint(Renderer rend, Color gold, Data.UniqueLook look, HashSet<Material> done)
        {
            // Reading materials gives this renderer its own instances, so other creatures sharing
            // the material keep their color.
            Material[] mats = rend.materials;
            bool changed = false;
            foreach (Material m in mats)
            {
                // Skipping materials already in done stops repeated passes from lerping toward
                // gold again and again.
                if (m == null || done.Contains(m)) continue;
                done.Add(m);
                changed = true;
                // Each write is guarded, because setting a property the shader lacks can darken
                // it. Tint 0.5 lands halfway between the original color and gold.
                if (m.HasProperty(Color)) m.SetColor(Color, UnityEngine.Color.Lerp(m.GetColor(Color), gold, Mathf.Clamp01(look.Tint)));
                if (m.HasProperty(Metallic)) m.SetFloat(Metallic, Mathf.Clamp01(look.Metallic));
                if (m.HasProperty(Glossiness)) m.SetFloat(Glossiness, Mathf.Clamp01(look.Smoothness));
                if (m.HasProperty(Smoothness)) m.SetFloat(Smoothness, Mathf.Clamp01(look.Smoothness));
                if (look.Emission > 0 && m.HasProperty(Emission))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor(Emission, gold * look.Emission);
                }
                string shader = m.shader != null ? m.shader.name : "?";
                // Logged once per shader name for the whole session.
                if (Logged.Add(shader))
                    Plugin.Debug("[Enemies] Gold tint on shader '" + shader + "': metallic "
                        + m.HasProperty(Metallic) + ", gloss " + (m.HasProperty(Glossiness) || m.HasProperty(Smoothness)));
            }
            if (changed) rend.materials = mats;
        }
    }

    // Everything a unique monster does, driven by enemies.yml:
    //   Mending and Black Hole - timed regen and periodic pull
    //   Gold Coat              - gold look on its renderers
    //   Gold Light             - pulsing light source
    // Mending and pulling run on the owner peer only: health and ZDO positions are owner-synced.
    public class UniqueRuntime : MonoBehaviour
    {
        public Light Light;
        public bool Coat = true; // false to skip the gold coat
        public AffixRuntime Runtime;
        Character _c;
        float _mendUntil;
        float _mendReady;
        float _mendPerSecond;
        float _mendTick;
        float _nextPull;
        bool _twinChecked;
        float _coatUntil;
        float _nextCoat;
        /// <summary>
        /// These are the materials GoldCoat made or instanced for this creature. Scroll drives them
        /// every frame, and OnDestroy frees them.
        /// </summary>
        readonly HashSet<Material> _coated = new HashSet<Material>();

        void Start()
        {
            _c = GetComponent<Character>();
            // The first pull comes one interval after Start.
            _nextPull = Time.time + DataStore.Enemies.Get("Black Hole", "interval", 20f);
            // Renderers can show up after Start, so the coat keeps being re-applied for a while.
            _coatUntil = Time.time + 10f;
        }

        void OnDestroy()
        {
            // The gold materials are instances made for this creature
            foreach (Material mat in _coated)
                if (mat != null) Destroy(mat);
        }

        public void TryMend()
        {
            // Chance is a percent: 10 triggers when the random roll times 100 is under 10. The
            // cooldown counts from the trigger, not from the end of mending.
            if (Time.time < _mendReady || UnityEngine.Random.value * 100f >= DataStore.Enemies.Get("Mending", "chance", 10f)) return;
            float duration = Mathf.Max(1f, DataStore.Enemies.Get("Mending", "duration", 10f));
            _mendReady = Time.time + DataStore.Enemies.Get("Mending", "cooldown", 60f);
            _mendUntil = Time.time + duration;
            // Max health 1000, percent 10 and duration 10 give 10 per second, 100 in total.
            _mendPerSecond = _c.GetMaxHealth() * DataStore.Enemies.Get("Mending", "percent", 10f) / 100f / duration;
            _mendTick = Time.time + 1f;
            UniqueEnemies.SafeFx("vfx_Potion_health_medium", transform.position);
        }

        void Update()
        {
            // Light pulse + owner-side effect driving (owner only: health is owner-synced)
            if (Light != null) Light.intensity = 1.8f + 0.4f * Mathf.Sin(Time.time * 2f);
            // Scrolling is purely visual, so every peer runs it.
            if (_coated.Count > 0) GoldCoat.Scroll(_coated);
            if (Coat && Time.time <= _coatUntil && Time.time >= _nextCoat)
            {
                // Late renderers are picked up by re-applying every half second
                _nextCoat = Time.time + 0.5f;
                GoldCoat.Apply(gameObject, _coated);
            }
            // Everything below runs only on the owner. The light, the scroll and the coat above
            // run on every peer.
            if (_c == null || _c.IsDead() || _c.m_nview == null || !_c.m_nview.IsValid() || !_c.m_nview.IsOwner()
                || Runtime == null) return;
            // The twin is made once
            if (!_twinChecked)
            {
                _twinChecked = true;
                // _twinChecked is set only after the owner check passes, so a peer that becomes
                // owner later still makes the twin once.
                if (Runtime.Has("Twin")) UniqueEnemies.MakeTwin(_c);
            }

            if (_mendUntil > 0)
            {
                if (Time.time >= _mendTick)
                {
                    _mendTick = Time.time + 1f;
                    // Healing ticks at most once a second. The 0.01 tolerance lets a tick that
                    // lands right on the end time still heal. The first tick past the end stops
                    // mending.
                    if (Time.time <= _mendUntil + 0.01f) _c.Heal(_mendPerSecond, true);
                    else _mendUntil = 0f;
                }
            }
            if (Runtime.Has("Black Hole") && Time.time >= _nextPull)
            {
                // The pull waits until the monster is alerted
                var ai = _c.GetComponent<BaseAI>();
                // Not alerted yet: check again in one second. Nothing after this block is skipped
                // by the return.
                if (ai != null && !ai.IsAlerted()) { _nextPull = Time.time + 1f; return; }
                // A successful pull waits a full interval, and a failed one retries after one
                // second.
                _nextPull = UniqueEnemies.TryPull(_c)
                    ? Time.time + DataStore.Enemies.Get("Black Hole", "interval", 20f)
                    : Time.time + 1f;
            }
        }
    }
}
