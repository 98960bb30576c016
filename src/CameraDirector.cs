/*
 * Drives the spectator camera each frame while the local player is dead and watching someone else,
 * computing a pose on a shared rig and writing it to the game's camera transform and lens. Apply
 * first decides whether to cut or blend, then runs one of three shots per full update: a fall
 * hold, event framing, or over-the-shoulder follow. Obstacle and visibility helpers then constrain
 * the rig's position. All state is static and persists between calls; ResetRotation clears it and
 * hands the lens back, and ReleaseInactiveCamera triggers that once Apply has been skipped for
 * more than a frame. After writing the pose, the camera direction is copied into the local
 * player's look values, which manual-mouse detection compares against on the next frame.
 */
using System;
using UnityEngine;

namespace AutoCameraSpectator {
internal static class CameraDirector {
    private static MainCameraMovement outputCamera;
    private static UnityEngine.Camera renderCamera;
    /// <summary>
    /// Character the rig currently follows; compared with the game's spectate target to detect a
    /// target switch.
    /// </summary>
    private static Character watched;
    private static readonly CameraRig Rig = new CameraRig();
    private static readonly CameraObstacles Obstacles = new CameraObstacles(CameraPhysics.Shared);
    private static readonly EventVisibility Visibility = new EventVisibility(CameraPhysics.Shared);
    private static readonly EventOrbitPlanner Planner = new EventOrbitPlanner(CameraPhysics.Shared);
    private static readonly LookIntent Look = new LookIntent();
    private static readonly FallShot Fall = new FallShot();
    /// <summary>
    /// Tests whether the framer's point at an index is visible from a position; handed to the
    /// visibility solver.
    /// </summary>
    private static readonly Func<UnityEngine.Vector3, int, bool> CanSeeEvent = EventFramer.IsVisibleFrom;
    /// <summary>
    /// Time.frameCount of the last full update, or -1 when released; it gates both the
    /// once-per-frame simulation and the adjacency test for cuts.
    /// </summary>
    private static int lastAppliedFrame = -1;
    /// <summary>
    /// Lens the rig returns to outside event widening; read from the game's FOV setting on a cut
    /// and replaced when another writer changes the camera's FOV.
    /// </summary>
    private static float baseFov = 60f;
    private static bool wasEvent;
    /// <summary>
    /// Together with ownsLens, the last FOV written here tells this class's own lens writes apart
    /// from anyone else's.
    /// </summary>
    private static float writtenFov;
    private static bool ownsLens;
    private static float nextFramingWarning;
    private const float FallShotMaxDistance = 45f;
    private static UnityEngine.Vector3 lastAnchor;
    /// <summary>
    /// Local look values as they stood after the last write, including the ghost sync; mouse input
    /// is detected as drift from this.
    /// </summary>
    private static UnityEngine.Vector2 writtenLook;
    private static bool hasWrittenLook;
    private static bool manualAnnounced;
    /// <summary>
    /// Unscaled time until which manual control stays active; -1 means none.
    /// </summary>
    private static float manualUntil = -1f;

