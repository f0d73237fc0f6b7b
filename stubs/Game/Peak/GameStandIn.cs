// Stand-in only: what the example needs to act as the game (start-up, a player's actions, and what a player or a log would show).
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public static class GameStandIn
{
    /// <summary>Registers the scenes, sets the game language from the system's and creates the game's persistent managers.
    /// Call before the plug-ins load; then load "Airport".</summary>
    public static void Boot()
    {
        GameScenes.Register();
        PhotonNetwork.AutomaticallySyncScene = true;
        var system = Application.systemLanguage;
        LocalizedText.CURRENT_LANGUAGE = system == SystemLanguage.ChineseTraditional ? LocalizedText.Language.TraditionalChinese
            : system == SystemLanguage.ChineseSimplified || system == SystemLanguage.Chinese ? LocalizedText.Language.SimplifiedChinese
            : LocalizedText.Language.English;
        var managers = new GameObject("GameManagers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<NetworkConnector>();
        managers.AddComponent<LoadingScreenHandler>();
    }

    /// <summary>Opens the boarding pass at the kiosk with the given ascent and presses its start button.</summary>
    public static string Board(int ascent)
    {
        var pass = Object.FindFirstObjectByType<BoardingPass>();
        if (pass == null) return "No boarding pass here (go to the Airport).";
        pass.isOpen = true;
        pass.ascentIndex = ascent;
        pass.StartGame();
        return "Used the boarding pass, ascent " + ascent + ".";
    }

    /// <summary>Moves on to the next map segment, as lighting the segment's campfire does.</summary>
    public static string NextSegment()
    {
        var map = Singleton<MapHandler>.Instance;
        if (map == null) return "No map here.";
        map.StartCoroutine(map.ShowNextSegmentCoroutine());
        return "Moving on from segment " + map.currentSegment + ".";
    }

    /// <summary>
    /// Stands the local character in the named storm zone with a terrain block upwind whose near face is distance units away
    /// (none when distance is not positive), runs the game for the given seconds and reports the cold and push it got.
    /// </summary>
    public static string StandInStorm(string zoneName, float distance, float seconds = 1f)
    {
        var zone = Object.FindObjectsByType<WindChillZone>().FirstOrDefault(z => z.name == zoneName);
        var character = Character.localCharacter;
        if (zone == null || character == null) return "No storm zone named " + zoneName + " here.";
        var home = character.transform.position;
        character.transform.position = zone.transform.position;
        GameObject rock = null;
        if (distance > 0f)
        {
            rock = new GameObject("Rock") { layer = LayerMask.NameToLayer("Terrain") };
            rock.transform.position = character.Center - zone.currentWindDirection.normalized * (distance + 3f);
            rock.AddComponent<BoxCollider>().size = new Vector3(6f, 6f, 6f);
        }
        // A short settle first, so what was judged at the last spot does not count here.
        for (int i = 0; i < 5; i++) Engine.Step(0.05f);
        character.cold = 0f;
        character.windPush = Vector3.zero;
        character.refs.climbing.climbingStamMinimumMultiplier = 1f;
        for (float t = 0f; t < seconds; t += 0.05f) Engine.Step(0.05f);
        string report = $"{zone.name}, terrain upwind at {(distance > 0f ? distance.ToString("0.#") : "none")}: cold {character.cold:F2}, push {character.windPush.magnitude:F2}, climbing stamina x{character.refs.climbing.climbingStamMinimumMultiplier:0.#}";
        if (rock != null) Object.DestroyImmediate(rock);
        character.transform.position = home;
        return report;
    }

    /// <summary>The game's quicksave; Continue then loads the saved level (host a room afterwards, as the game does).</summary>
    public static string Save()
    {
        if (RunManager.Instance == null) return "Nothing to save here.";
        Peak.Quicksave.SaveNow();
        return "Saved to " + Peak.Quicksave.SavePath;
    }

    public static string Continue()
    {
        var run = Peak.Quicksave.SavedRun;
        if (run == null) return "No quicksave to continue from.";
        Peak.Quicksave.ShouldUseSaveData = true;
        Peak.Quicksave.LoadSavedGameScene();
        return "Continuing run " + run.runId + " in " + run.levelName + ".";
    }

    /// <summary>Each spawner on the map: path, prop count, a digest of where its props stand, and where it stands (x, z).</summary>
    public static List<string> Spawners() => Map<PropSpawner>().Select(s =>
        $"{PathOf(s.transform)}  count={s.transform.childCount}  layout={Layout(s.transform):x4}  at ({s.transform.position.x:0},{s.transform.position.z:0})").ToList();

    private static int Layout(Transform spawner)
    {
        int h = 17;
        foreach (Transform prop in spawner) h = h * 31 + Mathf.RoundToInt(prop.position.x * 10f) * 7919 + Mathf.RoundToInt(prop.position.z * 10f);
        return h & 0xffff;
    }

    /// <summary>Each network view on the map: path and view ID.</summary>
    public static List<string> Views() => Map<PhotonView>().Select(v => $"{PathOf(v.transform)}  {v.ViewID}").ToList();

    /// <summary>Each fake item: path and index, by path.</summary>
    public static List<string> FakeItems() => Object.FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .Select(f => $"{PathOf(f.transform)}  {f.index}").OrderBy(s => s, System.StringComparer.Ordinal).ToList();

    private static T[] Map<T>()
    {
        var map = Singleton<MapHandler>.Instance;
        return map == null ? new T[0] : map.GetComponentsInChildren<T>(true);
    }

    /// <summary>Names from the root, with #n after a name that n earlier siblings share.</summary>
    public static string PathOf(Transform t)
    {
        var parts = new List<string>();
        for (; t != null; t = t.parent)
        {
            int same = t.parent == null ? 0 : Enumerable.Range(0, t.GetSiblingIndex()).Count(i => t.parent.GetChild(i).name == t.name);
            parts.Insert(0, same == 0 ? t.name : t.name + "#" + same);
        }
        return string.Join("/", parts);
    }
}
