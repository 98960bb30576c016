/*
 * Unit tests for the pure scoring rules: when selection may switch, how event groups are ranked
 * and scored, scene peril and descriptions, decaying event memory, threat pressure and voice
 * levels. Each test calls static methods or small stateful objects directly with chosen numbers,
 * with no Host or scene involved.
 */
using UnityEngine;
using Xunit;

namespace AutoCameraSpectator.Tests;

/// <summary>The rules that score players, threats, voices and event groups.</summary>
public class ScoringTests
{
    [Fact]
    public void SelectionSwitchesOnlyWithALeadAfterTheIntervalOrForANewEmergency()
    {
        // With no current target (id 0) the switch happens at once, even for a score of 1.
        Assert.True(SelectionPolicy.ShouldSwitch(0, 0f, 0f, 7, 1f, 0f, 0f, 2.5f, 0.65f, 8f));
        // When the candidate is the target already being watched, there is no switch.
        Assert.False(SelectionPolicy.ShouldSwitch(7, 10f, 0f, 7, 90f, 0f, 10f, 2.5f, 0.65f, 8f));
        // The lead is the larger of the setting and 15 percent: 80 needs 92.
        Assert.False(SelectionPolicy.ShouldSwitch(1, 80f, 0f, 2, 91.9f, 0f, 10f, 2.5f, 0.65f, 8f));
        Assert.True(SelectionPolicy.ShouldSwitch(1, 80f, 0f, 2, 92f, 0f, 10f, 2.5f, 0.65f, 8f));
        // A lead of 120 still fails, because only 2 of the required 2.5 s have passed.
        Assert.False(SelectionPolicy.ShouldSwitch(1, 80f, 0f, 2, 200f, 0f, 2f, 2.5f, 0.65f, 8f));
        // An emergency ignores the scores but still waits for its own shorter interval.
        Assert.True(SelectionPolicy.ShouldSwitch(1, 80f, 0.3f, 2, 10f, 0.9f, 0.7f, 2.5f, 0.65f, 8f));
        // With the candidate at urgency 0.9 and the current target at 0.3, 0.7 s is long enough to
        // switch and 0.5 s is not.
        Assert.False(SelectionPolicy.ShouldSwitch(1, 80f, 0.3f, 2, 10f, 0.9f, 0.5f, 2.5f, 0.65f, 8f));
        // 0.9 is no emergency when the current target already has 0.75, and 0.64 is no emergency
        // even against a calm target.
        Assert.False(SelectionPolicy.IsEmergency(0.9f, 0.75f));
        Assert.False(SelectionPolicy.IsEmergency(0.64f, 0f));
    }

    [Fact]
    public void EventGroupsPreferEmergenciesThenScoreWithCappedSupportAndARetreatPenalty()
    {
        // Urgency 0.9 outranks a higher score with urgency 0. When urgency is equal, the higher
        // score wins.
        Assert.True(EventGroupPolicy.Prefer(10f, 0.9f, 100f, 0f, 0f));
        Assert.False(EventGroupPolicy.Prefer(100f, 0f, 10f, 0.9f, 0f));
        Assert.True(EventGroupPolicy.Prefer(50f, 0f, 40f, 0f, 0f));
        // All three calls use a base of 50 and a cap of 40. Support of 200 lifts the score to 74,
        // and a retreat of 80 with no support drops it to 32.
        Assert.Equal(74f, EventGroupPolicy.Score(50f, 200f, 0f, 40f));
        Assert.Equal(48.2f, EventGroupPolicy.Score(50f, 40f, 20f, 40f), 3);
        Assert.Equal(32f, EventGroupPolicy.Score(50f, 0f, 80f, 40f));
        Assert.True(EventGroupPolicy.Interesting(20f, 24f, true));
        Assert.False(EventGroupPolicy.Interesting(20f, 24f, false));
        Assert.False(EventGroupPolicy.Supports(30f, 100f, 24f, 0.45f));
    }