    /// <summary>
    /// Extra calls within one frame only rewrite the pose, so the rig advances by one step per
    /// frame.
    /// </summary>
    internal static void Apply(MainCameraMovement cameraMovement) {
        Plugin plugin = Plugin.Instance;
        Character local = Character.localCharacter;
        Character watchedCharacter = MainCameraMovement.specCharacter;
        if (plugin.LookMode == SpectatorLookMode.Off || !Plugin.SpectatorControlsAllowed() ||
            local == null || !local.data.dead || watchedCharacter == null || watchedCharacter == local ||
            watchedCharacter.data == null) {
            // Any failed precondition (mode off, local player alive, no target, or watching self)
            // releases the camera and restores the lens.
            ResetRotation();
            return;
        }

        var liveHead = SpectatorTelemetry.GetLivePosition(watchedCharacter, Vector3.zero);
        bool targetChanged = watched != watchedCharacter;
        // Calls on the same camera in consecutive frames count as continuous; a gap of two or more
        // frames or a different camera forces a cut.
        bool adjacentSpectatorUpdate = outputCamera == cameraMovement &&
                                       lastAppliedFrame >= 0 &&
                                       Time.frameCount - lastAppliedFrame <= 1;
        // Example: same target with the anchor 25 units from last frame exceeds the fixed 20 and
        // cuts; a new target 10 units away with a transition distance of 30 blends instead; a
        // transition distance of 0 or less cuts on every switch.
        bool needsCut = CameraContinuity.NeedsCut(adjacentSpectatorUpdate, targetChanged, lastAnchor, liveHead,
            plugin.TargetTransitionDistance.Value);
        if (needsCut) {
            // A cut drops all smoothing and restarts the rig from wherever the game's camera
            // currently is, using the native FOV as base.
            ResetRotation();
            outputCamera = cameraMovement;
            renderCamera = cameraMovement.GetComponent<UnityEngine.Camera>();
            watched = watchedCharacter;
            baseFov = NativeFov(renderCamera);
            Rig.Reset(cameraMovement.transform.position, cameraMovement.transform.forward,
                renderCamera != null ? renderCamera.fieldOfView : baseFov);
        }

        // Runs before the same-frame check so a lens change by the game is adopted even on repeat
        // calls.
        ObserveNativeLens();

        // A second call in one frame re-asserts the pose the game may have overwritten without
        // advancing any smoothing.
        if (lastAppliedFrame == Time.frameCount) {
            WritePose(cameraMovement);
            return;
        }

        // A switch that stayed within the transition distance keeps the rig's pose and blends to
        // the new target while the per-shot helpers start fresh.
        if (!needsCut && targetChanged) {
            watched = watchedCharacter;
            Rig.TransitionToTarget();
            ResetShotState();
        }

        lastAppliedFrame = Time.frameCount;
        float unscaledDelta = Time.unscaledDeltaTime;
        float unscaledNow = Time.unscaledTime;
        // Stored only on full updates, so the next cut test measures one frame of anchor movement.
        lastAnchor = liveHead;

        // Position before this frame's moves; obstacle sweeps start here so the camera cannot pass
        // through geometry in one step.
        Vector3 previous = Rig.Position;
        // Manual mouse control overrides both event framing and the fall shot.
        bool manual = DetectManualControl(local, plugin, unscaledNow);
        bool eventMode = !manual && plugin.LookMode == SpectatorLookMode.EventFraming && plugin.EventLookEnabled.Value;
        // On entering event mode the rig is re-seeded around the target and the open-side plan is
        // dropped.
        if (eventMode && !wasEvent) {
            Rig.EnterEvent(liveHead);
            Planner.Reset();
        }

        wasEvent = eventMode;

        float zoom = Mathf.Clamp(local.data.spectateZoom, cameraMovement.spectateZoomMin,
            cameraMovement.spectateZoomMax);
        float aspect = renderCamera != null ? renderCamera.aspect : 16f / 9f;
        // The probe radius grows with the widest lens this mode may use.
        float radius = ProbeRadius(plugin, eventMode);

        CharacterData data = watchedCharacter.data;
        bool climbing = data.isClimbing || data.isRopeClimbing || data.isVineClimbing;
        if (!manual && plugin.FallShot.Value) {
            // Falling means airborne, not climbing, with averaged vertical velocity below -8.
            bool candidate = !data.isGrounded && !climbing && data.avarageVelocity.y < -8f;
            if (Fall.Update(candidate, Vector3.Distance(Rig.Position, liveHead), FallShotMaxDistance, unscaledDelta,
                    out bool released)) {
                Rig.BeginHold();
            }
            // A hold that ends far away (for example zoom 5 gives 18 units) would frame
            // nothing useful, so the rig snaps to the current camera pose and event state
            // restarts.
            if (released && Vector3.Distance(Rig.Position, liveHead) > zoom * 2f + 8f) {
                Rig.Reset(cameraMovement.transform.position, Rig.Direction, Rig.FieldOfView);
                ResetShotState();
                wasEvent = false;
                previous = Rig.Position;
            }
        }
        else {
            Fall.Reset();
        }

        // Fall hold: the rig stays in place and only turns to follow the head, keeping it in
        // frame.
        if (Fall.Active) {
            Visibility.Reset();
            Rig.HoldPosition(unscaledDelta);
            // MoveSafely falls back to its start when the end overlaps, so the slide is only
            // attempted from a clear start.
            if ((plugin.ObstacleAvoidance.Value || plugin.LookMode == SpectatorLookMode.EventFraming &&
                plugin.EventAvoidOcclusion.Value) && CameraPhysics.Shared.IsClear(previous, radius)) {
                Rig.ConstrainPosition(CameraObstacles.MoveSafely(CameraPhysics.Shared, previous, Rig.Position,
                    radius));
            }
            Rig.AimAt(liveHead, 0.25f, 240f, unscaledDelta);
            Rig.RestoreLens(baseFov, unscaledDelta);
            Rig.KeepAnchorInFrame(new FramePoint(liveHead, 0.9f), aspect);
        }
        else if (eventMode) {
            // The event shot distance is at least 3, even when zoomed in closer.
            EventCameraSettings settings = new EventCameraSettings(
                plugin.EventPositionResponseSeconds.Value,
                plugin.EventRotationResponseSeconds.Value,
                plugin.EventRotationMaxSpeedDegrees.Value,
                Mathf.Max(3f, zoom),
                plugin.EventMaxDistance.Value,
                plugin.EventLookMaxFrameAngle.Value,
                plugin.EventMaxFieldOfView.Value,
                plugin.EventScreenMargin.Value,
                plugin.EventPitchDegrees.Value,
                plugin.CameraVerticalOffset.Value,
                plugin.EventElevationDegrees.Value,
                plugin.EventLensResponseSeconds.Value,
                plugin.EventLensWidenDegrees.Value);
            float climbingElevation = climbing ? plugin.EventClimbingElevationDegrees.Value : 0f;

            float preferredYaw = Rig.ShotTargetYaw;
            // Without open-side planning the rig keeps its current target yaw; the planner probes
            // from the head at the shot distance and returns a yaw to prefer.
            if (plugin.EventFindOpenSide.Value) {
                preferredYaw = Planner.Plan(preferredYaw, settings.Elevation + climbingElevation,
                    SpectatorTelemetry.GetLiveHeadPosition(watchedCharacter, liveHead), settings.Distance, radius,
                    unscaledNow);
            }
            Rig.SetShotPreference(preferredYaw, climbingElevation);

            // EventFramer.Update fills the shared Points list that MoveEvent, Visibility and
            // AimEvent read below, so it must run before them.
            EventFramer.Update(Rig.Position, watchedCharacter, Rig.ShotDirection(settings.Elevation), aspect,
                Mathf.Max(baseFov, settings.MaxFov));
            Rig.MoveEvent(EventFramer.Points, settings, baseFov, aspect, unscaledDelta);
            // Passing EventAvoidOcclusion as force runs obstacle resolution in this mode even when
            // general avoidance is off.
            ApplyObstacles(watchedCharacter, previous, plugin, unscaledDelta, radius,
                plugin.EventAvoidOcclusion.Value);
            if (plugin.EventAvoidOcclusion.Value) {
                Vector3 proposed = Visibility.Resolve(previous, Rig.Position, EventFramer.Points, CanSeeEvent,
                    radius, unscaledNow, unscaledDelta, plugin.EventOcclusionGraceSeconds.Value, Rig.Velocity);
                // While recovering from occlusion, the visibility solver drives position and
                // velocity directly; otherwise its proposal only constrains the rig.
                if (Visibility.Recovering) {
                    Rig.OverridePosition(proposed, Visibility.Velocity);
                }
                else {
                    Rig.ConstrainPosition(proposed);
                }
                // A final sweep from the previous position keeps the visibility move from crossing
                // geometry.
                if (CameraPhysics.Shared.IsClear(previous, radius)) {
                    Rig.ConstrainPosition(CameraObstacles.MoveSafely(CameraPhysics.Shared, previous, Rig.Position,
                        radius));
                }
            }
            else {
                Visibility.Reset();
            }
            bool framed = Rig.AimEvent(EventFramer.Points, settings, baseFov, aspect, unscaledDelta);
            // With occlusion avoidance on, a shot counts as framed only if every event point is
            // also visible from the final position.
            if (plugin.EventAvoidOcclusion.Value) {
                for (int i = 0; framed && i < EventFramer.Points.Count; i++) {
                    framed = EventFramer.IsVisibleFrom(Rig.Position, i);
                }
            }
            // Throttled to one message per five seconds of unscaled time while framing fails and
            // debug scores are on.
            if (!framed && plugin.TargetDebugScores.Value && unscaledNow >= nextFramingWarning) {
                nextFramingWarning = unscaledNow + 5f;
                Plugin.Log.LogInfo(
                    "Event camera is still composing the shot, or the group is limited by geometry/distance/FOV; prioritizing the watched player.");
            }
        }
        else {
            Visibility.Reset();
            if (manual) {
                Rig.AimManual(SpectatorTelemetry.GetLiveLookDirection(local));
            }
            else {
                Vector3 direction = Look.Update(SpectatorTelemetry.GetLiveLookDirection(watchedCharacter),
                    data.avarageVelocity, climbing, plugin.LookDeadZoneDegrees.Value);
                direction = CameraMath.WithPitchOffset(direction, plugin.PlayerPitchDegrees.Value);
                // Cinematic mode swaps in its own response and speed values and also disables
                // instant rotation.
                float response = plugin.SmoothRotationEnabled
                    ? plugin.CinematicRotationResponseSeconds.Value
                    : plugin.RotationResponseSeconds.Value;
                float speed = plugin.SmoothRotationEnabled
                    ? plugin.CinematicMaxSpeedDegrees.Value
                    : plugin.RotationMaxSpeedDegrees.Value;
                Rig.AimPlayer(direction, response, speed,
                    plugin.InstantRotation.Value && !plugin.SmoothRotationEnabled, unscaledDelta);
            }

            Vector3 anchor;
            // Any exception from GetSpectatePosition falls back to the live head position.
            try {
                anchor = watchedCharacter.GetSpectatePosition();
            }
            catch (Exception) {
                anchor = liveHead;
            }

            CameraMath.Basis(Rig.Direction, out Vector3 right, out _);
            // Over-the-shoulder offset: half a unit to the camera's right plus the configured
            // vertical offset.
            Vector3 shoulderOffset = right * 0.5f + Vector3.up * plugin.CameraVerticalOffset.Value;
            Rig.MovePlayer(anchor, shoulderOffset, zoom, plugin.PositionResponseSeconds.Value,
                plugin.InstantPosition.Value && !manual, unscaledDelta);
            ApplyObstacles(watchedCharacter, previous, plugin, unscaledDelta, radius);
            Rig.RestoreLens(baseFov, unscaledDelta);
        }

        WritePose(cameraMovement);
        if (!manual) {
            SyncSpectatorGhostDirection(Rig.Direction);
        }
        // Recorded after the ghost sync writes lookValues, so the next manual check does not
        // mistake this class's own write for mouse input.
        writtenLook = local.data.lookValues;
        hasWrittenLook = true;
    }

