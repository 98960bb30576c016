/*
 * Turns timed samples of one player's SceneFacts into decaying event signals, scores those facts
 * and signals into threat, peril, social and activity components with a combined scene value and
 * an urgency, and decides when a candidate should replace the current spectate target.
 * SceneEventMemory must be fed samples in time order for each player it tracks. Its SceneSignals
 * go to SceneEvaluator, whose SceneScore values are then compared through SelectionPolicy.
 * SceneScore keeps the raw components, and WithFinal lets later smoothing, a bonus and a penalty
 * replace the final value.
 */
namespace AutoCameraSpectator;

using UnityEngine;

internal readonly struct SceneScore
{
    internal SceneScore(
        float threat,
        float peril,
        float social,
        float activity,
        float framePotential,
        float scene,
        float smoothedScene,
        float currentBonus,
        float recentlyWatchedPenalty,
        float urgency)
    {
        Threat = threat;
        Peril = peril;
        Social = social;
        Activity = activity;
        FramePotential = framePotential;
        Scene = scene;
        SmoothedScene = smoothedScene;
        CurrentBonus = currentBonus;
        RecentlyWatchedPenalty = recentlyWatchedPenalty;
        // Final is always derived, never passed in: smoothed 50, bonus 10 and penalty 5 give 55.
        Final = smoothedScene + currentBonus - recentlyWatchedPenalty;
        Urgency = urgency;
    }

    internal float Threat { get; }
    internal float Peril { get; }
    internal float Social { get; }
    internal float Activity { get; }
    internal float FramePotential { get; }
    internal float Scene { get; }
    internal float SmoothedScene { get; }
    internal float CurrentBonus { get; }
    internal float RecentlyWatchedPenalty { get; }
    internal float Final { get; }
    internal float Urgency { get; }

    /// <summary>
    /// Copies the raw components and urgency and recomputes Final from the three new inputs.
    /// </summary>
    internal SceneScore WithFinal(float smoothedScene, float currentBonus, float recentlyWatchedPenalty)
    {
        return new SceneScore(
            Threat,
            Peril,
            Social,
            Activity,
            FramePotential,
            Scene,
            smoothedScene,
            currentBonus,
            recentlyWatchedPenalty,
            Urgency);
    }
}

internal readonly struct HarmLevels
{
    internal HarmLevels(float injury, float poison, float cold, float heat, float thorns, float spores, float trap)
    {
        Injury = injury; Poison = poison; Cold = cold; Heat = heat;
        Thorns = thorns; Spores = spores; Trap = trap;
    }
    internal float Injury { get; }
    internal float Poison { get; }
    internal float Cold { get; }
    internal float Heat { get; }
    internal float Thorns { get; }
    internal float Spores { get; }
    internal float Trap { get; }
    /// <summary>
    /// Sums only the positive change in each channel, so a drop in one channel never cancels a rise
    /// in another: injury 0.1 to 0.2 with cold 0.3 to 0.1 gives 0.1, not -0.1.
    /// </summary>
    internal float IncreaseSince(HarmLevels previous)
    {
        return Mathf.Max(0, Injury - previous.Injury) + Mathf.Max(0, Poison - previous.Poison)
             + Mathf.Max(0, Cold - previous.Cold) + Mathf.Max(0, Heat - previous.Heat)
             + Mathf.Max(0, Thorns - previous.Thorns) + Mathf.Max(0, Spores - previous.Spores)
             + Mathf.Max(0, Trap - previous.Trap);
    }
}

internal readonly struct SceneSignals
{
    internal SceneSignals(float damage, float fall, float collapse, float revive, float rescue, float knockdown, float threatAppeared, float closing)
    {
        Damage = damage; Fall = fall; Collapse = collapse; Revive = revive;
        Rescue = rescue; Knockdown = knockdown; ThreatAppeared = threatAppeared; ThreatClosingIn = closing;
    }
    internal float Damage { get; }
    internal float Fall { get; }
    internal float Collapse { get; }
    internal float Revive { get; }
    internal float Rescue { get; }
    internal float Knockdown { get; }
    internal float ThreatAppeared { get; }
    internal float ThreatClosingIn { get; }
}

