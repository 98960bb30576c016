/*
 * Turns target directions and positions into smoothed camera motion. Directions become yaw and
 * pitch angles (pitch positive when looking down, clamped to ±85°) that a critically damped spring
 * eases toward, and positions are eased by the same kind of spring. Collision handling sweeps from
 * the anchor to the desired spot, keeps a spring-eased distance that snaps in on obstruction and
 * drifts back out afterwards, then slides the move from the previous pose along surfaces. Geometry
 * queries go through an ICameraWorld, and each stateful class owns its spring, which Reset
 * re-seeds.
 */
using UnityEngine;

namespace AutoCameraSpectator {
internal static class CameraMath {
    internal static Vector3 Angles(Vector3 direction) {
        // Near-zero input yields zero angles. Example: (0, -1, 1) normalizes to y ≈ -0.707 and
        // gives yaw 0 and pitch 45.
        if (direction.sqrMagnitude < 1e-06f) {
            return Vector3.zero;
        }

        direction.Normalize();
        float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg, -85f, 85f);
        return new Vector3(yaw, pitch, 0f);
    }

    internal static Vector3 Direction(float yawDegrees, float pitchDegrees) {
        float yaw = yawDegrees * Mathf.Deg2Rad;
        float pitch = pitchDegrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(pitch);
        return new Vector3(Mathf.Sin(yaw) * cos, -Mathf.Sin(pitch), Mathf.Cos(yaw) * cos);
    }

    internal static void Basis(Vector3 forward, out Vector3 right, out Vector3 up) {
        right = Vector3.Cross(Vector3.up, forward).normalized;
        if (right.sqrMagnitude < 1e-06f) {
            right = Vector3.right;
        }

        up = Vector3.Cross(forward, right).normalized;
    }

    internal static Vector3 BlendDirection(Vector3 from, Vector3 to, float blend) {
        float dot = Mathf.Clamp(Vector3.Dot(from, to), -1f, 1f);
        Vector3 tangent = to - from * dot;
        // When from and to are parallel, from is returned; when they are opposite, the basis right
        // vector is used as the turning axis.
        if (tangent.sqrMagnitude < 1e-06f) {
            if (dot > 0f) {
                return from;
            }

            Basis(from, out tangent, out _);
        }

        tangent.Normalize();
        // The angle is scaled by blend, clamped to 0–1. Example: forward to right at 0.5 turns
        // 45°, giving (0.707, 0, 0.707).
        float angle = Mathf.Acos(dot) * Mathf.Clamp01(blend);
        return (from * Mathf.Cos(angle) + tangent * Mathf.Sin(angle)).normalized;
    }

    /// <summary>
    /// Uses the same pitch convention as Angles; a positive offset tilts further down, and
    /// near-zero input returns forward.
    /// </summary>
    internal static Vector3 WithPitchOffset(Vector3 direction, float degrees) {
        if (direction.sqrMagnitude < 0.0001f) {
            return Vector3.forward;
        }

        direction.Normalize();
        float yaw = Mathf.Atan2(direction.x, direction.z);
        float pitch = Mathf.Clamp(
            -Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg + degrees,
            -85f, 85f) * Mathf.Deg2Rad;
        float cosine = Mathf.Cos(pitch);
        return new Vector3(Mathf.Sin(yaw) * cosine, -Mathf.Sin(pitch), Mathf.Cos(yaw) * cosine);
    }
}

internal static class CameraContinuity {
    internal static bool NeedsCut(bool uninterrupted, bool targetChanged, Vector3 previousAnchor, Vector3 anchor,
                                  float transitionDistance) {
        return !uninterrupted ||
               targetChanged && transitionDistance <= 0f ||
               Vector3.Distance(previousAnchor, anchor) > (targetChanged ? transitionDistance : 20f);
    }
}

internal sealed class SpringMotion {
    private const float ResponseFrequency = 3.88972f;
    internal Vector3 Value { get; private set; }
    internal Vector3 Velocity { get; private set; }

    internal void Reset(Vector3 value, Vector3 velocity = default) {
        Value = value;
        Velocity = velocity;
    }

    internal void Track(Vector3 value, float deltaTime) {
        if (deltaTime > 0f) {
            // Velocity follows the observed displacement, capped at 60; a zero delta leaves it
            // unchanged.
            Velocity = Vector3.ClampMagnitude((value - Value) / deltaTime, 60f);
        }

        Value = value;
    }