    /// <summary>
    /// Calling it while already released only clears the state again.
    /// </summary>
    internal static void ResetRotation() {
        // The FOV is restored only if the camera still shows the value written here; a lens change
        // made by the game in the meantime is left in place.
        if (ownsLens && renderCamera != null && Mathf.Abs(renderCamera.fieldOfView - writtenFov) < 0.01f) {
            renderCamera.fieldOfView = baseFov;
        }

        outputCamera = null;
        renderCamera = null;
        watched = null;
        lastAppliedFrame = -1;
        wasEvent = ownsLens = false;
        hasWrittenLook = manualAnnounced = false;
        manualUntil = -1f;
        ResetShotState();
    }

    internal static void ReleaseInactiveCamera() {
        // Apply runs every frame while active, so a gap of two or more frames means the spectator
        // view stopped and the camera is handed back.
        if (lastAppliedFrame >= 0 && Time.frameCount - lastAppliedFrame > 1) {
            ResetRotation();
        }
    }

    private static void ResetShotState() {
        Obstacles.Reset();
        Visibility.Reset();
        Planner.Reset();
        Look.Reset();
        Fall.Reset();
    }

    /// <summary>
    /// Look drift since the last write starts or extends a window of MouseOverrideSeconds; a
    /// duration of zero or less disables manual control.
    /// </summary>
    private static bool DetectManualControl(Character local, Plugin plugin, float now) {
        float duration = plugin.MouseOverrideSeconds.Value;
        if (duration <= 0f) {
            manualUntil = -1f;
            return false;
        }

        // Squared threshold: a change of (0.03, 0.04) gives exactly 0.0025 and stays automatic;
        // any drift longer than 0.05 counts.
        if (hasWrittenLook && (local.data.lookValues - writtenLook).sqrMagnitude > 0.0025f) {
            // The hint is shown once until the next ResetRotation.
            if (!manualAnnounced) {
                plugin.ShowStatus("Manual camera: automatic view resumes when the mouse is idle", Color.cyan, 2f);
                manualAnnounced = true;
            }

            manualUntil = now + duration;
        }

        return now < manualUntil;
    }

