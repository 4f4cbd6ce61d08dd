// Stand-in for the Unity engine's physics queries (UnityEngine): sphere and box colliders on their object's
// layer, overlap and line tests against the live, enabled ones, computed for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;

        /// <summary>The point of the collider nearest to the given one; a point inside is its own answer.</summary>
        public abstract Vector3 ClosestPoint(Vector3 point);
        internal abstract bool SegmentHits(Vector3 start, Vector3 end);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        public override Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 offset = point - WorldCenter;
            return offset.magnitude <= WorldRadius ? point : WorldCenter + offset.normalized * WorldRadius;
        }

        internal override bool SegmentHits(Vector3 start, Vector3 end)
        {
            Vector3 d = end - start;
            float t = d.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(WorldCenter - start, d) / d.sqrMagnitude);
            return (start + d * t - WorldCenter).sqrMagnitude <= WorldRadius * WorldRadius;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal Vector3 WorldHalfExtents => Vector3.Scale(transform.lossyScale, size) * 0.5f;
        internal Quaternion WorldRotation => transform.rotation;

        public override Vector3 ClosestPoint(Vector3 point)
            => Physics.ClosestOnBox(WorldCenter, Abs(WorldHalfExtents), WorldRotation, point);

        internal override bool SegmentHits(Vector3 start, Vector3 end)
        {
            // Slab test in the box's own frame.
            Quaternion inverse = Quaternion.Inverse(WorldRotation);
            Vector3 a = inverse * (start - WorldCenter), b = inverse * (end - WorldCenter), h = Abs(WorldHalfExtents);
            float enter = 0f, exit = 1f;
            float[] from = { a.x, a.y, a.z }, to = { b.x, b.y, b.z }, half = { h.x, h.y, h.z };
            for (int axis = 0; axis < 3; axis++)
            {
                float delta = to[axis] - from[axis];
                if (Math.Abs(delta) < 1e-9f)
                {
                    if (Math.Abs(from[axis]) > half[axis]) return false;
                    continue;
                }
                float t0 = (-half[axis] - from[axis]) / delta, t1 = (half[axis] - from[axis]) / delta;
                enter = Math.Max(enter, Math.Min(t0, t1));
                exit = Math.Min(exit, Math.Max(t0, t1));
                if (enter > exit) return false;
            }
            return true;
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int layerMask)
            => World.Live<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0);

        /// <summary>
        /// The triggers argument is ignored in all three queries, and colliders here have no
        /// trigger flag, so every enabled collider on the mask counts; in Unity the argument
        /// decides whether trigger colliders are returned.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask).Where(c => BoxTouches(center, halfExtents, orientation, c)).ToArray();

        /// <summary>True where the segment crosses a collider on the mask's layers.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask).Any(c => c.SegmentHits(start, end));

        internal static Vector3 ClosestOnBox(Vector3 center, Vector3 half, Quaternion rotation, Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - center);
            local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return center + rotation * local;
        }

        private static bool BoxTouches(Vector3 center, Vector3 half, Quaternion rotation, Collider collider)
        {
            if (collider is SphereCollider sphere)
            {
                Vector3 c = sphere.WorldCenter;
                return (ClosestOnBox(center, half, rotation, c) - c).sqrMagnitude <= sphere.WorldRadius * sphere.WorldRadius;
            }
            var box = (BoxCollider)collider;
            return BoxesOverlap(center, half, rotation, box.WorldCenter, BoxCollider.Abs(box.WorldHalfExtents), box.WorldRotation);
        }

        /// <summary>Separating-axis test of two oriented boxes.</summary>
        private static bool BoxesOverlap(Vector3 ca, Vector3 ha, Quaternion ra, Vector3 cb, Vector3 hb, Quaternion rb)
        {
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            var axes = new List<Vector3>(a.Concat(b));
            foreach (Vector3 u in a) foreach (Vector3 v in b) axes.Add(Vector3.Cross(u, v));
            Vector3 between = cb - ca;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                float projectedA = ha.x * Math.Abs(Vector3.Dot(a[0], axis)) + ha.y * Math.Abs(Vector3.Dot(a[1], axis)) + ha.z * Math.Abs(Vector3.Dot(a[2], axis));
                float projectedB = hb.x * Math.Abs(Vector3.Dot(b[0], axis)) + hb.y * Math.Abs(Vector3.Dot(b[1], axis)) + hb.z * Math.Abs(Vector3.Dot(b[2], axis));
                if (Math.Abs(Vector3.Dot(between, axis)) > projectedA + projectedB) return false;
            }
            return true;
        }
    }
}
