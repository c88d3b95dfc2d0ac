// Stand-in for Unity physics queries: colliders are boxes or spheres at their transform, rays and
// spheres are tested against them; nothing moves by itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        [SerializeField] private bool isEnabled = true;
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public Vector3 center;
        internal abstract bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance);
        internal abstract float DistanceTo(Vector3 point);
        /// <summary>
        /// The collider sits at the transform's position plus center, with rotation and scale
        /// ignored, while Unity applies center and size in the transform's local space.
        /// </summary>
        protected Vector3 worldCenter => transform.position + center;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            Vector3 min = worldCenter - size / 2, max = worldCenter + size / 2;
            float near = 0f, far = maxDistance;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
                float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            // A ray that starts inside a box hits it at distance 0 here, while Unity's raycasts do
            // not detect a collider that contains their origin.
            distance = near;
            return true;
        }
        internal override float DistanceTo(Vector3 point)
        {
            Vector3 min = worldCenter - size / 2, max = worldCenter + size / 2;
            var closest = new Vector3(Mathf.Clamp(point.x, min.x, max.x), Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));
            return Vector3.Distance(point, closest);
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            Vector3 toCenter = worldCenter - origin;
            float along = Vector3.Dot(toCenter, direction);
            float miss = toCenter.sqrMagnitude - along * along;
            distance = along - (float)Math.Sqrt(Math.Max(0, radius * radius - miss));
            return miss <= radius * radius && distance >= 0 && distance <= maxDistance;
        }
        internal override float DistanceTo(Vector3 point) => Math.Max(0, Vector3.Distance(point, worldCenter) - radius);
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Live(int layerMask) => Object.FindObjectsOfType<Collider>()
            .Where(c => c.enabled && ((1 << c.gameObject.layer) & layerMask) != 0);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = float.MaxValue;
            foreach (Collider collider in Live(layerMask))
                if (collider.Raycast(origin, dir, maxDistance, out float distance) && distance < best)
                {
                    best = distance;
                    // The normal is always the reverse of the ray direction, not the surface
                    // normal that Unity reports.
                    hitInfo = new RaycastHit { point = origin + dir * distance, distance = distance, normal = -dir, collider = collider };
                }
            return hitInfo.collider != null;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Live(layerMask).Where(c => c.DistanceTo(position) <= radius).ToArray();
    }
}