    /// <summary>
    /// Prefers the game's FOV setting, raising values under 60 to 70; with no setting, or if
    /// reading it throws, the camera's current FOV or 60 is used.
    /// </summary>
    private static float NativeFov(UnityEngine.Camera camera) {
        try {
            GameHandler handler = GameHandler.Instance;
            FovSetting setting = handler != null && handler.SettingsHandler != null
                ? handler.SettingsHandler.GetSetting<FovSetting>()
                : null;
            if (setting != null) {
                return setting.Value < 60f ? 70f : setting.Value;
            }
        }
        catch (Exception) {
        }

        return camera != null ? camera.fieldOfView : 60f;
    }

    /// <summary>
    /// A camera FOV more than 0.01 away from the last written value was set by someone else and
    /// becomes the new base lens.
    /// </summary>
    private static void ObserveNativeLens() {
        if (renderCamera == null || !ownsLens) {
            return;
        }

        float current = renderCamera.fieldOfView;
        if (Mathf.Abs(current - writtenFov) > 0.01f) {
            baseFov = current;
        }
    }

    private static void WritePose(MainCameraMovement cameraMovement) {
        cameraMovement.transform.SetPositionAndRotation(Rig.Position,
            Quaternion.LookRotation(Rig.Direction, Vector3.up));
        if (renderCamera == null) {
            return;
        }

        // FOV is clamped to 1–179, and ownsLens turns on only once a value has actually been
        // written to a camera.
        writtenFov = Mathf.Clamp(Rig.FieldOfView, 1f, 179f);
        renderCamera.fieldOfView = writtenFov;
        ownsLens = true;
    }

