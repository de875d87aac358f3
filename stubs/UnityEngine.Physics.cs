// Stand-in for Unity's physics queries (UnityEngine.PhysicsModule): colliders are their world
// bounds, and rays, lines, sphere casts and box overlaps are tested against the enabled colliders
// on the mask's layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;

        /// <summary>World-space box around the collider.</summary>
        public abstract Bounds bounds { get; }

        protected Bounds BoxBounds(Vector3 localCenter, Vector3 size)
        {
            var e = size * 0.5f;
            var b = new Bounds(transform.TransformPoint(localCenter), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(localCenter + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        /// <summary>
        /// The nearest point on the collider's axis-aligned world bounds, not on its shape as in
        /// Unity, so for a sphere or capsule it can lie off the surface.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

        /// <summary>The rigidbody on this object or the nearest parent, as the engine attaches colliders.</summary>
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    /// <summary>A collider of the mesh's shape: its bounds are the mesh's bounds in world space.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public override Bounds bounds =>
            sharedMesh != null ? BoxBounds(sharedMesh.bounds.center, sharedMesh.bounds.size) : new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public override Bounds bounds => BoxBounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public override Bounds bounds => BoxBounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    /// <summary>The player's capsule.</summary>
    public class CharacterController : CapsuleCollider
    {
        /// <summary>
        /// A plain field that starts true and is never updated here; Unity's isGrounded is
        /// read-only and reports whether the last Move touched the ground, and Unity's
        /// CharacterController derives from Collider, not CapsuleCollider.
        /// </summary>
        public bool isGrounded = true;
        public Vector3 velocity;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Always the collider's transform here; Unity gives the attached rigidbody's transform
        /// when the collider has one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        // Layer names the game's code asks for, by number.
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "Room",
            "InteractableObject", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "Anomaly",
            "LineOfSight", "Enemies", "PlayerRagdoll", "ScanNode",
        };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        static HashSet<(Collider trigger, Collider other)> touching = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// The physics step, run each frame before Update: a trigger's behaviours get OnTriggerEnter
        /// when another solid collider's bounds first overlap it, OnTriggerStay each frame after, and
        /// OnTriggerExit when they part.
        /// </summary>
        internal static void Simulate()
        {
            var all = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).ToList();
            var now = new HashSet<(Collider, Collider)>();
            // Only the trigger's own behaviours get messages and no rigidbody is needed here;
            // Unity sends them to both objects, and only when at least one of the pair has a
            // rigidbody.
            foreach (var t in all.Where(c => c.isTrigger && c.GetComponent<MonoBehaviour>() != null))
            {
                var b = t.bounds;
                foreach (var o in all)
                {
                    if (o.isTrigger || o.gameObject == t.gameObject || !b.Intersects(o.bounds)) continue;
                    now.Add((t, o));
                    Send(t, touching.Contains((t, o)) ? "OnTriggerStay" : "OnTriggerEnter", o);
                }
            }
            foreach (var (t, o) in touching)
                if (!now.Contains((t, o)) && t != null && o != null) Send(t, "OnTriggerExit", o);
            touching = now;
        }

        static void Send(Collider trigger, string message, Collider other)
        {
            foreach (var mb in trigger.GetComponents<MonoBehaviour>())
                if (mb.isActiveAndEnabled && other != null) EngineLoop.Message(mb, message, other);
        }

        public const int DefaultRaycastLayers = ~4;

        /// <summary>
        /// UseGlobal leaves triggers out here; in Unity, UseGlobal follows
        /// Physics.queriesHitTriggers, which is true by default, so triggers are hit.
        /// </summary>
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || q == QueryTriggerInteraction.Collide));

        /// <summary>All hits along the ray, nearest first; a collider the ray starts inside is not hit.</summary>
        static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float maxDistance, float radius, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (dir.sqrMagnitude < 1e-12f) return hits;
            var ray = new Ray(origin, dir);
            foreach (var c in Candidates(mask, q))
            {
                var b = c.bounds;
                b.extents += Vector3.one * radius;
                if (b.Contains(origin)) continue;
                if (!b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                var p = ray.GetPoint(d);
                hits.Add(new RaycastHit { point = p - (radius > 0 ? Normal(b, p) * radius : Vector3.zero), normal = Normal(b, p), distance = d, collider = c });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static Vector3 Normal(Bounds b, Vector3 p)
        {
            var l = p - b.center;
            float bx = Math.Abs(Math.Abs(l.x) - b.extents.x), by = Math.Abs(Math.Abs(l.y) - b.extents.y), bz = Math.Abs(Math.Abs(l.z) - b.extents.z);
            if (bx <= by && bx <= bz) return new Vector3(Math.Sign(l.x), 0, 0);
            if (by <= bz) return new Vector3(0, Math.Sign(l.y), 0);
            return new Vector3(0, 0, Math.Sign(l.z));
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(origin, dir, maxDistance, 0f, layerMask, q);
            hit = all.FirstOrDefault();
            return all.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, dir, out _, maxDistance, layerMask, q);

        /// <summary>
        /// Sorted nearest first here; Unity returns RaycastAll hits in no guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, dir, maxDistance, 0f, layerMask, q).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(origin, dir, maxDistance, radius, layerMask, q);
            hit = all.FirstOrDefault();
            return all.Count > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3(
                    (i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y,
                    (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return Candidates(layerMask, q).Where(c => c.bounds.Intersects(box)).ToArray();
        }

    }
}
