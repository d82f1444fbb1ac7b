/*
 * Two visuals built in code. Bolt draws a short jagged line between two points, fades it over a
 * quarter second and then destroys its own object. SeasonMotes keeps a single particle emitter
 * parented to the player, whose colour eases toward the season colour that Areas reports for the
 * current time.
 */
using UnityEngine;

namespace LegendaryLoot.Powers
{
    /// The lightning bolts between chained strikes.
    public class Bolt : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds.
        /// </summary>
        private const float Life = 0.25f;
        private LineRenderer _line;
        private float _born;

        public static void Draw(Vector3 a, Vector3 b)
        {
            GameObject go = new GameObject("LLA_Bolt");
            LineRenderer line = go.AddComponent<LineRenderer>();
            // Nine points: the two fixed ends and seven jittered ones between them.
            line.positionCount = 9;
            Vector3 side = Vector3.Cross((b - a).normalized, Vector3.up);
            // A vertical a→b makes the cross product near zero, so world right is used instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            for (int i = 0; i < 9; i++)
            {
                float t = i / 8f;
                Vector3 p = Vector3.Lerp(a, b, t);
                // The ends stay exact so the bolt touches both targets; inner points shift up to
                // ±0.35 sideways and ±0.25 vertically.
                if (i > 0 && i < 8) p += side * Random.Range(-0.35f, 0.35f) + Vector3.up * Random.Range(-0.25f, 0.25f);
                line.SetPosition(i, p);
            }
            line.startWidth = 0.12f;
            line.endWidth = 0.06f;
            line.material = Ring.Material();
            line.startColor = line.endColor = new Color(0.75f, 0.85f, 1f, 1f);
            // Added last so Awake finds the LineRenderer already in place.
            go.AddComponent<Bolt>();
        }

        private void Awake()
        {
            _line = GetComponent<LineRenderer>();
            _born = Time.time;
        }

        private void Update()
        {
            // Age as a fraction of life: 0.1 s gives 0.4, so alpha 0.6.
            float age = (Time.time - _born) / Life;
            if (age >= 1f) { Destroy(gameObject); return; }
            Color c = _line.startColor;
            c.a = 1f - age;
            _line.startColor = _line.endColor = c;
        }
    }

    /// The current season's colour, rising around the player as a few tiny motes.
    public class SeasonMotes : MonoBehaviour
    {
        private ParticleSystem _ps;
        private Color _color = Color.white;
        /// <summary>
        /// The single emitter shared by every Tick call.
        /// </summary>
        private static SeasonMotes _instance;

        public static void Tick(Player p, float period)
        {
            // A non-positive period or an absent or dead player hides the motes without destroying
            // them.
            if (period <= 0f || p == null || p.IsDead())
            {
                if (_instance != null) _instance.gameObject.SetActive(false);
                return;
            }
            // Rebuilt whenever the tracked player object changes.
            if (_instance == null || _instance.transform.parent != p.transform) _instance = Create(p);
            if (!_instance.gameObject.activeSelf) _instance.gameObject.SetActive(true);

            Color target = Areas.SeasonColor(Areas.CurrentSeason(period));
            // Frame-rate independent easing by 1 − e^(−3·dt): about 0.049 per frame at 60 fps,
            // covering about 95% of the gap in one second.
            _instance._color = Color.Lerp(_instance._color, target, 1f - Mathf.Exp(-3f * Time.deltaTime));
            ParticleSystem.MainModule main = _instance._ps.main;
            // Only newly emitted motes take the new colour.
            main.startColor = _instance._color;
        }

        private static SeasonMotes Create(Player p)
        {
            if (_instance != null) Destroy(_instance.gameObject);
            GameObject go = new GameObject("LLA_SeasonMotes");
            go.transform.SetParent(p.transform, false);
            go.transform.localPosition = new Vector3(0f, 1f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Held stopped and cleared while its modules are set up, then started at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.35f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.maxParticles = 40;
            // World space leaves the motes behind as the player moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Negative gravity makes the motes drift upward.
            main.gravityModifier = -0.04f;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 7f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.55f;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // White colour keys keep the start-colour tint; alpha fades in to 0.45, eases to 0.35,
            // then fades out.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.45f, 0.25f), new GradientAlphaKey(0.35f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.material = LightShaft.GetSparkleMaterial();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();

            SeasonMotes motes = go.AddComponent<SeasonMotes>();
            motes._ps = ps;
            return motes;
        }
    }
}
