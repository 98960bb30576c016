/*
 * Chooses which nearby subjects an event camera keeps in frame around a spectated character and
 * publishes their live points. When SpectatorTelemetry.Version changes, Update runs two steps.
 * BuildSubjects gathers the character as an anchor plus threats, other players and an item in use,
 * each passing score, range and sight filters. SelectGroup then searches groups led by each
 * non-anchor subject and keeps the held group unless a better or emergency group wins. Every
 * Update refreshes LivePoints and LiveSources with the character first, then held subjects, then
 * outgoing ones during a transition. IsVisibleFrom answers sight queries against those lists,
 * caching results per origin until the next Update.
 */
using BepInEx;
using System.Collections.Generic;
using UnityEngine;

namespace AutoCameraSpectator;

internal static class EventFramer
{
    /// <summary>
    /// Rebuilt on each telemetry change and sorted by CompareSubjects; whenever telemetry exists,
    /// index 0 is the anchor character.
    /// </summary>
    private static readonly List<FrameSubject> Subjects = new();
    /// <summary>
    /// Group currently framed; SelectGroup replaces entries with fresh Subjects copies, and Update
    /// drops any whose point is lost.
    /// </summary>
    private static readonly List<FrameSubject> Held = new();
    private static readonly List<FrameSubject> Best = new();
    /// <summary>
    /// Group being assembled by TryAdd; Best keeps the most preferred Candidate of the current
    /// search.
    /// </summary>
    private static readonly List<FrameSubject> Candidate = new();
    /// <summary>
    /// Previous group, still merged into LivePoints until transitionUntil wherever it fits the
    /// shot.
    /// </summary>
    private static readonly List<FrameSubject> Outgoing = new();
    /// <summary>
    /// Shared buffer overwritten by FillPoints from SelectGroup, TryAdd and Score, so it is valid
    /// only right after the call that filled it.
    /// </summary>
    private static readonly List<FramePoint> Scratch = new();
    /// <summary>
    /// Parallel to LiveSources: entry i of each belongs to the same subject, and both start with
    /// the spectated character.
    /// </summary>
    private static readonly List<FramePoint> LivePoints = new();
    private static readonly List<Component> LiveSources = new();
    /// <summary>
    /// Visibility cache for up to four origins: per slot, CachedKnown marks tested point indices,
    /// CachedVisible those that passed, CachedOpen whether the origin itself was clear.
    /// </summary>
    private static readonly Vector3[] CachedOrigins = new Vector3[4];
    private static readonly int[] CachedKnown = new int[4];
    private static readonly int[] CachedVisible = new int[4];
    private static readonly bool[] CachedOpen = new bool[4];
    /// <summary>
    /// cachedCount is the number of filled slots and is cleared each Update; cacheNext is the
    /// round-robin slot to overwrite once all four are used.
    /// </summary>
    private static int cachedCount, cacheNext;
    private static int targetId, telemetryVersion = -1;
    private static float holdStartedTime, transitionUntil;

    internal static IReadOnlyList<FramePoint> Points => LivePoints;

    /// <summary>
    /// Runs the subject rebuild and group search only when the telemetry version changed, but
    /// refreshes points on every call.
    /// </summary>
    internal static void Update(Vector3 origin, Character character, Vector3 shotDirection, float aspect, float maxFov)
    {
        var characterId = character.GetInstanceID();
        if (targetId != characterId)
        {
            // A different spectated character invalidates all held groups and cached visibility.
            Reset();
            targetId = characterId;
        }
        var plugin = Plugin.Instance;
        if (telemetryVersion != SpectatorTelemetry.Version)
        {
            telemetryVersion = SpectatorTelemetry.Version;
            BuildSubjects(character, origin);
            SelectGroup(origin, shotDirection, aspect, maxFov);
        }

        LivePoints.Clear();
        LiveSources.Clear();
        // Indices are rebuilt below, so cached visibility bits would no longer match their points.
        cachedCount = 0;
        // The character always takes index 0; its anchor entry in Held is skipped below so it
        // appears once.
        LivePoints.Add(FrameSubject.CharacterPoint(character));
        LiveSources.Add(character);
        for (var index = 0; index < Held.Count; index++)
        {
            var subject = Held[index];
            if (subject.IsAnchor)
                continue;
            // A held subject that lost its point leaves the group at once; index-- keeps the loop
            // on the shifted element.
            if (subject.TryGetPoint(out var point)) { LivePoints.Add(point); LiveSources.Add(subject.Source); }
            else Held.RemoveAt(index--);
        }

        if (Time.unscaledTime < transitionUntil)
        {
            for (var index = 0; index < Outgoing.Count; index++)
            {
                var subject = Outgoing[index];
                // Skips anchors, subjects still held, subjects without a point, and calm subjects
                // (urgency below 0.65) while the held group is urgent.
                if (subject.IsAnchor || FindId(Held, subject.Id) >= 0 ||
                    !subject.TryGetPoint(out var point) ||
                    Urgency(Held) >= 0.65f && subject.Urgency < 0.65f)
                    continue;
                LivePoints.Add(point);
                // Trial add: the point is removed again if the required retreat would exceed
                // EventMaxDistance.
                if (!CanCompose(LivePoints, shotDirection, aspect, maxFov, plugin)) LivePoints.RemoveAt(LivePoints.Count - 1);
                else LiveSources.Add(subject.Source);
            }
        }
        else Outgoing.Clear();
    }

