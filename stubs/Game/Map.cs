// Stand-in for the game's own classes (not the real game): the map, its segments, campfires, progress points, respawn chests and skeletons.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Campfire : MonoBehaviour
{
    public Vector3 Center() => transform.position;
}

public class ProgressPoint : MonoBehaviour
{
}

/// <summary>
/// The progress points of the climb, one per segment; the last one is the summit.
/// </summary>
public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public ProgressPoint[] progressPoints = new ProgressPoint[0];
    public int maxProgressPointReached;
}

/// <summary>
/// The map: which segment the climb is on, and the campfire root of each segment.
/// </summary>
public class MapHandler : Singleton<MapHandler>
{
    /// <summary>
    /// Segment i's root holds that segment's campfire.
    /// </summary>
    public Transform[] campfireRoots = new Transform[0];
    public int currentSegment;
    private bool _initialized;

    public static bool ExistsAndInitialized => Instance != null && Instance._initialized;

    public static int CurrentSegmentNumber => Instance == null ? 0 : Instance.currentSegment;

    public static Transform GetCampfireRoot(int segment)
    {
        if (Instance == null || segment < 0 || segment >= Instance.campfireRoots.Length)
            return null;
        return Instance.campfireRoots[segment];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        _initialized = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToSegment(int segment)
    {
        currentSegment = segment;
    }
}

/// <summary>
/// What a dead character leaves behind.
/// </summary>
public class Skelleton : MonoBehaviour
{
    public Transform hip;

    private void Awake()
    {
        var hipObject = new GameObject("Hip");
        hipObject.transform.SetParent(transform, false);
        hip = hipObject.transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSkelly(Character character)
    {
        name = "Skelleton [" + character.name + "]";
        transform.position = character.Center;
    }
}

/// <summary>
/// A chest that brings the dead back at itself.
/// </summary>
public class RespawnChest : MonoBehaviour
{
    public int SegmentNumber;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RespawnAllPlayersHere()
    {
        foreach (Character character in Character.AllCharacters.ToArray())
        {
            if (character.data.dead)
                character.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, transform.position + Vector3.up, true, SegmentNumber);
        }
    }
}