    internal Vector3 Step(Vector3 target, float responseSeconds, float maxSpeed, float deltaTime,
                          float maxAcceleration = 0f) {
        if (deltaTime <= 0f) {
            return Value;
        }

        // responseSeconds is floored at 0.05; a long frame is simulated for at most 0.25 s, in
        // steps of at most 1/240 s.
        float response = ResponseFrequency / Mathf.Max(0.05f, responseSeconds);
        float remaining = Mathf.Min(deltaTime, 0.25f);
        while (remaining > 1e-6f) {
            float dt = Mathf.Min(remaining, 1f / 240f);
            Vector3 offset = Value - target;
            // Clamping the offset bounds the pull toward distant targets. Example: maxSpeed 10
            // with responseSeconds 1 gives a response of about 3.89 and caps the offset near 5.14.
            if (maxSpeed > 0f) {
                offset = Vector3.ClampMagnitude(offset, 2f * maxSpeed / response);
            }

            // Exact critically damped step over dt: x' = (x + (v + wx)dt)e^(-w dt) and v' = (v -
            // w(v + wx)dt)e^(-w dt).
            Vector3 temp = Velocity + offset * response;
            float decay = Mathf.Exp(-response * dt);
            Vector3 velocity = (Velocity - temp * (response * dt)) * decay;
            // When the acceleration cap bites, position advances by the average of the old and
            // clamped new velocity instead of the spring solution.
            if (maxAcceleration > 0f) {
                Vector3 delta = velocity - Velocity;
                if (delta.sqrMagnitude > maxAcceleration * maxAcceleration * dt * dt) {
                    velocity = Velocity + Vector3.ClampMagnitude(delta, maxAcceleration * dt);
                    Value += (Velocity + velocity) * (0.5f * dt);
                }
                else {
                    Value += (offset + temp * dt) * decay - offset;
                }
            }
            else {
                Value += (offset + temp * dt) * decay - offset;
            }

            Velocity = velocity;
            remaining -= dt;
        }

        return Value;
    }

    /// <summary>
    /// Only velocity pointing back against the push is cancelled, so the spring does not drive into
    /// the constraint again; sideways velocity survives.
    /// </summary>
    internal void Constrain(Vector3 value) {
        Vector3 delta = value - Value;
        if (delta.sqrMagnitude > 1e-8f) {
            Vector3 direction = delta.normalized;
            float outward = Vector3.Dot(Velocity, direction);
            if (outward < 0f) {
                Velocity -= direction * outward;
            }
        }

        Value = value;
    }

    internal void Translate(Vector3 offset) => Value += offset;
}

internal sealed class AimMotion {
    internal Vector3 Direction => CameraMath.Direction(motion.Value.x, motion.Value.y);
    internal Vector3 Velocity => motion.Velocity;
    private readonly SpringMotion motion = new SpringMotion();
    private float targetYaw;

    internal void Reset(Vector3 direction) {
        Vector3 angles = CameraMath.Angles(direction);
        motion.Reset(angles);
        targetYaw = angles.x;
    }

    internal Vector3 Step(Vector3 direction, float responseSeconds, float maxSpeed, float deltaTime) {
        Vector3 target = CameraMath.Angles(direction);
        // Keep a winding-angle target adjacent to the simulated yaw.
        targetYaw += Mathf.DeltaAngle(targetYaw, target.x);
        // A target more than 190° from the simulated yaw is re-wrapped to within 180° of it.
        // Example: yaw 170 and a new direction at -170 give a target of 190, a 20° turn rather
        // than 340°.
        if (Mathf.Abs(targetYaw - motion.Value.x) > 190f) {
            targetYaw = motion.Value.x + Mathf.DeltaAngle(motion.Value.x, targetYaw);
        }

        target.x = targetYaw;
        // The angular acceleration cap is twice the speed limit (360 when unlimited) per response
        // second; 240°/s at 0.25 s gives 1920°/s².
        float limit = 2f * (maxSpeed > 0f ? maxSpeed : 360f) / Mathf.Max(0.05f, responseSeconds);
        motion.Step(target, responseSeconds, maxSpeed, deltaTime, limit);
        // Pitch beyond ±85 is pulled back through Constrain, which also drops velocity heading
        // further out.
        if (Mathf.Abs(motion.Value.y) > 85f) {
            motion.Constrain(new Vector3(motion.Value.x, Mathf.Clamp(motion.Value.y, -85f, 85f), 0f));
        }
        // Past ±3600°, whole turns are removed from yaw and target together, which leaves the
        // direction unchanged.
        if (Mathf.Abs(motion.Value.x) > 3600f) {
            float equivalentTurn = Mathf.Round(motion.Value.x / 360f) * 360f;
            motion.Translate(new Vector3(-equivalentTurn, 0f, 0f));
            targetYaw -= equivalentTurn;
        }
        return Direction;
    }

