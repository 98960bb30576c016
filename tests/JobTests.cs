/*
 * End-to-end xUnit tests that drive the plug-in through a Host test double, which loads and
 * unloads the plug-in, adds characters, advances time and presses keys. Each test then checks the
 * camera's position and facing, the overlay text, the log, the written config file or the static
 * selection and telemetry state. Many tests call Load or Start, then Run for a few seconds so the
 * camera can settle, and only then assert. A test that sets the local player's fullyPassedOut to
 * false ends spectating inside the host.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AutoCameraSpectator.Tests;

/// <summary>One short test for each job, driven the way the host drives the plug-in.</summary>
public class JobTests
{
    /// <summary>
    /// Load must do four things: write one line for every setting, warn when two actions share a
    /// hotkey, log the active mode and patch Spectate. Unload must undo the patch and the selection
    /// state.
    /// </summary>
    [Fact]
    public void LoadBindsAndWritesEverySettingWarnsOfDuplicateHotkeysAndPatchesUntilUnloaded()
    {
        using Host host = new Host("[Controls]\nEventLookToggleKey = A\n");
        host.Load();
        MethodInfo spectate = AccessTools.Method(typeof(MainCameraMovement), "Spectate");
        // The settings are counted by reflection over the non-public ConfigEntry<> properties, so
        // this test keeps matching the plug-in when settings are added or removed.
        int settings = typeof(Plugin).GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)
            .Count(property => property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(ConfigEntry<>));

        // Section headers and comments hold no " = ", so the count covers setting lines only and
        // must equal the number of bound entries.
        Assert.Equal(settings, host.ConfigText.Split('\n').Count(line => line.Contains(" = ")));
        Assert.Contains("Hotkey A is assigned to both TargetSelectionToggleKey and EventLookToggleKey.", host.Log);
        Assert.Contains("[Info   :Auto Camera Spectator] Auto Camera Spectator v1.2.0 loaded. Camera mode: PLAYER LOOK.", host.Log);
        // The patch on MainCameraMovement.Spectate is registered under the plug-in's GUID as its
        // Harmony owner.
        Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(spectate).Owners);

        // The host gets a character to watch, and a short run happens before the hotkey is
        // pressed.
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        host.Run(0.1f);
        // With both actions bound to A, the press turns automatic selection on.
        host.Press(KeyCode.A);
        Assert.True(AutoTargetSelector.Active);
        host.Unload();

        // Harmony.GetPatchInfo returns null once a method has no patches left, so null is treated
        // as an empty owner list.
        Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetPatchInfo(spectate)?.Owners ?? Enumerable.Empty<string>());
        Assert.False(AutoTargetSelector.Active);
    }

    [Fact]
    public void LegacySettingsAreConvertedBackedUpOnceAndDropped()
    {
        const string legacy = "[General]\nPositionSmoothing = 5\nRotationSpringSeconds = 0.1\nSmoothRotationSpringSeconds = 0.2\nSmoothRotationMaxSpeedDegrees = 60\n";
        using Host host = new Host(legacy);
        Plugin plugin = host.Load();

        // The expected values equal ln 10 divided by the old smoothing rate (2.3026 / 5 ≈ 0.4605)
        // and ln 10 times the old spring seconds (0.1 × 2.3026 ≈ 0.2303 and 0.2 × 2.3026 ≈
        // 0.4605). The maximum speed of 60 carries over unchanged.
        Assert.Equal(0.4605f, plugin.PositionResponseSeconds.Value, 3);
        Assert.Equal(0.2303f, plugin.RotationResponseSeconds.Value, 3);
        Assert.Equal(0.4605f, plugin.CinematicRotationResponseSeconds.Value, 3);
        Assert.Equal(60f, plugin.CinematicMaxSpeedDegrees.Value);
        // The backup holds the file exactly as it was before migration.
        Assert.Equal(legacy, File.ReadAllText(host.ConfigPath + ".pre-1.1.0.bak"));
        Assert.DoesNotContain("PositionSmoothing", host.ConfigText);
        Assert.DoesNotContain("SmoothRotationMaxSpeedDegrees", host.ConfigText);
        Assert.Contains("Camera settings migrated to response times in seconds.", host.Log);
    }

    [Fact]
    public void AnEditedFileIsAppliedOnceItHasBeenStableForHalfASecond()
    {
        using Host host = new Host();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        Plugin plugin = host.Start();

        // The file is edited on disk behind the plug-in's back, and nothing is called to announce
        // the edit.
        File.WriteAllText(host.ConfigPath, host.ConfigText.Replace("PlayerPitchDegrees = 15", "PlayerPitchDegrees = 20.5"));
        // At 0.4 s after the edit the old pitch of 15 still holds.
        host.Run(0.4f);
        Assert.Equal(15f, plugin.PlayerPitchDegrees.Value);
        // By 0.9 s the file has been stable for more than half a second, so the new value is
        // applied and reported.
        host.Run(0.5f);

        Assert.Equal(20.5f, plugin.PlayerPitchDegrees.Value);
        Assert.Contains("Auto camera config: UPDATED", host.Overlay);
        Assert.Contains("Configuration updated from disk.", host.Log);
    }

    [Fact]
    public void PitchAndHeightKeysAdjustTheirSettingsAndSaveThem()
    {
        using Host host = new Host();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        Plugin plugin = host.Start();

        // One press of Equals raises the pitch by one step, from 15 to 17.5.
        host.Press(KeyCode.Equals);
        Assert.Equal(17.5f, plugin.PlayerPitchDegrees.Value);
        Assert.Contains("Camera pitch: +17.5 degrees", host.Overlay);
        // Keypad6 lifts the camera height to 0.25.
        host.Press(KeyCode.Keypad6);

        Assert.Equal(0.25f, plugin.CameraVerticalOffset.Value);
        Assert.Contains("Camera height: 0.25 up", host.Overlay);
        // Both adjusted values are written back to the config file as well as applied.
        Assert.Contains("PlayerPitchDegrees = 17.5", host.ConfigText);
        Assert.Contains("CameraVerticalOffset = 0.25", host.ConfigText);
    }

    [Fact]
    public void StatusOverlayShowsTheMessageUntilItsTimeRunsOutOrSpectatingEnds()
    {
        using Host host = new Host();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        host.Start();

        // The overlay holds exactly the toggle message, and 1.5 s later it is blank.
        host.Press(KeyCode.S);
        Assert.Equal("Cinematic camera: ON", host.Overlay);
        host.Run(1.5f);
        Assert.Equal("", host.Overlay);

        host.Press(KeyCode.S);
        // The second message has not timed out yet, but ending spectating clears the overlay
        // within one frame.
        host.Local.data.fullyPassedOut = false;
        host.Run(Host.Frame);
        Assert.Equal("", host.Overlay);
    }

    [Fact]
    public void PlayerLookPutsTheCameraOverTheWatchedPlayersShoulderAndRHandsItBack()
    {
        using Host host = new Host();
        // Ada faces +x, so the shoulder offset is to the side of her facing rather than of the
        // world.
        Character ada = host.AddCharacter("Ada", new Vector3(2f, 0f, 10f));
        ada.data.lookDirection = Vector3.right;
        host.Load();
        host.Run(3f);

        // The expected forward is +x tilted by the default 15 degrees of pitch.
        Vector3 forward = CameraMath.WithPitchOffset(Vector3.right, 15f);
        // The expected position is the head, plus (0, 0, -0.5), which is half a metre to the right
        // of a player facing +x, plus 0.5 up, minus 4 along the pitched forward.
        Vector3 shoulder = ada.Head + new Vector3(0f, 0f, -0.5f) + Vector3.up * 0.5f - forward * 4f;
        // After 3 s of settling the camera must lie within 5 cm of that point and within 1 degree
        // of that facing.
        Assert.True(Vector3.Distance(host.CameraPosition, shoulder) < 0.05f, host.CameraPosition.ToString());
        Assert.True(Vector3.Angle(host.CameraForward, forward) < 1f);

        host.Press(KeyCode.R);
        // When R is pressed, the camera jumps straight to the watched head minus the local
        // player's look direction times 4, with no easing.
        Assert.Equal(ada.Head - host.Local.data.lookDirection * 4f, host.CameraPosition);
        Assert.Equal("Auto camera: OFF", host.Overlay);
    }

    [Fact]
    public void FallShotHoldsTheCameraAndTurnsToFollowTheFallUntilAfterLanding()
    {
        using Host host = new Host();
        // Ada starts 20 m up, which leaves room for the fall.
        Character ada = host.AddCharacter("Ada", new Vector3(0f, 20f, 10f));
        host.Load();
        host.Run(2f);

        // Fall marks Ada airborne and moves her by one frame's worth of a 15 m/s drop, so her
        // position and her reported velocity agree.
        void Fall()
        {
            ada.data.isGrounded = false;
            ada.data.avarageVelocity = new Vector3(0f, -15f, 0f);
            ada.transform.position += ada.data.avarageVelocity * Host.Frame;
        }
        // After half a second of falling (7.5 m), the held camera position is recorded.
        host.Run(0.5f, Fall);
        Vector3 held = host.CameraPosition;
        host.Run(1f, Fall);

        // Over the next second, Ada drops another 15 m while the camera moves under 1 m. It ends
        // more than 12 m above her head and turns to within 10 degrees of her centre.
        Assert.True(Vector3.Distance(held, host.CameraPosition) < 1f);
        Assert.True(held.y - ada.Head.y > 12f);
        Assert.True(Vector3.Angle(host.CameraForward, ada.Center - host.CameraPosition) < 10f);

        // After landing, 2 s bring the camera back to within 5 m of her head.
        ada.data.isGrounded = true;
        ada.data.avarageVelocity = Vector3.zero;
        host.Run(2f);
        Assert.True(Vector3.Distance(host.CameraPosition, ada.Head) < 5f);
    }

    [Fact]
    public void ObstacleAvoidanceKeepsTheCameraOnThePlayersSideOfARockAndEasesBackOut()
    {
        using Host host = new Host("[Obstacles]\nEnabled = true\n");
        Character ada = host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        // The rock sits between Ada's head and the camera's usual spot behind her. With avoidance
        // off, the same setup leaves the camera inside the rock.
        SphereCollider rock = host.AddRock(new Vector3(0.4f, 2.8f, 7f), 1.5f);
        host.Load();
        host.Run(2f);

        // The camera stays outside the sphere and nearer to Ada's head than the rock centre is.
        Assert.True(Vector3.Distance(host.CameraPosition, rock.transform.position) > rock.radius);
        Assert.True(Vector3.Distance(host.CameraPosition, ada.Head) < Vector3.Distance(rock.transform.position, ada.Head));

        // Object.Destroy takes effect at the end of the frame, so the 0.1 s run is what removes
        // the rock.
        Object.Destroy(rock.gameObject);
        host.Run(0.1f);
        float easing = Vector3.Distance(host.CameraPosition, ada.Head);
        host.Run(2f);
        // Shortly after the rock goes, the camera is still close to her head (under 3 m) rather
        // than snapped back. After 2 s it reaches 4.2 m, checked to one decimal.
        Assert.True(easing < 3f);
        Assert.Equal(4.2f, Vector3.Distance(host.CameraPosition, ada.Head), 1);
    }

    [Fact]
    public void EventFramingTakesInTheWatchedPlayerAndANearbyThreat()
    {
        using Host host = new Host();
        Character ada = host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        Character zombie = host.AddCharacter("Zombie", new Vector3(4f, 0f, 13f));
        // The threat is both a bot and a zombie.
        zombie.isBot = zombie.isZombie = true;
        host.Load();
        host.Run(0.5f);

        host.Press(KeyCode.F);
        Assert.Equal("Auto camera: EVENT FRAMING", host.Overlay);
        host.Run(4f);

        // The framed points are the watched player and the zombie, whose centre is the second
        // point.
        Assert.Equal(2, EventFramer.Points.Count);
        Assert.Equal(zombie.Center, EventFramer.Points[1].Position);
        // With a margin of 0, every framed point must fall inside the camera's view for its field
        // of view and aspect.
        Assert.True(FrameGeometry.Contains(EventFramer.Points, host.CameraPosition, host.CameraForward, host.Camera.fieldOfView, host.Camera.aspect, 0f));
    }

    [Fact]
    public void AutomaticSelectionSwitchesToThePlayerInDangerAndSaysWhy()
    {
        using Host host = new Host("[TargetSelection]\nDebugScores = true\n");
        host.Add("Transitions", Vector3.zero).AddComponent<Transitions>();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        // Cleo stands about 2.2 m from the zombie, while Ada is far from it.
        Character cleo = host.AddCharacter("Cleo", new Vector3(-14f, 0f, 30f));
        Character zombie = host.AddCharacter("Zombie", new Vector3(-12f, 0f, 31f));
        zombie.isBot = zombie.isZombie = true;
        host.Load();
        host.Run(0.5f);

        host.Press(KeyCode.A);
        Assert.Equal("Auto player selection: ON", host.Overlay);
        host.Run(0.5f);

        Assert.Equal(cleo, MainCameraMovement.specCharacter);
        // The overlay shows the new target's name and the reason for the switch.
        Assert.Equal("Cleo: in danger", host.Overlay);
        Assert.Contains("Auto target switch: selected=Cleo#", host.Log);
    }

    [Fact]
    public void ManualSwitchChangesPlayerAndTurnsAutomaticSelectionOff()
    {
        using Host host = new Host();
        Character ada = host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        Character bram = host.AddCharacter("Bram", new Vector3(5f, 0f, 10f));
        host.Start();
        host.Press(KeyCode.A);
        host.Run(0.5f);
        // Automatic selection first settles on Ada.
        Assert.Equal(ada, MainCameraMovement.specCharacter);

        // A manual swap moves to Bram, turns automatic selection off and logs why.
        host.Movement.SwapSpecPlayerRight();

        Assert.Equal(bram, MainCameraMovement.specCharacter);
        Assert.False(AutoTargetSelector.Active);
        Assert.Contains("Automatic player selection disabled (manual target switch).", host.Log);
    }

    [Fact]
    public void MovingTheMouseTakesManualControlUntilItIsIdle()
    {
        using Host host = new Host();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        host.Load();
        host.Run(2f);
        Vector3 automatic = host.CameraForward;

        // A jump of 40 in the x look value counts as mouse movement. The new look direction is
        // what the manual view should follow.
        host.Local.data.lookValues = new Vector2(host.Local.data.lookValues.x + 40f, 0f);
        host.Local.data.lookDirection = -Vector3.right;
        host.Run(Host.Frame);
        Assert.Equal("Manual camera: automatic view resumes when the mouse is idle", host.Overlay);
        // In manual control the camera faces exactly along the local player's look direction.
        Assert.Equal(-Vector3.right, host.CameraForward);
        // The look values stop changing after this point, and 2.5 s later manual control still
        // holds.
        host.Run(2.5f);
        Assert.Equal(-Vector3.right, host.CameraForward);

        // By 5.5 s of idle mouse, the automatic view is back within 1 degree of where it was.
        host.Run(3f);
        Assert.True(Vector3.Angle(host.CameraForward, automatic) < 1f);
    }

    [Fact]
    public void APlayerWhoseVoiceIsAboveTheThresholdCountsAsTalking()
    {
        using Host host = new Host();
        Character ada = host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        Character bram = host.AddCharacter("Bram", new Vector3(3f, 0f, 10f));
        CharacterVoiceHandler loud = ada.refs.voice = ada.gameObject.AddComponent<CharacterVoiceHandler>();
        CharacterVoiceHandler quiet = bram.refs.voice = bram.gameObject.AddComponent<CharacterVoiceHandler>();
        host.Start();
        host.Press(KeyCode.F);

        // In each step both handlers get one pair of interleaved samples for two channels, one
        // loud and one quiet.
        host.Run(0.5f, () =>
        {
            loud.OnAudioFilterRead(new[] { 0.3f, -0.2f }, 2);
            quiet.OnAudioFilterRead(new[] { 0.05f, -0.05f }, 2);
        });

        Assert.True(SpectatorTelemetry.TryGet(ada, out PlayerSnapshot talking));
        Assert.True(SpectatorTelemetry.TryGet(bram, out PlayerSnapshot silent));
        // The loud player reaches at least the 0.4 that counts as talking, and the quiet one stays
        // at 0.
        Assert.True(talking.Scene.Voice >= 0.4f);
        Assert.Equal(0f, silent.Scene.Voice);
        Assert.Equal("talking", SceneEvaluator.Describe(talking.Scene, talking.Signals, talking.Evaluation));
    }

    [Fact]
    public void EndingSpectatingHandsBackTheLensAndClearsTheSession()
    {
        using Host host = new Host();
        host.Add("Game", Vector3.zero).AddComponent<GameHandler>();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        host.Start();
        host.Press(KeyCode.F);
        host.Run(0.2f);
        // While event framing runs, the field of view is moved off the camera's 70 into the 60.5
        // to 69.5 range.
        Assert.InRange(host.Camera.fieldOfView, 60.5f, 69.5f);
        Assert.NotEmpty(SpectatorTelemetry.Players);

        host.Local.data.fullyPassedOut = false;
        host.Run(Host.Frame);

        // Ending spectating puts the field of view back at 70 and empties the telemetry.
        Assert.Equal(70f, host.Camera.fieldOfView);
        Assert.Empty(SpectatorTelemetry.Players);
    }
}
