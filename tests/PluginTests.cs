/*
 * Tests for the rules beneath the jobs: parsing config text all-or-nothing, rejecting malformed
 * shortcuts, live-reload failure reporting, legacy migration, hotkey gating and threat telemetry.
 * The first two tests call LiveConfigReloader.ApplyText directly on a small ConfigFile from the
 * Settings helper. The rest go through the Host test double.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace AutoCameraSpectator.Tests;

/// <summary>The settings, hotkey, selection and telemetry rules behind the plug-in's jobs.</summary>
public class PluginTests
{
    /// <summary>
    /// The helper builds a fresh ConfigFile at a random temporary path with a float, a bool and a
    /// shortcut, with the float limited to ±45.
    /// </summary>
    private static ConfigFile Settings(out ConfigEntry<float> pitch, out ConfigEntry<bool> instant, out ConfigEntry<KeyboardShortcut> key)
    {
        ConfigFile config = new ConfigFile(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        pitch = config.Bind("General", "PlayerPitchDegrees", 15f, new ConfigDescription("", new AcceptableValueRange<float>(-45f, 45f)));
        instant = config.Bind("General", "InstantRotation", false, "");
        key = config.Bind("Controls", "PlayerLookToggleKey", new KeyboardShortcut(KeyCode.R), "");
        return config;
    }

    [Fact]
    public void ApplyTextAppliesTheWholeFileClampedOrNothingAtAll()
    {
        ConfigFile config = Settings(out ConfigEntry<float> pitch, out ConfigEntry<bool> instant, out ConfigEntry<KeyboardShortcut> key);
        // The text applies in one go: 90 is clamped to 45, the unknown key in a known section is
        // ignored, the shortcut gains a modifier, and the call returns true because values
        // changed.
        Assert.True(LiveConfigReloader.ApplyText(config, "[General]\nPlayerPitchDegrees = 90\nInstantRotation = true\n[Controls]\nPlayerLookToggleKey = R + LeftShift\nUnknown = 1\n"));
        Assert.Equal(45f, pitch.Value);
        Assert.True(instant.Value);
        Assert.Equal("R + LeftShift", key.Value.ToString());
        // Text that matches the current values changes nothing and returns false.
        Assert.False(LiveConfigReloader.ApplyText(config, "[General]\nPlayerPitchDegrees = 45\n"));

        // A bad bool, NaN, a line without "=" and a known key under an unknown section each throw
        // FormatException. The readable pitch line beside them is not applied either, so the pitch
        // stays 45.
        Assert.Throws<FormatException>(() => LiveConfigReloader.ApplyText(config, "[General]\nPlayerPitchDegrees = 10\nInstantRotation = maybe\n"));
        Assert.Throws<FormatException>(() => LiveConfigReloader.ApplyText(config, "[General]\nPlayerPitchDegrees = NaN\n"));
        Assert.Throws<FormatException>(() => LiveConfigReloader.ApplyText(config, "[General]\nPlayerPitchDegrees 10\n"));
        Assert.Throws<FormatException>(() => LiveConfigReloader.ApplyText(config, "[Other]\nPlayerPitchDegrees = 10\n"));
        Assert.Equal(45f, pitch.Value);
    }

    /// <summary>
    /// The refused shortcuts are a bare digit, a repeated key, None combined with a key, an unknown
    /// name and a dangling plus.
    /// </summary>
    [Theory]
    [InlineData("1")]
    [InlineData("R + R")]
    [InlineData("None + R")]
    [InlineData("Banana")]
    [InlineData("R +")]
    public void ShortcutsOtherThanDistinctKeyNamesOrNoneAloneAreRefused(string shortcut)
    {
        ConfigFile config = Settings(out _, out _, out ConfigEntry<KeyboardShortcut> key);
        Assert.Throws<FormatException>(() => LiveConfigReloader.ApplyText(config, "[Controls]\nPlayerLookToggleKey = " + shortcut + "\n"));
        // The shortcut keeps its earlier value of R.
        Assert.Equal("R", key.Value.ToString());
    }

    [Fact]
    public void ABadEditWarnsOnceKeepsEverySettingAndLReportsTheFailureUntilFixed()
    {
        using Host host = new Host();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        Plugin plugin = host.Start();
        // The good text differs from the current file only in its pitch of 20.
        string good = host.ConfigText.Replace("PlayerPitchDegrees = 15", "PlayerPitchDegrees = 20");

        File.WriteAllText(host.ConfigPath, good.Replace("InstantRotation = false", "InstantRotation = perhaps"));
        host.Run(2f);
        // The bad file is polled for 2 s but produces a single warning line.
        Assert.Single(host.Log.Split('\n'), line => line.Contains("Live config reload: Invalid setting [General] InstantRotation"));
        // The valid pitch line in the bad file is not applied.
        Assert.Equal(15f, plugin.PlayerPitchDegrees.Value);
        // L forces a reload, and while the file stays broken it reports failure.
        host.Press(KeyCode.L);
        Assert.Equal("Auto camera config: RELOAD FAILED", host.Overlay);

        // Once the file is fixed, L applies it and reports success.
        File.WriteAllText(host.ConfigPath, good);
        host.Press(KeyCode.L);
        Assert.Equal("Auto camera config: RELOADED", host.Overlay);
        Assert.Equal(20f, plugin.PlayerPitchDegrees.Value);
    }

    [Fact]
    public void MigrationKeepsNewKeysTheUserWrotePrefersTheSpringAndClamps()
    {
        using Host host = new Host("[General]\nPositionSmoothing = 5\nPositionResponseSeconds = 1.5\nRotationSmoothing = 0\nRotationSpringSeconds = 0.5\nSmoothRotationSpringSeconds = 5\n");
        Plugin plugin = host.Load();

        // The user's own PositionResponseSeconds is kept instead of converting PositionSmoothing.
        Assert.Equal(1.5f, plugin.PositionResponseSeconds.Value);
        // A RotationSmoothing of 0 becomes instant rotation.
        Assert.True(plugin.InstantRotation.Value);
        // The rotation response comes from the spring, 0.5 × ln 10 ≈ 1.1513, not from
        // RotationSmoothing.
        Assert.Equal(1.1513f, plugin.RotationResponseSeconds.Value, 3);
        // 5 × ln 10 ≈ 11.5 exceeds the limit, so it is clamped to 3.
        Assert.Equal(3f, plugin.CinematicRotationResponseSeconds.Value);
    }

    [Fact]
    public void TheBackupIsWrittenOnceAndAFileWithoutLegacyKeysIsNotMigrated()
    {
        const string first = "[General]\nRotationSmoothing = 10\n";
        using Host host = new Host(first);
        host.Load();
        host.Unload();
        // A second legacy file loaded later must not overwrite the first backup.
        File.WriteAllText(host.ConfigPath, "[General]\nRotationSmoothing = 20\n");
        host.Load();
        Assert.Equal(first, File.ReadAllText(host.ConfigPath + ".pre-1.1.0.bak"));
        host.Unload();

        using Host current = new Host("[General]\nPlayerPitchDegrees = 20\n");
        Assert.Equal(20f, current.Load().PlayerPitchDegrees.Value);
        Assert.False(File.Exists(current.ConfigPath + ".pre-1.1.0.bak"));
        Assert.DoesNotContain("migrated", current.Log);
    }

    [Fact]
    public void HotkeysDoNothingWhileTheGameHoldsInputOrWhenNotSpectating()
    {
        using Host host = new Host();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        Plugin plugin = host.Start();
        GUIManager gui = host.Add("GUI", Vector3.zero).AddComponent<GUIManager>();

        // Each press meets a different block: a window holding input, the pause menu, and no
        // longer spectating.
        gui.windowBlockingInput = true;
        host.Press(KeyCode.R);
        gui.windowBlockingInput = false;
        GUIManager.InPauseMenu = true;
        host.Press(KeyCode.R);
        // InPauseMenu is static, so it is reset to keep it from leaking into later steps.
        GUIManager.InPauseMenu = false;
        host.Local.data.fullyPassedOut = false;
        host.Press(KeyCode.R);

        Assert.Equal(SpectatorLookMode.PlayerLook, plugin.LookMode);
    }

    [Fact]
    public void OnlyTheFirstActionRunsInAFrameAndPitchNeedsACameraMode()
    {
        using Host host = new Host();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        Plugin plugin = host.Start();

        // Input.Press only marks A as down, so A and F arrive in the frame that host.Press runs. A
        // is handled and F is dropped.
        Input.Press(KeyCode.A);
        host.Press(KeyCode.F);
        Assert.True(AutoTargetSelector.Active);
        Assert.Equal(SpectatorLookMode.PlayerLook, plugin.LookMode);

        // R turns the automatic camera off, and after that the pitch key is refused with a hint.
        host.Press(KeyCode.R);
        host.Press(KeyCode.Equals);
        Assert.Equal("Enable an automatic camera mode first", host.Overlay);
        Assert.Equal(15f, plugin.PlayerPitchDegrees.Value);
    }

    [Fact]
    public void DisablingEventFramingInConfigFallsBackToPlayerLookAndRefusesF()
    {
        using Host host = new Host();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        Plugin plugin = host.Start();
        host.Press(KeyCode.F);

        // Disabling event framing while it is active drops the mode back to player look on the
        // next frame.
        plugin.EventLookEnabled.Value = false;
        host.Run(Host.Frame);
        Assert.Equal(SpectatorLookMode.PlayerLook, plugin.LookMode);
        host.Press(KeyCode.F);
        Assert.Equal("Event framing disabled in config", host.Overlay);
    }

    [Fact]
    public void WhileTheLocalPlayerIsOnlyPassedOutTheCameraStaysOnThem()
    {
        using Host host = new Host();
        // The local player is alive and can be spectated, so they are only passed out.
        host.Local.data.dead = false;
        host.Local.data.canBeSpectated = true;
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        host.Start();

        // Neither a manual swap nor A moves the camera off the local player.
        host.Movement.SwapSpecPlayerRight();
        Assert.Equal(host.Local, MainCameraMovement.specCharacter);
        host.Press(KeyCode.A);
        Assert.Equal("Player switching is available after death", host.Overlay);
    }

    [Fact]
    public void WithObstacleAvoidanceOffTheCameraPassesIntoTheRock()
    {
        using Host host = new Host();
        host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        // This is the same rock as in the avoidance test, but avoidance keeps its default, and the
        // camera ends inside the sphere.
        SphereCollider rock = host.AddRock(new Vector3(0.4f, 2.8f, 7f), 1.5f);
        host.Load();
        host.Run(2f);
        Assert.True(Vector3.Distance(host.CameraPosition, rock.transform.position) < rock.radius);
    }

    [Fact]
    public void TelemetryCountsEveryKindOfWorldThreatNearTheWatchedPlayer()
    {
        using Host host = new Host();
        Character ada = host.AddCharacter("Ada", new Vector3(0f, 0f, 10f));
        // Five kinds of threat are placed around Ada: angry bees, a scorpion, an aggro spider, a
        // tornado targeting her and a condor carrying her.
        BeeSwarm bees = host.Add("Bees", new Vector3(2f, 1f, 10f)).AddComponent<BeeSwarm>();
        bees.beesAngry = true;
        host.Add("Scorpion", new Vector3(-2f, 0f, 10f)).AddComponent<Scorpion>();
        host.Add("Spider", new Vector3(0f, 3f, 12f)).AddComponent<Spider>().spiderState = Spider.SpiderState.Aggro;
        host.Add("Tornado", new Vector3(3f, 0f, 13f)).AddComponent<Tornado>().target = ada.transform;
        ada.data.carrierCondor = host.Add("Condor", new Vector3(0f, 4f, 10f)).AddComponent<Condor>();
        host.Start();
        host.Press(KeyCode.F);
        host.Run(1.5f);

        Assert.True(SpectatorTelemetry.TryGet(ada, out PlayerSnapshot snapshot));
        // The kinds are sorted in enum order, so the check ignores the order in which threats were
        // found.
        Assert.Equal(new[] { ThreatKind.Bees, ThreatKind.Scorpion, ThreatKind.Spider, ThreatKind.Tornado, ThreatKind.Condor },
            snapshot.Threats.Select(threat => threat.Kind).OrderBy(kind => kind));
        // Being carried by the condor marks Ada as trapped.
        Assert.True(snapshot.Scene.IsTrapped);
    }
}
