// Stand-in for Unity's physics queries: sphere, box and capsule colliders, overlap and ray queries by layer mask,
// and the batched query commands (run at once, with the same queries). Answers come from the colliders that are
// there: enabled, on an active object.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    /// <summary>
    /// Nothing here tells a trigger from a solid collider, so every query answers as if triggers
    /// were included.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        /// <summary>
        /// These layer names are fixed here, while Unity reads them from the project's tag and
        /// layer settings.
        /// </summary>
        static readonly string[] Layers =
        [
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece",
            "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_net", "character_noenv", "vehicle", "", "", "smoke"
        ];

        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = [];
        public bool enabled = true;

        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            All.Add(this);
        }

        internal override void Remove()
        {
            All.Remove(this);
            base.Remove();
        }

        internal bool Live(int mask) => enabled && !destroyed && (mask & 1 << gameObject.layer) != 0 && gameObject.activeInHierarchy;
        internal abstract float Distance(Vector3 p);
        internal abstract bool Ray(Vector3 origin, Vector3 direction, out float distance);
        protected float Scale
        {
            get
            {
                var s = transform.lossyScale;
                return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
        protected Vector3 World(Vector3 local) => transform.localToWorldMatrix.MultiplyPoint3x4(local);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override float Distance(Vector3 p) => Math.Max(0f, Vector3.Distance(p, World(center)) - radius * Scale);

        internal override bool Ray(Vector3 o, Vector3 d, out float distance) =>
            Capsule.Hit(o, d, World(center), World(center), radius * Scale, out distance);
    }

    /// <summary>
    /// The capsule always lies along local Y, and its radius scales by the largest of all three
    /// scale axes. Unity's CapsuleCollider has a direction field and scales the radius only by the
    /// two axes across it.
    /// </summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;

        (Vector3, Vector3) Ends()
        {
            var half = Math.Max(0f, height / 2f - radius);
            return (World(center + Vector3.up * half), World(center - Vector3.up * half));
        }

        internal override float Distance(Vector3 p)
        {
            var (a, b) = Ends();
            return Math.Max(0f, Vector3.Distance(p, Capsule.Closest(a, b, p)) - radius * Scale);
        }

        internal override bool Ray(Vector3 o, Vector3 d, out float distance)
        {
            var (a, b) = Ends();
            return Capsule.Hit(o, d, a, b, radius * Scale, out distance);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        Vector3 Local(Vector3 p) => transform.worldToLocalMatrix.MultiplyPoint3x4(p) - center;

        internal override float Distance(Vector3 p)
        {
            var l = Local(p);
            var h = size / 2f;
            var outside = new Vector3(Math.Max(0, Math.Abs(l.x) - h.x), Math.Max(0, Math.Abs(l.y) - h.y), Math.Max(0, Math.Abs(l.z) - h.z));
            return Vector3.Scale(outside, transform.lossyScale).magnitude;
        }

        internal override bool Ray(Vector3 o, Vector3 d, out float distance)
        {
            // Slabs in the box's own space; the distance is measured back in the world.
            var lo = Local(o);
            var ld = Local(o + d) - lo;
            float near = 0f, far = float.MaxValue;
            var h = size / 2f;
            float[] p = [lo.x, lo.y, lo.z], v = [ld.x, ld.y, ld.z], e = [h.x, h.y, h.z];
            distance = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(v[i]) < 1e-9f)
                {
                    if (Math.Abs(p[i]) > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - p[i]) / v[i], t2 = (e[i] - p[i]) / v[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
    }

    static class Capsule
    {
        internal static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            var t = ab.sqrMagnitude < 1e-12f ? 0f : Math.Clamp(Vector3.Dot(p - a, ab) / ab.sqrMagnitude, 0f, 1f);
            return a + ab * t;
        }

        /// <summary>Where a ray first comes within the radius of the segment a b, found in small steps and refined.</summary>
        internal static bool Hit(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float distance)
        {
            var reach = Vector3.Dot((a + b) / 2f - o, d) + Vector3.Distance(a, b) + r;
            var step = Math.Max(r / 4f, 0.01f);
            for (distance = 0f; distance <= reach; distance += step)
                if (Vector3.Distance(o + d * distance, Closest(a, b, o + d * distance)) <= r)
                {
                    var low = Math.Max(0f, distance - step);
                    for (var i = 0; i < 12; i++)
                    {
                        var mid = (low + distance) / 2f;
                        if (Vector3.Distance(o + d * mid, Closest(a, b, o + d * mid)) <= r) distance = mid;
                        else low = mid;
                    }
                    return true;
                }
            return false;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public struct ColliderHit
    {
        public Collider collider { get; internal set; }
        public int instanceID => collider == null ? 0 : collider.GetInstanceID();
    }

    public struct QueryParameters
    {
        public int layerMask;
        /// <summary>
        /// Only the layer mask is kept. hitMultipleFaces, hitTriggers and hitBackfaces are dropped,
        /// whereas Unity's QueryParameters stores all four as fields.
        /// </summary>
        public QueryParameters(int layerMask, bool hitMultipleFaces, QueryTriggerInteraction hitTriggers, bool hitBackfaces) => this.layerMask = layerMask;
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            Collider.All.Where(c => c.Live(layerMask) && c.Distance(position) <= radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            var found = OverlapSphere(position, radius, layerMask);
            var n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        /// <summary>Every collider the ray meets within the distance, in no set order; as in Unity, not one the ray starts in.</summary>
        static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            direction = direction.normalized;
            foreach (var c in Collider.All.ToList())
                if (c.Live(layerMask) && c.Distance(origin) > 0f && c.Ray(origin, direction, out var d) && d <= maxDistance)
                    yield return new RaycastHit { collider = c, distance = d, point = origin + direction * d };
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Hits(origin, direction, maxDistance, layerMask).Any();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = Hits(origin, direction, maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault();
            return hit.collider != null;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            var n = 0;
            foreach (var hit in Hits(origin, direction, maxDistance, layerMask).Take(results.Length)) results[n++] = hit;
            return n;
        }
    }

    public struct OverlapSphereCommand
    {
        public Vector3 point;
        public float radius;
        public QueryParameters queryParameters;

        public OverlapSphereCommand(Vector3 point, float radius, QueryParameters queryParameters)
        {
            this.point = point;
            this.radius = radius;
            this.queryParameters = queryParameters;
        }

        public static JobHandle ScheduleBatch(NativeArray<OverlapSphereCommand> commands, NativeArray<ColliderHit> results, int minCommandsPerJob, int maxHits)
        {
            for (var k = 0; k < commands.Length; k++)
            {
                var found = Physics.OverlapSphere(commands[k].point, commands[k].radius, commands[k].queryParameters.layerMask);
                for (var h = 0; h < maxHits; h++)
                    results[k * maxHits + h] = new ColliderHit { collider = h < found.Length ? found[h] : null };
            }
            return default;
        }
    }

    public struct RaycastCommand
    {
        public Vector3 from, direction;
        public float distance;
        public QueryParameters queryParameters;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        /// <summary>
        /// Only the nearest hit is written, to the first of each command's maxHits slots, and the
        /// other slots keep what they held. Unity can fill up to maxHits hits per command.
        /// </summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, int maxHits)
        {
            for (var k = 0; k < commands.Length; k++)
            {
                Physics.Raycast(commands[k].from, commands[k].direction, out var hit, commands[k].distance, commands[k].queryParameters.layerMask);
                results[k * maxHits] = hit;
            }
            return default;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly T[] _items;
        /// <summary>
        /// The allocator is ignored and the items live in an ordinary managed array. Dispose does
        /// nothing, so the array stays usable after it, whereas Unity's NativeArray frees native
        /// memory and, with safety checks on, throws on later use.
        /// </summary>
        public NativeArray(int length, Allocator allocator) => _items = new T[length];
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Dispose() { }
    }
}

namespace Unity.Jobs
{
    /// <summary>The batched queries run as they are scheduled, so a handle has nothing left to wait for.</summary>
    public struct JobHandle
    {
        public void Complete() { }
        public static JobHandle CombineDependencies(JobHandle a, JobHandle b) => default;
    }
}
