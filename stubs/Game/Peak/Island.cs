// Stand-in for the game's island classes the plug-in calls: the map and its segments, prop spawners, fake items, campfires, storm zones and the character.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Random = UnityEngine.Random;

public class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public class MapSegment
    {
        public Transform segmentParent;
        public GameObject segmentCampfire;
    }

    public MapSegment[] segments;
    public int currentSegment;
    public List<PhotonView> viewsToDestoryIfNotAlreadyWhenSwitchingSegments = new List<PhotonView>();
    private bool hasFinishedStartRoutine;

    private IEnumerator Start()
    {
        yield return null;
        InitializeMap();
    }

    /// <summary>Readies the map once the scene is up: players start in the first segment and the fake items are listed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeMap()
    {
        currentSegment = 0;
        if (FakeItemManager.Instance != null) FakeItemManager.Instance.RefreshList();
        hasFinishedStartRoutine = true;
    }

    /// <summary>Moves the players on to the next segment, first destroying what was left for cleanup.</summary>
    public IEnumerator ShowNextSegmentCoroutine()
    {
        foreach (PhotonView view in viewsToDestoryIfNotAlreadyWhenSwitchingSegments)
        {
            if (view != null) PhotonNetwork.Destroy(view);
        }
        viewsToDestoryIfNotAlreadyWhenSwitchingSegments.Clear();
        yield return new WaitForSeconds(1f);
        currentSegment = Math.Min(currentSegment + 1, segments.Length - 1);
        Debug.Log("Now in segment " + currentSegment + " (" + segments[currentSegment].segmentParent.name + ")");
    }
}

public class Campfire : MonoBehaviour
{
}

/// <summary>Marks a scene whose map is generated; its seed placed the scene's own props.</summary>
public class LevelGeneration : MonoBehaviour
{
    public int seed;
}

/// <summary>Places its props around itself, each where a downward ray from a random spot meets the terrain.</summary>
public class PropSpawner : MonoBehaviour
{
    public int count = 3;
    public float radius = 4f;
    /// <summary>Props carry a network view.</summary>
    public bool networked;
    /// <summary>Props are fake items.</summary>
    public bool fakeItems;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteImmediately()
    {
        foreach (Transform child in transform) DestroyImmediate(child.gameObject);
        int mask = LayerMask.GetMask("Terrain", "Map");
        for (int i = 0; i < count; i++)
        {
            var origin = transform.position + new Vector3(Random.Range(-radius, radius), 50f, Random.Range(-radius, radius));
            // A miss places nothing and draws no rotation, so it changes how much of the random stream is used.
            if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 100f, mask)) continue;
            var prop = new GameObject("Prop");
            prop.transform.SetParent(transform);
            prop.transform.position = hit.point;
            prop.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            if (networked) prop.AddComponent<PhotonView>();
            if (fakeItems) prop.AddComponent<FakeItem>();
        }
    }
}

public class FakeItem : MonoBehaviour
{
    public int index;
}

public class FakeItemManager : Singleton<FakeItemManager>
{
    public List<FakeItem> allFakeItems = new List<FakeItem>();

    /// <summary>Lists the scene's fake items in the order the engine finds them, which differs between machines, and numbers them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshList()
    {
        var engineOrder = new System.Random(Environment.ProcessId);
        allFakeItems = FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(_ => engineOrder.Next()).ToList();
        for (int i = 0; i < allFakeItems.Count; i++) allFakeItems[i].index = i;
    }
}

/// <summary>A storm: while the local character is inside its box the wind chills and pushes it.</summary>
public class WindChillZone : MonoBehaviour
{
    public Vector3 currentWindDirection = Vector3.right;
    public Vector3 size = new Vector3(30f, 20f, 30f);
    public bool localCharacterInsideBounds;
    public float windPlayerFactor;
    public float coldPerSecond = 0.2f;
    public float windForce = 10f;

    private void Update()
    {
        var character = Character.localCharacter;
        var offset = character == null ? size : character.Center - transform.position;
        localCharacterInsideBounds = Mathf.Abs(offset.x) * 2f < size.x && Mathf.Abs(offset.y) * 2f < size.y && Mathf.Abs(offset.z) * 2f < size.z;
        if (!localCharacterInsideBounds)
        {
            windPlayerFactor = 0f;
            return;
        }
        ApplyStatus(character);
        AddWindForceToCharacter(character, windPlayerFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatus(Character character)
    {
        windPlayerFactor = 1f;
        character.cold += coldPerSecond * Time.deltaTime;
        character.refs.climbing.climbingStamMinimumMultiplier = 2f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWindForceToCharacter(Character character, float multiplier)
    {
        character.windPush += currentWindDirection.normalized * (windForce * multiplier * Time.deltaTime);
    }
}

public class Character : MonoBehaviour
{
    public sealed class CharacterRefs
    {
        public CharacterClimbing climbing = new CharacterClimbing();
    }

    public sealed class CharacterClimbing
    {
        public float climbingStamMinimumMultiplier = 1f;
    }

    public static Character localCharacter;
    public CharacterRefs refs = new CharacterRefs();
    /// <summary>The cold status taken so far.</summary>
    public float cold;
    /// <summary>Stand-in only: the wind's push taken so far.</summary>
    public Vector3 windPush;

    public Vector3 Center => transform.position + Vector3.up;

    private void Awake()
    {
        localCharacter = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(localCharacter, this)) localCharacter = null;
    }
}