    [Fact]
    public void EvaluateRatesFallsClimbsAndOnlyTheStrongestEvent()
    {
        // A fall at 18 m/s gives peril 85, urgency 0.9 and activity 22.
        SceneScore falling = SceneEvaluator.Evaluate(new SceneFacts { IsFalling = true, Velocity = new Vector3(0f, -18f, 0f) }, default);
        Assert.Equal(85f, falling.Peril);
        Assert.Equal(0.9f, falling.Urgency);
        Assert.Equal(22f, falling.Activity);

        // Climbing on empty stamina gives peril 83, against 18 at 0.45 stamina.
        Assert.Equal(83f, SceneEvaluator.Evaluate(new SceneFacts { IsClimbing = true, Stamina = 0f }, default).Peril);
        Assert.Equal(18f, SceneEvaluator.Evaluate(new SceneFacts { IsClimbing = true, Stamina = 0.45f }, default).Peril);

        // Setting the first and third signals to 1 pushes peril to 105 and urgency to 1.
        SceneScore struck = SceneEvaluator.Evaluate(default, new SceneSignals(1f, 0f, 1f, 0f, 0f, 0f, 0f, 0f));
        Assert.Equal(105f, struck.Peril);
        Assert.Equal(1f, struck.Urgency);
    }

    [Fact]
    public void DescribeNamesTheMostUrgentStateFirst()
    {
        SceneFacts talking = new SceneFacts { Voice = 1f };
        Assert.Equal("talking", SceneEvaluator.Describe(talking, default, SceneEvaluator.Evaluate(talking, default)));
        SceneSignals collapsed = new SceneSignals(0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f);
        // The passed-out signal outranks talking.
        Assert.Equal("passed out", SceneEvaluator.Describe(talking, collapsed, SceneEvaluator.Evaluate(talking, collapsed)));
        SceneFacts climbing = new SceneFacts { IsClimbing = true, Stamina = 0.2f };
        Assert.Equal("climbing on low stamina", SceneEvaluator.Describe(climbing, default, SceneEvaluator.Evaluate(climbing, default)));
        SceneFacts idle = default;
        // An idle scene is described with an empty string.
        Assert.Equal("", SceneEvaluator.Describe(idle, default, SceneEvaluator.Evaluate(idle, default)));
    }

    [Fact]
    public void EventPlayerScoreFallsWithDistanceAndCountsTheFallOverTheClimb()
    {
        // The base score drops from 16 at distance 0 to 6 at 100 with a range of 60.
        Assert.Equal(16f, SceneEvaluator.GetEventPlayerScore(default, default, 0f, 60f));
        Assert.Equal(6f, SceneEvaluator.GetEventPlayerScore(default, default, 100f, 60f));
        // Falling while climbing adds only the fall's 45.
        Assert.Equal(6f + 45f, SceneEvaluator.GetEventPlayerScore(new SceneFacts { IsFalling = true, IsClimbing = true }, default, 100f, 60f));
        // Trapped and rescuing each add their own amount, 60 and 40.
        Assert.Equal(6f + 60f + 40f, SceneEvaluator.GetEventPlayerScore(new SceneFacts { IsTrapped = true, IsRescuing = true }, default, 100f, 60f));
    }

    [Fact]
    public void EventMemoryStampsAFallOnceAndForgetsItAfterATeleport()
    {
        SceneEventMemory memory = new SceneEventMemory();
        SceneFacts facts = new SceneFacts { IsFalling = true, Velocity = new Vector3(0f, -5f, 0f) };
        memory.Observe(facts, 0f);
        facts.Velocity = new Vector3(0f, -10f, 0f);
        // The second falling observation, now faster, stamps the fall at full strength 1.
        Assert.Equal(1f, memory.Observe(facts, 0.2f).Fall);
        SceneSignals later = default;
        // Observed every 0.2 s up to about 4.2 s, the same ongoing fall is not stamped again and
        // decays below 0.25.
        for (float now = 0.4f; now < 4.3f; now += 0.2f) later = memory.Observe(facts, now);
        Assert.True(later.Fall < 0.25f);

        SceneEventMemory teleported = new SceneEventMemory();
        teleported.Observe(new SceneFacts(), 0f);
        teleported.Observe(facts, 0.2f);
        facts.Position = new Vector3(25f, 0f, 0f);
        // A 25 m jump in 0.2 s is treated as a teleport, so the fall is forgotten.
        Assert.True(teleported.Observe(facts, 0.4f).Fall < 0.01f);
    }

    [Fact]
    public void EventMemoryAddsUpSmallHits()
    {
        SceneEventMemory memory = new SceneEventMemory();
        memory.Observe(default, 0f);
        SceneSignals signals = default;
        // Harm rises by 0.05 every 0.2 s, to 0.05, 0.10 and 0.15.
        for (int hit = 1; hit <= 3; hit++)
            signals = memory.Observe(new SceneFacts { Harm = new HarmLevels(0.05f * hit, 0f, 0f, 0f, 0f, 0f, 0f) }, hit * 0.2f);
        // Together these small rises add up to 0.8 to 0.9 of damage.
        Assert.InRange(signals.Damage, 0.8f, 0.9f);
        // The same 0.15 harm seen again later is no rise, so it yields no damage.
        Assert.Equal(0f, memory.Observe(new SceneFacts { Harm = new HarmLevels(0.15f, 0f, 0f, 0f, 0f, 0f, 0f) }, 3f).Damage, 1);
    }

