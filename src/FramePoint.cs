/*
 * Pairs a world position with a framing radius, clamping negative radii to zero.
 */
using UnityEngine;

namespace AutoCameraSpectator;

internal readonly struct FramePoint
{
    internal FramePoint(Vector3 position, float radius = 0f)
    {
        Position = position;
        Radius = Mathf.Max(0f, radius);
    }

    internal Vector3 Position { get; }
    internal float Radius { get; }
}