    /// <summary>
    /// Yaw stays on the spring's current winding, so the forced direction causes no 360° jump.
    /// </summary>
    internal void Constrain(Vector3 direction) {
        Vector3 angles = CameraMath.Angles(direction);
        angles.x = motion.Value.x + Mathf.DeltaAngle(motion.Value.x, angles.x);
        motion.Constrain(angles);
    }
}

internal sealed class CameraObstacles {
    /// <summary>
    /// Gap kept between the camera sphere and any surface it stops against.
    /// </summary>
    internal const float Skin = 0.03f;
    private readonly ICameraWorld world;
    private bool initialized;
    /// <summary>
    /// Set from a hit until the eased distance comes within 0.01 of the full ray; while it is set,
    /// the distance is not snapped back out.
    /// </summary>
    private bool returning;
    private readonly SpringMotion distance = new SpringMotion();

    internal CameraObstacles(ICameraWorld world) => this.world = world;
    internal void Reset() {
        initialized = false;
        returning = false;
    }

    internal Vector3 Resolve(Vector3 anchor, Vector3 previous, Vector3 desired, float radius, float returnSeconds,
                             float deltaTime) {
        // A previous position inside geometry is pushed out first; if that fails the camera stays
        // where it was, otherwise the eased distance restarts.
        if (!world.IsClear(previous, radius)) {
            if (!world.TryDepenetrate(previous, radius, out previous)) {
                return previous;
            }

            initialized = false;
        }

        Vector3 ray = desired - anchor;
        float rayLength = ray.magnitude;
        Vector3 resolved = desired;
        // If the anchor cannot be freed or the desired point lies within 0.01 of it, the desired
        // position goes straight to MoveSafely.
        if (rayLength > 0.01f && world.TryDepenetrate(anchor, radius, out Vector3 origin)) {
            ray = desired - origin;
            rayLength = ray.magnitude;
            Vector3 direction = rayLength > 0.001f ? ray / rayLength : Vector3.zero;
            float target = rayLength;
            bool hit = world.Sweep(origin, desired, radius, out float fraction, out _);
            if (hit) {
                // Sweep reports the distance to the hit; stopping Skin short keeps the camera off
                // the surface.
                target = Mathf.Max(0f, fraction - Skin);
            }

            // The distance snaps on first use, and also whenever nothing blocks and no return is
            // in progress.
            if (!initialized || (!returning && !hit)) {
                distance.Reset(new Vector3(target, 0f, 0f));
                initialized = true;
            }

            distance.Step(new Vector3(target, 0f, 0f), returnSeconds, 0f, deltaTime);
            // When the obstruction is nearer than the eased distance, the spring is clamped to it
            // at once instead of easing in.
            if (distance.Value.x > target) {
                distance.Constrain(new Vector3(target, 0f, 0f));
            }

            returning = hit || (returning && distance.Value.x < rayLength - 0.01f);
            resolved = origin + direction * Mathf.Max(0f, distance.Value.x);
        }

        return MoveSafely(world, previous, resolved, radius);
    }

    /// <summary>
    /// Slides toward desired in up to three sweeps, removing the part of the move that points into
    /// each hit surface. Example: a (2, 0, 2) move into a wall with normal (-1, 0, 0) continues
    /// along z. If the end overlaps anything, from is returned.
    /// </summary>
    internal static Vector3 MoveSafely(ICameraWorld world, Vector3 from, Vector3 desired, float radius) {
        Vector3 position = from;
        Vector3 remaining = desired - position;
        for (int iteration = 0; iteration < 3 && remaining.sqrMagnitude > 1e-10f; iteration++) {
            if (!world.Sweep(position, position + remaining, radius, out float fraction, out Vector3 normal)) {
                position += remaining;
                break;
            }

            Vector3 step = remaining.normalized * Mathf.Max(0f, fraction - Skin);
            position += step;
            remaining -= step;
            float intoContact = Vector3.Dot(remaining, normal);
            // A leftover move that does not point into the surface is dropped, and the camera
            // stays at the contact.
            if (intoContact >= -1e-5f) {
                break;
            }

            remaining -= normal * intoContact;
        }

        return world.IsClear(position, radius) ? position : from;
    }
}
}
