/*
 * Smooths a look direction with a dead zone. The reference changes only when the look moves more
 * than deadZoneDegrees away from it, and it is then blended with weight deadZone ÷ delta, so a
 * 10-degree zone and a 40-degree turn give 0.25.
 */
using UnityEngine;

namespace AutoCameraSpectator;

internal sealed class LookIntent
{
    private Vector3 reference;
    private bool initialized;

    internal void Reset()
    {
        initialized = false;
    }

    internal Vector3 Update(Vector3 look, Vector3 velocity, bool climbing,
        float deadZoneDegrees)
    {
        if (look.sqrMagnitude < 0.000001f) look = Vector3.forward;
        look.Normalize();
        if (!initialized || deadZoneDegrees <= 0f)
        {
            reference = look;
            initialized = true;
        }
        else
        {
            float delta = Vector3.Angle(reference, look);
            if (delta > deadZoneDegrees)
                reference = CameraMath.BlendDirection(look, reference,
                    deadZoneDegrees / delta);
        }

        Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
        float speed = horizontal.magnitude;
        // Above 2 horizontal speed, the reference is blended toward travel at its own pitch. A
        // speed of 5 gives (3/6) × 0.35 = 0.175, and the weight caps at 0.35 from 8. The blend is
        // skipped while climbing or when travel is more than 100 degrees from the flattened
        // reference.
        if (climbing || speed < 2f) return reference;
        Vector3 travel = CameraMath.Direction(CameraMath.Angles(horizontal).x,
            CameraMath.Angles(reference).y);
        if (Vector3.Angle(new Vector3(reference.x, 0f, reference.z), horizontal) > 100f)
            return reference;
        float weight = Mathf.Clamp01((speed - 2f) / 6f) * 0.35f;
        return CameraMath.BlendDirection(reference, travel, weight);
    }
}
