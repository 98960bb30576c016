/*
 * Answers the camera's collision questions against the Unity physics scene: sphere or ray sweeps,
 * overlap tests, and pushing a sphere out of geometry. A single shared instance reuses fixed
 * 64-entry buffers and falls back to the allocating queries only when a buffer fills. Every query
 * filters colliders through one rule: triggers, anything under a Character and items a character
 * is holding are skipped, with ownership cached per collider instance id. Depenetration lazily
 * creates a hidden, disabled sphere collider that serves only as the shape for penetration tests;
 * Dispose destroys it and clears the cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoCameraSpectator;

internal sealed class CameraPhysics : ICameraWorld
{
    internal static readonly CameraPhysics Shared = new CameraPhysics();
    private readonly RaycastHit[] hits = new RaycastHit[64];
    private readonly Collider[] overlaps = new Collider[64];
    private readonly Dictionary<int, Owner> owners = new Dictionary<int, Owner>();
    private SphereCollider probe;
    /// <summary>
    /// Cached ownership of a collider: whether it sits under a Character, and the Item it sits
    /// under, if any.
    /// </summary>
    private readonly struct Owner
    {
        internal Owner(bool character, Item item)
        {
            Character = character;
            Item = item;
        }

        internal bool Character { get; }
        internal Item Item { get; }
    }

    /// <summary>
    /// distance is the hit distance when blocked and the full sweep length otherwise.
    /// </summary>
    public bool Sweep(Vector3 from, Vector3 to, float radius, out float distance, out Vector3 normal)
    {
        return Cast(from, to, radius, null, out distance, out normal);
    }

    private bool Cast(Vector3 from, Vector3 to, float radius, Component target,
        out float distance, out Vector3 normal)
    {
        Vector3 delta = to - from;
        distance = delta.magnitude;
        normal = Vector3.zero;
        // Sweeps shorter than 0.0001 report no hit.
        if (distance < 0.0001f) return false;
        Vector3 direction = delta / distance;

        // Keep this allocation-free: the camera can query collision every physics frame.
        int count = radius > 0f
            ? Physics.SphereCastNonAlloc(from, radius, direction, hits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
            : Physics.RaycastNonAlloc(from, direction, hits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        var active = hits;
        // A full buffer may have dropped hits, so the query is repeated with the allocating
        // variant.
        if (count == hits.Length)
        {
            active = radius > 0f
                ? Physics.SphereCastAll(from, radius, direction, distance,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                : Physics.RaycastAll(from, direction, distance,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            count = active.Length;
        }

        bool blocked = false;
        for (int i = 0; i < count; i++)
        {
            if (Ignore(active[i].collider, target)) continue;
            // Keeps the nearest hit that is not ignored.
            if (active[i].distance > distance) continue;
            distance = active[i].distance;
            normal = active[i].normal;
            blocked = true;
        }
        return blocked;
    }

    internal bool HasLineOfSight(Vector3 origin, Vector3 target, Component targetComponent = null)
    {
        // Anchor probes start just above floors.  A point test, not a start volume, so a valid
        // line of sight does not fail merely because the probe touches the terrain's top surface.
        if (!IsClear(origin, 0f)) return false;
        return HasClearRay(origin, target, targetComponent);
    }

    /// <summary>
    /// Hits on targetComponent or its children do not count, so a ray that ends on the target
    /// itself stays clear.
    /// </summary>
    internal bool HasClearRay(Vector3 origin, Vector3 target, Component targetComponent = null)
    {
        return !Cast(origin, target, 0f, targetComponent, out _, out _);
    }

    /// <summary>
    /// With radius 0 this is a point test; any overlap that is not ignored makes the spot blocked.
    /// </summary>
    public bool IsClear(Vector3 position, float radius)
    {
        var found = Overlaps(position, radius, out int count);
        for (int i = 0; i < count; i++)
            if (!Ignore(found[i], null)) return false;
        return true;
    }

    public bool TryDepenetrate(Vector3 position, float radius, out Vector3 resolved)
    {
        resolved = position;
        if (IsClear(position, radius)) return true;
        if (probe == null)
        {
            var probeObject = new GameObject("AutoCameraSpectator collision query");
            probeObject.hideFlags = HideFlags.HideAndDontSave;
            probe = probeObject.AddComponent<SphereCollider>();
            probe.enabled = false;
            Object.DontDestroyOnLoad(probeObject);
        }
        probe.radius = radius;
        // Up to eight passes push out along each penetration plus 0.03 extra, ending early once
        // clear or when no overlap moved the point.
        for (int pass = 0; pass < 8; pass++)
        {
            var found = Overlaps(resolved, radius, out int count);
            bool moved = false;
            for (int i = 0; i < count; i++)
            {
                var item = found[i];
                if (Ignore(item, null)) continue;
                if (!Physics.ComputePenetration(probe, resolved, Quaternion.identity,
                        item, item.transform.position, item.transform.rotation,
                        out Vector3 direction, out float distance)) continue;
                resolved += direction * (distance + 0.03f);
                moved = true;
            }
            if (IsClear(resolved, radius)) return true;
            if (!moved) break;
        }

        // If penetration resolution fails, probe the cardinal directions. This is a
        // deterministic fallback and still remains deliberately bounded.
        for (int step = 1; step <= 6; step++)
        {
            for (int direction = 0; direction < 6; direction++)
            {
                Vector3 offset = direction < 2 ? Vector3.right
                    : direction < 4 ? Vector3.up : Vector3.forward;
                if ((direction & 1) != 0) offset = -offset;
                // Example with radius 0.2: tries +x, -x, +y, -y, +z, -z at 0.2, then 0.4, out to
                // 1.2; radii below 0.15 step by 0.15.
                Vector3 candidate = position + offset * (step * Mathf.Max(radius, 0.15f));
                if (IsClear(candidate, radius)) { resolved = candidate; return true; }
            }
        }
        // On failure the input position comes back with false.
        resolved = position;
        return false;
    }

    internal void Dispose()
    {
        if (probe != null) Object.Destroy(probe.gameObject);
        probe = null;
        owners.Clear();
    }

    private Collider[] Overlaps(Vector3 position, float radius, out int count)
    {
        count = Physics.OverlapSphereNonAlloc(position, radius, overlaps,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // A full buffer may have missed colliders, so the allocating overlap is used instead.
        if (count < overlaps.Length) return overlaps;
        var all = Physics.OverlapSphere(position, radius,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        count = all.Length;
        return all;
    }

    private bool Ignore(Collider collider, Component target)
    {
        if (collider == null || collider == probe || collider.isTrigger) return true;
        if (target != null && (collider.transform == target.transform
            || collider.transform.IsChildOf(target.transform))) return true;
        // GetComponentInParent runs once per collider; the cache is emptied once it holds more
        // than 8192 entries.
        int id = collider.GetInstanceID();
        Owner owner;
        if (!owners.TryGetValue(id, out owner))
        {
            if (owners.Count > 8192) owners.Clear();
            owner = new Owner(collider.GetComponentInParent<Character>() != null,
                collider.GetComponentInParent<Item>());
            owners[id] = owner;
        }
        // Any collider under a Character, the watched player included, never blocks the camera.
        if (owner.Character) return true;

        Item item = owner.Item;
        if (item == null) return false;

        // Ignore an item only while a character is holding it; other scene props
        // remain collidable.
        var characters = Character.AllCharacters;
        for (int i = 0; i < characters.Count; i++)
        {
            Character character = characters[i];
            if (character == null || character.data == null) continue;
            if (character.data.currentItem == item) return true;
        }
        return false;
    }
}