/// <summary>
/// The last* fields hold the time of each event's most recent onset. The -9999 start value makes
/// Pulse of their age effectively zero until a real event is seen.
/// </summary>
internal sealed class SceneEventMemory
{
    private bool observed;
    private SceneFacts previous;
    private float damageAmount;
    private float damagePeak;
    private float lastDamage = -9999f;
    private float lastFall = -9999f;
    private float lastCollapse = -9999f;
    private float lastRevive = -9999f;
    private float lastRescue = -9999f;
    private float lastKnockdown = -9999f;
    private float lastThreat = -9999f;

    internal float LastSeen { get; private set; }

    internal SceneSignals Observe(SceneFacts facts, float now, float sampleInterval = 0.2f)
    {
        var elapsed = Mathf.Max(0f, now - LastSeen);
        // A sample continues the stream only if one was seen before, the gap is at most max(2,
        // twice the interval), which is 2 seconds for the 0.2 default, and the position moved
        // under 20 units. Otherwise all memory resets and no onset can fire from this sample.
        bool sameStream = observed && elapsed <= Mathf.Max(2f, sampleInterval * 2f) && Vector3.Distance(previous.Position, facts.Position) < 20f;
        if (!sameStream)
        {
            damageAmount = 0f; damagePeak = 0f;
            lastDamage = lastFall = lastCollapse = lastRevive = lastRescue = lastKnockdown = lastThreat = -9999f;
        }
        else
        {
            // Accumulated damage decays with a 1.25 second time constant; after 1.25 seconds it
            // keeps about 37 percent.
            damageAmount *= Mathf.Exp(-elapsed / 1.25f);
            float increase = facts.Harm.IncreaseSince(previous.Harm);
            if (increase >= 0.0005f) damageAmount += increase;
            // A new peak is taken only when the accumulated amount beats the previous peak as
            // already faded by Pulse, which also restarts the damage pulse from now.
            if (damageAmount > damagePeak * Pulse(now - lastDamage, 1.25f)) { damagePeak = damageAmount; lastDamage = now; }

            // Onsets are edges: a fall fires once, when falling speed first drops below -8, not on
            // every fast-falling sample.
            if (facts.IsFalling && facts.Velocity.y < -8f && (!previous.IsFalling || previous.Velocity.y >= -8f)) lastFall = now;
            if (facts.IsPassedOut && !previous.IsPassedOut) lastCollapse = now;
            if (!facts.IsPassedOut && previous.IsPassedOut) lastRevive = now;
            if (facts.IsRescuing && !previous.IsRescuing) lastRescue = now;
            if (facts.IsKnockedDown && !previous.IsKnockedDown) lastKnockdown = now;
            // Pressure must jump from under 15 to at least 40 between samples; a slow climb
            // through that band never fires.
            if (facts.ThreatPressure >= 40f && previous.ThreatPressure < 15f) lastThreat = now;
        }

        float closing = 0f;
        // Approach speed toward the same nonzero nearest threat, minus 1 unit per second, divided
        // by 5 and clamped: 10 to 8 units over 0.2 seconds is 10 per second, giving 1; 2 per
        // second gives 0.2. Elapsed is floored at 0.05 to avoid dividing by zero.
        if (sameStream && facts.NearestThreatId != 0 && facts.NearestThreatId == previous.NearestThreatId)
            closing = Mathf.Clamp01(((previous.NearestThreatDistance - facts.NearestThreatDistance) / Mathf.Max(.05f, elapsed) - 1f) / 5f);

        previous = facts;
        LastSeen = now;
        observed = true;
        // Damage is scaled so that a faded peak of 0.15 or more reads as 1.
        return new SceneSignals(
            Mathf.Clamp01(damagePeak * Pulse(now - lastDamage, 1.25f) / 0.15f), Pulse(now - lastFall, 2f), Pulse(now - lastCollapse, 3f),
            Pulse(now - lastRevive, 3f), Pulse(now - lastRescue, 2f), Pulse(now - lastKnockdown, 1.5f),
            Pulse(now - lastThreat, 2f), closing);
    }

