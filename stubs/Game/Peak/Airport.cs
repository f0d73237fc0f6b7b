// Stand-in for the game's airport classes the plug-in calls: the check-in kiosk and the boarding pass that start a run.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class AirportCheckInKiosk : MonoBehaviourPun
{
    /// <summary>The host starts the island load for every player in the room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadIslandMaster(int ascent)
    {
        photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, "WilIsland", ascent, RunSettings.GetSerializedRunSettings());
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginIslandLoadRPC(string sceneName, int ascent, string serializedRunSettings)
    {
        RunSettings.Apply(ascent, serializedRunSettings);
        Debug.Log("Boarding for " + sceneName + ", ascent " + ascent);
        LoadingScreenHandler.Load(sceneName);
    }
}

public class BoardingPass : MonoBehaviour
{
    public AirportCheckInKiosk kiosk;
    public bool isOpen;
    public int ascentIndex;

    /// <summary>The pass's start button: the host launches the run at the chosen ascent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (PhotonNetwork.IsMasterClient && kiosk != null) kiosk.LoadIslandMaster(ascentIndex);
    }
}
