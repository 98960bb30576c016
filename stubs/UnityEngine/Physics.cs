// Stand-in for the engine's physics queries. The world is the enabled SphereColliders of active
// objects, each centred on its transform's position; layer masks are ignored.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 normal { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, radius, direction, maxDistance, queryTriggerInteraction), results);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, maxDistance, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Cast(origin, 0f, direction, maxDistance, queryTriggerInteraction), results);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, 0f, direction, maxDistance, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(Overlap(position, radius, queryTriggerInteraction), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Overlap(position, radius, queryTriggerInteraction).ToArray();

        /// <summary>
        /// The direction and distance that move colliderA out of colliderB, when the two spheres
        /// at the given positions overlap.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Vector3 apart = positionA - positionB;
            // Casting both colliders to SphereCollider means any other collider throws here. Unity
            // computes penetration for box, capsule and mesh colliders too, and the rotations are
            // never read.
            float reach = ((SphereCollider)colliderA).radius + ((SphereCollider)colliderB).radius;
            float gap = apart.magnitude;
            direction = gap > 1e-6f ? apart / gap : Vector3.up;
            distance = reach - gap;
            if (distance > 0f) return true;
            direction = Vector3.zero;
            distance = 0f;
            return false;
        }

        private static IEnumerable<SphereCollider> Colliders(QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (SphereCollider collider in Object.FindObjectsByType<SphereCollider>(FindObjectsSortMode.None))
                if (collider.enabled && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    yield return collider;
        }

        /// <summary>
        /// Sweeps a sphere (a ray when radius is 0) along the unit direction. A sphere that starts
        /// overlapping a collider hits it at distance 0, facing back along the sweep; a ray that
        /// starts inside one does not hit it.
        /// </summary>
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (SphereCollider collider in Colliders(queryTriggerInteraction))
            {
                Vector3 fromCenter = origin - collider.transform.position;
                float reach = radius + collider.radius;
                float b = Vector3.Dot(direction, fromCenter);
                float c = fromCenter.sqrMagnitude - reach * reach;
                if (c <= 0f)
                {
                    if (radius > 0f) hits.Add(new RaycastHit { collider = collider, distance = 0f, normal = -direction });
                    continue;
                }
                float discriminant = b * b - c;
                if (discriminant < 0f) continue;
                float distance = -b - Mathf.Sqrt(discriminant);
                if (distance < 0f || distance > maxDistance) continue;
                Vector3 normal = (origin + direction * distance - collider.transform.position).normalized;
                hits.Add(new RaycastHit { collider = collider, distance = distance, normal = normal });
            }
            return hits;
        }

        private static List<Collider> Overlap(Vector3 position, float radius, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (SphereCollider collider in Colliders(queryTriggerInteraction))
            {
                float reach = radius + collider.radius;
                if ((position - collider.transform.position).sqrMagnitude < reach * reach) found.Add(collider);
            }
            return found;
        }

        private static int Fill<T>(List<T> found, T[] results)
        {
            int count = System.Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, count);
            return count;
        }
    }
}
