/*
 * Picks which player the spectator camera follows while automatic selection is on, re-scoring
 * every selectable player whenever the telemetry version changes. Apply reads the live spectated
 * player and builds one candidate per selectable snapshot. Each candidate gets a smoothed scene
 * score, a fading stickiness bonus if it is the current target, and a decaying penalty if it was
 * watched recently. SelectionPolicy then decides whether the best candidate, or the most urgent
 * one in an emergency, replaces the current target. SwitchTo either fades through the game's
 * transition or calls Commit directly, and Commit records the new target only once the camera
 * really follows it. Per-player histories persist in a static dictionary until pruned or cleared
 * by EndSession and Reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AutoCameraSpectator
{
    internal static class AutoTargetSelector
    {
        /// <summary>
        /// Changed only through SetActive and Reset; while false, Apply just clears the selection
        /// state and returns.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// Seconds after TargetMaxWatchSeconds over which the current target's stickiness bonus
        /// falls linearly to zero.
        /// </summary>
        private const float LongWatchFadeSeconds = 8f;
        /// <summary>
        /// Largest score taken from a player just left; GetRecentlyWatchedPenalty scales it by a
        /// factor from 1 down to 0.
        /// </summary>
        private const float RecentlyWatchedPenalty = 15f;
        private const float RecentlyWatchedPenaltySeconds = 12f;
        private const float HistoryPruneSeconds = 30f;
        /// <summary>
        /// Exponential smoothing time constants: a rising score catches up faster than a falling
        /// one.
        /// </summary>
        private const float ScoreRiseSeconds = 0.45f;
        private const float ScoreFallSeconds = 1.1f;

        /// <summary>
        /// Keyed by PlayerSnapshot.StableId; holds smoothing and watch timestamps that must survive
        /// between Apply calls.
        /// </summary>
        private static readonly Dictionary<int, TargetHistory> Histories = new();
        /// <summary>
        /// Reused each Apply to avoid allocation; DescribeSwitch sorts it in place, which is
        /// harmless because Apply clears it first.
        /// </summary>
        private static readonly List<TargetCandidate> Candidates = new();
        /// <summary>
        /// int.MinValue never matches a real version, so the first Apply after a reset always
        /// evaluates.
        /// </summary>
        private static int lastTelemetryVersion = int.MinValue;
        /// <summary>
        /// Zero means no known target; SyncCurrentWatch and Commit are the only places that set a
        /// real id.
        /// </summary>
        private static int currentTargetId;
        private static float watchStartedTime;
        /// <summary>
        /// Far in the past so the first switch is never held back by the minimum switch interval.
        /// </summary>
        private static float lastSwitchTime = -9999f;
        /// <summary>
        /// While a fade is in flight Apply waits until this time; -1 means nothing is pending.
        /// </summary>
        private static float pendingUntil = -1f;

        internal static void ToggleByUser()
        {
            if (!SpectatorSession.CanSelectOthers)
            {
                Plugin.Instance.ShowStatus("Player switching is available after death", Color.yellow, 1.4f);
                return;
            }

            // A config-disabled selector is forced off even if the user had it on.
            if (!Plugin.Instance.TargetSelectionEnabled.Value)
            {
                SetActive(false, false, "config disabled");
                Plugin.Instance.ShowStatus("Auto player selection disabled in config", Color.yellow, 1.4f);
                return;
            }

            SetActive(!Active, true, "user toggle");
        }

        // Manually switching abandons the current storyline.
        internal static void OnManualSwitch()
        {
            if (Active && Plugin.SpectatorControlsAllowed()) SetActive(false, true, "manual target switch");
        }

        internal static void Apply()
        {
            // Histories are kept here; only the current-target tracking is cleared, so re-enabling
            // starts a fresh watch.
            if (!CanRun())
            {
                ResetSelectionState();
                return;
            }

            // The version is stored only after both checks pass, so telemetry that arrives during
            // a pending fade is still evaluated once the fade ends.
            if (SpectatorTelemetry.Version == lastTelemetryVersion || Time.unscaledTime < pendingUntil) return;
            lastTelemetryVersion = SpectatorTelemetry.Version;

            float now = Time.unscaledTime;
            // Resolves to 0 when the spectated character has no snapshot.
            int liveCurrentId = (SpectatorTelemetry.TryGet(MainCameraMovement.specCharacter, out PlayerSnapshot livePlayer) ? livePlayer : null)?.StableId ?? 0;
            // Picks up target changes made outside this class, so bonus and penalty timing follow
            // what is really on screen.
            SyncCurrentWatch(liveCurrentId, now);

            IReadOnlyList<PlayerSnapshot> players = SpectatorTelemetry.Players;
            Candidates.Clear();

            TargetCandidate? current = null;
            TargetCandidate? best = null;
            TargetCandidate? urgentBest = null;

            for (int i = 0; i < players.Count; i++)
            {
                PlayerSnapshot player = players[i];
                if (!player.IsSelectable || !SpectatorTelemetry.IsSelectableNow(player.Character)) continue;

                // CreateCandidate updates the player's history, so only selectable players refresh
                // LastSeenTime.
                TargetCandidate candidate = CreateCandidate(player, currentTargetId, now);
                Candidates.Add(candidate);

                // Stays null when the current target is no longer selectable, which ShouldSwitch
                // treats as id 0 with zero score and urgency.
                if (candidate.Player.StableId == currentTargetId) current = candidate;
                if (best == null || candidate.Score > best.Value.Score) best = candidate;

                // Highest urgency wins; equal urgency falls back to the higher final score.
                if (urgentBest == null
                    || candidate.Breakdown.Urgency > urgentBest.Value.Breakdown.Urgency
                    || (candidate.Breakdown.Urgency == urgentBest.Value.Breakdown.Urgency && candidate.Score > urgentBest.Value.Score))
                {
                    urgentBest = candidate;
                }
            }

            // With no current candidate its urgency counts as 0 for the emergency test.
            if (urgentBest != null && SelectionPolicy.IsEmergency(urgentBest.Value.Breakdown.Urgency, current?.Breakdown.Urgency ?? 0f)) best = urgentBest;
            // best may be the current target itself; SelectionPolicy receives both ids to tell the
            // cases apart.
            if (best != null && ShouldSwitch(current, best.Value, now)) SwitchTo(best.Value, current, Candidates, now);

            PruneHistories(now);
        }

        internal static void Reset()
        {
            Active = false;
            EndSession();
        }

        internal static void EndSession()
        {
            // Unlike ResetSelectionState, this also forgets all per-player history and switch
            // timing.
            Histories.Clear();
            Candidates.Clear();
            lastSwitchTime = -9999f;
            pendingUntil = -1f;
            ResetSelectionState();
        }

        private static bool CanRun()
            => Active && Plugin.Instance.TargetSelectionEnabled.Value && SpectatorSession.CanSelectOthers && Plugin.SpectatorControlsAllowed();

        private static TargetCandidate CreateCandidate(PlayerSnapshot player, int currentId, float now)
        {
            TargetHistory history = GetHistory(player.StableId);
            // Marks the player as seen so PruneHistories keeps its history.
            history.LastSeenTime = now;

            SceneScore breakdown = player.Evaluation;
            float finalScene = SmoothScore(history, breakdown.Scene, player.Signals, breakdown.Urgency, now);
            // The bonus applies only to the current target and the penalty only to others; e.g.
            // six seconds after leaving a player, the penalty is (1 - 6/12) × 15 = 7.5.
            float currentBonus = player.StableId == currentId ? GetCurrentTargetBonus(now) : 0f;
            float recentPenalty = player.StableId == currentId ? 0f : GetRecentlyWatchedPenalty(history, now) * RecentlyWatchedPenalty;

            return new TargetCandidate(player, breakdown.WithFinal(finalScene, currentBonus, recentPenalty));
        }

        private static float SmoothScore(TargetHistory history, float sceneScore, SceneSignals signals, float urgency, float now)
        {
            // The first sample is adopted as-is, so a newly seen player has no ramp-up.
            if (!history.HasSmoothedScore)
            {
                history.HasSmoothedScore = true;
                history.SmoothedScore = sceneScore;
                history.LastScoreTime = now;
                return sceneScore;
            }

            // Clamped so a non-advancing clock cannot produce a negative step.
            float delta = Mathf.Max(0f, now - history.LastScoreTime);
            float seconds = sceneScore >= history.SmoothedScore ? ScoreRiseSeconds : ScoreFallSeconds;
            // Fraction of the gap closed this step; e.g. after 0.45 s a rising score closes 1 -
            // e^-1 ≈ 63% of the gap, and a falling one about 34%.
            float response = 1f - Mathf.Exp(-delta / Mathf.Max(0.001f, seconds));
            // Do not make genuinely urgent moments wait for a remembered value to decay.
            if (urgency >= 0.65f) response = Mathf.Max(response, 0.85f);
            else if (signals.ThreatAppeared > 0.5f) response = Mathf.Max(response, 0.65f);
            // Clamp01 matters only because the urgency floors above can raise the response.
            history.SmoothedScore = Mathf.Lerp(history.SmoothedScore, sceneScore, Mathf.Clamp01(response));
            history.LastScoreTime = now;
            return history.SmoothedScore;
        }

        private static bool ShouldSwitch(TargetCandidate? current, TargetCandidate best, float now)
        {
            // The emergency interval passed on is never longer than the normal minimum interval.
            Plugin config = Plugin.Instance;
            float interval = config.TargetSwitchMinInterval.Value;
            return SelectionPolicy.ShouldSwitch(
                current?.Player.StableId ?? 0, current?.Score ?? 0f, current?.Breakdown.Urgency ?? 0f,
                best.Player.StableId, best.Score, best.Breakdown.Urgency,
                now - lastSwitchTime, interval,
                Mathf.Min(interval, config.TargetEmergencySwitchInterval.Value), config.TargetSwitchScoreLead.Value);
        }

        private static void SwitchTo(TargetCandidate candidate, TargetCandidate? previous, List<TargetCandidate> candidates, float now)
        {
            // Built before switching because DescribeSwitch reorders the candidate list; null when
            // score debugging is off.
            string log = DescribeSwitch(candidate, previous, candidates);
            Transitions transitions = Transitions.instance;
            // Without a transitions instance the switch commits at once even for a distant target.
            if (NeedsCut(candidate.Player.Character) && transitions != null)
            {
                // Caps how long Apply stays paused if the midpoint callback never runs.
                pendingUntil = now + 1.5f;
                try
                {
                    // Some scene/player replacements can complete a local fade-in without reaching the midpoint action.
                    transitions.PlayTransition(TransitionType.Spectate, () =>
                    {
                        pendingUntil = -1f;
                        if (CanRun()) Commit(candidate, Time.unscaledTime, log);
                    }, 5f, 5f);
                }
                catch (Exception exception)
                {
                    // Clears the pause so Apply is not blocked after the direct switch.
                    pendingUntil = -1f;
                    Plugin.Log.LogWarning($"Spectator fade unavailable, switching directly: {exception.Message}");
                    Commit(candidate, now, log);
                }
                return;
            }

            Commit(candidate, now, log);
        }

        // The game's Spectate type is not an every-switch fade. Cut only for a visibly distant target.
        private static bool NeedsCut(Character target)
        {
            Character current = MainCameraMovement.specCharacter;
            float maximumDistance = Plugin.Instance.TargetTransitionDistance.Value;
            // With no current character or a non-positive distance setting, every switch fades.
            if (current == null || maximumDistance <= 0f) return true;

            Vector3 from = SpectatorTelemetry.GetLivePosition(current, default);
            Vector3 to = SpectatorTelemetry.GetLivePosition(target, default);
            return Vector3.Distance(from, to) > maximumDistance;
        }

        private static void Commit(TargetCandidate candidate, float now, string log)
        {
            // Captured before selection so the target being left can be marked as watched.
            int previousId = currentTargetId;
            try
            {
                // On failure or exception nothing is recorded, so Apply may retry on the next
                // telemetry version.
                if (!SpectatorSession.TrySelect(candidate.Player.Character)) return;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Automatic spectator target switch failed: {exception.Message}");
                return;
            }

            // Records the switch only if the camera now follows the chosen character.
            if (MainCameraMovement.specCharacter != candidate.Player.Character) return;

            // Starting the previous target's watched time begins its recently-watched penalty.
            if (previousId != 0 && previousId != candidate.Player.StableId && Histories.TryGetValue(previousId, out TargetHistory previous))
                previous.LastWatchedTime = now;

            currentTargetId = candidate.Player.StableId;
            watchStartedTime = now;
            // Set only on a successful commit, so failed attempts do not restart the minimum
            // interval.
            lastSwitchTime = now;
            EventFramer.Reset();

            if (log != null) Plugin.Log.LogInfo(log);
            if (Plugin.Instance.TargetShowSwitchReason.Value)
            {
                PlayerSnapshot player = candidate.Player;
                string reason = SceneEvaluator.Describe(player.Scene, player.Signals, candidate.Breakdown);
                // The status shows just the name when Describe returns nothing.
                Plugin.Instance.ShowStatus(reason.Length == 0 ? player.Name : player.Name + ": " + reason, Color.white, 2f);
            }
        }

        private static void SyncCurrentWatch(int id, float now)
        {
            if (currentTargetId == id) return;
            // The player being left gets a watched time so it picks up the recently-watched
            // penalty.
            if (currentTargetId != 0 && Histories.TryGetValue(currentTargetId, out TargetHistory history)) history.LastWatchedTime = now;
            currentTargetId = id;
            watchStartedTime = now;
        }

        private static void PruneHistories(float now)
        {
            // Created lazily and removed after the loop, since a Dictionary cannot be modified
            // while it is enumerated.
            List<int> stale = null;
            foreach (KeyValuePair<int, TargetHistory> entry in Histories)
            {
                // A history survives while the player was seen or watched within the last 30
                // seconds.
                float lastKnown = Mathf.Max(entry.Value.LastSeenTime, entry.Value.LastWatchedTime);
                if (now - lastKnown <= HistoryPruneSeconds) continue;
                stale ??= new List<int>();
                stale.Add(entry.Key);
            }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++) Histories.Remove(stale[i]);
        }

        private static TargetHistory GetHistory(int id)
        {
            if (!Histories.TryGetValue(id, out TargetHistory history))
            {
                history = new TargetHistory();
                Histories[id] = history;
            }
            return history;
        }

        private static float GetCurrentTargetBonus(float now)
        {
            Plugin config = Plugin.Instance;
            // The bonus fades only after at least one second of watching; e.g. with a 20 s limit
            // and a bonus of 10, it is 5 at 24 s watched and 0 from 28 s.
            float fadeStart = Mathf.Max(1f, config.TargetMaxWatchSeconds.Value);
            float overtime = Mathf.Clamp01((Mathf.Max(0f, now - watchStartedTime) - fadeStart) / LongWatchFadeSeconds);
            return Mathf.Max(0f, config.TargetStickinessBonus.Value) * (1f - overtime);
        }

        private static float GetRecentlyWatchedPenalty(TargetHistory history, float now)
        {
            // The -9999 default means never watched, so there is no penalty.
            if (history.LastWatchedTime <= 0f) return 0f;
            return 1f - Mathf.Clamp01((now - history.LastWatchedTime) / RecentlyWatchedPenaltySeconds);
        }

        private static void SetActive(bool active, bool showMessage, string reason)
        {
            // Repeating the current state does nothing and shows no message.
            if (Active == active) return;

            Active = active;
            ResetSelectionState();
            // Only enabling clears the switch timer, so the first automatic switch can happen
            // immediately.
            if (active) lastSwitchTime = -9999f;

            if (showMessage)
                Plugin.Instance.ShowStatus(active ? "Auto player selection: ON" : "Auto player selection: OFF", active ? Color.green : Color.yellow, 1.4f);

            Plugin.Log.LogInfo($"Automatic player selection {(active ? "enabled" : "disabled")} ({reason}).");
        }

        private static void ResetSelectionState()
        {
            currentTargetId = 0;
            watchStartedTime = 0f;
            lastTelemetryVersion = int.MinValue;
        }

        private static string DescribeSwitch(TargetCandidate selected, TargetCandidate? previous, List<TargetCandidate> candidates)
        {
            // Returning null also skips the sort when debug scores are off.
            if (!Plugin.Instance.TargetDebugScores.Value) return null;

            // Logging only the selected target makes threshold and anti-flick tuning opaque.
            candidates.Sort((left, right) => right.Score.CompareTo(left.Score));
            // Logs at most the top three candidates by final score.
            int count = Math.Min(3, candidates.Count);
            var top = new List<string>(count);
            for (int i = 0; i < count; i++) top.Add(FormatCandidate(candidates[i]));

            return $"Auto target switch: selected={FormatCandidate(selected)}; previous={(previous == null ? "none" : FormatCandidate(previous.Value))}; top={string.Join(" | ", top)}";
        }

        private static string FormatCandidate(TargetCandidate candidate)
        {
            SceneScore breakdown = candidate.Breakdown;
            return $"{candidate.Player.Name}#{candidate.Player.StableId} " +
                $"final={breakdown.Final:0.0} scene={breakdown.SmoothedScene:0.0}/{breakdown.Scene:0.0} " +
                $"threat={breakdown.Threat:0.0} peril={breakdown.Peril:0.0} social={breakdown.Social:0.0} " +
                $"activity={breakdown.Activity:0.0} frame={breakdown.FramePotential:0.0} " +
                $"urgency={breakdown.Urgency:0.00} " +
                $"voice={candidate.Player.Scene.Voice:0.00} nearbySpeech={candidate.Player.Scene.NearbySpeech:0.00} " +
                $"damage={candidate.Player.Signals.Damage:0.00} fall={candidate.Player.Signals.Fall:0.00} " +
                $"collapse={candidate.Player.Signals.Collapse:0.00} rescue={candidate.Player.Signals.Rescue:0.00} " +
                $"sticky={breakdown.CurrentBonus:0.0} recent=-{breakdown.RecentlyWatchedPenalty:0.0}";
        }

        /// <summary>
        /// Pairs a snapshot with its final score breakdown; Score is the Final value that ranking
        /// and switching compare.
        /// </summary>
        private readonly struct TargetCandidate
        {
            internal TargetCandidate(PlayerSnapshot player, SceneScore breakdown)
            {
                Player = player;
                Breakdown = breakdown;
            }

            internal PlayerSnapshot Player { get; }
            internal SceneScore Breakdown { get; }
            internal float Score => Breakdown.Final;
        }

        private sealed class TargetHistory
        {
            internal float LastSeenTime { get; set; }
            /// <summary>
            /// The sentinel means never watched, which GetRecentlyWatchedPenalty turns into no
            /// penalty.
            /// </summary>
            internal float LastWatchedTime { get; set; } = -9999f;
            internal bool HasSmoothedScore { get; set; }
            internal float SmoothedScore { get; set; }
            internal float LastScoreTime { get; set; }
        }
    }
}
