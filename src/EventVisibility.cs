/*
 * Moves a camera toward a desired position while keeping frame points in sight, and searches for a
 * nearby recovery spot when some are hidden. Visibility is a bitmask where earlier points take
 * higher bits, so comparing masks as integers ranks seeing point 0 above all later points. A
 * chosen recovery spot is approached through a spring and swept against obstacles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoCameraSpectator;

internal sealed class EventVisibility(ICameraWorld world)
{
    private const float RecoverySpeed = 8f;

    private readonly ICameraWorld world = world;
    private Vector3 recovery;
    private bool recovering;
    private float nextSearch;
    private readonly SpringMotion recoveryMotion = new();
    private float hiddenSince = -1f;

    internal void Reset()
    {
        recovering = false;
        nextSearch = 0f;
        hiddenSince = -1f;
    }

    internal bool Recovering => recovering;
    internal Vector3 Velocity => recoveryMotion.Velocity;

    internal Vector3 Resolve(Vector3 previous, Vector3 desired, IReadOnlyList<FramePoint> points,
        System.Func<Vector3, int, bool> visible, float radius, float now, float deltaTime,
        float graceSeconds = 0f, Vector3 velocity = default)
    {
        if (points.Count == 0 || !world.IsClear(previous, radius))
        {
            Reset();
            return desired;
        }

        // Points past 16 are ignored. Example: 3 points give all = 7, and point 0 alone (4)
        // outranks points 1 and 2 together (3).
        var count = System.Math.Min(points.Count, 16);
        var all = (1 << count) - 1;
        var current = Mask(previous, count, visible);
        var candidate = Mask(desired, count, visible);
        if (candidate == all)
        {
            recovering = false;
            hiddenSince = -1f;
            return desired;
        }
        // A desired spot that sees less is pulled back along the path to where the current view
        // survives.
        if (current > candidate) desired = KeepView(previous, desired, current, count, visible);
        if (current == all) { recovering = false; hiddenSince = -1f; return desired; }
        if (hiddenSince < 0f) hiddenSince = now;
        if (now - hiddenSince < graceSeconds) return desired;
        // A recovery spot is dropped once it no longer beats the current view or becomes
        // unreachable.
        if (recovering && (Mask(recovery, count, visible) <= current || !Reachable(previous, recovery, radius))) recovering = false;
        if (!recovering && now >= nextSearch)
        {
            nextSearch = now + 0.3f;
            CameraMath.Basis(FrameGeometry.Focus(points) - previous, out var right, out var up);
            var best = current;
            var bestDistance = float.PositiveInfinity;
            // Eight directions 45° apart in the plane facing the focus, at 1.5, 3 and 4.5 units; a
            // spot must see strictly more than now, nearer wins ties, and a full view stops
            // further rings.
            for (var ring = 1; ring <= 3; ring++)
            {
                for (var index = 0; index < 8; index++)
                {
                    var angle = index * Mathf.PI / 4f;
                    var candidatePosition = previous + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * (ring * 1.5f);
                    if (!Reachable(previous, candidatePosition, radius)) continue;
                    var candidateMask = Mask(candidatePosition, count, visible);
                    var distance = (candidatePosition - previous).sqrMagnitude;
                    if (candidateMask < best || candidateMask == current ||
                        candidateMask == best && distance >= bestDistance) continue;
                    best = candidateMask; bestDistance = distance; recovery = candidatePosition; recovering = true;
                }
                if (best == all) break;
            }
            if (recovering) recoveryMotion.Reset(previous, Vector3.ClampMagnitude(velocity, RecoverySpeed));
        }

        if (!recovering) return desired;
        var next = recoveryMotion.Step(recovery, 0.8f, RecoverySpeed, deltaTime, 0f);
        next = CameraObstacles.MoveSafely(world, previous, next, radius);
        next = KeepView(previous, next, current, count, visible);
        recoveryMotion.Constrain(next);
        return next;
    }

    private bool Reachable(Vector3 from, Vector3 to, float radius) =>
        world.IsClear(to, radius) && !world.Sweep(from, to, radius, out _, out _);

    private static int Mask(Vector3 origin, int count, System.Func<Vector3, int, bool> visible)
    {
        var mask = 0;
        for (var index = 0; index < count; index++)
            if (visible(origin, index)) mask |= 1 << (count - 1 - index);
        return mask;
    }

    /// <summary>
    /// Ten bisections (about 1/1024) find the farthest fraction whose mask reaches required, then
    /// back off slightly; returns from if none qualifies.
    /// </summary>
    private static Vector3 KeepView(Vector3 from, Vector3 to, int required, int count,
        System.Func<Vector3, int, bool> visible)
    {
        if (Mask(to, count, visible) >= required) return to;
        float low = 0f, high = 1f;
        for (var step = 0; step < 10; step++)
        {
            var middle = (low + high) * 0.5f;
            if (Mask(Vector3.Lerp(from, to, middle), count, visible) >= required) low = middle;
            else high = middle;
        }
        return Vector3.Lerp(from, to, Mathf.Max(0f, low - 0.001f));
    }
}
