// Stand-in for the game's own classes (not the real game): characters, their spawner and the PlayerHandler registry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    /// <summary>
    /// 0..1; 1 is full.
    /// </summary>
    public float currentStamina = 1f;
    /// <summary>
    /// Seconds spent passed out.
    /// </summary>
    public float deathTimer;
}

public class CharacterMovement : MonoBehaviour
{
}

public class CharacterRefs
{
    public PhotonView view;
    public CharacterMovement movement;
    public CharacterCustomization customization;
}

/// <summary>
/// A climber. Its owner is its PhotonView's OwnerActorNr. Climbing costs stamina; out of stamina it
/// passes out, and after DeathSeconds passed out it dies, leaving a skeleton.
/// </summary>
public class Character : MonoBehaviourPun
{
    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;

    private const float ClimbStaminaPerMetre = 0.001f;
    private const float FullyPassedOutSeconds = 1f;
    private const float DeathSeconds = 3f;

    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data = new CharacterData();
    public Player player;

    // Height at the last fixed step: climbing since then costs stamina.
    private float _lastHeight;

    public bool IsPlayerControlled => player != null;

    public Vector3 Center => transform.position;

    private void Awake()
    {
        refs.view = GetComponent<PhotonView>();
        refs.movement = GetComponent<CharacterMovement>();
        refs.customization = GetComponent<CharacterCustomization>();
        _lastHeight = Center.y;
        AllCharacters.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        PlayerHandler.RegisterCharacter(this);
        if (refs.view.IsMine)
            localCharacter = this;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        PlayerHandler.UnregisterCharacter(this);
    }

    private void FixedUpdate()
    {
        UpdateVariablesFixed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        HandlePassedOut();
        HandleDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVariablesFixed()
    {
        if (!data.dead && !data.passedOut)
        {
            float climbed = Center.y - _lastHeight;
            if (climbed > 0f)
                data.currentStamina = Mathf.Max(0f, data.currentStamina - climbed * ClimbStaminaPerMetre);

            if (OutOfStamina())
                PassOut();
        }
        _lastHeight = Center.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OutOfStamina()
    {
        return OutOfRegularStamina();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OutOfRegularStamina()
    {
        return data.currentStamina <= 0.005f;
    }

    public void PassOut()
    {
        data.passedOut = true;
        data.deathTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandlePassedOut()
    {
        if (data.dead || !data.passedOut)
            return;

        data.deathTimer += Time.deltaTime;
        if (data.deathTimer >= FullyPassedOutSeconds)
            data.fullyPassedOut = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDeath()
    {
        if (!data.dead && data.passedOut && data.deathTimer >= DeathSeconds)
            Die();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die()
    {
        if (data.dead)
            return;
        photonView.RPC("RPCA_Die", RpcTarget.All, Center);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DieInstantly()
    {
        photonView.RPC("RPCA_Die", RpcTarget.All, Center);
    }

    /// <summary>
    /// Dead, with a skeleton left where the character fell.
    /// </summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector3 itemSpawnPoint)
    {
        data.dead = true;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.deathTimer = 0f;

        var skeleton = new GameObject("Skelleton").AddComponent<Skelleton>();
        skeleton.SpawnSkelly(this);
    }

    /// <summary>
    /// Dead without a skeleton, as a client joining late learns it.
    /// </summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SetDead()
    {
        data.dead = true;
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
        _lastHeight = position.y;
    }

    [PunRPC]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segment)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        data.deathTimer = 0f;
        data.currentStamina = 1f;
        transform.position = position;
        _lastHeight = position.y;
    }
}

/// <summary>
/// Puts players' characters into the scene. The fields are the spawner's own bookkeeping.
/// </summary>
public class CharacterSpawner : MonoBehaviour
{
    private bool hasSpawnedPlayer;
    private int _frameMapHandlerStarted = -1;
    private Dictionary<int, float> attemptedSpawns = new Dictionary<int, float>();

    /// <summary>
    /// The character of that actor appears at the position (for a remote actor, as its network
    /// instantiation would arrive).
    /// </summary>
    public Character Spawn(int actor, Vector3 position)
    {
        attemptedSpawns[actor] = Time.time;
        if (_frameMapHandlerStarted < 0 && MapHandler.ExistsAndInitialized)
            _frameMapHandlerStarted = Time.frameCount;

        string nick = PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? actor.ToString();
        var go = new GameObject("Character [" + nick + "]");
        go.transform.position = position;

        var view = go.AddComponent<PhotonView>();
        view.ViewID = actor * 1000 + 1;
        view.OwnerActorNr = actor;

        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterCustomization>();
        var character = go.AddComponent<Character>();

        if (view.IsMine)
            hasSpawnedPlayer = true;
        return character;
    }
}

/// <summary>
/// The players' characters and the game's Player of each actor.
/// </summary>
public static class PlayerHandler
{
    // Not readonly: the mod replaces them by reflection when leaving a room.
    private static List<Character> _characters = new List<Character>();
    private static Dictionary<int, Player> _players = new Dictionary<int, Player>();

    public static bool Exists => _players.Count > 0;

    public static List<Character> GetAllPlayerCharacters() => _characters;

    public static bool TryGetCharacter(int actor, out Character character)
    {
        character = _characters.Find(c => c != null && c.refs.view.OwnerActorNr == actor);
        return character != null;
    }

    public static Player GetPlayer(int actor)
    {
        return _players.TryGetValue(actor, out Player player) ? player : null;
    }

    internal static void RegisterCharacter(Character character)
    {
        int actor = character.refs.view.OwnerActorNr;
        if (!_players.TryGetValue(actor, out Player player))
        {
            player = new Player();
            _players[actor] = player;
        }
        character.player = player;
        if (!_characters.Contains(character))
            _characters.Add(character);
    }

    /// <summary>
    /// The actor's Player goes with its last character.
    /// </summary>
    internal static void UnregisterCharacter(Character character)
    {
        _characters.Remove(character);
        int actor = character.refs.view.OwnerActorNr;
        if (!_characters.Exists(c => c.refs.view.OwnerActorNr == actor))
            _players.Remove(actor);
    }
}
