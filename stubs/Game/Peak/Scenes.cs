// Stand-in for the game's two scenes: the airport with its kiosk and boarding pass, and the island with its map, segments, props and storms.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameScenes
{
    /// <summary>The island's segments: name, storm zone (if any) and content ("!" fixed object with a view, "*" networked props, "+" fake items).</summary>
    private static readonly (string Name, string Storm, string[] Content)[] Segments =
    {
        ("Beach", null, new[] { "Palms", "Driftwood", "Luggage*", "Coconuts+", "!Statue" }),
        ("Tropics", "WindStorm", new[] { "Bushes", "Luggage*", "Berries+", "!Statue" }),
        ("Alpine", "SnowStorm", new[] { "Pine", "Luggage*", "!Statue", "!+Winterberry", "!+Winterberry" }),
        ("Caldera", "Tornado", new[] { "Geysers", "Luggage*" }),
    };

    internal static void Register()
    {
        foreach (var name in new[] { "Airport", "WilIsland" })
            if (!SceneManager.BuildScenes.Contains(name)) SceneManager.BuildScenes.Add(name);
        SceneManager.Builders["Airport"] = BuildAirport;
        SceneManager.Builders["WilIsland"] = BuildIsland;
    }

    private static void BuildAirport(Scene scene)
    {
        Peak.Quicksave.ShouldUseSaveData = false;
        var kiosk = new GameObject("CheckInKiosk", typeof(PhotonView)).AddComponent<AirportCheckInKiosk>();
        new GameObject("BoardingPass").AddComponent<BoardingPass>().kiosk = kiosk;
        AssignSceneViewIds(scene);
    }

    private static void BuildIsland(Scene scene)
    {
        var map = new GameObject("Map").AddComponent<MapHandler>();
        var generation = new GameObject("LevelGeneration").AddComponent<LevelGeneration>();
        generation.seed = 20240611;
        new GameObject("FakeItemManager").AddComponent<FakeItemManager>();
        new GameObject("RunManager").AddComponent<RunManager>();
        var player = new GameObject("Player");
        player.transform.position = new Vector3(0f, 0f, -60f);
        player.AddComponent<Character>();

        map.segments = new MapHandler.MapSegment[Segments.Length];
        for (int i = 0; i < Segments.Length; i++)
        {
            var (name, storm, content) = Segments[i];
            var parent = Child(map.transform, name, new Vector3(0f, 0f, 100f * i));
            var terrain = Child(parent, "Terrain", Vector3.zero).gameObject;
            terrain.layer = LayerMask.NameToLayer(i == 2 ? "Map" : "Terrain");
            var ground = terrain.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -1f, 0f);
            ground.size = new Vector3(60f, 2f, 60f);
            SpawnContent(parent, content, 3);
            var fire = Child(parent, i == Segments.Length - 1 ? "Kiln Campfire" : "Campfire", new Vector3(0f, 0f, 25f)).gameObject;
            fire.AddComponent<PhotonView>();
            fire.AddComponent<Campfire>();
            map.segments[i] = new MapHandler.MapSegment { segmentParent = parent, segmentCampfire = fire };
            if (storm != null) Child(parent, storm, new Vector3(0f, 0f, 5f)).gameObject.AddComponent<WindChillZone>();
        }
        // Items left for cleanup when the players move on; the game lists the Kiln campfire here too, by mistake.
        foreach (var item in new[] { "Rope", "Flare" })
            map.viewsToDestoryIfNotAlreadyWhenSwitchingSegments.Add(Child(map.segments[0].segmentParent, item, new Vector3(5f, 0f, 20f)).gameObject.AddComponent<PhotonView>());
        map.viewsToDestoryIfNotAlreadyWhenSwitchingSegments.Add(map.segments[Segments.Length - 1].segmentCampfire.GetComponent<PhotonView>());

        // The scene's own props were baked when the scene was made: placed from the level's seed, on terrain without this
        // machine's holes, so they and the scene's view IDs are the same everywhere.
        var state = Random.state;
        var holes = Physics.Holes.ToList();
        Physics.Holes.Clear();
        Random.InitState(generation.seed);
        foreach (var spawner in map.GetComponentsInChildren<PropSpawner>(true)) spawner.ExecuteImmediately();
        Physics.Holes.AddRange(holes);
        Random.state = state;
        AssignSceneViewIds(scene);
    }

    /// <summary>
    /// Builds a segment's biome content under a new "Content" child: a prop spawner (count props) for each plain name,
    /// a fixed object with a view for each "!" name; "*" gives the props views, "+" makes props or object fake items.
    /// </summary>
    public static Transform SpawnContent(Transform segment, IEnumerable<string> items, int count)
    {
        var content = Child(segment, "Content", Vector3.zero);
        int k = 0;
        foreach (var item in items)
        {
            bool fixedObject = item.StartsWith("!");
            var go = Child(content, item.Trim('!', '*', '+'), new Vector3(-20f + 10f * (k++ % 5), 0f, fixedObject ? 15f : -15f)).gameObject;
            if (fixedObject)
            {
                go.AddComponent<PhotonView>();
                if (item.Contains('+')) go.AddComponent<FakeItem>();
                continue;
            }
            var spawner = go.AddComponent<PropSpawner>();
            spawner.count = count;
            spawner.networked = item.Contains('*');
            spawner.fakeItems = item.Contains('+');
        }
        return content;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    /// <summary>Scene views get their IDs when the scene is built, in hierarchy order, the same on every machine.</summary>
    private static void AssignSceneViewIds(Scene scene)
    {
        int id = 0;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var view in root.GetComponentsInChildren<PhotonView>(true))
                view.ViewID = ++id;
    }
}
