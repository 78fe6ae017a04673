// Stand-in for Unity's physics (UnityEngine.Rigidbody, Collider, Physics, LayerMask), not the engine: answers from the world's data.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only Ignore exists here; Unity also has UseGlobal and Collide.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore }

    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Only stored; no physics step moves the body by it, unlike in Unity.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>World bounds; a plain collider is a point at its transform.</summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
                float h = Mathf.Max(height * Mathf.Abs(s.y), r * 2);
                return new(transform.position + transform.rotation * Vector3.Scale(center, s), new Vector3(r * 2, h, r * 2));
            }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new(transform.position + transform.rotation * Vector3.Scale(center, transform.lossyScale), Vector3.Scale(size, transform.lossyScale));
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider collider { get; set; }
    }

    public struct LayerMask
    {
        static readonly List<string> names = new() { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        /// <summary>Layer names are given numbers as they are first asked for (Unity's first six stay).</summary>
        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            int at = names.IndexOf(name);
            if (at >= 0) return at;
            // Unity gives -1 for any name not set up in the project, while here an unknown name is
            // added as long as fewer than 32 exist.
            if (names.Count >= 32) return -1;
            names.Add(name);
            return names.Count - 1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        static GameObject? ground;

        /// <summary>The stand-in terrain's collider: what a ray hits when it reaches the ground height.</summary>
        static Collider Ground()
        {
            if (!ground)
            {
                ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
                ground.AddComponent<Collider>();
            }
            return ground!.GetComponent<Collider>()!;
        }

        /// <summary>Only straight-down rays are answered: they hit the stand-in terrain (the game's Heightmap) if it is in reach.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d.y > -0.999f || (layerMask & (1 << LayerMask.NameToLayer("terrain"))) == 0) return false;
            if (!Heightmap.GetHeight(origin, out float height) || height > origin.y || origin.y - height > maxDistance) return false;
            hitInfo = new RaycastHit
            {
                point = new Vector3(origin.x, height, origin.z),
                normal = Vector3.up,
                collider = Ground(),
            };
            return true;
        }

        /// <summary>Enabled colliders on active objects in the masked layers whose bounds reach into the capsule.</summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go == ground || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Collider c in go.GetComponents<Collider>())
                {
                    if (!c.enabled) continue;
                    // Each collider is tested by its axis-aligned bounds box rather than its
                    // shape, and trigger colliders are not told apart, unlike in Unity.
                    Bounds b = c.bounds;
                    Vector3 onSegment = Closest(point0, point1, b.center);
                    if (Vector3.Distance(b.ClosestPoint(onSegment), onSegment) <= radius) found.Add(c);
                }
            }
            return found.ToArray();
        }

        static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            return len <= 0 ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
    }
}