    internal static void Reset()
    {
        targetId = 0;
        telemetryVersion = -1;
        holdStartedTime = transitionUntil = 0f;
        Subjects.Clear();
        Held.Clear();
        Best.Clear();
        Candidate.Clear();
        Outgoing.Clear();
        Scratch.Clear();
        LivePoints.Clear();
        LiveSources.Clear();
        cachedCount = 0;
    }

    /// <summary>
    /// Memoises per origin as bits of an int, so only indices 0 to 30 are cached and higher ones
    /// are tested directly; out-of-range indices report false.
    /// </summary>
    internal static bool IsVisibleFrom(Vector3 origin, int index)
    {
        if (index >= LivePoints.Count || index >= LiveSources.Count) return false;
        if (index >= 31) return IsVisible(origin, LivePoints[index], LiveSources[index]);
        int slot = -1;
        for (var i = 0; i < cachedCount; i++)
            if (CachedOrigins[i] == origin) { slot = i; break; }
        if (slot < 0)
        {
            // Fills a free slot first, then overwrites round-robin. Example: all four filled and
            // cacheNext 2 reuses slot 2 and sets cacheNext to 3.
            slot = cachedCount < CachedOrigins.Length ? cachedCount++ : cacheNext;
            cacheNext = (slot + 1) % CachedOrigins.Length;
            CachedOrigins[slot] = origin;
            CachedKnown[slot] = CachedVisible[slot] = 0;
            // An origin blocked at radius 0.01 sees nothing, so its points are recorded hidden
            // without casting rays.
            CachedOpen[slot] = CameraPhysics.Shared.IsClear(origin, 0.01f);
        }
        int bit = 1 << index;
        if ((CachedKnown[slot] & bit) != 0) return (CachedVisible[slot] & bit) != 0;
        var visible = CachedOpen[slot] && SampleRays(origin, LivePoints[index], LiveSources[index]);
        CachedKnown[slot] |= bit; if (visible) CachedVisible[slot] |= bit;
        return visible;
    }

    private static bool IsVisible(Vector3 origin, FramePoint point, Component source) =>
        CameraPhysics.Shared.IsClear(origin, 0.01f) && SampleRays(origin, point, source);

    /// <summary>
    /// At least two of three rays must be clear: centre, 0.55 radius above and 0.55 radius below.
    /// Example: centre blocked with top and bottom clear gives true; centre and top blocked returns
    /// false without the bottom ray.
    /// </summary>
    private static bool SampleRays(Vector3 origin, FramePoint point, Component source)
    {
        var physics = CameraPhysics.Shared;
        var ringRise = point.Radius * 0.55f;
        var visible = physics.HasClearRay(origin, point.Position, source) ? 1 : 0;
        if (physics.HasClearRay(origin, point.Position + Vector3.up * ringRise, source)) visible++;
        if (visible == 2) return true;
        return visible == 1 && physics.HasClearRay(origin, point.Position - Vector3.up * ringRise, source);
    }

