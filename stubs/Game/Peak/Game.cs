// Stand-in for the game's framework classes the plug-in calls: singletons, room options, session, quicksave, run state, language, pause menu, loading screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zorro.Core
{
    /// <summary>A behaviour with one current instance: the last one awoken, until it is destroyed.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(Instance, this)) Instance = null;
        }
    }
}

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        /// <summary>The options the game hosts a room with; the room starts without custom properties of its own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RoomOptions HostRoomOptions()
        {
            return new RoomOptions { CustomRoomProperties = new Hashtable() };
        }
    }
}

namespace Peak.Network.NetCode
{
    public static class Session
    {
        /// <summary>The local player hosts the session: the room's master client (offline play included).</summary>
        public static bool IsHost => PhotonNetwork.IsMasterClient;
    }
}

namespace Peak
{
    /// <summary>The game's quicksave: the running level and run written beside the player's data, read back to continue.</summary>
    public static class Quicksave
    {
        public sealed class SavedRunData
        {
            public string levelName;
            public string runId;
        }

        /// <summary>Set while the player continues from the save; a new run at the airport clears it.</summary>
        public static bool ShouldUseSaveData { get; set; }
        public static SavedRunData SavedRun => File.Exists(SavePath) ? JsonConvert.DeserializeObject<SavedRunData>(File.ReadAllText(SavePath)) : null;
        public static string SavedRunId => SavedRun?.runId;
        public static string SavePath => Path.Combine(Application.persistentDataPath, "quicksave.peak");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveNow()
        {
            if (RunManager.Instance == null) return;
            var data = new SavedRunData { levelName = SceneManager.GetActiveScene().name, runId = RunManager.Instance.RunId.ToString() };
            File.WriteAllText(SavePath, JsonConvert.SerializeObject(data));
            Debug.Log("Quicksaved run " + data.runId + " in " + data.levelName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadSavedGameScene()
        {
            SceneManager.LoadScene(SavedRun.levelName);
        }
    }
}

/// <summary>The current run on the island; a continued run keeps the saved run's ID.</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager Instance { get; private set; }
    public Guid RunId { get; private set; }

    private void Awake()
    {
        Instance = this;
        RunId = Peak.Quicksave.ShouldUseSaveData && Guid.TryParse(Peak.Quicksave.SavedRunId, out var saved) ? saved : Guid.NewGuid();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}

/// <summary>The rules chosen at the airport, sent with the island-load RPC.</summary>
public static class RunSettings
{
    public static bool IsCustomRun { get; set; }
    public static int Ascent { get; private set; }

    public static string GetSerializedRunSettings() => IsCustomRun ? "custom" : "standard";

    internal static void Apply(int ascent, string serialized)
    {
        Ascent = ascent;
        IsCustomRun = serialized == "custom";
    }
}

public static class LocalizedText
{
    public enum Language { English, French, Italian, German, Spanish, Japanese, Korean, SimplifiedChinese, TraditionalChinese }

    public static Language CURRENT_LANGUAGE = Language.English;
    public static event Action OnLangugageChanged;

    /// <summary>The game's language setting: switches the language and tells every listener.</summary>
    public static void SetLanguage(Language language)
    {
        CURRENT_LANGUAGE = language;
        OnLangugageChanged?.Invoke();
    }
}

public static class GUIManager
{
    public static bool InPauseMenu { get; set; }
}

public static class CharacterStats
{
    /// <summary>Game metres per world unit.</summary>
    public static readonly float unitsToMeters = 1.5f;
}

/// <summary>The loading screen shown between the airport and the island; the level load starts once it is up.</summary>
public class LoadingScreenHandler : MonoBehaviour
{
    public static bool loading;
    /// <summary>Stand-in only: how long the screen shows before the load starts (a start option makes one machine slow).</summary>
    public static float ScreenSeconds = 1f;
    internal static LoadingScreenHandler Instance;

    private void Awake()
    {
        Instance = this;
    }

    public static void Load(string sceneName)
    {
        loading = true;
        Instance.StartCoroutine(Instance.LoadRoutine(sceneName));
    }

    private IEnumerator LoadRoutine(string sceneName)
    {
        yield return new WaitForSeconds(ScreenSeconds);
        bool loaded = false;
        void Loaded(Scene scene, LoadSceneMode mode) => loaded = true;
        SceneManager.sceneLoaded += Loaded;
        // A client that already followed the room's scene there does not load it again.
        if (SceneManager.GetActiveScene().name != sceneName) PhotonNetwork.LoadLevel(sceneName);
        else loaded = true;
        while (!loaded) yield return null;
        SceneManager.sceneLoaded -= Loaded;
        loading = false;
        // With its own load done the game checks the room's scene, which can pull a client back to a stale one.
        PhotonNetwork.LoadLevelIfSynced();
    }
}

/// <summary>The game's room connection; it hears when the local player has joined a room.</summary>
public class NetworkConnector : MonoBehaviour, IMatchmakingCallbacks
{
    private void Awake()
    {
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDestroy()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJoinedRoom()
    {
        Debug.Log("Joined room " + PhotonNetwork.CurrentRoom?.Name + " as " + PhotonNetwork.LocalPlayer?.NickName);
    }

    public void OnLeftRoom() { }
    public void OnFriendListUpdate(List<FriendInfo> friendList) { }
    public void OnCreatedRoom() { }
    public void OnCreateRoomFailed(short returnCode, string message) { }
    public void OnJoinRoomFailed(short returnCode, string message) { }
    public void OnJoinRandomFailed(short returnCode, string message) { }
}
