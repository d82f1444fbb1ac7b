// Plain stand-in for UnityEngine's physics, written from this project's calls. The world's only
// solid is a flat ground plane at y = 0 on the "terrain" layer (inside the interiors, at y = 5000):
// casts hit it from above when they cross it within range. OverlapSphere finds live colliders by
// their object's position. Bodies keep their velocity; nothing is simulated.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum ForceMode { VelocityChange = 2 }

    public class Collider : Component { }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>A velocity change, the one mode the code uses, applies at once.</summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    /// <summary>Layer names from a fixed table: Unity's built-in layers and the ones this project names.</summary>
    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
            s_names[8] = "terrain"; s_names[9] = "static_solid"; s_names[10] = "Default_small"; s_names[11] = "piece"; s_names[12] = "vehicle";
            s_names[13] = "character"; s_names[14] = "item";
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames ?? Array.Empty<string>())
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        static int GroundLayer => LayerMask.NameToLayer("terrain");
        static bool SeesGround(int layerMask) => (layerMask & (1 << GroundLayer)) != 0;
        /// <summary>The floor under a point: y = 0 outside, y = 5000 inside the interiors, which sit above 4000 m.</summary>
        static float Floor(Vector3 p) => p.y > 4000f ? 5000f : 0f;

        /// <summary>Distance along a (normalised) direction until a point lifted by `lift` meets the floor from above.</summary>
        static bool GroundHit(Vector3 origin, Vector3 direction, float lift, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = default;
            var dir = direction.normalized;
            float floor = Floor(origin);
            if (!SeesGround(layerMask) || dir.y >= 0 || origin.y < floor + lift) return false;
            float t = (origin.y - floor - lift) / -dir.y;
            if (t > maxDistance) return false;
            var at = origin + dir * t;
            hit = new RaycastHit { point = new Vector3(at.x, floor, at.z), distance = t };
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
            => Raycast(origin, direction, out _, maxDistance, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => GroundHit(origin, direction, 0f, maxDistance, layerMask, out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
            => GroundHit(start, end - start, 0f, (end - start).magnitude, layerMask, out _);

        /// <summary>The sphere hits the ground when its centre comes down to y = radius.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => GroundHit(origin, direction, radius, maxDistance, layerMask, out hitInfo);

        /// <summary>Colliders on active objects whose position is within the radius.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
            => Object.FindObjectsOfType<Collider>().Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();

        /// <summary>Nothing stands on the plain ground, so a capsule is blocked only where it reaches into the floor.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => SeesGround(layerMask) && Math.Min(start.y, end.y) - radius < Floor(start);
    }
}