    /// <summary>
    /// With no telemetry Subjects stays empty and SelectGroup leaves Held unchanged. Each Id shifts
    /// the instance or stable id left by two and stores a kind tag in the low bits (0 anchor, 1
    /// threat, 2 player, 3 item), so equal raw ids of different kinds stay distinct.
    /// </summary>
    private static void BuildSubjects(Character character, Vector3 origin)
    {
        Subjects.Clear();
        if (!SpectatorTelemetry.TryGet(character, out var own) || own == null) return;
        // The anchor bypasses AddSubject filters, so it is present whenever telemetry exists.
        Subjects.Add(new FrameSubject((long)character.GetInstanceID() << 2, character, 28f, true,
            urgency: own.Evaluation.Urgency));
        var plugin = Plugin.Instance;
        var viewRange = plugin.EventLookFocusRange.Value;
        var anchor = SpectatorTelemetry.GetLivePosition(character, default);
        // Targeted threats score at least 45; urgency is the direct threat strength scaled by 0.8.
        foreach (var threat in own.Threats)
            if (threat.Source != null)
                AddSubject(new((long)threat.StableId << 2 | 1, threat.Source,
                    threat.Targeted ? Mathf.Max(45f, threat.Pressure) : threat.Pressure, false, threat.Radius,
                    ThreatScoring.DirectStrength(threat.Pressure, threat.Distance, threat.Visible, threat.Targeted) * 0.8f),
                    origin, anchor, viewRange, plugin);
        foreach (var player in SpectatorTelemetry.Players)
        {
            if (player.Character == character || !SpectatorTelemetry.IsSelectableNow(player.Character)) continue;
            var distance = Vector3.Distance(anchor, SpectatorTelemetry.GetLivePosition(player.Character, default));
            var characterData = character.data;
            var involved = player.Character == characterData.carrier || player.Character == characterData.carriedPlayer ||
                player.Character == CharacterInteractions.Grabbed(characterData) || player.Character == CharacterInteractions.Grabbing(characterData);
            var subjectScore = SceneEvaluator.GetEventPlayerScore(player.Scene, player.Signals, distance, viewRange);
            // Players carrying, carried by, grabbing or grabbed by the character score at least
            // 65; otherwise calm players drop to 35% while the character is urgent.
            if (involved) subjectScore = Mathf.Max(65f, subjectScore);
            else if (own.Evaluation.Urgency >= 0.65f && player.Evaluation.Urgency < 0.65f)
                subjectScore *= 0.35f;
            AddSubject(new((long)player.Character.GetInstanceID() << 2 | 2, player.Character,
                subjectScore,
                false, urgency: player.Evaluation.Urgency), origin, anchor, viewRange, plugin);
        }
        // The current item is framed only while telemetry reports it in use.
        var item = character.data.currentItem;
        if (item != null && own.Scene.IsUsingItem)
            AddSubject(new((long)item.GetInstanceID() << 2 | 3, item, 42f, false), origin, anchor, viewRange, plugin);
        Subjects.Sort(CompareSubjects);
    }

    private static void AddSubject(FrameSubject subject, Vector3 origin, Vector3 anchor, float range, Plugin plugin)
    {
        // Held subjects need only 80% of EventMinSubjectScore; with a minimum of 30, a held
        // subject passes at 24 but a new one needs 30.
        var heldIndex = FindId(Held, subject.Id);
        var alreadyHeld = heldIndex >= 0;
        if (!EventGroupPolicy.Interesting(subject.Score, plugin.EventMinSubjectScore.Value, alreadyHeld)) return;
        if (!subject.TryGetPoint(out var point) || Vector3.Distance(anchor, point.Position) > range) return;
        // Hidden from the camera origin, a held subject survives only within
        // EventOcclusionGraceSeconds and keeps its old LastVisible so the grace is not renewed. A
        // new subject survives if seen from 0.6 above the character.
        if (plugin.LineOfSightChecks.Value && !IsVisible(origin, point, subject.Source))
        {
            if (alreadyHeld && Time.unscaledTime - Held[heldIndex].LastVisible <= plugin.EventOcclusionGraceSeconds.Value)
                subject.LastVisible = Held[heldIndex].LastVisible;
            else if (alreadyHeld || !IsVisible(anchor + Vector3.up * 0.6f, point, subject.Source))
                return;
        }
        Subjects.Add(subject);
    }

    /// <summary>
    /// Anchors first, then urgency 0.65 or above, then higher score, then lower Id, so equal scores
    /// sort the same way on every rebuild.
    /// </summary>
    private static int CompareSubjects(FrameSubject left, FrameSubject right)
    {
        if (left.IsAnchor != right.IsAnchor) return left.IsAnchor ? -1 : 1;
        var leftEmergency = left.Urgency >= 0.65f;
        var rightEmergency = right.Urgency >= 0.65f;
        if (leftEmergency != rightEmergency) return leftEmergency ? -1 : 1;
        var score = right.Score.CompareTo(left.Score);
        return score != 0 ? score : left.Id.CompareTo(right.Id);
    }

