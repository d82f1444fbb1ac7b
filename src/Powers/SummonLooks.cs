using HarmonyLib;
using UnityEngine;

namespace LegendaryLoot.Powers
{
    // "Summon look" on a piece that summons a creature borrows another creature's body while
    // keeping the summon's own stats, AI and sounds. The look is cosmetic and per-spawn:
    // the donor's visual child is copied under the summon, stripped of colliders and scripts,
    // tinted, and turned to face where the summon travels.
    public static class SummonLooks
    {
        public static void Apply(Character c)
        {
            if (c == null) return;
            string look = Summons.LookOf(c);
            if (string.IsNullOrEmpty(look)) return;
            var have = c.GetComponent<Applied>();
            // The Applied marker stops a second look from stacking when Apply runs again for the
            // same look.
            if (have != null && have.Look == look) return;   // already wearing this one
            bool ok = false;
            switch (look)
            {
                case "raven": ok = Wear(c, "Seagal", new Color(0.06f, 0.06f, 0.08f)); break;
            }
            // The marker is set only on success, so a failed wear is tried again on the next call.
            if (ok) (have ?? c.gameObject.AddComponent<Applied>()).Look = look;
        }

        private static bool Wear(Character c, string donorName, Color tint)
        {
            GameObject donor = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(donorName) : null;
            if (donor == null)
            {
                Plugin.Debug("Summon look: no '" + donorName + "' to borrow a body from.");
                return false;
            }

            // The donor's visual child, found by its Animator; fall back to its first renderer.
            Animator donorAnim = donor.GetComponentInChildren<Animator>(true);
            Transform donorChild = donorAnim != null ? donorAnim.transform : null;
            // An Animator on the prefab root would copy the whole creature, so a child renderer is
            // used instead.
            if (donorChild == null || donorChild == donor.transform)
            {
                var r = donor.GetComponentInChildren<Renderer>(true);
                donorChild = r != null ? r.transform : null;
            }
            if (donorChild == null || donorChild == donor.transform) return false;

            var ai = c.GetComponent<BaseAI>();
            if (ai != null) { ai.m_alertedEffects = new EffectList(); ai.m_idleSound = new EffectList(); }

            // Hide our own body (stats, AI and sounds all live on the parent, untouched).
            foreach (var r in c.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            var look = Object.Instantiate(donorChild.gameObject, c.transform, false);
            look.name = "LLA_Look_" + donorName;
            look.transform.localPosition = Vector3.zero;
            look.transform.localRotation = Quaternion.identity;
            look.AddComponent<FaceTravel>();

            // Colliders are removed so the look neither blocks nor takes hits. Every script except
            // FaceTravel is removed.
            foreach (var col in look.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
            foreach (var b in look.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(b is FaceTravel)) Object.Destroy(b);

            // The property block tints each renderer without changing the shared materials.
            var block = new MaterialPropertyBlock();
            foreach (var r in look.GetComponentsInChildren<Renderer>(true))
            {
                // Donor renderers that were disabled are included by the search and switched on
                // here.
                r.enabled = true;
                r.GetPropertyBlock(block);
                block.SetColor("_Color", tint);
                block.SetColor("_EmissionColor", Color.black);
                r.SetPropertyBlock(block);
            }

            var anim = look.GetComponentInChildren<Animator>(true);
            if (anim != null)
            {
                anim.enabled = true;
                foreach (var p in anim.parameters)
                {
                    if (p.type != AnimatorControllerParameterType.Bool) continue;
                    string n = p.name.ToLowerInvariant();
                    // Flag bools naming "fly" are set and clear those for landing, idle and
                    // sitting, so the body stays in its flying pose.
                    if (n.Contains("fly")) anim.SetBool(p.name, true);
                    else if (n.Contains("land") || n.Contains("idle") || n.Contains("sit")) anim.SetBool(p.name, false);
                }
            }
            return true;
        }

        private class Applied : MonoBehaviour { public string Look; }
    }

    // Turns the borrowed body to face where its parent is actually going.
    public class FaceTravel : MonoBehaviour
    {
        private Vector3 _last;
        private Vector3 _smoothed;
        private bool _started;

        private void LateUpdate()
        {
            Transform parent = transform.parent;
            if (parent == null) return;
            Vector3 pos = parent.position;
            // The first frame seeds the last position, so the first velocity is zero instead of a
            // jump from the origin.
            if (!_started) { _last = pos; _started = true; }

            // The delta time is floored to avoid dividing by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 v = (pos - _last) / dt;
            _last = pos;
            v.y = 0f;
            // This smoothing is frame-rate independent; at 60 fps it moves about 10 percent of the
            // way each frame.
            _smoothed = Vector3.Lerp(_smoothed, v, 1f - Mathf.Exp(-6f * dt));

            // Below about 0.77 units per second (the square root of 0.6), the body faces the
            // parent's forward instead.
            Vector3 to = _smoothed.sqrMagnitude > 0.6f ? _smoothed : parent.forward;
            to.y = 0f;
            if (to.sqrMagnitude < 0.0001f) return;
            // 180° offset: the donor model's nose faces its -z.
            Quaternion want = Quaternion.LookRotation(to.normalized, Vector3.up) * Quaternion.Euler(0f, 180f, 0f);
            transform.rotation = Quaternion.Slerp(transform.rotation, want, 1f - Mathf.Exp(-10f * dt));
        }
    }
}
