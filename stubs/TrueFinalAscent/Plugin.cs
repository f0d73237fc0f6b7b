// Stand-in for the final-ascent mod: its lighting setting and its run switch, which the host also flags in the room.
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace TrueFinalAscent
{
    [BepInPlugin("com.tfaauthor.peak.truefinalascent", "TrueFinalAscent", "1.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<string> Lighting;
        internal static ConfigEntry<bool> Run;

        private void Awake()
        {
            Lighting = Config.Bind("Visuals", "Lighting", "Dusk",
                new ConfigDescription("Lighting of the final ascent.", new AcceptableValueList<string>("Dusk", "Night", "Storm")));
            Run = Config.Bind("General", "Final Ascent Run", false, "Play the final ascent instead of the island's usual run.");
        }

        /// <summary>The host keeps the room's run flag in step with its own switch.</summary>
        private void Update()
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null || !PhotonNetwork.IsMasterClient || room.CustomProperties["TFA_active"] is bool flag && flag == FinalAscent.Active) return;
            room.SetCustomProperties(new Hashtable { { "TFA_active", FinalAscent.Active } });
        }
    }

    public static class FinalAscent
    {
        public static bool Active => Plugin.Run != null && Plugin.Run.Value;
    }
}