    private static void SelectGroup(Vector3 origin, Vector3 shotDirection, float aspect, float maxFov)
    {
        var plugin = Plugin.Instance;
        if (Subjects.Count == 0) return;
        // A held group over EventMaxSubjects, or with a member missing from Subjects, cannot be
        // kept; the missing member stays in Held until a switch.
        var keepHeld = Held.Count > 0 && Held.Count <= plugin.EventMaxSubjects.Value;
        for (var index = 0; index < Held.Count; index++)
        {
            var previousIndex = FindId(Subjects, Held[index].Id);
            if (previousIndex < 0) { keepHeld = false; continue; }
            Held[index] = Subjects[previousIndex];
        }
        Held.Sort(CompareSubjects);
        // Held groups use relaxed HeldRatio thresholds and may compose either at the current shot
        // direction or after ConstrainDirection toward their focus.
        keepHeld &= IsCoherent(Held, plugin, true);
        keepHeld &= FillPoints(Held, Scratch) && (CanCompose(Scratch, shotDirection, aspect, maxFov, plugin) ||
            FrameGeometry.ConstrainDirection(Scratch, origin,
            CameraMath.WithPitchOffset(FrameGeometry.Focus(Scratch) - origin, 0f), maxFov, aspect,
            0.02f, out _));
        var currentScore = keepHeld ? Score(Held, shotDirection, aspect, maxFov, plugin) : 0f;

        // Best starts as the anchor alone with score 0 and stays so if no candidate is preferred.
        Best.Clear();
        Best.Add(Subjects[0]);
        var bestScore = 0f;
        var currentUrgency = Urgency(Held);
        // Each non-anchor subject leads one candidate: the anchor, that subject, then subjects
        // that support its score and lie within NearbyPlayerRange of it, up to EventMaxSubjects.
        for (var start = 1; start < Subjects.Count; start++)
        {
            Candidate.Clear(); Candidate.Add(Subjects[0]);
            if (!TryAdd(Subjects[start], shotDirection, aspect, maxFov, plugin)) continue;
            for (var index = 1; index < Subjects.Count && Candidate.Count < plugin.EventMaxSubjects.Value; index++)
            {
                if (index == start || !EventGroupPolicy.Supports(Subjects[index].Score, Subjects[start].Score,
                    plugin.EventMinSubjectScore.Value, plugin.EventSecondaryScoreRatio.Value) ||
                    Vector3.Distance(Subjects[start].TryGetPoint(out var primary) ? primary.Position : Vector3.zero,
                    Subjects[index].TryGetPoint(out var secondary) ? secondary.Position : Vector3.zero) > plugin.NearbyPlayerRange.Value) continue;
                TryAdd(Subjects[index], shotDirection, aspect, maxFov, plugin);
            }

            var candidateScore = Score(Candidate, shotDirection, aspect, maxFov, plugin);
            var candidateUrgency = Urgency(Candidate);
            // Emergency status relative to the held urgency outranks score; equal scores keep the
            // earlier candidate.
            if (EventGroupPolicy.Prefer(candidateScore, candidateUrgency, bestScore, Urgency(Best), currentUrgency))
            {
                bestScore = candidateScore; Best.Clear(); Best.AddRange(Candidate);
            }
        }

        var now = Time.unscaledTime;
        // Outside an emergency, KeepCurrent weighs hold time and score lead; returning here leaves
        // Held, Outgoing and the hold timer untouched.
        if (!SelectionPolicy.IsEmergency(Urgency(Best), Urgency(Held)) && FrameGeometry.KeepCurrent(keepHeld, currentScore, bestScore, now - holdStartedTime,
            plugin.EventLookMinHoldSeconds.Value, plugin.EventLookSwitchScoreLead.Value)) return;
        // On a switch the old group becomes Outgoing for EventTransitionSeconds and the hold timer
        // restarts.
        Outgoing.Clear(); Outgoing.AddRange(Held); Held.Clear(); Held.AddRange(Best); Held.Sort(CompareSubjects);
        holdStartedTime = now; transitionUntil = now + plugin.EventTransitionSeconds.Value;
    }

