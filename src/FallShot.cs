/*
 * Turns a falling flag into a shot. Update returns true only on the call that makes the shot
 * active, once falling has lasted StartSeconds. The shot then ends after LandingSeconds of
 * continuous non-falling, or as soon as distance exceeds maxDistance, and released is reported
 * once at that point.
 */
using UnityEngine;

namespace AutoCameraSpectator;

internal sealed class FallShot
{
    internal const float StartSeconds = 0.25f;
    internal const float LandingSeconds = 0.8f;
    internal bool Active { get; private set; }
    private float fallingFor;
    private float landedFor;

    internal void Reset()
    {
        Active = false;
        fallingFor = landedFor = 0f;
    }

    internal bool Update(bool falling, float distance, float maxDistance,
        float deltaTime, out bool released)
    {
        released = false;
        fallingFor = falling ? fallingFor + deltaTime : 0f;
        if (!Active)
        {
            if (fallingFor < StartSeconds) return false;
            Active = true;
            landedFor = 0f;
            return true;
        }

        // Falling again restarts the landing timer.
        landedFor = falling ? 0f : landedFor + deltaTime;
        bool complete = landedFor >= LandingSeconds || distance > maxDistance;
        if (complete)
        {
            Active = false;
            released = true;
            fallingFor = 0f;
        }
        return false;
    }
}