    private static void ApplyObstacles(Character target, Vector3 previous, Plugin plugin, float deltaTime,
                                       float radius, bool force = false) {
        // Disabling avoidance also resets the resolver so its eased distance does not carry stale
        // state into a later enable.
        if (!plugin.ObstacleAvoidance.Value && !force) {
            Obstacles.Reset();
            return;
        }

        Vector3 live = SpectatorTelemetry.GetLiveHeadPosition(target,
            SpectatorTelemetry.GetLivePosition(target, Vector3.zero));
        Rig.ConstrainPosition(Obstacles.Resolve(live, previous, Rig.Position, radius,
            plugin.ObstacleReturnSeconds.Value, deltaTime));
    }

    /// <summary>
    /// Returns at least the configured radius, raised to the distance from the camera to a
    /// near-plane corner. Example: FOV 60, aspect 16:9, near 0.3 gives tan 30° ≈ 0.577 and 0.3 ×
    /// sqrt(1 + 0.333 × 4.16) ≈ 0.46.
    /// </summary>
    private static float ProbeRadius(Plugin plugin, bool eventMode) {
        if (renderCamera == null) {
            return plugin.ObstacleProbeRadius.Value;
        }

        // Event mode sizes for the widest lens it may widen to; otherwise for the wider of the
        // base and current lens.
        float maximumFov = eventMode ? Mathf.Max(baseFov, plugin.EventMaxFieldOfView.Value)
            : Mathf.Max(baseFov, Rig.FieldOfView);
        float halfTan = Mathf.Tan(maximumFov * 0.5f * Mathf.Deg2Rad);
        float frustumRadius = renderCamera.nearClipPlane *
            Mathf.Sqrt(1f + halfTan * halfTan * (1f + renderCamera.aspect * renderCamera.aspect));
        return Mathf.Max(plugin.ObstacleProbeRadius.Value, frustumRadius);
    }

    /// <summary>
    /// Points the dead local player's look state along the camera so manual control continues from
    /// the current view.
    /// </summary>
    private static void SyncSpectatorGhostDirection(Vector3 forward) {
        Character local = Character.localCharacter;
        if (local == null || local.data == null || !local.data.dead || MainCameraMovement.specCharacter == local) {
            return;
        }

        Vector3 look = CameraMath.Angles(forward);
        // Yaw advances by the shortest signed turn so lookValues.x stays continuous past ±180; y
        // is the negated CameraMath pitch, which is positive when looking down.
        local.data.lookValues = new Vector2(
            local.data.lookValues.x + Mathf.DeltaAngle(local.data.lookValues.x, look.x),
            -look.y);
        Vector3 flat = Vector3.ProjectOnPlane(forward, Vector3.up);
        local.data.lookDirection = forward;
        local.data.lookDirection_Flat = flat.normalized;
        // Right and up are derived from forward to keep the look basis orthogonal.
        local.data.lookDirection_Right = Vector3.Cross(Vector3.up, forward).normalized;
        local.data.lookDirection_Up = Vector3.Cross(forward, local.data.lookDirection_Right).normalized;
    }
}
}