    /// <summary>
    /// Keeps the subject only if Candidate stays coherent at full thresholds and composable;
    /// otherwise Candidate is restored.
    /// </summary>
    private static bool TryAdd(FrameSubject subject, Vector3 direction, float aspect, float maxFov, Plugin plugin)
    {
        Candidate.Add(subject);
        if (IsCoherent(Candidate, plugin, false) && FillPoints(Candidate, Scratch) &&
            CanCompose(Scratch, direction, aspect, maxFov, plugin))
            return true;
        Candidate.RemoveAt(Candidate.Count - 1);
        return false;
    }

    /// <summary>
    /// Compares each non-anchor member with the highest scorer (first wins ties) by Supports and by
    /// distance within NearbyPlayerRange. Held groups scale score thresholds by 0.8 and divide
    /// range by 0.8, so range 10 allows 12.5. No non-anchor member means coherent; a primary
    /// without a point fails.
    /// </summary>
    private static bool IsCoherent(List<FrameSubject> members, Plugin plugin, bool held)
    {
        var primaryIndex = -1;
        for (var index = 0; index < members.Count; index++)
            if (!members[index].IsAnchor && (primaryIndex < 0 || members[index].Score > members[primaryIndex].Score)) primaryIndex = index;
        if (primaryIndex < 0) return true;
        if (!members[primaryIndex].TryGetPoint(out var primary)) return false;
        var ratio = held ? EventGroupPolicy.HeldRatio : 1f;
        for (var index = 0; index < members.Count; index++)
            if (!members[index].IsAnchor && index != primaryIndex &&
                (!EventGroupPolicy.Supports(members[index].Score, members[primaryIndex].Score,
                    plugin.EventMinSubjectScore.Value * ratio, plugin.EventSecondaryScoreRatio.Value * ratio) ||
                !members[index].TryGetPoint(out var point) ||
                Vector3.Distance(primary.Position, point.Position) > plugin.NearbyPlayerRange.Value / ratio))
                return false;
        return true;
    }

    /// <summary>
    /// Highest member urgency; 0 for an empty list.
    /// </summary>
    private static float Urgency(List<FrameSubject> members)
    {
        var result = 0f;
        foreach (var subject in members)
            result = Mathf.Max(result, subject.Urgency);
        return result;
    }

    /// <summary>
    /// Composable when the retreat needed to fit every point inside EventScreenMargin is at most
    /// EventMaxDistance; an empty set never composes.
    /// </summary>
    private static bool CanCompose(IReadOnlyList<FramePoint> points, Vector3 direction, float aspect, float maxFov, Plugin plugin)
    {
        if (points.Count == 0)
            return false;

        var focus = FrameGeometry.Focus(points);
        var retreat = FrameGeometry.RequiredRetreat(points, focus, direction, maxFov, aspect, plugin.EventScreenMargin.Value);
        return retreat <= plugin.EventMaxDistance.Value;
    }

    /// <summary>
    /// Fails if any subject lacks a point, leaving the buffer partly filled, or if the list is
    /// empty.
    /// </summary>
    private static bool FillPoints(List<FrameSubject> subjects, List<FramePoint> points)
    {
        points.Clear();
        for (var index = 0; index < subjects.Count; index++)
        {
            if (!subjects[index].TryGetPoint(out var point)) return false;
            points.Add(point);
        }

        return points.Count > 0;
    }

    private static int FindId(List<FrameSubject> subjects, long id)
    {
        for (var index = 0; index < subjects.Count; index++)
            if (subjects[index].Id == id) return index;
        return -1;
    }

    /// <summary>
    /// Example: scores 60 and 40 with retreat 5 and EventMaxDistance 10 give 60 + min(24, 7.2) - 18
    /// * 0.5 = 58.2. Returns 0 when no non-anchor member scores above 0 or a point is missing;
    /// overwrites Scratch.
    /// </summary>
    private static float Score(List<FrameSubject> members, Vector3 direction, float aspect, float maxFov, Plugin plugin)
    {
        var primary = 0f;
        var supporting = 0f;
        for (var index = 0; index < members.Count; index++)
        {
            if (members[index].IsAnchor)
                continue;

            primary = Mathf.Max(primary, members[index].Score);
            supporting += members[index].Score;
        }
        if (primary == 0f || !FillPoints(members, Scratch)) return 0f;
        var focus = FrameGeometry.Focus(Scratch);
        var retreat = FrameGeometry.RequiredRetreat(Scratch, focus, direction, maxFov, aspect, plugin.EventScreenMargin.Value);
        return EventGroupPolicy.Score(primary, supporting - primary, retreat, plugin.EventMaxDistance.Value);
    }

