// Stand-in for Unity's physics queries: box colliders on named layers, and raycasts that really test them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1, 1, 1);
        /// <summary>
        /// The box here follows only the transform's position plus center and ignores rotation and
        /// scale, unlike Unity, whose bounds are the world-space box around the collider after its
        /// whole transform is applied.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public class Rigidbody : Component { }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        /// <summary>Stand-in only: the project's named layers (the index is the layer number).</summary>
        public static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Terrain", "Map", "Character", "Item" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Names.IndexOf(name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>Stand-in only: holes in this machine's terrain. A hit whose point lies within a hole's radius
        /// (measured across the ground, x and z) passes through, which is how one machine's physics can miss.</summary>
        public static readonly List<(Vector3 Center, float Radius)> Holes = new List<(Vector3, float)>();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, query);

        /// <summary>
        /// The query argument is never read in this stub, and colliders have no trigger setting, so
        /// every enabled collider on a masked layer can be hit; in Unity, Ignore or the global
        /// setting can exclude triggers.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (var c in Object.FindObjectsByType<Collider>())
            {
                if (!c.enabled || ((1 << c.gameObject.layer) & layerMask) == 0) continue;
                if (!Intersect(c.bounds, origin, dir, out float t, out Vector3 normal) || t > best) continue;
                var point = origin + dir * t;
                if (Holes.Any(h => Math.Sqrt((point.x - h.Center.x) * (point.x - h.Center.x) + (point.z - h.Center.z) * (point.z - h.Center.z)) <= h.Radius)) continue;
                best = t;
                found = true;
                hitInfo = new RaycastHit { point = point, normal = normal, distance = t, collider = c };
            }
            return found;
        }

        /// <summary>Slab test of a ray against an axis-aligned box; a ray starting inside the box does not hit it.</summary>
        private static bool Intersect(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            float tMin = 0f, tMax = float.PositiveInfinity;
            normal = Vector3.zero;
            t = 0;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-8f)
                {
                    if (oo[i] < lo[i] || oo[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - oo[i]) / dd[i], t2 = (hi[i] - oo[i]) / dd[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (axis < 0) return false;
            t = tMin;
            float s = dd[axis] > 0 ? -1f : 1f;
            normal = axis == 0 ? new Vector3(s, 0, 0) : axis == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);
            return true;
        }
    }
}
