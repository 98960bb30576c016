// Stand-in for the game's characters: Character, CharacterData, CharacterRefs,
// CharacterAfflictions, CharacterVoiceHandler, PlayerHandler and the network PhotonView. Fields
// hold plain data that the host sets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>The host sets the local player; it is cleared when that character is destroyed.</summary>
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public PhotonView photonView;
    public string characterName;
    public bool isBot;
    public bool isScoutmaster;
    public bool isZombie;

    public static List<Character> AllBotCharacters => AllCharacters.FindAll(character => character.isBot);

    /// <summary>The transform stands at the feet; the centre is 1 unit up and the head 1.6.</summary>
    public Vector3 Center => transform.position + Vector3.up;
    public Vector3 Head => transform.position + Vector3.up * 1.6f;

    public Vector3 GetSpectatePosition() => Head;

    private void Awake() => AllCharacters.Add(this);

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }
}

public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool canBeSpectated = true;
    public float spectateZoom = 4f;
    public Vector2 lookValues;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector3 lookDirection_Right = Vector3.right;
    public Vector3 lookDirection_Up = Vector3.up;
    public Vector3 avarageVelocity;
    public bool isGrounded = true;
    public bool isClimbing;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isJumping;
    public bool isSprinting;
    public bool isMuted;
    public bool isBlocked;
    public bool isScoutmaster;
    public float currentStamina = 1f;
    public float extraStamina;
    public float fallSeconds;
    public Item currentItem;
    public Character carrier;
    public Character carriedPlayer;
    public Condor carrierCondor;
#pragma warning disable CS0169 // Set by the game's grab code, which is not part of this stand-in.
    private Character grabbedPlayer;
    private Character grabbingPlayer;
#pragma warning restore CS0169

    public bool IsCarryingCharacter => carriedPlayer != null;
}

public class CharacterRefs
{
    public CharacterVoiceHandler voice;
    public CharacterAfflictions afflictions;
}

public class CharacterAfflictions
{
    public enum STATUSTYPE
    {
        Injury,
        Poison,
        Cold,
        Hot,
        Thorns,
        Spores,
        Web
    }

    /// <summary>One level per status type, indexed by its value (up to 14).</summary>
    public readonly float[] currentStatuses = new float[15];

    public float statusSum
    {
        get
        {
            float sum = 0f;
            foreach (float status in currentStatuses) sum += status;
            return sum;
        }
    }

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];
}

public class CharacterVoiceHandler : MonoBehaviour
{
    public float LastReadSquaredMax;

    /// <summary>The audio callback: keeps the loudest squared sample of the buffer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAudioFilterRead(float[] data, int channels)
    {
        float loudest = 0f;
        foreach (float sample in data) loudest = Mathf.Max(loudest, sample * sample);
        LastReadSquaredMax = loudest;
    }
}

public static class PlayerHandler
{
    public static List<Character> GetAllPlayerCharacters() => Character.AllCharacters.FindAll(character => !character.isBot);
}

namespace Photon.Pun
{
    public class PhotonView
    {
        public int ViewID;
    }
}