    /// <summary>
    /// Returns 1 for the first 0.8 seconds after an event, then decays exponentially: age 2.8 with
    /// seconds 2 gives about 0.37. The -9999 start values give near zero.
    /// </summary>
    private static float Pulse(float age, float seconds)
    {
        return Mathf.Exp(-Mathf.Max(0f, age - .8f) / seconds);
    }
}

internal static class SelectionPolicy
{
    internal static bool IsEmergency(float candidateUrgency, float currentUrgency)
    {
        // Candidate 0.7 against current 0.4 is an emergency (0.7 is at least 0.65 and above 0.6);
        // against 0.5 it is not.
        return candidateUrgency >= 0.65f && candidateUrgency > currentUrgency + 0.2f;
    }

    internal static bool ShouldSwitch(
        int currentId,
        float currentScore,
        float currentUrgency,
        int candidateId,
        float candidateScore,
        float candidateUrgency,
        float elapsed,
        float minInterval,
        float emergencyInterval,
        float lead)
    {
        // Checks run in order: no current target (id 0) always switches, the same id never does,
        // and an emergency only has to wait the shorter interval.
        if (currentId == 0) return true;
        if (currentId == candidateId) return false;
        if (IsEmergency(candidateUrgency, currentUrgency)) return elapsed >= emergencyInterval;
        // The margin is the larger of lead and 15 percent of the current score: current 60 with
        // lead 5 needs 69. The strict comparison stops a tie from switching when lead is zero or
        // negative.
        return elapsed >= minInterval &&
               candidateScore > currentScore &&
               candidateScore >= currentScore + Mathf.Max(lead, currentScore * 0.15f);
    }
}

internal static class SceneEvaluator
{
    internal static SceneScore Evaluate(SceneFacts player, SceneSignals signals)
    {
        float threat = player.ThreatPressure
                     + 20f * signals.ThreatAppeared
                     + 18f * signals.ThreatClosingIn;

        float peril = player.IsPassedOut ? 25f : 0f;
        // Falling peril is 45 at a vertical speed of -5 or slower, rising to 85 at -18: -11.5
        // gives 45 + 40 × 0.5 = 65.
        if (player.IsFalling) peril = Mathf.Max(peril, 45f + 40f * Mathf.Clamp01((-player.Velocity.y - 5f) / 13f));
        // Climbing peril is 18 with stamina of 0.45 or more and reaches 83 at zero stamina.
        if (player.IsClimbing) peril = Mathf.Max(peril, 18f + 65f * (1f - Mathf.Clamp01(player.Stamina / 0.45f)));
        if (player.IsTrapped) peril = Mathf.Max(peril, 85f);
        // Affliction only counts above 0.55, adding up to 12 at 1.0.
        peril += 12f * Mathf.Clamp01((player.Affliction - 0.55f) / 0.45f);
        // Only the strongest event pulse is added, so a collapse and damage together do not stack.
        peril += Mathf.Max(105f * signals.Collapse,
                 Mathf.Max(100f * signals.Damage,
                 Mathf.Max(32f * signals.Fall, 32f * signals.Knockdown)));

        // Nearby player and speech counts are capped at 2 each.
        float social = 48f * player.Voice
                     + 8f * Mathf.Clamp(player.NearbyPlayers, 0f, 2f)
                     + 22f * Mathf.Clamp(player.NearbySpeech, 0f, 2f);
        if (player.IsRescuing) social += 35f;
        social += Mathf.Max(45f * signals.Revive, 28f * signals.Rescue);

        // Only one movement state counts, chosen in the order falling or jumping, climbing,
        // sprinting, then plain motion of at least 1.5.
        float activity = player.IsFalling || player.IsJumping ? 22f :
                         player.IsClimbing ? 18f :
                         player.IsSprinting ? 12f :
                         player.Velocity.magnitude >= 1.5f ? 8f : 0f;
        if (player.IsUsingItem) activity += 28f;
        else if (player.HasItem) activity += 3f;

        float scene = SceneScoring.Combine(threat, peril, social, activity, player.FramePotential);
        // Urgency is the largest of the collapse pulse, weighted damage, fast falling, being
        // trapped, direct threat and the fall pulse.
        float urgency = Mathf.Max(signals.Collapse,
                        Mathf.Max(signals.Damage * 0.95f,
                        Mathf.Max(player.IsFalling && player.Velocity.y < -8f ? 0.9f : 0f,
                        Mathf.Max(player.IsTrapped ? 0.85f : 0f, player.DirectThreat * 0.8f))));
        urgency = Mathf.Max(urgency, signals.Fall * 0.75f);
        // Smoothed scene equals the raw scene with no bonus or penalty, so Final starts equal to
        // scene until WithFinal adjusts it.
        return new SceneScore(threat, peril, social, activity, player.FramePotential, scene, scene, 0f, 0f, urgency);
    }

