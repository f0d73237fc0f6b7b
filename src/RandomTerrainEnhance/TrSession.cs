/*
 * Decides from the randomiser token whether a randomised run counts as active, and whether the
 * current online room carries options for that same run.
 */
using Photon.Pun;

namespace RandomTerrainEnhance
{
    internal static class TrSession
    {
        internal const string RoomKey = "TR_activeRun";
        internal const string OptionsKey = "RTE_run";

        internal static bool InOnlineRoom
        {
            get { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode; }
        }

        internal static string ActiveToken
        {
            get
            {
                string token = TrCompatibility.Token;
                // The token is withheld when Arbiter.FaRun() or TcSession.OwnsMap() is true, which
                // makes Active false.
                return token == null || Arbiter.FaRun() || TcSession.OwnsMap() ? null : token;
            }
        }

        internal static bool Active { get { return ActiveToken != null; } }

        internal static bool HasRoomOptions
        {
            get
            {
                if (!InOnlineRoom)
                {
                    return false;
                }
                string token = ActiveToken;
                // The room's RTE_run property must equal the token exactly, using an ordinal
                // comparison.
                return token != null && string.Equals(token, PhotonNetwork.CurrentRoom?.CustomProperties?[OptionsKey] as string, System.StringComparison.Ordinal);
            }
        }
    }
}
