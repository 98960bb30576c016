// Stand-in for the game's spectator camera (MainCameraMovement), its fades (Transitions), the
// input-capturing UI (GUIManager) and the FOV setting (GameHandler, SettingsHandler, FovSetting).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MainCameraMovement : MonoBehaviour
{
    public static MainCameraMovement Instance;
    public static bool IsSpectating;
    public float spectateZoomMin = 2f;
    public float spectateZoomMax = 12f;

    public static Character specCharacter { get; private set; }

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        Instance = null;
        IsSpectating = false;
        specCharacter = null;
    }

    private void LateUpdate()
    {
        Character local = Character.localCharacter;
        IsSpectating = local != null && local.data.fullyPassedOut;
        if (!IsSpectating) return;
        List<Character> players = Spectatable();
        if (specCharacter == null && players.Count > 0) specCharacter = players[0];
        Spectate(useGhost: local.data.dead);
    }

    /// <summary>Places the camera behind the watched player, along the local look direction, at the local zoom.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spectate(bool useGhost)
    {
        if (specCharacter == null) return;
        CharacterData local = Character.localCharacter.data;
        Vector3 direction = local.lookDirection.normalized;
        transform.SetPositionAndRotation(specCharacter.Head - direction * local.spectateZoom, Quaternion.LookRotation(direction, Vector3.up));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwapSpecPlayerLeft() => Swap(-1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwapSpecPlayerRight() => Swap(1);

    private static void Swap(int step)
    {
        List<Character> players = Spectatable();
        if (players.Count == 0) return;
        int index = Math.Max(-1, players.IndexOf(specCharacter));
        specCharacter = players[((index + step) % players.Count + players.Count) % players.Count];
    }

    private static List<Character> Spectatable() =>
        Character.AllCharacters.FindAll(character => !character.isBot && character.data.canBeSpectated && character.gameObject.activeInHierarchy);
}

public enum TransitionType
{
    Spectate
}

public class Transitions : MonoBehaviour
{
    public static Transitions instance;
    private Action midpointAction;
    private float midpointTime;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    /// <summary>Fades out at fadeOutSpeed per second, runs the action at the midpoint, then fades in.</summary>
    public void PlayTransition(TransitionType type, Action action, float fadeOutSpeed = 1f, float fadeInSpeed = 1f)
    {
        midpointAction = action;
        midpointTime = Time.unscaledTime + 1f / fadeOutSpeed;
    }

    private void Update()
    {
        if (midpointAction == null || Time.unscaledTime < midpointTime) return;
        Action action = midpointAction;
        midpointAction = null;
        action();
    }
}

namespace Zorro.Core
{
    public class GUIManager : MonoBehaviour
    {
        public static GUIManager instance;
        public static bool InPauseMenu;
        public bool windowBlockingInput;
        public bool wheelActive;

        private void Awake() => instance = this;

        private void OnDestroy() => instance = null;
    }
}

public class GameHandler : MonoBehaviour
{
    public static GameHandler Instance;
    public SettingsHandler SettingsHandler = new SettingsHandler();

    private void Awake() => Instance = this;

    private void OnDestroy() => Instance = null;
}

public class SettingsHandler
{
    private readonly List<object> settings = new List<object> { new FovSetting() };

    public T GetSetting<T>() where T : class => settings.Find(setting => setting is T) as T;
}

public class FovSetting
{
    public float Value = 70f;
}