    internal static string Describe(SceneFacts player, SceneSignals signals, SceneScore score)
    {
        // The order of checks sets the priority of labels: a collapse outranks falling, falling
        // outranks being trapped, and so on.
        if (signals.Collapse > .5f) return "passed out";
        if ((player.IsFalling && player.Velocity.y < -8f) || signals.Fall > .5f) return "falling";
        if (player.IsTrapped) return "trapped";
        if (signals.Damage > .5f) return "taking damage";
        if (player.DirectThreat > .5f || (score.Threat >= 45f && score.Threat >= score.Peril)) return "in danger";
        if (signals.Revive > .5f) return "back on their feet";
        if (player.IsRescuing || signals.Rescue > .5f) return "rescue";

        if (player.IsClimbing && player.Stamina < .25f) return "climbing on low stamina";
        float best = Mathf.Max(Mathf.Max(score.Threat, score.Peril), Mathf.Max(score.Social, score.Activity));
        // When every component is below 15 there is no label to give.
        if (best < 15f) return string.Empty;
        if (score.Social >= best) return player.Voice > 0 ? "talking" : "with the group";
        if (score.Activity >= best) return player.IsUsingItem ? "using an item" : (player.IsClimbing ? "climbing" : "on the move");
        return player.IsPassedOut ? "passed out" : string.Empty;
    }

    internal static float GetEventPlayerScore(SceneFacts player, SceneSignals signals, float distance, float focusRange)
    {
        // The base score is 6 plus up to 10 for closeness: 16 at distance 0 and 6 at focusRange or
        // beyond. focusRange is floored at 1.
        float score = 6f + 10f * (1f - Mathf.Clamp01(distance / Mathf.Max(1f, focusRange)));
        score += 42f * player.Voice;
        if (player.IsFalling) score += 45f;
        else if (player.IsClimbing || player.IsJumping) score += 18f;
        else if (player.IsSprinting) score += 8f;
        if (player.IsPassedOut) score += 18f;
        if (player.IsTrapped) score += 60f;
        if (player.IsRescuing) score += 40f;
        if (player.IsUsingItem) score += 28f;
        score += Mathf.Max(85f * signals.Collapse, Mathf.Max(80f * signals.Damage, Mathf.Max(45f * signals.Revive, 25f * signals.Knockdown)));
        return score;
    }
}

internal static class SceneScoring
{
    /// <summary>
    /// Each component is paired with up to 30 from the weighted sum of the other four inputs, and
    /// the best pairing wins. Threat 80 with all else zero gives 80, because its own weight is
    /// removed from the sum. Frame potential only ever adds to other components.
    /// </summary>
    internal static float Combine(float threat, float peril, float social, float activity, float framePotential)
    {
        float sum = threat * 0.18f + peril * 0.22f + social * 0.25f + activity * 0.3f + framePotential * 0.18f;
        return Mathf.Max(
            Mathf.Max(threat + Mathf.Min(30f, sum - threat * 0.18f), peril + Mathf.Min(30f, sum - peril * 0.22f)),
            Mathf.Max(social + Mathf.Min(30f, sum - social * 0.25f), activity + Mathf.Min(30f, sum - activity * 0.3f))
        );
    }
}

internal static class SceneContext
{
    internal static float Connection(float squaredDistance, float range, bool visible)
    {
        // Falls off linearly in squared distance, from 1 at distance 0 to 0 at range; an unseen
        // player is scaled to a quarter. With range 10 and squared distance 25 this gives 0.75
        // when visible and 0.1875 when not.
        return Mathf.Clamp01(1f - squaredDistance / Mathf.Max(1f, range * range)) * (visible ? 1f : 0.25f);
    }
}