    /// <summary>
    /// Value type, so Held entries are replaced by fresh Subjects copies rather than updated in
    /// place.
    /// </summary>
    private struct FrameSubject
    {
        internal FrameSubject(long id, Component source, float score, bool isAnchor, float radius = 0.25f, float urgency = 0f)
        {
            Id = id;
            Source = source;
            Score = score;
            IsAnchor = isAnchor;
            // Starts at construction time, so each rebuild refreshes it unless AddSubject carries
            // an older value forward.
            LastVisible = Time.unscaledTime;
            Radius = radius;
            Urgency = urgency;
        }

        internal long Id { get; }
        internal Component Source { get; }
        internal float Score { get; }
        internal bool IsAnchor { get; }
        internal float LastVisible { get; set; }
        internal float Radius { get; }
        internal float Urgency { get; }

        /// <summary>
        /// Radius is the position-to-head distance plus 0.45, clamped to 0.7..2; a head 0.9 above
        /// gives 1.35, 1.8 above gives 2.
        /// </summary>
        internal static FramePoint CharacterPoint(Character character)
        {
            var position = SpectatorTelemetry.GetLivePosition(character, default);
            var head = SpectatorTelemetry.GetLiveHeadPosition(character, position);
            return new FramePoint(position, Mathf.Clamp(Vector3.Distance(position, head) + 0.45f, 0.7f, 2f));
        }

        /// <summary>
        /// No point for destroyed or inactive sources, missing or dead characters, or items not
        /// held by MainCameraMovement.specCharacter. A Spider uses its spider transform when set;
        /// other sources use their own transform with the subject's Radius.
        /// </summary>
        internal bool TryGetPoint(out FramePoint point)
        {
            point = default;
            if (Source == null || !Source.gameObject.activeInHierarchy)
                return false;

            if (Source is Character character)
            {
                if (character.data == null || character.data.dead) return false;
                point = CharacterPoint(character);
                return true;
            }

            if (Source is Item item &&
                (MainCameraMovement.specCharacter == null || MainCameraMovement.specCharacter.data.currentItem != item))
                return false;
            var position = Source is Spider spider && spider.spider != null ? spider.spider.transform.position : Source.transform.position;
            point = new FramePoint(position, Radius);
            return true;
        }
    }
}

internal static class EventGroupPolicy
{
    internal const float HeldRatio = 0.8f;
    private const float SupportCap = 24f;
    private const float RetreatPenalty = 18f;

    /// <summary>
    /// Held subjects pass at 80% of the minimum.
    /// </summary>
    internal static bool Interesting(float score, float minimum, bool alreadyHeld) =>
        score >= minimum * (alreadyHeld ? HeldRatio : 1f);

    /// <summary>
    /// Must meet both the absolute minimum and the given fraction of the primary's score.
    /// </summary>
    internal static bool Supports(float score, float primary, float minimum, float ratio) =>
        score >= Mathf.Max(minimum, primary * ratio);

    /// <summary>
    /// Support adds 18% of the other members' total, capped at 24; up to 18 is subtracted as
    /// retreat approaches maxDistance, which is floored at 1.
    /// </summary>
    internal static float Score(float primary, float supportingSum, float retreat, float maxDistance) =>
        primary + Mathf.Min(SupportCap, supportingSum * 0.18f) -
        RetreatPenalty * Mathf.Clamp01(retreat / Mathf.Max(1f, maxDistance));

    /// <summary>
    /// An emergency candidate beats a non-emergency best regardless of score, and a non-emergency
    /// candidate never beats an emergency best; otherwise the strictly higher score wins.
    /// </summary>
    internal static bool Prefer(float candidateScore, float candidateUrgency,
        float bestScore, float bestUrgency, float currentUrgency)
    {
        var candidateEmergency = SelectionPolicy.IsEmergency(candidateUrgency, currentUrgency);
        var bestEmergency = SelectionPolicy.IsEmergency(bestUrgency, currentUrgency);
        return candidateEmergency == bestEmergency ? candidateScore > bestScore : candidateEmergency;
    }
}
