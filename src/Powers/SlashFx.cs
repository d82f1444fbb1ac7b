using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    // A sweeping blade of light drawn in front of whoever struck. It goes out as an RPC so every
    // player sees the same one, and it is built entirely in code: a ribbon in the effect's colour,
    // a burst of sparks behind it and a sound. Windfury adds a whirlwind.
    public class SlashFx : MonoBehaviour
    {
        private const string Rpc = "LLA_Slash";
        /// <summary>
        /// Also the blade texture's height in pixels, so changing it resizes the texture as well as
        /// the ribbon.
        /// </summary>
        private const int Segments = 32;
        private const float Radius = 2f;
        private const float Thickness = 0.7f;
        private const float SweepTime = 0.2f;
        private const float FadeTime = 0.2f;
        private const float StartAngle = -80f;
        private const float EndAngle = 80f;
        // The trail the blade has left behind it.
        private const float Tail = 120f;

        /// <summary>
        /// Shared by every slash this client plays, so the tilt alternates between successive plays
        /// no matter who struck.
        /// </summary>
        private static bool _flip;

        private Mesh _mesh;
        private Material _mat;
        private float _born;
        private Color _color;

        public static void Broadcast(string kind, Vector3 pos, Vector3 forward)
        {
            // A null or empty kind plays nothing; without a routed RPC instance it plays only on
            // this client.
            if (string.IsNullOrEmpty(kind))
            {
                return;
            }
            if (ZRoutedRpc.instance == null)
            {
                Play(kind, pos, forward);
                return;
            }
            // 0 = everyone, including whoever fired it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, kind, pos, forward);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Patch_Register
        {
            private static void Postfix()
            {
                // The sender is ignored; every receiver builds its own copy from the kind,
                // position and direction.
                ZRoutedRpc.instance.Register<string, Vector3, Vector3>(Rpc,
                    (long sender, string kind, Vector3 pos, Vector3 fwd) => Play(kind, pos, fwd));
            }
        }

        // Windfury is a pale cyan with its own sound; every other kind is blue.
        public static void Play(string kind, Vector3 pos, Vector3 forward)
        {
            Color body;
            Color core;
            string sound;
            // Any other kind, including an unknown one, gets the blue look and the other sound.
            if (kind == "windfury")
            {
                body = new Color(0.6f, 1f, 0.9f);
                core = new Color(0.9f, 1f, 0.97f);
                sound = "windfurysound.ogg";
            }
            else
            {
                body = new Color(0.3f, 0.6f, 1f);
                core = new Color(0.75f, 0.9f, 1f);
                sound = "thrashersound.ogg";
            }
            // Played at the point it struck from.
            SoundLibrary.PlayAt(sound, pos, 1f, 40f, false);
            Plugin.Debug($"Proc effect '{kind}', sound {sound}");
            if (kind == "windfury")
            {
                // A whirlwind goes up around the striker as well.
                TornadoFx.Play(pos);
            }
            // Flattened so the blade sweeps level. A strike straight up or down leaves a near-zero
            // vector, which LookRotation cannot use, so world forward stands in.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }
            // Which way it tilts alternates - a lone blow over and over reads as a fault.
            _flip = !_flip;

            GameObject go = new GameObject(Rpc) { transform = { position = pos } };
            // Rolled 28 degrees about the forward axis, one way or the other by _flip.
            go.transform.rotation = Quaternion.LookRotation(forward.normalized)
                * Quaternion.Euler(0f, 0f, _flip ? 28f : -28f);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            SlashFx fx = go.AddComponent<SlashFx>();
            // The material is the one the light shafts use.
            fx._mat = new Material(LightShaft.GetMaterial())
            {
                mainTexture = Texture(),
                renderQueue = 3100,
            };
            // Each slash gets its own material copy because Build changes its colour every frame;
            // a shared one would fade every slash together. Update destroys it.
            mr.sharedMaterial = fx._mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            fx._mesh = new Mesh();
            // Marked dynamic because Build rewrites every vertex every frame.
            fx._mesh.MarkDynamic();
            mf.sharedMesh = fx._mesh;
            fx._color = body;
            fx._born = Time.time;
            Plugin.Debug($"Slash '{kind}' at {pos} using shader {fx._mat.shader.name}");
            // Built once here so it has geometry on its first rendered frame, before Update runs.
            fx.Build(0f);
            Sparks(go.transform, body, core);
        }

        private void Update()
        {
            float age = Time.time - _born;
            // Each slash lives SweepTime + FadeTime = 0.4 s in all.
            if (age > SweepTime + FadeTime)
            {
                // Made per play, so they go with it.
                Destroy(_mat);
                Destroy(_mesh);
                Destroy(gameObject);
                return;
            }
            Build(age);
        }

        private void Build(float age)
        {
            // The blade comes round fast, easing out at the end of its sweep, then fades.
            float t = Mathf.Clamp01(age / SweepTime);
            // Ease-out: half the sweep time gives 0.75 of the angle.
            t = 1f - (1f - t) * (1f - t);
            // Full alpha while sweeping, then linear to zero: at age 0.3 s alpha is 0.5.
            float alpha = age <= SweepTime ? 1f : 1f - (age - SweepTime) / FadeTime;

            float head = Mathf.Lerp(StartAngle, EndAngle, t);
            // The tail trails the head by up to 120 degrees but never goes past -81, one degree
            // behind the start, so at age 0 the ribbon spans 1 degree instead of collapsing. At
            // the end of the sweep it runs from -40 to 80.
            float tail = Mathf.Max(StartAngle - 1f, head - Tail);

            // Segments quads need Segments + 1 vertex pairs; f runs from 0 at the tail to 1 at the
            // head.
            int rings = Segments + 1;
            var verts = new Vector3[rings * 2];
            var uvs = new Vector2[rings * 2];
            for (int i = 0; i < rings; i++)
            {
                float f = (float)i / Segments;
                float ang = Mathf.Lerp(tail, head, f) * Mathf.Deg2Rad;
                // The ribbon is slim at the tail end and widens towards the head.
                float half = Mathf.Lerp(0.08f, Thickness, f * f);
                // Angle 0 points straight ahead along local +z, and positive angles turn towards
                // +x.
                Vector3 dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                // Even vertices are the inner edge and odd ones the outer. The outer edge always
                // sits at Radius, so only the inner edge moves: at f = 0.5 the width is 0.08 +
                // 0.62 × 0.25 = 0.235.
                verts[i * 2 + 0] = dir * (Radius - half);
                verts[i * 2 + 1] = dir * Radius;
                // v = 0 inner and 1 outer matches the texture's rows, which run from the inner
                // edge to the outer.
                uvs[i * 2 + 0] = new Vector2(f, 0f);
                uvs[i * 2 + 1] = new Vector2(f, 1f);
            }

            int[] tris = new int[Segments * 6];
            for (int i = 0; i < Segments; i++)
            {
                int v = i * 2;
                // Two triangles per quad, built from pairs v, v+1 and v+2, v+3. The index order
                // sets which side faces front, so both triangles must keep the same winding.
                tris[i * 6 + 0] = v;
                tris[i * 6 + 1] = v + 1;
                tris[i * 6 + 2] = v + 2;
                tris[i * 6 + 3] = v + 1;
                tris[i * 6 + 4] = v + 3;
                tris[i * 6 + 5] = v + 2;
            }

            _mesh.Clear();
            _mesh.vertices = verts;
            _mesh.uv = uvs;
            _mesh.triangles = tris;
            _mesh.RecalculateBounds();

            Color c = _color;
            c.a = alpha;
            // Both names are set so the tint applies whichever of the two the shader reads.
            _mat.SetColor("_Color", c);
            _mat.SetColor("_TintColor", c);
        }

        private static void Sparks(Transform parent, Color body, Color core)
        {
            GameObject go = new GameObject("LLA_SlashSparks");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem is already playing, and Unity rejects a new duration
            // while it plays. It is stopped and cleared before setup and started again at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.3f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            main.startColor = new ParticleSystem.MinMaxGradient(body, core);
            // Left behind where it struck, not dragged round with the blade.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0.3f;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // One burst of 24 sparks 0.05 s in, with no steady emission.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0.05f, 24) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Same radius as the blade. radiusThickness 0 emits only from the rim, and the
            // 160-degree arc matches the width of the blade's sweep.
            shape.radius = Radius;
            shape.arc = 160f;
            // Turned 90 degrees about x to lay the circle flat.
            shape.rotation = new Vector3(90f, 0f, 10f);
            shape.radiusThickness = 0f;
            var r = go.GetComponent<ParticleSystemRenderer>();
            // The sparkle material is shared, so it is not destroyed with the slash.
            r.material = LightShaft.GetSparkleMaterial();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            // Detached where it was placed, so the sparks outlive the slash: the last one dies
            // 0.55 s in.
            go.transform.SetParent(null, true);
            Destroy(go, 0.6f);
        }

        // The blade's texture, shared with the whirlwind's arcs.
        public static Texture2D StreakTexture()
        {
            return Texture();
        }

        // Arc meshes, cached by size.
        private static readonly Dictionary<string, Mesh> ArcCache = new Dictionary<string, Mesh>();

        public static Mesh ArcMesh(float radius, float thickness, float degrees)
        {
            // Sizes snap to a coarse grid (radius 0.05, thickness 0.02, 10 degrees), so the random
            // arcs of every whirlwind share a bounded set of meshes: radii 0.74 and 0.76 share one.
            radius = Mathf.Round(radius * 20f) / 20f;
            thickness = Mathf.Round(thickness * 50f) / 50f;
            degrees = Mathf.Round(degrees / 10f) * 10f;
            string key = $"{radius:0.00}|{thickness:0.00}|{degrees:0}";
            // The null check also catches a cached mesh that has been destroyed, which is then
            // rebuilt. Cached meshes go to every caller, so no caller may destroy one.
            if (ArcCache.TryGetValue(key, out Mesh cached) && cached != null)
            {
                return cached;
            }
            // 25 vertex pairs make 24 quads.
            int rings = 25;
            var verts = new Vector3[rings * 2];
            var uvs = new Vector2[rings * 2];
            for (int i = 0; i < rings; i++)
            {
                float f = (float)i / (rings - 1);
                // Centred on straight ahead: 180 degrees runs from -90 to 90.
                float ang = Mathf.Lerp(-degrees / 2f, degrees / 2f, f) * Mathf.Deg2Rad;
                // Thickness widens linearly from a fifth at one end to full at the other.
                float half = Mathf.Lerp(thickness * 0.2f, thickness, f);
                Vector3 dir = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                // The inner edge drops and the outer edge rises by 0.6 of the half-width, so the
                // band is tilted rather than flat. At thickness 0.1 the wide end's inner edge sits
                // 0.1 in and 0.06 down.
                verts[i * 2 + 0] = dir * (radius - half) - Vector3.up * half * 0.6f;
                verts[i * 2 + 1] = dir * radius + Vector3.up * half * 0.6f;
                uvs[i * 2 + 0] = new Vector2(f, 0f);
                uvs[i * 2 + 1] = new Vector2(f, 1f);
            }
            var tris = new int[(rings - 1) * 6];
            for (int i = 0; i < rings - 1; i++)
            {
                int v = i * 2;
                tris[i * 6 + 0] = v;
                tris[i * 6 + 1] = v + 1;
                tris[i * 6 + 2] = v + 2;
                tris[i * 6 + 3] = v + 1;
                tris[i * 6 + 4] = v + 3;
                tris[i * 6 + 5] = v + 2;
            }
            var m = new Mesh { vertices = verts, uv = uvs, triangles = tris };
            m.RecalculateBounds();
            ArcCache[key] = m;
            return m;
        }

        private static Texture2D _texture;

        // Brightest towards the head and towards the outer edge, fading off at the edge itself.
        private static Texture2D Texture()
        {
            if (_texture != null)
            {
                return _texture;
            }
            var tex = new Texture2D(64, Segments, TextureFormat.RGBA32, false);
            // Clamped so bilinear filtering does not blend one edge of the ribbon into the
            // opposite one.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Built once and shared by every slash and whirlwind arc, so it is never destroyed.
            _texture = tex;

            var px = new Color32[64 * Segments];
            for (int x = 0; x < 64; x++)
            {
                // x runs along the ribbon: dim at the tail, brightest at the head.
                float u = (x + 0.5f) / 64f;
                // Squared, so brightness climbs late: a quarter of the way along gives 0.0625.
                float along = u * u;
                for (int y = 0; y < Segments; y++)
                {
                    // y runs across it, from the inner edge to the outer.
                    float v = (y + 0.5f) / Segments;
                    // Ramps to full at 0.85 of the way across, then squared.
                    float across = Mathf.Clamp01(v / 0.85f);
                    across *= across;
                    // Over the last tenth it falls to half at the outer edge: v = 0.95 keeps 0.75
                    // of it.
                    if (v > 0.9f)
                    {
                        across *= 0.5f + 0.5f * Mathf.Clamp01((1f - v) / 0.1f);
                    }
                    // White-hot near the outer edge towards the head, blue-white elsewhere.
                    float hot = Mathf.Clamp01((v - 0.6f) / 0.3f) * u;
                    // Red and green go from 170 to 255; blue always stays at 255.
                    byte white = (byte)Mathf.Lerp(170f, 255f, hot);
                    // Stored row by row, y * 64 + x. The 1.3 lets the brightest part saturate: u =
                    // 0.9, v = 0.85 gives 0.81 × 1 × 1.3, clamped to 1.
                    px[y * 64 + x] = new Color32(white, white, 255, (byte)(Mathf.Clamp01(along * across * 1.3f) * 255f));
                }
            }
            _texture.SetPixels32(px);
            _texture.Apply();
            return _texture;
        }
    }

    // A whirlwind that rises around whoever struck, spins and fades out.
    public class TornadoFx : MonoBehaviour
    {
        /// <summary>
        /// Also the drop for a whirlwind left in place, so changing the lifetime moves where that
        /// one stands.
        /// </summary>
        private const float Life = 1.1f;
        private const int Rings = 9;

        /// <summary>
        /// Kept per client and shared by every whirlwind it plays.
        /// </summary>
        private static float _lastTime;
        private static Vector3 _lastPos;

        private Transform[] _arcs;
        private float[] _speeds;
        private Material _mat;
        private float _born;
        private Color _color;

        public static void Play(Vector3 chestPos)
        {
            // Several hits in the same place at once would stack into one overbright flare, so
            // only one whirlwind goes up per spot in a short while.
            if (Time.time - _lastTime < 0.8f && (chestPos - _lastPos).sqrMagnitude < 9f)
            {
                return;
            }
            // Only a whirlwind that goes up resets the window; a skipped one does not. The 9 above
            // is 3 m squared.
            _lastTime = Time.time;
            _lastPos = chestPos;

            // If a player is close by it follows them; otherwise it stays where it was made.
            Player who = Player.GetClosestPlayer(chestPos, 3f);
            Plugin.Debug($"Whirlwind at {chestPos}, around {(who != null ? who.GetPlayerName() : "nobody (left in place)")}");
            var go = new GameObject("LLA_Tornado");
            if (who != null)
            {
                // Attached at the player's origin rather than at chestPos, so it moves with them.
                go.transform.SetParent(who.transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
            }
            else
            {
                // With nobody near, it is lowered by Life from the given point.
                go.transform.position = chestPos - Vector3.up * Life;
            }

            // One material per whirlwind, shared by its arcs and destroyed with it. The arc meshes
            // come from the shared cache and are left alone.
            var tornado = go.AddComponent<TornadoFx>();
            tornado._color = new Color(0.35f, 1f, 0.9f);
            tornado._mat = new Material(LightShaft.GetMaterial())
            {
                mainTexture = SlashFx.StreakTexture(),
                renderQueue = 3100,
            };
            tornado._born = Time.time;

            // Arcs staggered in height and width, each spinning at its own speed.
            tornado._arcs = new Transform[Rings];
            tornado._speeds = new float[Rings];
            for (int i = 0; i < Rings; i++)
            {
                // 8 is Rings - 1, so i / 8 runs from 0 to 1 across the nine arcs and must follow
                // Rings. Heights go from 0.15 to 2.5, with the middle arc at 1.325.
                float height = Mathf.Lerp(0.15f, 2.5f, i / 8f);
                float radius = Mathf.Lerp(0.75f, 1.35f, i / 8f) + Random.Range(-0.08f, 0.08f);
                var arc = new GameObject("Arc" + i);
                arc.transform.SetParent(go.transform, false);
                arc.transform.localPosition = new Vector3(0f, height, 0f);
                arc.transform.localRotation = Quaternion.Euler(
                    Random.Range(-8f, 8f), Random.Range(0f, 360f), Random.Range(-8f, 8f));
                // The first argument is the arc's radius, 0.75 to 1.35 from bottom to top; then
                // come thickness and the arc's span in degrees.
                arc.AddComponent<MeshFilter>().sharedMesh =
                    SlashFx.ArcMesh(radius, Random.Range(0.06f, 0.14f), Random.Range(140f, 220f));
                var mr = arc.AddComponent<MeshRenderer>();
                mr.sharedMaterial = tornado._mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                tornado._arcs[i] = arc.transform;
                // Most of them one way, the rest the other, so it reads as turbulence.
                tornado._speeds[i] = Random.Range(620f, 980f) * (Random.value < 0.85f ? 1f : -1f);
            }

            Glints(go.transform);
        }

        private void Update()
        {
            float age = Time.time - _born;
            if (age > Life)
            {
                Destroy(_mat);
                Destroy(gameObject);
                return;
            }
            for (int i = 0; i < _arcs.Length; i++)
            {
                // Speeds are degrees per second, scaled by frame time.
                _arcs[i].Rotate(0f, _speeds[i] * Time.deltaTime, 0f, Space.Self);
            }
            // Fades in quickly and out over its last moments.
            float alpha = Mathf.Clamp01(age / 0.12f) * Mathf.Clamp01((Life - age) / 0.35f);
            // At 0.06 s alpha is 0.5, and again at 0.925 s, 0.175 s before the end.
            Color c = _color;
            c.a = alpha;
            _mat.SetColor("_Color", c);
            _mat.SetColor("_TintColor", c);
        }

        private static void Glints(Transform parent)
        {
            GameObject go = new GameObject("LLA_TornadoGlints");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped before setup for the same reason as the slash's sparks.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.6f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.35f, 1f, 0.9f), new Color(0.85f, 1f, 0.98f));
            main.gravityModifier = 0.35f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // 40 glints at once and 25 more 0.3 s later.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 40), new ParticleSystem.Burst(0.3f, 25) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.9f;
            // Laid flat around the whirlwind's base.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.material = LightShaft.GetSparkleMaterial();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }
    }
}