    [Fact]
    public void ThreatPressureFallsWithDistanceAndCoverButNotForATargetingThreat()
    {
        // At 10 m within a range of 20, a targeting zombie gives 27.5 and a non-targeting one 5.5.
        Assert.Equal(27.5f, ThreatScoring.Pressure(ThreatKind.Zombie, 10f, 20f, true, false), 3);
        Assert.Equal(5.5f, ThreatScoring.Pressure(ThreatKind.Zombie, 10f, 20f, false, false), 3);
        // With the last flag set, the expected value is the product 110 × 0.25 × 0.75 × 1.15 ≈
        // 23.72.
        Assert.Equal(110f * 0.25f * 0.75f * 1.15f, ThreatScoring.Pressure(ThreatKind.Zombie, 10f, 20f, false, true), 3);
        Assert.Equal(1f, ThreatScoring.DirectStrength(36f, 30f, false, true));
        Assert.Equal(0.5f, ThreatScoring.DirectStrength(45f, 4f, true, false));
        // With the same other arguments, a second value of 4 gives half strength and 6 gives none.
        Assert.Equal(0f, ThreatScoring.DirectStrength(45f, 6f, true, false));
    }

    [Fact]
    public void AddThreatDropsWeakThreatsAndAddsAShareOfTheOthers()
    {
        PlayerSnapshot player = new PlayerSnapshot(null, 1, "Ada", Vector3.zero, true, new SceneFacts { NearestThreatDistance = float.PositiveInfinity });
        // A threat of pressure 0.5 is dropped, and the nearest distance stays infinite.
        player.AddThreat(new ThreatSnapshot(null, 9, Vector3.zero, 1f, true, ThreatKind.Bees, 0.5f, false, 1f));
        Assert.Empty(player.Threats);
        Assert.Equal(float.PositiveInfinity, player.Scene.NearestThreatDistance);

        player.AddThreat(new ThreatSnapshot(null, 10, Vector3.zero, 8f, true, ThreatKind.Zombie, 100f, false, 1f));
        player.AddThreat(new ThreatSnapshot(null, 11, Vector3.zero, 3f, true, ThreatKind.Zombie, 50f, false, 1f));
        player.AddThreat(new ThreatSnapshot(null, 12, Vector3.zero, 6f, true, ThreatKind.Zombie, 30f, false, 1f));
        // The strongest threat counts in full (100), and the other two together add 14.4.
        Assert.Equal(114.4f, player.Scene.ThreatPressure, 3);
        // The nearest threat is id 11, at 3 m.
        Assert.Equal(11, player.Scene.NearestThreatId);
        Assert.Equal(50f / 90f, player.Scene.DirectThreat, 3);
    }

    [Fact]
    public void VoicePeaksDecayAndGoSilentWhenSamplesStop()
    {
        VoiceActivity voice = new VoiceActivity();
        voice.Observe(1f, 0d);
        voice.Observe(0.2f, 0.25d);
        // After 0.25 s the earlier peak of 1 has decayed to 0.3679, which is e to the minus one,
        // and still outranks the newer 0.2.
        Assert.Equal(0.3679f, voice.Read(0.25d), 3);
        // A NaN sample does not count as a voice.
        voice.Observe(float.NaN, 0.3d);
        Assert.True(voice.Read(0.8d) > 0f);
        // The voice still reads above zero at 0.8 s and is silent at 0.95 s.
        Assert.Equal(0f, voice.Read(0.95d));

        // Below the 0.01 threshold the strength is 0, at the threshold it is 0.4, at three times
        // it is 0.7, and NaN gives 0.
        Assert.Equal(0f, VoiceActivity.Strength(0.005f, 0.01f));
        Assert.Equal(0.4f, VoiceActivity.Strength(0.01f, 0.01f));
        Assert.Equal(0.7f, VoiceActivity.Strength(0.03f, 0.01f), 3);
        Assert.Equal(0f, VoiceActivity.Strength(float.NaN, 0.01f));
    }
}
