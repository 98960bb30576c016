/*
 * Drives a camera through smoothed state: a position, a pivot that the player shot follows, an aim
 * direction, a lens whose x component is the field of view, and an orbit whose x is yaw in degrees
 * and whose y is extra elevation. In player mode, MovePlayer steps the pivot and makes the
 * position track a point behind it along the aim, while AimPlayer steers the aim. In event mode,
 * EnterEvent seeds the orbit and SetShotPreference sets its target. MoveEvent then steps the orbit
 * and places the camera, and AimEvent aims and sizes the lens from the current Position.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoCameraSpectator;

/// <summary>
/// Immutable tuning for event shots. MoveEvent reads the distance, height, elevation, margin and
/// lens limits, and AimEvent reads the framing angle, pitch, rotation timing, speed and lens
/// timing. ComfortWiden defaults to 15 degrees over the base lens.
/// </summary>
internal readonly struct EventCameraSettings
{
    internal EventCameraSettings(float positionSeconds, float rotationSeconds,
        float maxSpeed, float distance, float maxDistance, float frameAngle,
        float maxFov, float margin, float pitch, float height,
        float elevation, float lensSeconds, float comfortWiden = 15f)
    {
        PositionSeconds = positionSeconds;
        RotationSeconds = rotationSeconds;
        MaxSpeed = maxSpeed;
        Distance = distance;
        MaxDistance = maxDistance;
        FrameAngle = frameAngle;
        MaxFov = maxFov;
        Margin = margin;
        Pitch = pitch;
        Height = height;
        Elevation = elevation;
        LensSeconds = lensSeconds;
        ComfortWiden = comfortWiden;
    }
    internal float PositionSeconds { get; }
    internal float RotationSeconds { get; }
    internal float MaxSpeed { get; }
    internal float Distance { get; }
    internal float MaxDistance { get; }
    internal float FrameAngle { get; }
    internal float MaxFov { get; }
    internal float Margin { get; }
    internal float Pitch { get; }
    internal float Height { get; }
    internal float Elevation { get; }
    internal float LensSeconds { get; }
    internal float ComfortWiden { get; }
}

internal sealed class CameraRig
{
    /// <summary>
    /// AnchorMargin is the screen margin used when AimEvent drops points. AnchorCore scales the
    /// anchor's radius in KeepAnchorInFrame, so a radius of 2 becomes 0.7.
    /// </summary>
    internal const float AnchorMargin = 0.02f;
    internal const float AnchorCore = 0.35f;

    private readonly SpringMotion position = new SpringMotion();
    private readonly SpringMotion pivot = new SpringMotion();
    private readonly AimMotion aim = new AimMotion();
    private readonly SpringMotion lens = new SpringMotion();
    private readonly SpringMotion orbit = new SpringMotion();
    /// <summary>
    /// Position captured by BeginHold, which HoldPosition steps back toward.
    /// </summary>
    private Vector3 hold;
    private float orbitYaw;
    private float orbitElevation;
    private const float OrbitSeconds = 1.6f;
    private const float OrbitMaxSpeed = 40f;
    private const float DollyMaxSpeed = 20f;
    /// <summary>
    /// Both are reused on every call instead of being allocated per frame. AimEvent and
    /// KeepAnchorInFrame each overwrite anchorOnly[0] before they use it.
    /// </summary>
    private readonly List<FramePoint> aimingPoints = new List<FramePoint>(8);
    private readonly FramePoint[] anchorOnly = new FramePoint[1];
    /// <summary>
    /// When false, the next MovePlayer reseeds the pivot from the current camera. Reset,
    /// EnterEvent, HoldPosition and OverridePosition clear it, so returning to the player shot does
    /// not jump.
    /// </summary>
    private bool hasPivot;
    /// <summary>
    /// TransitionToTarget sets both flags. While a flag is set, an instant request is still stepped
    /// smoothly. The position flag clears once the pivot is within 0.01 of its target, and the aim
    /// flag clears once the aim is within 0.1 degrees of the desired direction.
    /// </summary>
    private bool transitioningPosition;
    private bool transitioningAim;

    internal Vector3 Position => position.Value;
    internal Vector3 Velocity => position.Velocity;
    internal Vector3 Direction => aim.Direction;
    internal Vector3 AngularVelocity => aim.Velocity;
    internal float FieldOfView => lens.Value.x;
    internal float ShotYaw => orbit.Value.x;
    internal float ShotTargetYaw => orbitYaw;

    /// <summary>
    /// Zeroes the position and lens velocities and clears both transitions and the pivot. The orbit
    /// is left as is until EnterEvent.
    /// </summary>
    internal void Reset(Vector3 origin, Vector3 direction, float fieldOfView)
    {
        position.Reset(origin, Vector3.zero);
        aim.Reset(direction);
        lens.Reset(new Vector3(fieldOfView, 0f, 0f), Vector3.zero);
        transitioningPosition = transitioningAim = hasPivot = false;
    }

    internal void TransitionToTarget()
    {
        transitioningPosition = transitioningAim = true;
    }

    /// <summary>
    /// Starts the orbit at the yaw from the camera toward the anchor, with zero velocity and no
    /// extra elevation, so the shot begins from the side the camera already views.
    /// </summary>
    internal void EnterEvent(Vector3 anchor)
    {
        float yaw = CameraMath.Angles(anchor - Position).x;
        orbit.Reset(new Vector3(yaw, 0f, 0f), Vector3.zero);
        orbitYaw = yaw;
        orbitElevation = 0f;
        hasPivot = false;
    }

    /// <summary>
    /// DeltaAngle keeps the target on the short way round. With the orbit at 350 and a yaw of 10,
    /// the target becomes 370, not 10, so the spring turns 20 degrees instead of 340.
    /// </summary>
    internal void SetShotPreference(float yaw, float extraElevation)
    {
        orbitYaw = orbit.Value.x + Mathf.DeltaAngle(orbit.Value.x, yaw);
        orbitElevation = extraElevation;
    }

    /// <summary>
    /// The orbit's extra elevation is added before clamping. For example, 60 plus 20 clamps to 75.
    /// </summary>
    internal Vector3 ShotDirection(float elevation)
    {
        return CameraMath.Direction(orbit.Value.x,
            Mathf.Clamp(elevation + orbit.Value.y, -30f, 75f));
    }

    internal void AimPlayer(Vector3 desired, float seconds, float maxSpeed, bool instant, float deltaTime)
    {
        if (transitioningAim && Vector3.Angle(Direction, desired) < 0.1f) transitioningAim = false;
        if (instant && !transitioningAim) { aim.Reset(desired); return; }
        aim.Step(desired, seconds, maxSpeed, deltaTime);
    }

    internal void AimManual(Vector3 direction)
    {
        aim.Reset(direction);
    }

    internal void AimAt(Vector3 point, float seconds, float maxSpeed, float deltaTime)
    {
        aim.Step(point - Position, seconds, maxSpeed, deltaTime);
    }

    /// <summary>
    /// On the first call, the pivot is seeded so that pivot + offset − Direction × distance equals
    /// the current Position, so the tracked target starts exactly where the camera is.
    /// </summary>
    internal void MovePlayer(Vector3 target, Vector3 offset, float distance, float seconds,
        bool instant, float deltaTime)
    {
        if (!hasPivot)
        {
            pivot.Reset(Position + Direction * distance - offset, Vector3.zero);
            hasPivot = true;
        }
        if (transitioningPosition && Vector3.Distance(pivot.Value, target) < 0.01f)
            transitioningPosition = false;
        if (instant && !transitioningPosition) pivot.Reset(target, Vector3.zero);
        else pivot.Step(target, seconds, 0f, deltaTime);
        position.Track(pivot.Value + offset - Direction * distance, deltaTime);
    }

    internal void BeginHold()
    {
        hold = Position;
    }

    /// <summary>
    /// Clearing the pivot makes a later MovePlayer reseed from the held spot.
    /// </summary>
    internal void HoldPosition(float deltaTime)
    {
        position.Step(hold, 0.5f, 0f, deltaTime);
        hasPivot = false;
    }

    internal void ConstrainPosition(Vector3 actual)
    {
        position.Constrain(actual);
    }

    /// <summary>
    /// Replaces both position and velocity. Because the camera moved outside the pivot chain, the
    /// pivot is dropped.
    /// </summary>
    internal void OverridePosition(Vector3 actual, Vector3 velocity)
    {
        position.Reset(actual, velocity);
        hasPivot = false;
    }

    /// <summary>
    /// Eases the lens back to the base field of view with a 0.4-second setting.
    /// </summary>
    internal void RestoreLens(float baseFov, float deltaTime)
    {
        lens.Step(new Vector3(baseFov, 0f, 0f), 0.4f, 0f, deltaTime);
    }

    /// <summary>
    /// Does nothing, not even stepping the orbit, when there are no points. points[0] is the
    /// anchor, and the camera aims for a spot behind its head along the orbit's shot direction.
    /// </summary>
    internal void MoveEvent(IReadOnlyList<FramePoint> points, EventCameraSettings settings,
        float baseFov, float aspect, float deltaTime)
    {
        if (points.Count == 0) return;
        orbit.Step(new Vector3(orbitYaw, orbitElevation, 0f), OrbitSeconds,
            OrbitMaxSpeed, deltaTime);
        Vector3 anchor = points[0].Position;
        Vector3 shotDirection = ShotDirection(settings.Elevation);
        Vector3 head = anchor + Vector3.up * settings.Height;

        // Clamped to the range 1 to MaxDistance. For example, a Distance of 6 with a MaxDistance
        // of 4 gives 4.
        float distance = Mathf.Clamp(settings.Distance, 1f, settings.MaxDistance);
        Vector3 ideal = head - shotDirection * distance;

        // Widen only as far as allowed (bounded by ComfortWiden), then retreat at
        // most the remaining distance budget to fit.
        float usableFov = Mathf.Min(Mathf.Max(baseFov, settings.MaxFov),
            baseFov + Mathf.Max(0f, settings.ComfortWiden));
        // The lens used for planning is capped by ComfortWiden. With a base of 60, a MaxFov of 90
        // and a widen of 15, it is min(90, 75) = 75. A MaxFov below the base yields the base.
        Vector3 center;
        if (!FrameGeometry.TryVisibleCenter(points, ideal, usableFov, aspect,
                settings.Margin, out center))
        {
            // When the points do not fit, the ideal spot moves back along center by the required
            // retreat plus 0.01. The move is capped at MaxDistance minus distance, so at full
            // distance it does not move at all.
            float retreat = FrameGeometry.RequiredRetreat(points, ideal, center,
                usableFov, aspect, settings.Margin);
            ideal -= center * Mathf.Min(retreat + 0.01f,
                settings.MaxDistance - distance);
        }
        position.Step(ideal, settings.PositionSeconds, DollyMaxSpeed, deltaTime);
    }

    /// <summary>
    /// With no points, it eases the lens back and returns true. Otherwise it returns whether every
    /// point, including the ones dropped below, fits the current aim and lens with a 0.019 margin.
    /// </summary>
    internal bool AimEvent(IReadOnlyList<FramePoint> points, EventCameraSettings settings,
        float baseFov, float aspect, float deltaTime)
    {
        // Unlike in MoveEvent, ComfortWiden does not cap the lens here, so it may open up to
        // MaxFov.
        float usableFov = Mathf.Max(baseFov, settings.MaxFov);
        if (points.Count == 0) {
            RestoreLens(baseFov, deltaTime);
            return true;
        }
        aimingPoints.Clear();
        for (int i = 0; i < points.Count; i++) aimingPoints.Add(points[i]);
        Vector3 center;
        // The screen anchor has priority over the audience: drop the last points
        // until the rest fit within the widest usable lens.
        while (aimingPoints.Count > 1 && !FrameGeometry.TryVisibleCenter(aimingPoints,
            Position, usableFov, aspect, AnchorMargin, out center))
            aimingPoints.RemoveAt(aimingPoints.Count - 1);

        // The center is taken with the narrower of the base lens and FrameAngle. The result of
        // this call is ignored, and center is used either way.
        FrameGeometry.TryVisibleCenter(aimingPoints, Position,
            Mathf.Min(baseFov, settings.FrameAngle), aspect, settings.Margin, out center);
        Vector3 desired = CameraMath.WithPitchOffset(center, settings.Pitch);
        float required = Mathf.Clamp(FrameGeometry.RequiredFov(aimingPoints, Position,
            center, aspect, settings.Margin), baseFov, usableFov);

        // If no constrained direction is found, it falls back to the raw center, without the pitch
        // offset.
        Vector3 constrained;
        if (!FrameGeometry.ConstrainDirection(aimingPoints, Position, desired, required,
                aspect, settings.Margin, out constrained)) constrained = center;

        // The screen anchor is constrained on its own with a small margin so it does
        // not drag the audience shot back toward center.
        anchorOnly[0] = points[0];
        Vector3 anchored;
        // This pass uses the lens as it currently is, not the planned one.
        if (FrameGeometry.ConstrainDirection(anchorOnly, Position, constrained,
                FieldOfView, aspect, 0.04f, out anchored))
            constrained = anchored;
        aim.Step(constrained, settings.RotationSeconds, settings.MaxSpeed, deltaTime);

        float aimingFov = Mathf.Clamp(FrameGeometry.RequiredFov(aimingPoints, Position,
            constrained, aspect, Mathf.Min(settings.Margin, 0.08f)), baseFov, usableFov);
        lens.Step(new Vector3(aimingFov, 0f, 0f), settings.LensSeconds, 0f, deltaTime);
        if (lens.Value.x > usableFov) lens.Constrain(new Vector3(usableFov, 0f, 0f));
        KeepAnchorInFrame(points[0], aspect);
        return FrameGeometry.Contains(points, Position, Direction, FieldOfView, aspect,
            0.019f);
    }

    /// <summary>
    /// Returns early when the anchor's core already fits the current view with zero margin.
    /// Otherwise it pulls the aim to the direction ConstrainDirection finds, if it finds one.
    /// </summary>
    internal void KeepAnchorInFrame(FramePoint anchor, float aspect)
    {
        // Only a compact central volume of the anchor must stay in frame, rather
        // than its full bounds.
        anchorOnly[0] = new FramePoint(anchor.Position,
            anchor.Radius * AnchorCore);
        if (FrameGeometry.Contains(anchorOnly, Position, Direction, FieldOfView, aspect, 0f))
            return;
        Vector3 direction;
        if (FrameGeometry.ConstrainDirection(anchorOnly, Position, Direction,
                FieldOfView, aspect, 0f, out direction)) aim.Constrain(direction);
    }
}
