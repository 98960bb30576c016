/*
 * Camera-framing math for a set of spheres (a position plus a radius). It finds the centre of
 * their joint bounds, how far to back the camera off along its forward axis, and what vertical
 * field of view a view direction needs. It also finds a direction that keeps all spheres in view,
 * and decides whether to keep the current choice. RequiredFov is the shared test: Contains,
 * ConstrainDirection and TryVisibleCenter all judge candidate directions by it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoCameraSpectator;

internal static class FrameGeometry
{
    /// <summary>
    /// Each sphere is expanded to an axis-aligned cube, and the centre of the union box is
    /// returned. For example, (0,0,0) r1 and (4,0,0) r1 give min (-1,-1,-1) and max (5,1,1), so the
    /// result is (2,0,0). An empty list gives zero.
    /// </summary>
    internal static Vector3 Focus(IReadOnlyList<FramePoint> points)
    {
        if (points.Count == 0) return Vector3.zero;
        Vector3 min = points[0].Position - Vector3.one * points[0].Radius;
        Vector3 max = points[0].Position + Vector3.one * points[0].Radius;
        for (int i = 1; i < points.Count; i++)
        {
            min = Vector3.Min(min, points[i].Position - Vector3.one * points[i].Radius);
            max = Vector3.Max(max, points[i].Position + Vector3.one * points[i].Radius);
        }
        return (min + max) * 0.5f;
    }

    internal static float RequiredRetreat(IReadOnlyList<FramePoint> points, Vector3 origin, Vector3 forward, float verticalFov, float aspect, float margin)
    {
        CameraMath.Basis(forward, out var right, out var up);
        // This is the tangent of the half vertical angle, shrunk by the margin on both sides. The
        // horizontal tangent scales it by aspect, floored at 0.1 so the division below cannot blow
        // up.
        float half = Mathf.Tan(verticalFov * 0.5f * Mathf.Deg2Rad) * (1f - 2f * margin);
        float horizontal = half * Mathf.Max(0.1f, aspect);
        float required = 0f;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var offset = p.Position - origin;
            float h = (Mathf.Abs(Vector3.Dot(offset, right)) + p.Radius) / horizontal;
            float v = (Mathf.Abs(Vector3.Dot(offset, up)) + p.Radius) / half;
            // Each lateral extent divided by its tangent is the depth the sphere must sit at to
            // fit. Subtracting the depth it already has gives the backoff. For example, at 90°
            // with aspect 1 and no margin, an offset 3 right and 2 forward with radius 1 gives
            // h=4, so the result is 4+1-2=3. The result is never negative.
            required = Mathf.Max(required, Mathf.Max(h, v) + p.Radius - Vector3.Dot(offset, forward));
        }
        return required;
    }

    internal static float RequiredFov(IReadOnlyList<FramePoint> points, Vector3 origin, Vector3 forward, float aspect, float margin)
    {
        CameraMath.Basis(forward, out var right, out var up);
        float required = 0f;
        float scale = Mathf.Max(0.1f, 1f - 2f * margin), currentHorizontalScale = Mathf.Max(0.1f, aspect);
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var offset = p.Position - origin;
            float forwardDistance = Vector3.Dot(offset, forward) - p.Radius;
            // If any sphere reaches the camera plane, no finite angle frames it, so 179° acts as
            // the "impossible" value.
            if (forwardDistance <= 0.01f) return 179f;
            // Horizontal extent is divided by aspect to convert it to an equivalent vertical
            // extent. For example, forward 10, right 4, up 2, aspect 2 and no margin give h=v=2, a
            // tangent of 0.2 and about 22.6°. An empty list returns 0°.
            float h = (Mathf.Abs(Vector3.Dot(offset, right)) + p.Radius) / currentHorizontalScale;
            float v = Mathf.Abs(Vector3.Dot(offset, up)) + p.Radius;
            required = Mathf.Max(required, Mathf.Max(h, v) / (forwardDistance * scale));
        }
        return 2f * Mathf.Atan(required) * Mathf.Rad2Deg;
    }

    internal static bool Contains(IReadOnlyList<FramePoint> points, Vector3 origin, Vector3 forward, float verticalFov, float aspect, float margin)
        => RequiredFov(points, origin, forward, aspect, margin) <= verticalFov + 0.001f;

    internal static bool ConstrainDirection(IReadOnlyList<FramePoint> points, Vector3 origin, Vector3 preferred, float verticalFov, float aspect, float margin, out Vector3 direction)
    {
        direction = preferred;
        // If the preferred direction already fits, it is kept untouched. Otherwise the method
        // returns false, leaving direction as preferred, only when no fitting direction is found
        // at all.
        if (Contains(points, origin, preferred, verticalFov, aspect, margin)) return true;
        if (!TryVisibleCenter(points, origin, verticalFov, aspect, margin, out var target)) return false;
        float low = 0f, high = 1f;
        // Sixteen bisection steps find the smallest blend from preferred toward target that still
        // frames every sphere. high starts at 1 and only moves to fractions that were verified to
        // fit.
        for (int i = 0; i < 16; i++)
        {
            float mid = (low + high) * 0.5f;
            var candidate = CameraMath.BlendDirection(preferred, target, mid);
            if (Contains(points, origin, candidate, verticalFov, aspect, margin)) high = mid;
            else low = mid;
        }
        direction = CameraMath.BlendDirection(preferred, target, high);
        return true;
    }

    internal static bool TryVisibleCenter(IReadOnlyList<FramePoint> points, Vector3 origin, float verticalFov, float aspect, float margin, out Vector3 center)
    {
        var sum = Vector3.zero;
        float minPitch = 90f, maxPitch = -90f, bestSpan = 361f, bestYaw = 0f;
        for (int i = 0; i < points.Count; i++)
        {
            var offset = points[i].Position - origin;
            sum += offset.normalized;
            var angles = CameraMath.Angles(offset);
            minPitch = Mathf.Min(minPitch, angles.y);
            maxPitch = Mathf.Max(maxPitch, angles.y);
            float span = 0f;
            for (int j = 0; j < points.Count; j++)
                span = Mathf.Max(span, Mathf.Repeat(CameraMath.Angles(points[j].Position - origin).x - angles.x, 360f));
            // The narrowest covering arc wins, and its midpoint becomes the candidate yaw. This
            // handles groups that straddle the ±180° wrap.
            if (span < bestSpan) { bestSpan = span; bestYaw = angles.x + span * 0.5f; }
        }

        center = CameraMath.Direction(bestYaw, (minPitch + maxPitch) * 0.5f);
        float required = RequiredFov(points, origin, center, aspect, margin);
        var forward = CameraMath.WithPitchOffset(sum, 0f);
        float forwardRequired = RequiredFov(points, origin, forward, aspect, margin);
        // The better of two cheap candidates is kept: the yaw-arc and pitch midpoint, or the sum
        // of the unit directions.
        if (forwardRequired < required) { center = forward; required = forwardRequired; }
        if (required <= verticalFov + 0.001f) return true;

        // Deterministic coarse-to-fine search. It starts from both closed-form candidates above and
        // never accepts an unverified direction.
        float step = 15f;
        for (int pass = 0; pass < 40 && step > 0.001f; pass++)
        {
            var angles = CameraMath.Angles(center);
            float startRequired = required;
            for (int yaw = -1; yaw <= 1; yaw++)
            for (int pitch = -1; pitch <= 1; pitch++)
            {
                if (pitch == 0 && yaw == 0) continue;
                // Pitch is clamped to ±85° so the search never reaches straight up or down. The
                // step halves only when a full ring of 8 neighbours gives no improvement.
                var candidate = CameraMath.Direction(angles.x + yaw * step, Mathf.Clamp(angles.y + pitch * step, -85f, 85f));
                float value = RequiredFov(points, origin, candidate, aspect, margin);
                if (value < required) { center = candidate; required = value; }
            }
            if (required <= verticalFov + 0.001f) return true;
            if (startRequired - required < 0.00001f) step *= 0.5f;
        }
        return false;
    }

    /// <summary>
    /// This is hysteresis. A valid current choice stays while the hold time runs, and after that
    /// until the best beats it by more than requiredLead. For example, with current 5 and lead 1, a
    /// best of 5.8 keeps it and 6.5 switches.
    /// </summary>
    internal static bool KeepCurrent(bool currentValid, float currentScore, float bestScore, float elapsed, float holdSeconds, float requiredLead)
        => currentValid && (elapsed < holdSeconds || bestScore <= currentScore + requiredLead);
}
