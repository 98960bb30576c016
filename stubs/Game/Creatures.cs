// Stand-in for the game's items and creatures: Item, Mob, Scorpion, BeeSwarm, Spider, Tornado and
// Condor. Fields hold plain data that the host sets; the members the plug-in reads through
// reflection keep their non-public access.
using UnityEngine;

public class Item : MonoBehaviour
{
    public bool isUsingPrimary;
    public bool isUsingSecondary;
    public bool consuming;
}

public class Mob : MonoBehaviour
{
    protected bool dead { get; set; }
    protected Character targetChar { get; set; }
}

public class Scorpion : Mob
{
    public bool hasBrain = true;
    public bool sleeping;
    public float aggroDistance = 10f;
    public Character forcedCharacterTarget;
}

public class BeeSwarm : MonoBehaviour
{
    public bool beesAngry;
    public Character currentAggroCharacter;
    public float deAggroDistance = 15f;
}

public class Spider : MonoBehaviour
{
    public enum SpiderState
    {
        Idle,
        Stalk,
        Aggro,
        Dead
    }

    public SpiderState spiderState;
    public Transform spider;
#pragma warning disable CS0169 // Set by the game's spider brain, which is not part of this stand-in.
    private Character targetPlayer;
#pragma warning restore CS0169
}

public class Tornado : MonoBehaviour
{
    public Transform target;
    public float range = 20f;
}

public class Condor : MonoBehaviour
{
}
