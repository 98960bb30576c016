/*
 * Runs as a BepInEx plugin that binds the spectator camera's settings, reads hotkeys each frame
 * while the local character is fully passed out and spectating, and shows short status notices on
 * screen. Awake binds every entry with saving paused, migrates and sanitizes values, saves once,
 * and then applies the Harmony patches. Update releases the camera, polls the live reloader,
 * applies pending setting changes, ends the session when spectating stops, and runs at most one
 * hotkey action per frame. A setting change from any thread only raises two interlocked flags,
 * which ApplyPendingSettings consumes on the main thread. The look mode and the cinematic flag
 * live on the singleton Instance and are read through internal properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace AutoCameraSpectator
{
    /// <summary>
    /// Loads only into the game process named in BepInProcess. The GUID also names the Harmony
    /// instance, so UnpatchSelf in OnDestroy removes the patches that PatchAll applied under that
    /// id.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("PEAK.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.talvara.peak.autocameraspectator";
        public const string PluginName = "Auto Camera Spectator";
        public const string PluginVersion = "1.2.0";
        private Harmony harmony;
        /// <summary>
        /// Built on the first draw. The font size and text colour are updated on every draw.
        /// </summary>
        private GUIStyle overlayStyle;
        /// <summary>
        /// An empty message means there is no notice, and OnGUI draws nothing.
        /// </summary>
        private string overlayMessage = string.Empty;
        private Color overlayColor = Color.white;
        /// <summary>
        /// Deadline in unscaled time after which the notice disappears. It is compared against
        /// Time.unscaledTime, so pausing or changing the time scale does not stretch it.
        /// </summary>
        private float overlayUntil;
        /// <summary>
        /// Set to null in OnDestroy. Update and ReloadConfig check for null before using it.
        /// </summary>
        private LiveConfigReloader configReloader;
        /// <summary>
        /// These pending flags are ints because Interlocked.Exchange works on int. A value of 1
        /// means at least one change arrived since the main thread last consumed the flag, so
        /// several changes in one frame collapse into a single apply.
        /// </summary>
        private int settingsChanged;
        private int hotkeysChanged;
        /// <summary>
        /// Spectating state from the previous frame, used to detect the one frame in which
        /// spectating stops.
        /// </summary>
        private bool wasSpectating;

        /// <summary>
        /// Assigned in Awake. Reading Log before that throws, because Instance is still null.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log => Instance.Logger;
        internal ConfigEntry<bool> EnabledByDefault { get; private set; }
        internal ConfigEntry<float> PlayerPitchDegrees { get; private set; }
        internal ConfigEntry<float> EventPitchDegrees { get; private set; }
        internal ConfigEntry<float> CameraVerticalOffset { get; private set; }
        internal ConfigEntry<float> RotationResponseSeconds { get; private set; }
        internal ConfigEntry<bool> InstantRotation { get; private set; }
        internal ConfigEntry<bool> InstantPosition { get; private set; }
        internal ConfigEntry<float> RotationMaxSpeedDegrees { get; private set; }
        internal ConfigEntry<float> CinematicRotationResponseSeconds { get; private set; }
        internal ConfigEntry<float> CinematicMaxSpeedDegrees { get; private set; }
        internal ConfigEntry<float> PositionResponseSeconds { get; private set; }
        internal ConfigEntry<float> TargetTransitionDistance { get; private set; }
        internal ConfigEntry<float> LookDeadZoneDegrees { get; private set; }
        internal ConfigEntry<bool> FallShot { get; private set; }
        internal ConfigEntry<bool> ObstacleAvoidance { get; private set; }
        internal ConfigEntry<float> ObstacleProbeRadius { get; private set; }
        internal ConfigEntry<float> ObstacleReturnSeconds { get; private set; }
        internal ConfigEntry<float> TelemetryRefreshInterval { get; private set; }
        internal ConfigEntry<float> VoiceLoudnessThreshold { get; private set; }
        internal ConfigEntry<float> ThreatAwarenessRange { get; private set; }
        internal ConfigEntry<bool> LineOfSightChecks { get; private set; }
        internal ConfigEntry<bool> TargetSelectionEnabled { get; private set; }
        internal ConfigEntry<float> TargetSwitchMinInterval { get; private set; }
        internal ConfigEntry<float> TargetEmergencySwitchInterval { get; private set; }
        internal ConfigEntry<float> TargetSwitchScoreLead { get; private set; }
        internal ConfigEntry<float> TargetStickinessBonus { get; private set; }
        internal ConfigEntry<float> TargetMaxWatchSeconds { get; private set; }
        internal ConfigEntry<float> NearbyPlayerRange { get; private set; }
        internal ConfigEntry<bool> TargetDebugScores { get; private set; }
        internal ConfigEntry<bool> TargetShowSwitchReason { get; private set; }
        internal ConfigEntry<bool> EventLookEnabled { get; private set; }
        internal ConfigEntry<float> EventLookFocusRange { get; private set; }
        internal ConfigEntry<float> EventLookMaxFrameAngle { get; private set; }
        internal ConfigEntry<float> EventLookSwitchScoreLead { get; private set; }
        internal ConfigEntry<float> EventLookMinHoldSeconds { get; private set; }
        internal ConfigEntry<float> EventRotationResponseSeconds { get; private set; }
        internal ConfigEntry<float> EventPositionResponseSeconds { get; private set; }
        internal ConfigEntry<float> EventRotationMaxSpeedDegrees { get; private set; }
        internal ConfigEntry<float> EventMaxDistance { get; private set; }
        internal ConfigEntry<float> EventMaxFieldOfView { get; private set; }
        internal ConfigEntry<float> EventScreenMargin { get; private set; }
        internal ConfigEntry<float> EventElevationDegrees { get; private set; }
        internal ConfigEntry<float> EventLensResponseSeconds { get; private set; }
        internal ConfigEntry<float> EventTransitionSeconds { get; private set; }
        internal ConfigEntry<float> EventOcclusionGraceSeconds { get; private set; }
        internal ConfigEntry<int> EventMaxSubjects { get; private set; }
        internal ConfigEntry<float> EventMinSubjectScore { get; private set; }
        internal ConfigEntry<float> EventSecondaryScoreRatio { get; private set; }
        internal ConfigEntry<bool> EventAvoidOcclusion { get; private set; }
        internal ConfigEntry<float> EventLensWidenDegrees { get; private set; }
        internal ConfigEntry<bool> EventFindOpenSide { get; private set; }
        internal ConfigEntry<float> EventClimbingElevationDegrees { get; private set; }
        internal ConfigEntry<float> MouseOverrideSeconds { get; private set; }
        internal ConfigEntry<KeyboardShortcut> PlayerLookToggleKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> TargetSelectionToggleKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> EventLookToggleKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> SmoothRotationToggleKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> ConfigReloadKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> PitchDownKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> PitchUpKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> RaiseCameraKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> LowerCameraKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> PitchDownAlternateKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> PitchUpAlternateKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> RaiseCameraAlternateKey { get; private set; }
        internal ConfigEntry<KeyboardShortcut> LowerCameraAlternateKey { get; private set; }
        internal ConfigEntry<float> PitchStepDegrees { get; private set; }
        internal ConfigEntry<float> HeightStepUnits { get; private set; }
        /// <summary>
        /// Changed only through SetLookMode, which never keeps EventFraming while EventLook.Enabled
        /// is false.
        /// </summary>
        internal SpectatorLookMode LookMode { get; private set; }
        /// <summary>
        /// Not stored in config. Awake sets it to false, so the cinematic profile starts off on
        /// every load.
        /// </summary>
        internal bool SmoothRotationEnabled { get; private set; }

        private void Awake()
        {
            // Set before anything else so that static accessors such as Log resolve to this
            // instance.
            Instance = this;
            // Saving is paused during setup so that the many Bind calls, the migration and the
            // sanitizing do not each rewrite the file. The caller's setting is restored
            // afterwards, and one Save writes the result.
            bool saveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            // The raw file text is captured before any entry is bound, so the migration works from
            // the file as it was on disk before this method changed anything. If there is no file,
            // the text is an empty string.
            string obsoleteConfigText = File.Exists(Config.ConfigFilePath) ? File.ReadAllText(Config.ConfigFilePath) : string.Empty;
            BindConfig();
            // Apply returns true only when it changed something, and only then is the notice
            // logged.
            if (CameraConfigMigration.Apply(Config, obsoleteConfigText))
                base.Logger.LogInfo("Camera settings migrated to response times in seconds. Original settings are preserved in the .pre-1.1.0.bak file.");
            // Sanitizing runs after the migration, so migrated values are checked as well.
            SanitizeNumbers();
            ValidateHotkeys();
            Config.SaveOnConfigSet = saveOnConfigSet;
            Config.Save();
            // The reloader and the SettingChanged handler are attached only after the startup
            // save. As a result, the edits made during startup leave no pending flags for the
            // first Update.
            configReloader = new LiveConfigReloader(Config);
            Config.SettingChanged += OnSettingChanged;
            LookMode = EnabledByDefault.Value ? SpectatorLookMode.PlayerLook : SpectatorLookMode.Off;
            SmoothRotationEnabled = false;
            harmony = new Harmony(PluginGuid);
            // Patching comes last, once the config, the mode and Instance are all ready.
            harmony.PatchAll();
            base.Logger.LogInfo(PluginName + " v" + PluginVersion + " loaded. Camera mode: " + GetModeLabel(LookMode) + ".");
        }

        private void OnDestroy()
        {
            // The null-conditional covers the case where Awake stopped before the Harmony instance
            // was created.
            harmony?.UnpatchSelf();
            Config.SettingChanged -= OnSettingChanged;
            configReloader = null;
            // Resets the same static helpers that Update resets when spectating ends. In addition,
            // it disposes the shared physics object and calls AutoTargetSelector.Reset instead of
            // EndSession.
            CameraDirector.ResetRotation();
            CameraPhysics.Shared.Dispose();
            SpectatorTelemetry.Clear();
            AutoTargetSelector.Reset();
            EventFramer.Reset();
        }

        /// <summary>
        /// Each float entry carries an AcceptableValueRange, so BepInEx clamps values read from
        /// disk or assigned later into that range. The pitch range of -45 to 45 and the height
        /// range of -3 to 3 match the clamps in AdjustPitch and Update. Two sections share the key
        /// RotationResponseSeconds, but an entry is identified by section plus key, so they do not
        /// clash.
        /// </summary>
        private void BindConfig()
        {
            EnabledByDefault = Config.Bind("General", "EnabledByDefault", true, "Start with automatic player-look camera enabled.");
            PlayerPitchDegrees = BindFloat("General", "PlayerPitchDegrees", 15f, -45f, 45f, "Positive values tilt the player-look camera downward.");
            EventPitchDegrees = BindFloat("General", "EventPitchDegrees", 0f, -45f, 45f, "Positive values tilt event framing downward.");
            CameraVerticalOffset = BindFloat("General", "CameraVerticalOffset", 0.5f, -3f, 3f, "World-space vertical camera offset in PEAK units.");
            RotationResponseSeconds = BindFloat("General", "RotationResponseSeconds", 0.3f, 0.05f, 3f, "Approximate seconds to remove 90% of a stationary rotation error, before the speed limit. Larger values ease more slowly.");
            PositionResponseSeconds = BindFloat("General", "PositionResponseSeconds", 0.4f, 0.05f, 3f, "Approximate seconds to remove 90% of a stationary position error. Larger values follow more slowly.");
            TargetTransitionDistance = BindFloat("General", "TargetTransitionDistance", 12f, 0f, 100f, "Blend manual and automatic switches between players within this distance in PEAK units. Farther switches cut; 0 disables blending.");
            LookDeadZoneDegrees = BindFloat("General", "LookDeadZoneDegrees", 10f, 0f, 45f, "Player-look ignores glances within this angle and follows only the excess of a larger turn, so the shot does not twitch with every mouse flick. 0 follows every movement.");
            RotationMaxSpeedDegrees = BindFloat("General", "RotationMaxSpeedDegrees", 120f, 0f, 720f, "Normal rotation speed limit in degrees per second; 0 removes the limit. Lowering it while moving brakes smoothly.");
            InstantRotation = Config.Bind("General", "InstantRotation", false, "Follow rotation instantly in normal player-look mode. Cinematic and event modes always ease.");
            InstantPosition = Config.Bind("General", "InstantPosition", false, "Follow position instantly in player-look mode. Event mode always eases.");
            CinematicRotationResponseSeconds = BindFloat("Cinematic", "RotationResponseSeconds", 0.9f, 0.05f, 3f, "Rotation response time for S mode. Larger values give slower, more cinematic acceleration and braking.");
            CinematicMaxSpeedDegrees = BindFloat("Cinematic", "MaxSpeedDegrees", 90f, 0f, 720f, "Cinematic rotation speed limit in degrees per second; 0 removes the limit.");
            FallShot = Config.Bind("Cinematic", "FallShot", true, "When the watched player falls, hold the camera in place and follow the fall with rotation only, then show the landing. Applies to player-look and event modes.");
            ObstacleAvoidance = Config.Bind("Obstacles", "Enabled", false, "Avoid solid colliders in player-look modes. F also enables probes through its separate EventLook.AvoidOcclusion setting.");
            ObstacleProbeRadius = BindFloat("Obstacles", "ProbeRadius", 0.25f, 0.05f, 1f, "Minimum camera collision sphere radius in PEAK units. The near clipping plane may require a larger probe.");
            ObstacleReturnSeconds = BindFloat("Obstacles", "ReturnSeconds", 0.7f, 0.05f, 3f, "Ease back to the composed distance after an obstacle clears.");
            TelemetryRefreshInterval = BindFloat("Telemetry", "RefreshInterval", 0.2f, 0.05f, 10f, "Seconds between scene evaluations.");
            VoiceLoudnessThreshold = BindFloat("Telemetry", "VoiceLoudnessThreshold", 0.01f, 0f, 1f, "Minimum recent squared voice level counted as speech. Uses audio delivered to this client; muted or unavailable distant audio cannot be detected.");
            ThreatAwarenessRange = BindFloat("Telemetry", "ThreatAwarenessRange", 45f, 1f, 1000f, "Maximum awareness range for hostiles and tracked world hazards; each hazard also has its own effective range.");
            LineOfSightChecks = Config.Bind("Telemetry", "LineOfSightChecks", true, "Attenuate hidden threats and social context; check event candidates against terrain. F output protection has its own AvoidOcclusion switch.");
            TargetSelectionEnabled = Config.Bind("TargetSelection", "Enabled", true, "Allow automatic spectator target selection.");
            TargetSwitchMinInterval = BindFloat("TargetSelection", "SwitchMinInterval", 2.5f, 0f, 300f, "Minimum seconds between ordinary automatic target switches. New urgent events use EmergencySwitchInterval.");
            TargetEmergencySwitchInterval = BindFloat("TargetSelection", "EmergencySwitchInterval", 0.65f, 0.2f, 5f, "Shorter switch interval for a new collapse, serious damage, fall or immediate danger. Similar ongoing emergencies do not bypass normal hysteresis.");
            TargetSwitchScoreLead = BindFloat("TargetSelection", "SwitchScoreLead", 15f, 0f, 1000f, "Required score lead before switching target.");
            TargetStickinessBonus = BindFloat("TargetSelection", "StickinessBonus", 20f, 0f, 1000f, "Score bonus for the current target.");
            TargetMaxWatchSeconds = BindFloat("TargetSelection", "MaxWatchSeconds", 12f, 1f, 3600f, "Seconds before current-target stickiness fades.");
            NearbyPlayerRange = BindFloat("TargetSelection", "NearbyPlayerRange", 18f, 1f, 1000f, "Range used for social and rescue scene scoring.");
            TargetDebugScores = Config.Bind("TargetSelection", "DebugScores", false, "Log score breakdowns when the target changes.");
            TargetShowSwitchReason = Config.Bind("TargetSelection", "ShowSwitchReason", true, "Show the player's name and the reason, such as falling or talking, after an automatic switch.");
            EventLookEnabled = Config.Bind("EventLook", "Enabled", true, "Allow automatic multi-subject event framing.");
            EventLookFocusRange = BindFloat("EventLook", "FocusRange", 60f, 1f, 1000f, "Maximum distance for event-framing subjects.");
            EventLookMaxFrameAngle = BindFloat("EventLook", "MaxFrameAngle", 50f, 20f, 80f, "Preferred angular span used to center the group when turning. This preference does not force extra camera distance.");
            EventLookSwitchScoreLead = BindFloat("EventLook", "SwitchScoreLead", 15f, 0f, 1000f, "Required score lead before changing the framed event.");
            EventLookMinHoldSeconds = BindFloat("EventLook", "MinHoldSeconds", 1.2f, 0f, 60f, "Minimum time to hold a framed event.");
            EventRotationResponseSeconds = BindFloat("EventLook", "RotationResponseSeconds", 0.8f, 0.05f, 3f, "Cinematic event rotation response, including event acquisition and loss. Larger values turn more slowly.");
            EventPositionResponseSeconds = BindFloat("EventLook", "PositionResponseSeconds", 0.9f, 0.05f, 3f, "Cinematic event position response, independent of normal player-look settings.");
            EventRotationMaxSpeedDegrees = BindFloat("EventLook", "MaxSpeedDegrees", 90f, 0f, 720f, "Event rotation speed limit, including transitions. 0 removes the limit.");
            EventMaxDistance = BindFloat("EventLook", "MaxDistance", 40f, 3f, 120f, "Maximum camera distance for composing an event group, in PEAK units.");
            EventMaxFieldOfView = BindFloat("EventLook", "MaxFieldOfView", 95f, 40f, 120f, "Maximum temporary vertical FOV used to keep events visible during transitions. Never narrows the game's own FOV.");
            EventScreenMargin = BindFloat("EventLook", "ScreenMargin", 0.12f, 0.03f, 0.3f, "Fraction of image width/height reserved at EACH edge for comfortable framing: 0.12 means 12 percent.");
            EventElevationDegrees = BindFloat("EventLook", "ElevationDegrees", 15f, -30f, 60f, "Preferred elevation of the event camera above the subject group. Does not follow the player's head turns.");
            EventLensResponseSeconds = BindFloat("EventLook", "LensResponseSeconds", 0.8f, 0.05f, 3f, "Lens response time for both opening and closing. Turning lag does not widen the lens.");
            EventTransitionSeconds = BindFloat("EventLook", "TransitionSeconds", 1.5f, 0.1f, 5f, "Keep outgoing subjects during an event transition when both groups can share a shot.");
            EventOcclusionGraceSeconds = BindFloat("EventLook", "OcclusionGraceSeconds", 1f, 0f, 5f, "Keep a briefly hidden event and wait before searching for a new camera placement. After this delay, recompose smoothly.");
            // This is an int entry, so SanitizeNumbers, which checks only floats, never touches
            // it. Its range still limits a group to between 2 and 8 subjects.
            EventMaxSubjects = Config.Bind("EventLook", "MaxSubjects", 4, new ConfigDescription("Maximum subjects in an event group, including the watched player.", new AcceptableValueRange<int>(2, 8)));
            EventMinSubjectScore = BindFloat("EventLook", "MinSubjectScore", 24f, 0f, 150f, "Minimum event interest to add a subject. Idle neighbors and unused held items do not fill the shot by default.");
            EventSecondaryScoreRatio = BindFloat("EventLook", "SecondaryScoreRatio", 0.45f, 0f, 1f, "Secondary participants must reach this fraction of the primary event's score and be nearby.");
            EventLensWidenDegrees = BindFloat("EventLook", "LensWidenDegrees", 15f, 0f, 60f, "Lens widening accepted before the camera moves back to fit a group. Beyond this the camera dollies out; MaxFieldOfView is used only when MaxDistance is exhausted.");
            EventFindOpenSide = Config.Bind("EventLook", "FindOpenSide", true, "When a cliff or overhang blocks the camera's side of the player, circle smoothly to an open side. Head turns never move the camera.");
            EventClimbingElevationDegrees = BindFloat("EventLook", "ClimbingElevationDegrees", 15f, 0f, 40f, "Extra camera elevation while the watched player climbs, looking down the wall to show the drop.");
            EventAvoidOcclusion = Config.Bind("EventLook", "AvoidOcclusion", true, "Protect F shots using solid colliders, body visibility samples and a small local search for a clear angle. Independent of Obstacles.Enabled; impossible views still prioritize the watched player.");
            // Update checks these toggles in the order A, F, S, R, so when one key is bound to two
            // of them, the earlier check wins.
            PlayerLookToggleKey = Config.Bind("Controls", "PlayerLookToggleKey", new KeyboardShortcut(KeyCode.R), "Toggle player-look camera.");
            TargetSelectionToggleKey = Config.Bind("Controls", "TargetSelectionToggleKey", new KeyboardShortcut(KeyCode.A), "Toggle automatic player selection.");
            EventLookToggleKey = Config.Bind("Controls", "EventLookToggleKey", new KeyboardShortcut(KeyCode.F), "Toggle event framing.");
            SmoothRotationToggleKey = Config.Bind("Controls", "SmoothRotationToggleKey", new KeyboardShortcut(KeyCode.S), "Toggle the cinematic player-look profile. F always uses its own cinematic profile.");
            ConfigReloadKey = Config.Bind("Controls", "ConfigReloadKey", new KeyboardShortcut(KeyCode.L), "Reload this mod's config file.");
            PitchDownKey = BindKey("PitchDownKey", KeyCode.Equals, "Tilt camera down");
            PitchUpKey = BindKey("PitchUpKey", KeyCode.Minus, "Tilt camera up");
            RaiseCameraKey = BindKey("RaiseCameraKey", KeyCode.Alpha9, "Raise camera");
            LowerCameraKey = BindKey("LowerCameraKey", KeyCode.Alpha6, "Lower camera");
            PitchDownAlternateKey = BindKey("PitchDownAlternateKey", KeyCode.KeypadPlus, "Alternative tilt down");
            PitchUpAlternateKey = BindKey("PitchUpAlternateKey", KeyCode.KeypadMinus, "Alternative tilt up");
            RaiseCameraAlternateKey = BindKey("RaiseCameraAlternateKey", KeyCode.Keypad9, "Alternative raise camera");
            LowerCameraAlternateKey = BindKey("LowerCameraAlternateKey", KeyCode.Keypad6, "Alternative lower camera");
            PitchStepDegrees = BindFloat("Controls", "PitchStepDegrees", 2.5f, 0.1f, 15f, "Tilt change per key press, in degrees.");
            HeightStepUnits = BindFloat("Controls", "HeightStepUnits", 0.25f, 0.05f, 1f, "Height change per key press, in PEAK units.");
            MouseOverrideSeconds = BindFloat("Controls", "MouseOverrideSeconds", 3f, 0f, 30f, "Moving the mouse takes manual control of the automatic camera; it resumes after this many idle seconds. 0 ignores the mouse.");
        }

        private void Update()
        {
            // Runs on every frame, even when not spectating, before any early return.
            CameraDirector.ReleaseInactiveCamera();
            if (configReloader != null)
            {
                // Tick gets unscaled time so that polling keeps its pace while the game is paused
                // or slowed. It reports an update through the return value and a problem through
                // reloadStatus, and both can happen in the same call.
                if (configReloader.Tick(Time.unscaledTime, out string reloadStatus))
                {
                    ShowStatus("Auto camera config: UPDATED", Color.green);
                    base.Logger.LogInfo("Configuration updated from disk.");
                }
                if (reloadStatus != null)
                {
                    base.Logger.LogWarning("Live config reload: " + reloadStatus);
                }
            }
            // Pending changes are applied before the spectating check and before the hotkeys. A
            // key handled this frame therefore sees sanitized values and a valid mode.
            ApplyPendingSettings();
            bool active = SpectatorControlsAllowed();
            // Runs once, on the first frame after spectating stops, before wasSpectating is
            // overwritten. It resets rotation, telemetry, the target session and event framing.
            if (!active && wasSpectating)
            {
                CameraDirector.ResetRotation();
                SpectatorTelemetry.Clear();
                AutoTargetSelector.EndSession();
                EventFramer.Reset();
            }
            wasSpectating = active;
            // Keys are ignored while a window, the wheel or the pause menu holds input, so keys
            // pressed there do not drive the camera.
            if (!active || !NoGameUiCapturingInput())
            {
                return;
            }
            // The else-if chain runs at most one action per frame, in this order. A later binding
            // that shares a key with an earlier one never fires, which is the case ValidateHotkeys
            // warns about.
            if (TargetSelectionToggleKey.Value.IsDown())
            {
                AutoTargetSelector.ToggleByUser();
            }
            else if (EventLookToggleKey.Value.IsDown())
            {
                ToggleEventLook();
            }
            else if (SmoothRotationToggleKey.Value.IsDown())
            {
                ToggleSmoothRotation();
            }
            else if (PlayerLookToggleKey.Value.IsDown())
            {
                // R switches between PlayerLook and Off. From EventFraming it switches to
                // PlayerLook, because that mode is not PlayerLook.
                SetLookMode(LookMode == SpectatorLookMode.PlayerLook ? SpectatorLookMode.Off : SpectatorLookMode.PlayerLook);
            }
            else if (TryGetPitchAdjustment(out float pitchDelta))
            {
                AdjustPitch(pitchDelta);
            }
            else if (TryGetHeightAdjustment(out float heightDelta))
            {
                // Assigning Value raises SettingChanged, so the new value is saved when saving on
                // set is enabled, and a pending apply follows. Example: 2.9 plus a 0.25 step gives
                // 3.15, which is clamped to 3.
                CameraVerticalOffset.Value = Mathf.Clamp(CameraVerticalOffset.Value + heightDelta, -3f, 3f);
                ShowStatus("Camera height: " + FormatMeters(CameraVerticalOffset.Value), Color.cyan);
            }
            else if (ConfigReloadKey.Value.IsDown())
            {
                ReloadConfig();
            }
        }

        private void OnGUI()
        {
            // Nothing is drawn outside spectating, after the deadline, or with an empty message.
            // The deadline keeps running meanwhile, so a notice that expires while hidden is never
            // shown.
            if (!SpectatorControlsAllowed() || Time.unscaledTime >= overlayUntil || string.IsNullOrEmpty(overlayMessage))
            {
                return;
            }
            // The style is created here, inside OnGUI, because Unity allows GUI.skin to be used
            // only during GUI calls.
            if (overlayStyle == null)
                overlayStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                };
            // The font scales with screen height at 2.4 percent, clamped to 16 through 26. A
            // 1080-pixel screen gives 25.92, rounded to 26; a 720-pixel screen gives 17.
            overlayStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height * 0.024f), 16, 26);
            float remaining = overlayUntil - Time.unscaledTime;
            // This fades the notice out over its last 0.3 seconds. For example, with 0.15 seconds
            // left, alpha is 0.5.
            float alpha = Mathf.Clamp01(Mathf.Min(1f, remaining / 0.3f));
            // The panel is at most 620 pixels wide, keeps 20 pixels free on each side, is centred
            // horizontally and sits 14 percent down from the top. A 1280-wide screen gets 620
            // pixels and a 600-wide screen gets 560.
            float width = Mathf.Min(Screen.width - 40f, 620f);
            Rect panelRect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.14f, width, 52f);
            Color previousColor = GUI.color;
            // The background is black at up to 58 percent opacity, scaled by the same fade as the
            // text.
            GUI.color = new Color(0f, 0f, 0f, 0.58f * alpha);
            GUI.DrawTexture(panelRect, Texture2D.whiteTexture);
            overlayStyle.normal.textColor = new Color(overlayColor.r, overlayColor.g, overlayColor.b, alpha);
            // GUI.color is reset to white so that the label's colour comes from the style alone.
            // The caller's colour is restored afterwards.
            GUI.color = Color.white;
            GUI.Label(panelRect, overlayMessage, overlayStyle);
            GUI.color = previousColor;
        }

        /// <summary>
        /// True only while the local character exists and has data, is fully passed out, and the
        /// main camera movement instance exists and reports spectating. The checks are ordered so
        /// that a null object stops evaluation before its members are read. The method is static,
        /// so other classes can ask the same question.
        /// </summary>
        internal static bool SpectatorControlsAllowed()
        {
            Character local = Character.localCharacter;
            return local != null && local.data != null && local.data.fullyPassedOut && MainCameraMovement.Instance != null && MainCameraMovement.IsSpectating;
        }

        /// <summary>
        /// A newer notice replaces the current one at once. The duration is at least 0.1 seconds,
        /// so a zero or negative value still shows a brief flash.
        /// </summary>
        internal void ShowStatus(string message, Color color, float seconds = 1.4f)
        {
            overlayMessage = message;
            overlayColor = color;
            overlayUntil = Time.unscaledTime + Mathf.Max(0.1f, seconds);
        }

        /// <summary>
        /// A request for EventFraming while it is disabled in config becomes Off. Asking for the
        /// current mode returns early, with no reset, notice or log. On a real change, event
        /// framing is reset and a telemetry refresh is requested every time, while rotation is
        /// reset only when switching to Off. Passing showMessage as false hides the notice but
        /// keeps the log line.
        /// </summary>
        internal void SetLookMode(SpectatorLookMode mode, bool showMessage = true)
        {
            if (mode == SpectatorLookMode.EventFraming && !EventLookEnabled.Value)
            {
                mode = SpectatorLookMode.Off;
            }
            if (LookMode == mode)
            {
                return;
            }
            LookMode = mode;
            if (mode == SpectatorLookMode.Off)
            {
                CameraDirector.ResetRotation();
            }
            EventFramer.Reset();
            SpectatorTelemetry.RequestRefresh();
            if (showMessage)
            {
                ShowStatus("Auto camera: " + GetModeLabel(mode), mode == SpectatorLookMode.Off ? Color.yellow : Color.green);
            }
            base.Logger.LogInfo("Automatic spectator camera mode: " + GetModeLabel(mode) + ".");
        }

        /// <summary>
        /// A null GUIManager counts as no UI, so hotkeys still work without it.
        /// </summary>
        private static bool NoGameUiCapturingInput()
        {
            GUIManager gui = GUIManager.instance;
            return gui == null || (!gui.windowBlockingInput && !gui.wheelActive && !GUIManager.InPauseMenu);
        }

        /// <summary>
        /// F switches between EventFraming and Off. Leaving event framing this way turns the camera
        /// off rather than returning to player-look.
        /// </summary>
        private void ToggleEventLook()
        {
            if (!EventLookEnabled.Value)
            {
                ShowStatus("Event framing disabled in config", Color.yellow);
                return;
            }
            SetLookMode(LookMode == SpectatorLookMode.EventFraming ? SpectatorLookMode.Off : SpectatorLookMode.EventFraming);
        }

        /// <summary>
        /// Flips the cinematic flag whatever the current mode, even Off. In event framing, the
        /// notice says the event camera stays cinematic and shows the flag's new state in
        /// parentheses.
        /// </summary>
        private void ToggleSmoothRotation()
        {
            SmoothRotationEnabled = !SmoothRotationEnabled;
            string state = SmoothRotationEnabled ? "ON" : "OFF";
            string message = LookMode == SpectatorLookMode.EventFraming
                ? "Event camera: CINEMATIC (player-look S: " + state + ")"
                : "Cinematic camera: " + state;
            ShowStatus(message, SmoothRotationEnabled ? Color.green : Color.yellow);
            base.Logger.LogInfo("Cinematic player-look mode: " + state + ".");
        }

        /// <summary>
        /// Each automatic mode has its own pitch entry, but Off has none, so in Off the key only
        /// shows a hint. Example: a player-look pitch of 15 plus a 2.5 step becomes 17.5, shown as
        /// +17.5 degrees, while 44 plus 2.5 clamps to 45. The format adds a plus sign to positive
        /// values and prints zero as a bare 0.
        /// </summary>
        private void AdjustPitch(float delta)
        {
            ConfigEntry<float> target = LookMode == SpectatorLookMode.PlayerLook
                ? PlayerPitchDegrees
                : LookMode == SpectatorLookMode.EventFraming
                    ? EventPitchDegrees
                    : null;
            if (target == null)
            {
                ShowStatus("Enable an automatic camera mode first", Color.yellow);
                return;
            }
            target.Value = Mathf.Clamp(target.Value + delta, -45f, 45f);
            ShowStatus(string.Format("Camera pitch: {0:+0.##;-0.##;0} degrees", target.Value), Color.cyan);
        }

        /// <summary>
        /// Applies pending changes at once instead of waiting for the next Update, so reloaded
        /// values take effect in the same frame. Any exception from the reload or the apply is
        /// caught, shown as a red notice and logged in full.
        /// </summary>
        private void ReloadConfig()
        {
            try
            {
                configReloader?.ReloadNow();
                ApplyPendingSettings();
                ShowStatus("Auto camera config: RELOADED", Color.green);
                base.Logger.LogInfo("Configuration reloaded by user.");
            }
            catch (Exception error)
            {
                ShowStatus("Auto camera config: RELOAD FAILED", Color.red);
                base.Logger.LogWarning(string.Format("Configuration reload failed: {0}", error));
            }
        }

        // Config watch thread: never touch Unity here.
        private void OnSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // The hotkey flag is raised before the general flag, and ApplyPendingSettings clears
            // them in the reverse order. So once the main thread has seen settingsChanged, the
            // matching hotkeysChanged is already visible. Changes made on the main thread, such as
            // those from the pitch and height keys, also arrive here and are handled the same way.
            if (args.ChangedSetting.SettingType == typeof(KeyboardShortcut))
            {
                Interlocked.Exchange(ref hotkeysChanged, 1);
            }
            Interlocked.Exchange(ref settingsChanged, 1);
        }

        // Main thread, once before camera code.
        private void ApplyPendingSettings()
        {
            // Exchange reads and clears the flag in one step. A change that arrives during the
            // apply sets the flag again and is handled on the next frame, so it is not lost.
            if (Interlocked.Exchange(ref settingsChanged, 0) == 0)
            {
                return;
            }
            SanitizeNumbers();
            // If event framing is switched off in config while it is active, the camera falls back
            // quietly to player-look. This differs from SetLookMode's own fallback to Off.
            if (!EventLookEnabled.Value && LookMode == SpectatorLookMode.EventFraming)
            {
                SetLookMode(SpectatorLookMode.PlayerLook, showMessage: false);
            }
            SpectatorTelemetry.RequestRefresh();
            // Duplicate hotkeys are checked only when a shortcut entry has changed.
            if (Interlocked.Exchange(ref hotkeysChanged, 0) != 0)
            {
                ValidateHotkeys();
            }
        }

        // Replace every NaN or infinite value with its default, without saving each change.
        private void SanitizeNumbers()
        {
            bool saveOnConfigSet = Config.SaveOnConfigSet;
            try
            {
                Config.SaveOnConfigSet = false;
                // Resetting an entry raises SettingChanged, which sets settingsChanged once more.
                // The default is finite, so the next apply finds nothing left to reset.
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in Config)
                {
                    if (pair.Value.BoxedValue is float number && (float.IsNaN(number) || float.IsInfinity(number)))
                    {
                        pair.Value.BoxedValue = pair.Value.DefaultValue;
                    }
                }
            }
            finally
            {
                // Restores the caller's saving setting even if an entry throws. Restoring, rather
                // than forcing true, keeps Awake's paused state intact.
                Config.SaveOnConfigSet = saveOnConfigSet;
            }
        }

        /// <summary>
        /// Every float entry goes through this, so each one gets a range that BepInEx enforces.
        /// </summary>
        private ConfigEntry<float> BindFloat(string section, string key, float value, float minimum, float maximum, string description)
        {
            return Config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(minimum, maximum)));
        }

        /// <summary>
        /// All these shortcuts go in the Controls section. A binding of None is skipped by
        /// ValidateHotkeys, and its main key never matches a press.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> BindKey(string key, KeyCode defaultKey, string action)
        {
            return Config.Bind("Controls", key, new KeyboardShortcut(defaultKey), action + ". Supports modifiers; None disables this binding.");
        }

        /// <summary>
        /// Compares shortcuts by their text form with ordinal comparison, so the same main key with
        /// different modifiers counts as a different hotkey. Shortcuts whose main key is None are
        /// skipped. The first entry in enumeration order claims a text, and each later duplicate is
        /// logged with both key names. Nothing is rebound.
        /// </summary>
        private void ValidateHotkeys()
        {
            Dictionary<string, string> assigned = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in Config)
            {
                if (pair.Value.BoxedValue is KeyboardShortcut shortcut && shortcut.MainKey != KeyCode.None)
                {
                    string key = shortcut.ToString();
                    if (assigned.TryGetValue(key, out string otherAction))
                    {
                        base.Logger.LogWarning("Hotkey " + key + " is assigned to both " + otherAction + " and " + pair.Key.Key + ". Only the first matching action runs.");
                    }
                    else
                    {
                        assigned.Add(key, pair.Key.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Down is checked first, so pressing down and up together tilts down. Positive deltas tilt
        /// downward, following the sign of the pitch settings. With the default 2.5 step, = gives
        /// +2.5 and - gives -2.5.
        /// </summary>
        private bool TryGetPitchAdjustment(out float delta)
        {
            delta = 0f;
            if (PitchDownKey.Value.IsDown() || PitchDownAlternateKey.Value.IsDown())
            {
                delta = PitchStepDegrees.Value;
                return true;
            }
            if (PitchUpKey.Value.IsDown() || PitchUpAlternateKey.Value.IsDown())
            {
                delta = -PitchStepDegrees.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Raise is checked first, so it wins when both keys are pressed. With the default step,
        /// each press moves the camera 0.25 units.
        /// </summary>
        private bool TryGetHeightAdjustment(out float delta)
        {
            delta = 0f;
            if (RaiseCameraKey.Value.IsDown() || RaiseCameraAlternateKey.Value.IsDown())
            {
                delta = HeightStepUnits.Value;
                return true;
            }
            if (LowerCameraKey.Value.IsDown() || LowerCameraAlternateKey.Value.IsDown())
            {
                delta = -HeightStepUnits.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any value outside the three known modes is labelled OFF.
        /// </summary>
        private static string GetModeLabel(SpectatorLookMode mode)
        {
            switch (mode)
            {
                case SpectatorLookMode.Off:
                    return "OFF";
                case SpectatorLookMode.PlayerLook:
                    return "PLAYER LOOK";
                case SpectatorLookMode.EventFraming:
                    return "EVENT FRAMING";
                default:
                    return "OFF";
            }
        }

        /// <summary>
        /// Magnitudes under 0.001 print as 0, so rounding noise never shows as "0 up". Otherwise
        /// the magnitude is printed with up to two decimals and a direction: 0.75 gives "0.75 up"
        /// and -1.333 gives "1.33 down".
        /// </summary>
        private static string FormatMeters(float meters)
        {
            if (Mathf.Abs(meters) < 0.001f)
            {
                return "0";
            }
            return string.Format("{0:0.##} {1}", Mathf.Abs(meters), meters > 0f ? "up" : "down");
        }
    }
}
