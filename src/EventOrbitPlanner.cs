/*
 * Picks an orbit yaw for event shots that keeps a sphere sweep from the head back to the camera
 * spot unobstructed. It re-evaluates at most every 0.25 seconds. The plan persists across calls
 * until Reset, and it changes only after the current yaw has been blocked for 0.6 seconds.
 * Candidate yaws are then scored by clearance minus a penalty for how far they swing.
 */
using UnityEngine;

namespace AutoCameraSpectator;

internal sealed class EventOrbitPlanner
{
    /// <summary>
    /// Index 0 is the current plan and is skipped in the search.
    /// </summary>
    private static readonly float[] Offsets = { 0f, 35f, -35f, 70f, -70f, 110f, -110f, 150f, -150f, 180f };
    private readonly ICameraWorld world;
    private float nextCheck;
    private float plannedYaw;
    private bool planned;
    private float blockedSince = -1f;

    internal EventOrbitPlanner(ICameraWorld world)
    {
        this.world = world;
    }

    internal void Reset()
    {
        planned = false;
        nextCheck = 0f;
        blockedSince = -1f;
    }

    internal float Plan(float currentYaw, float elevation, Vector3 head,
        float distance, float radius, float now)
    {
        if (!planned) { plannedYaw = currentYaw; planned = true; }
        if (now < nextCheck) return plannedYaw;
        nextCheck = now + 0.25f;
        if (!world.TryDepenetrate(head, radius, out head)) return plannedYaw;

        float current = Clearance(plannedYaw, elevation, head, distance, radius);
        // A clearance of at least 0.75 counts as open and restarts the blocked timer.
        if (current >= 0.75f) { blockedSince = -1f; return plannedYaw; }
        if (blockedSince < 0f) blockedSince = now;
        // A brief occlusion should not make the camera swing away immediately.
        if (now - blockedSince < 0.6f) return plannedYaw;

        float best = plannedYaw;
        float bestPriority = current;
        for (int i = 1; i < Offsets.Length; i++)
        {
            float yaw = plannedYaw + Offsets[i];
            float clearance = Clearance(yaw, elevation, head, distance, radius);
            // Wider swings are penalized. A 70-degree offset with clearance 1 scores 1 − 70/180 ×
            // 0.35 ≈ 0.86. A candidate must also beat the current clearance by 0.2, so 0.5 needs
            // at least 0.7.
            float priority = clearance - Mathf.Abs(Offsets[i]) / 180f * 0.35f;
            if (clearance < current + 0.2f || priority <= bestPriority) continue;
            bestPriority = priority;
            best = yaw;
        }
        if (best != plannedYaw) blockedSince = -1f;
        plannedYaw = best;
        return plannedYaw;
    }

    private float Clearance(float yaw, float elevation, Vector3 head,
        float distance, float radius)
    {
        // Returns clear ÷ distance, clamped to 0 to 1. Clear 3 over distance 6 gives 0.5, and no
        // sweep hit gives 1.
        if (distance <= 0.01f) return 1f;
        Vector3 candidate = head - CameraMath.Direction(yaw, elevation) * distance;
        if (!world.Sweep(head, candidate, radius, out float clear, out _)) return 1f;
        return Mathf.Clamp01(clear / distance);
    }
}
