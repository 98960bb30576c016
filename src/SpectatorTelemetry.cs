/*
 * Builds a periodic picture of every player character for the auto-camera: position, motion,
 * stamina, harm, voice, nearby players and threats, then scores each player through
 * SceneEvaluator. Tick runs on a throttled timer and calls Refresh, which rebuilds all snapshots
 * in a fixed order: per-player facts, pairwise closeness, bot and world threats, then event
 * signals and framing. Voice levels arrive separately from a Harmony postfix on the audio callback
 * and are read back through a per-handler peak meter. World hazards are rescanned one type at a
 * time by WorldThreats to spread the cost of object searches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace AutoCameraSpectator
{
    internal static class SpectatorTelemetry
    {
        /// <summary>
        /// Rebuilt on every Refresh and exposed read-only through Players; PlayersById indexes the
        /// same snapshot objects.
        /// </summary>
        private static readonly List<PlayerSnapshot> PlayerSnapshots = new List<PlayerSnapshot>();
        private static readonly Dictionary<int, PlayerSnapshot> PlayersById = new Dictionary<int, PlayerSnapshot>();
        /// <summary>
        /// Keyed by stable id and kept across refreshes so SceneEventMemory can compare one refresh
        /// with the next; pruned in UpdateEvents.
        /// </summary>
        private static readonly Dictionary<int, SceneEventMemory> EventMemories = new Dictionary<int, SceneEventMemory>();
        private static readonly List<int> StaleMemories = new List<int>();
        /// <summary>
        /// Line-of-sight cache for player pairs, valid only within one Refresh because it is
        /// cleared at the start of each.
        /// </summary>
        private static readonly Dictionary<long, bool> PairSight = new Dictionary<long, bool>();
        private static float nextRefreshTime;

        internal static IReadOnlyList<PlayerSnapshot> Players => PlayerSnapshots;
        /// <summary>
        /// Incremented on every Clear and every Refresh, including a failed one, so a caller
        /// comparing it can tell that the snapshot list changed.
        /// </summary>
        internal static int Version { get; private set; }

        internal static void Tick()
        {
            Plugin plugin = Plugin.Instance;
            // Telemetry runs only while spectating is allowed and other players can be chosen, and
            // at least one consumer is on: auto target selection (active and enabled) or event
            // framing look mode (selected and enabled). Otherwise any existing data is dropped.
            if (!Plugin.SpectatorControlsAllowed()
                || !SpectatorSession.CanSelectOthers
                || (!AutoTargetSelector.Active || !plugin.TargetSelectionEnabled.Value)
                    && (plugin.LookMode != SpectatorLookMode.EventFraming || !plugin.EventLookEnabled.Value))
            {
                if (PlayerSnapshots.Count > 0)
                {
                    Clear();
                }

                return;
            }

            float now = Time.unscaledTime;
            if (now < nextRefreshTime)
            {
                return;
            }

            // The interval is floored at 0.05 s, so a configured 0 still limits refreshes to 20
            // per second.
            nextRefreshTime = now + Mathf.Max(0.05f, Plugin.Instance.TelemetryRefreshInterval.Value);
            Refresh();
        }

        internal static bool TryGet(Character character, out PlayerSnapshot snapshot)
        {
            snapshot = null;
            if (character == null)
            {
                return false;
            }

            // A zero id is the "not found" marker, matching Refresh, which never stores a zero-id
            // snapshot.
            int id = GetStableId(character);
            return id != 0 && PlayersById.TryGetValue(id, out snapshot);
        }

        internal static bool TryGet(int stableId, out PlayerSnapshot snapshot) => PlayersById.TryGetValue(stableId, out snapshot);

        internal static void Clear()
        {
            PlayerSnapshots.Clear();
            PlayersById.Clear();
            EventMemories.Clear();
            // World hazard arrays and their scan cycle are reset together with player data, so a
            // restart begins with a fresh bee scan.
            WorldThreats.Clear();
            nextRefreshTime = 0f;
            Version++;
        }

        /// <summary>
        /// Zeroing the timer lets the next Tick pass the time check, provided its gating conditions
        /// still hold.
        /// </summary>
        internal static void RequestRefresh() => nextRefreshTime = 0f;

        internal static bool IsSelectableNow(Character character) =>
            character != null
            && character != Character.localCharacter
            && character.gameObject.activeInHierarchy
            && !character.isBot
            && character.data != null
            && !character.data.dead
            && character.data.canBeSpectated;

        internal static bool HasLineOfSight(Vector3 origin, Vector3 target, Component targetComponent = null) =>
            CameraPhysics.Shared.HasLineOfSight(origin, target, targetComponent);

        /// <summary>
        /// The order below matters: relationships need every position first, threats add to the
        /// facts, and UpdateEvents reads the finished facts of all players.
        /// </summary>
        private static void Refresh()
        {
            PlayerSnapshots.Clear();
            PlayersById.Clear();
            PairSight.Clear();

            List<Character> characters;
            try
            {
                characters = PlayerHandler.GetAllPlayerCharacters();
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Could not enumerate PEAK players: " + exception.Message);
                // On failure the lists stay empty but Version still advances, so readers see the
                // emptied state.
                Version++;
                return;
            }

            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                if (character == null || character.data == null)
                {
                    continue;
                }

                PlayerSnapshot snapshot = CreatePlayerSnapshot(character);
                if (snapshot.StableId == 0)
                {
                    continue;
                }

                PlayerSnapshots.Add(snapshot);
                // If two characters share an id, both stay in the list while the dictionary keeps
                // the later one.
                PlayersById[snapshot.StableId] = snapshot;
            }

            AddRelationships();
            AddThreats();
            UpdateEvents();
            Version++;
        }

        private static PlayerSnapshot CreatePlayerSnapshot(Character character)
        {
            CharacterData data = character.data;
            Vector3 position = GetLivePosition(character);
            Vector3 headPosition = GetLiveHeadPosition(character, position);
            Vector3 velocity = data.avarageVelocity;
            Item item = data.currentItem;
            float voice = 0f;
            try
            {
                // Muted or blocked players, and any exception while reading, leave voice at 0.
                if (character.refs != null && character.refs.voice != null
                    && !data.isMuted && !data.isBlocked)
                {
                    voice = VoiceObservations.Read(character.refs.voice);
                }
            }
            catch (Exception) { }
            // Extra stamina is added to the current value and the total is clamped at 0, e.g. 0.4
            // + 0.2 gives 0.6.
            float stamina = Mathf.Max(0f, data.currentStamina + data.extraStamina);
            float affliction = 0f;
            try
            {
                if (character.refs != null && character.refs.afflictions != null)
                {
                    affliction = Mathf.Clamp01(character.refs.afflictions.statusSum);
                }
            }
            catch (Exception) { }
            bool climbing = data.isClimbing || data.isRopeClimbing || data.isVineClimbing;
            // Falling needs no ground contact, no climbing of any kind and a vertical speed below
            // -5; a velocity.y of -6 counts, -4 does not.
            bool falling = !data.isGrounded && !climbing && velocity.y < -5f;
            bool usingItem = item != null && (item.isUsingPrimary || item.isUsingSecondary || item.consuming);
            HarmLevels harm = ReadHarm(character);
            SceneFacts scene = new SceneFacts
            {
                Position = position, Velocity = velocity, Stamina = stamina, Affliction = affliction,
                Harm = harm,
                Voice = VoiceActivity.Strength(voice, Plugin.Instance.VoiceLoudnessThreshold.Value),
                IsPassedOut = data.passedOut || data.fullyPassedOut,
                IsFalling = falling,
                IsKnockedDown = data.fallSeconds > .1f,
                IsClimbing = climbing,
                IsJumping = data.isJumping,
                IsSprinting = data.isSprinting,
                IsUsingItem = usingItem,
                HasItem = item != null,
                IsRescuing = data.IsCarryingCharacter || data.carrier != null
                    || CharacterInteractions.Grabbed(data) != null || CharacterInteractions.Grabbing(data) != null,
                IsTrapped = harm.Trap > .01f || data.carrierCondor != null,
                NearestThreatDistance = float.PositiveInfinity
            };
            return new PlayerSnapshot(character, GetStableId(character), GetPlayerName(character),
                headPosition, IsSelectableNow(character), scene);
        }

        private static HarmLevels ReadHarm(Character character)
        {
            CharacterAfflictions source = character.refs?.afflictions;
            // The local function dereferences source, but the conditional below only calls it
            // after the null check; a missing afflictions component yields default levels.
            float current(CharacterAfflictions.STATUSTYPE type) => Mathf.Max(0f, source.GetCurrentStatus(type));
            return source == null ? default : new HarmLevels(
                current(CharacterAfflictions.STATUSTYPE.Injury),
                current(CharacterAfflictions.STATUSTYPE.Poison),
                current(CharacterAfflictions.STATUSTYPE.Cold),
                current(CharacterAfflictions.STATUSTYPE.Hot),
                current(CharacterAfflictions.STATUSTYPE.Thorns) + current((CharacterAfflictions.STATUSTYPE)12),
                current(CharacterAfflictions.STATUSTYPE.Spores),
                current(CharacterAfflictions.STATUSTYPE.Web) + current((CharacterAfflictions.STATUSTYPE)13)
                    + current((CharacterAfflictions.STATUSTYPE)14));
        }

        private static void AddRelationships()
        {
            // Range is floored at 1 and compared squared, avoiding a square root per pair.
            float range = Mathf.Max(1f, Plugin.Instance.NearbyPlayerRange.Value);
            float rangeSqr = range * range;
            for (int i = 0; i < PlayerSnapshots.Count; i++)
            {
                PlayerSnapshot left = PlayerSnapshots[i];
                if (left.Character == null || left.Character.data.dead)
                {
                    continue;
                }
                // Starting j at i + 1 visits each unordered pair once, and each connection is then
                // credited to both sides.
                for (int j = i + 1; j < PlayerSnapshots.Count; j++)
                {
                    PlayerSnapshot right = PlayerSnapshots[j];
                    if (right.Character == null || right.Character.data.dead)
                    {
                        continue;
                    }
                    float distanceSqr = (right.Position - left.Position).sqrMagnitude;
                    if (distanceSqr > rangeSqr)
                    {
                        continue;
                    }
                    bool visible = !Plugin.Instance.LineOfSightChecks.Value || CanSee(left, right);
                    float connection = SceneContext.Connection(distanceSqr, range, visible);
                    // Scene is a field, not a property, so these compound assignments change the
                    // stored struct in place.
                    left.Scene.NearbyPlayers += connection;
                    right.Scene.NearbyPlayers += connection;
                    // Each side's nearby speech is the other's voice strength weighted by how
                    // connected they are.
                    left.Scene.NearbySpeech += right.Scene.Voice * connection;
                    right.Scene.NearbySpeech += left.Scene.Voice * connection;
                }
            }
        }

        private static void AddThreats()
        {
            float range = Mathf.Max(1f, Plugin.Instance.ThreatAwarenessRange.Value);
            IReadOnlyList<Character> bots = Character.AllBotCharacters;
            // Runs at most one hazard scan per call, and does so before per-player threats are
            // added from the cached arrays.
            WorldThreats.Refresh(Time.unscaledTime);
            for (int playerIndex = 0; playerIndex < PlayerSnapshots.Count; playerIndex++)
            {
                PlayerSnapshot snapshot = PlayerSnapshots[playerIndex];
                for (int threatIndex = 0; threatIndex < bots.Count; threatIndex++)
                {
                    Character bot = bots[threatIndex];
                    if (!IsHostileBot(bot))
                    {
                        continue;
                    }

                    Vector3 botPosition = GetLivePosition(bot);
                    // Unlike AddRelationships this uses true distance, because Pressure scales by
                    // distance over range.
                    float distance = Vector3.Distance(snapshot.Position, botPosition);
                    if (distance > range)
                    {
                        continue;
                    }

                    bool visible = !Plugin.Instance.LineOfSightChecks.Value
                        || HasLineOfSight(snapshot.HeadPosition, GetLiveHeadPosition(bot, botPosition), bot);
                    ThreatKind kind = bot.isScoutmaster || bot.data.isScoutmaster
                        ? ThreatKind.Scoutmaster
                        : ThreatKind.Zombie;
                    // Bots are never marked as targeting, so their pressure uses only distance and
                    // visibility.
                    float threatPressure = ThreatScoring.Pressure(kind, distance, range, visible, false);
                    snapshot.AddThreat(new ThreatSnapshot(bot, bot.GetInstanceID(), botPosition, distance,
                        visible, kind, threatPressure, false, 1f));
                }

                // Hazards from the last scans are added after bots, so they feed the same running
                // totals in AddThreat.
                WorldThreats.AddTo(snapshot);
            }
        }

        private static void UpdateEvents()
        {
            float now = Time.unscaledTime;
            // Signals for every player are computed first because the second loop reads other
            // players' Signals.
            foreach (PlayerSnapshot snapshot in PlayerSnapshots)
            {
                if (!EventMemories.TryGetValue(snapshot.StableId, out SceneEventMemory memory))
                {
                    EventMemories[snapshot.StableId] = memory = new SceneEventMemory();
                }
                snapshot.Signals = memory.Observe(snapshot.Scene, now, Plugin.Instance.TelemetryRefreshInterval.Value);
            }
            foreach (PlayerSnapshot player in PlayerSnapshots)
            {
                float framing = 0f;
                foreach (PlayerSnapshot other in PlayerSnapshots)
                {
                    // Only selectable players can raise someone else's framing potential.
                    if (other == player || !other.IsSelectable)
                    {
                        continue;
                    }
                    float distance = Vector3.Distance(player.Position, other.Position);
                    if (distance > Plugin.Instance.NearbyPlayerRange.Value)
                    {
                        continue;
                    }
                    float otherScore = SceneEvaluator.GetEventPlayerScore(other.Scene, other.Signals, distance,
                        Plugin.Instance.EventLookFocusRange.Value);
                    bool visible = !Plugin.Instance.LineOfSightChecks.Value || CanSee(player, other);
                    float connection = SceneContext.Connection(distance * distance,
                        Plugin.Instance.NearbyPlayerRange.Value, visible);
                    // Only the part of a neighbor's score above 20 counts, scaled by 0.3 and
                    // connection; a score of 50 at full connection gives (50 - 20) * 0.3 = 9, and
                    // the cap of 30 is reached at a score of 120.
                    framing = Mathf.Max(framing, Mathf.Max(0f, otherScore - 20f) * .3f * connection);
                }
                // Framing is written before Evaluate so the evaluation includes it; with event
                // look disabled it is forced to 0.
                player.Scene.FramePotential = Plugin.Instance.EventLookEnabled.Value ? Mathf.Min(30f, framing) : 0f;
                player.Evaluation = SceneEvaluator.Evaluate(player.Scene, player.Signals);
            }
            StaleMemories.Clear();
            foreach (KeyValuePair<int, SceneEventMemory> entry in EventMemories)
            {
                // Memories not refreshed for more than 30 s are dropped; keys go into a separate
                // list because removing from a Dictionary while enumerating it throws.
                if (now - entry.Value.LastSeen > 30f) StaleMemories.Add(entry.Key);
            }
            foreach (int id in StaleMemories) EventMemories.Remove(id);
        }

        private static bool CanSee(PlayerSnapshot left, PlayerSnapshot right)
        {
            int low = Math.Min(left.StableId, right.StableId);
            int high = Math.Max(left.StableId, right.StableId);
            // Ordering the ids makes the key the same for (A, B) and (B, A), so each pair is
            // raycast once per refresh. Casting high to uint stops sign extension of a negative id
            // from overwriting the upper half; ids 5 and 9 give (5 << 32) | 9.
            long key = ((long)low << 32) | (uint)high;
            if (!PairSight.TryGetValue(key, out bool visible))
            {
                // The ray runs from the first caller's head to the other's head; the reverse query
                // reuses that cached result.
                PairSight[key] = visible = HasLineOfSight(left.HeadPosition, right.HeadPosition, right.Character);
            }
            return visible;
        }

        private static bool IsHostileBot(Character character) =>
            character != null
            && character.gameObject.activeInHierarchy
            && character.data != null
            && !character.data.dead
            && (character.isScoutmaster || character.isZombie || character.data.isScoutmaster);

        internal static Vector3 GetLivePosition(Character character, Vector3 fallback = default)
        {
            if (character == null)
            {
                return fallback;
            }

            // If Center throws, the transform position is used instead.
            try { return character.Center; }
            catch (Exception) { return character != null ? character.transform.position : fallback; }
        }

        internal static Vector3 GetLiveHeadPosition(Character character, Vector3 fallbackPosition)
        {
            if (character == null)
            {
                return fallbackPosition;
            }

            try { return character.Head; }
            catch (Exception) { return fallbackPosition + Vector3.up * 1.2f; }
        }

        private static string GetPlayerName(Character character)
        {
            try
            {
                string name = character.characterName;
                // Blank or whitespace-only names fall back to the GameObject name.
                return string.IsNullOrWhiteSpace(name) ? character.gameObject.name : name;
            }
            catch (Exception) { return character.gameObject.name; }
        }

        private static int GetStableId(Character character)
        {
            try
            {
                // A nonzero Photon view id is preferred because it names the same player on every
                // client; otherwise the local Unity instance id is used.
                if (character.photonView != null && character.photonView.ViewID != 0)
                {
                    return character.photonView.ViewID;
                }
            }
            catch (Exception) { }
            return character.GetInstanceID();
        }

        private static Vector3 SafeDirection(Vector3 direction, Vector3 fallback)
        {
            // A squared length of 0.0001 means a length of 0.01; anything shorter is treated as
            // having no direction.
            if (direction.sqrMagnitude > .0001f)
            {
                return direction.normalized;
            }
            if (fallback.sqrMagnitude > .0001f)
            {
                return fallback.normalized;
            }
            return Vector3.forward;
        }

        internal static Vector3 GetLiveLookDirection(Character character)
        {
            if (character == null || character.data == null)
            {
                return Vector3.forward;
            }
            return SafeDirection(character.data.lookDirection, character.transform.forward);
        }
    }

    internal sealed class PlayerSnapshot
    {
        /// <summary>
        /// Fields rather than properties so SpectatorTelemetry and AddThreat can mutate the struct
        /// in place.
        /// </summary>
        internal SceneFacts Scene;
        internal SceneSignals Signals;
        internal SceneScore Evaluation;
        /// <summary>
        /// Running totals over every accepted threat, used to rebuild ThreatPressure after each
        /// addition.
        /// </summary>
        private float threatSum;
        private float strongestThreat;

        internal List<ThreatSnapshot> Threats { get; } = new List<ThreatSnapshot>();

        internal PlayerSnapshot(Character character, int stableId, string name, Vector3 headPosition, bool isSelectable, SceneFacts scene)
        {
            Character = character;
            StableId = stableId;
            Name = name;
            HeadPosition = headPosition;
            IsSelectable = isSelectable;
            Scene = scene;
        }

        internal Character Character { get; }
        internal int StableId { get; }
        internal string Name { get; }
        internal Vector3 Position => Scene.Position;
        internal Vector3 HeadPosition { get; }
        internal bool IsSelectable { get; }

        internal void AddThreat(ThreatSnapshot threat)
        {
            // Threats with pressure below 1 are ignored completely and do not affect
            // nearest-threat tracking.
            if (threat.Pressure < 1f)
            {
                return;
            }

            Threats.Add(threat);
            threatSum += threat.Pressure;
            strongestThreat = Mathf.Max(strongestThreat, threat.Pressure);
            // The strongest threat counts fully, and the others add 18% of their sum, capped at
            // 24. Threats of 100 then 50 give 100 + 9 = 109; adding 80 gives 100 + min(24, 23.4) =
            // 123.4.
            Scene.ThreatPressure = strongestThreat + Mathf.Min(24f, (threatSum - strongestThreat) * .18f);
            Scene.DirectThreat = Mathf.Max(Scene.DirectThreat, ThreatScoring.DirectStrength(
                threat.Pressure, threat.Distance, threat.Visible, threat.Targeted));
            if (threat.Distance < Scene.NearestThreatDistance)
            {
                Scene.NearestThreatDistance = threat.Distance;
                Scene.NearestThreatId = threat.StableId;
            }
        }
    }

    /// <summary>
    /// Immutable record of one threat as seen from one player during one refresh.
    /// </summary>
    internal readonly struct ThreatSnapshot
    {
        internal ThreatSnapshot(Component source, int id, Vector3 position, float distance, bool visible,
            ThreatKind kind, float pressure, bool targeted, float radius)
        {
            Source = source; StableId = id; Position = position; Distance = distance; Visible = visible;
            Kind = kind; Pressure = pressure; Targeted = targeted; Radius = radius;
        }
        internal Component Source { get; } internal int StableId { get; } internal Vector3 Position { get; }
        internal float Distance { get; } internal bool Visible { get; } internal ThreatKind Kind { get; }
        internal float Pressure { get; } internal bool Targeted { get; } internal float Radius { get; }
    }

    internal static class ThreatScoring
    {
        internal static float DirectStrength(float pressure, float distance, bool visible, bool targetingPlayer)
        {
            if (pressure < 1f) return 0f;
            // A targeting threat scores at least 0.85 and reaches 1 at pressure 36 or more,
            // whatever the distance.
            if (targetingPlayer) return Mathf.Clamp01(.85f + pressure / 240f);
            // An untargeting threat counts only when visible and closer than 5 units, scaled so
            // pressure 90 gives 1.
            return visible && distance < 5f ? Mathf.Clamp01(pressure / 90f) : 0f;
        }

        internal static float Pressure(ThreatKind kind, float distance, float range, bool visible, bool targetingPlayer)
        {
            float basePressure = kind switch
            {
                ThreatKind.Scoutmaster => 135f,
                ThreatKind.Zombie => 110f,
                ThreatKind.Tornado => 135f,
                ThreatKind.Spider => 125f,
                ThreatKind.Condor => 150f,
                ThreatKind.Bees => 100f,
                _ => 85f
            };
            // Proximity falls linearly to 0 at the range and is squared below. A zombie at 10 of
            // 20 units gives 110 * 0.25 = 27.5 when visible and 5.5 when hidden; if it targets the
            // player while hidden, visibility rises to 0.75 and the 1.15 boost gives about 23.7.
            float proximity = Mathf.Clamp01(1f - distance / Mathf.Max(1f, range));
            float visibility = visible ? 1f : .2f;
            if (targetingPlayer)
            {
                visibility = Mathf.Max(visibility, .75f);
            }
            return basePressure * proximity * proximity * visibility * (targetingPlayer ? 1.15f : 1f);
        }
    }

    /// <summary>
    /// A peak meter with exponential decay: samples are written from the audio callback and read
    /// during Refresh, so the lock guards the shared fields.
    /// </summary>
    internal sealed class VoiceActivity
    {
        private readonly object gate = new object();
        private float peak;
        private double peakTime;
        private double lastSample = double.NegativeInfinity;

        internal void Observe(float level, double now)
        {
            if (float.IsNaN(level) || float.IsInfinity(level) || level < 0f) level = 0f;
            lock (gate)
            {
                // The held peak decays with a 0.25 s time constant; a new level replaces it only
                // if it reaches the decayed value. A peak of 1.0 reads about 0.37 after 0.25 s.
                float decayed = peak * (float)Math.Exp(-Math.Max(0, now - peakTime) / 0.250);
                if (level >= decayed)
                {
                    peak = level;
                    peakTime = now;
                }
                lastSample = now;
            }
        }

        internal float Read(double now)
        {
            // With no sample in the last 0.6 s, the reading is 0 rather than a decayed old peak.
            lock (gate) return now - lastSample > .6 ? 0f : peak * (float)Math.Exp(-Math.Max(0, now - peakTime) / .250);
        }

        internal static float Strength(float level, float threshold)
        {
            // Levels below the threshold give 0, and those above it map from 0.4 up to 1. With
            // threshold 0.01 the span is max(0.04, 0.04) = 0.04, so 0.03 gives 0.4 + 0.6 * 0.5 =
            // 0.7 and 0.05 or more gives 1.
            float floor = Math.Max(1e-6f, threshold);
            return float.IsNaN(level) || float.IsInfinity(level) || level < floor
                ? 0f : .4f + .6f * Math.Min(1f, (level - floor) / Math.Max(.04f, floor * 4f));
        }
    }

    internal static class VoiceObservations
    {
        /// <summary>
        /// A weak table, so a meter lives only as long as its voice handler and needs no explicit
        /// removal.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CharacterVoiceHandler, VoiceActivity>
            Samples = new System.Runtime.CompilerServices.ConditionalWeakTable<CharacterVoiceHandler, VoiceActivity>();
        /// <summary>
        /// Stopwatch time in seconds, so recording and reading use one clock that can be read from
        /// any thread.
        /// </summary>
        private static double Now => System.Diagnostics.Stopwatch.GetTimestamp()
            / (double)System.Diagnostics.Stopwatch.Frequency;

        internal static void Record(CharacterVoiceHandler voice)
        {
            // The meter is created on a handler's first sample; Read returns 0 for a handler that
            // has never been recorded.
            Samples.GetValue(voice, _ => new VoiceActivity()).Observe(voice.LastReadSquaredMax, Now);
        }

        internal static float Read(CharacterVoiceHandler voice)
        {
            return Samples.TryGetValue(voice, out VoiceActivity activity) ? activity.Read(Now) : 0f;
        }
    }

    [HarmonyPatch(typeof(CharacterVoiceHandler), "OnAudioFilterRead")]
    internal static class VoiceObservationPatch
    {
        /// <summary>
        /// Runs after each audio filter callback of a voice handler and feeds its latest squared
        /// peak into the meter.
        /// </summary>
        private static void Postfix(CharacterVoiceHandler __instance) => VoiceObservations.Record(__instance);
    }

    internal static class WorldThreats
    {
        /// <summary>
        /// Cached results of the last scan for each hazard type; entries may be destroyed between
        /// scans, hence the null checks in AddTo.
        /// </summary>
        private static BeeSwarm[] bees = Array.Empty<BeeSwarm>();
        private static Scorpion[] scorpions = Array.Empty<Scorpion>();
        private static Spider[] spiders = Array.Empty<Spider>();
        private static Tornado[] tornadoes = Array.Empty<Tornado>();
        private static float nextScan;
        private static int scanKind;

        /// <summary>
        /// Builds a typed delegate to a property getter of Mob, including non-public ones, so
        /// per-frame reads avoid reflection calls.
        /// </summary>
        private static Func<Mob, T> Getter<T>(string name) =>
            (Func<Mob, T>)Delegate.CreateDelegate(typeof(Func<Mob, T>),
                typeof(Mob).GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetGetMethod(true));

        private static readonly Func<Mob, bool> MobDead = Getter<bool>("dead");
        private static readonly Func<Mob, Character> MobTarget = Getter<Character>("targetChar");
        private static readonly System.Reflection.FieldInfo SpiderTarget = typeof(Spider).GetField("targetPlayer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        internal static void Clear()
        {
            bees = Array.Empty<BeeSwarm>(); scorpions = Array.Empty<Scorpion>();
            spiders = Array.Empty<Spider>(); tornadoes = Array.Empty<Tornado>();
            nextScan = 0f; scanKind = 0;
        }

        internal static void Refresh(float now)
        {
            // At most one scan every 0.35 s, cycling through four types, so each type is rescanned
            // about every 1.4 s.
            if (now < nextScan) return;
            nextScan = now + .35f;
            switch (scanKind)
            {
                case 0: bees = UnityEngine.Object.FindObjectsByType<BeeSwarm>(FindObjectsSortMode.None); break;
                case 1: scorpions = UnityEngine.Object.FindObjectsByType<Scorpion>(FindObjectsSortMode.None); break;
                case 2: spiders = UnityEngine.Object.FindObjectsByType<Spider>(FindObjectsSortMode.None); break;
                default: tornadoes = UnityEngine.Object.FindObjectsByType<Tornado>(FindObjectsSortMode.None); break;
            }
            scanKind = (scanKind + 1) % 4;
        }

        internal static void AddTo(PlayerSnapshot player)
        {
            foreach (BeeSwarm swarm in bees)
            {
                // Bees count only when angry or aggroed on someone, with range at least 8, and are
                // marked as targeting when this player is their aggro target.
                if (swarm != null && swarm.isActiveAndEnabled && (swarm.beesAngry || swarm.currentAggroCharacter != null))
                    Add(player, swarm, swarm.transform.position, ThreatKind.Bees, Mathf.Max(8f, swarm.deAggroDistance), swarm.currentAggroCharacter == player.Character, .8f);
            }
            foreach (Scorpion scorpion in scorpions)
            {
                // Scorpions count only when they have a brain and are awake and alive; they target
                // the player by chosen or forced target.
                if (scorpion != null && scorpion.isActiveAndEnabled && scorpion.hasBrain && !scorpion.sleeping && !MobDead(scorpion))
                    Add(player, scorpion, scorpion.transform.position, ThreatKind.Scorpion, Mathf.Max(5f, scorpion.aggroDistance), MobTarget(scorpion) == player.Character || scorpion.forcedCharacterTarget == player.Character, .4f);
            }
            foreach (Spider spider in spiders)
            {
                if (spider != null && spider.isActiveAndEnabled && spider.spiderState != Spider.SpiderState.Dead)
                {
                    Vector3 position = spider.spider != null ? spider.spider.transform.position : spider.transform.position;
                    bool active = spider.spiderState == Spider.SpiderState.Aggro || spider.spiderState == Spider.SpiderState.Stalk;
                    // Aggro or stalking spiders reach 25 units and can target this player;
                    // otherwise their range is 7 and they are never targeting.
                    Add(player, spider, position, ThreatKind.Spider, active ? 25f : 7f, (Character)SpiderTarget.GetValue(spider) == player.Character && active, 1f);
                }
            }
            foreach (Tornado tornado in tornadoes)
            {
                if (tornado != null && tornado.isActiveAndEnabled)
                {
                    // A tornado targets this player if its target transform is the character's
                    // transform or any child of it.
                    bool targeted = tornado.target != null && (tornado.target == player.Character.transform || tornado.target.IsChildOf(player.Character.transform));
                    Add(player, tornado, tornado.transform.position, ThreatKind.Tornado, Mathf.Max(10f, tornado.range), targeted, 2f);
                }
            }
            Condor carrier = player.Character.data.carrierCondor;
            // A condor carrying this player is always targeting, within 30 units.
            if (carrier != null) Add(player, carrier, carrier.transform.position, ThreatKind.Condor, 30f, true, 1.5f);
        }

        private static void Add(PlayerSnapshot player, Component source, Vector3 position, ThreatKind kind, float range, bool targeted, float radius)
        {
            float distance = Vector3.Distance(player.Position, position);
            // Each source's range is capped by the awareness setting and pressure is scaled by the
            // capped value: a 50-unit tornado with awareness 20 counts as 20.
            range = Mathf.Min(range, Plugin.Instance.ThreatAwarenessRange.Value);
            if (distance > range) return;
            bool visible = !Plugin.Instance.LineOfSightChecks.Value || SpectatorTelemetry.HasLineOfSight(player.HeadPosition, position, source);
            float pressure = ThreatScoring.Pressure(kind, distance, range, visible, targeted);
            player.AddThreat(new ThreatSnapshot(source, source.GetInstanceID(), position, distance, visible, kind, pressure, targeted, radius));
        }
    }

    /// <summary>
    /// Abstraction for camera collision queries: a sphere sweep reporting hit distance and normal,
    /// an overlap test and depenetration.
    /// </summary>
    internal interface ICameraWorld
    {
        bool Sweep(Vector3 from, Vector3 to, float radius, out float distance, out Vector3 normal);
        bool IsClear(Vector3 position, float radius);
        bool TryDepenetrate(Vector3 position, float radius, out Vector3 resolved);
    }

    /// <summary>
    /// Mutable value type, copied on assignment; Refresh fills it in stages through the snapshot's
    /// Scene field.
    /// </summary>
    internal struct SceneFacts
    {
        internal Vector3 Position, Velocity;
        internal float Stamina, Affliction, Voice;
        internal HarmLevels Harm;
        internal float NearbyPlayers, NearbySpeech, FramePotential, ThreatPressure, DirectThreat;
        internal int NearestThreatId;
        internal float NearestThreatDistance;
        internal bool IsPassedOut, IsFalling, IsKnockedDown, IsClimbing, IsJumping, IsSprinting, IsRescuing, IsUsingItem, HasItem, IsTrapped;
    }

    /// <summary>
    /// Bot threats use Scoutmaster and Zombie; the other kinds come from WorldThreats.
    /// </summary>
    internal enum ThreatKind { Scoutmaster, Zombie, Bees, Scorpion, Spider, Tornado, Condor }

    internal enum SpectatorLookMode
    {
        Off,
        PlayerLook,
        /// <summary>
        /// Selecting this mode with event look enabled keeps telemetry running even when auto
        /// target selection is off.
        /// </summary>
        EventFraming
    }
}
