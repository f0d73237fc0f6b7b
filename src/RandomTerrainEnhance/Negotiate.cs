/*
 * Decides per room whether the Rng and ViewId generation fixes run, and tracks which players have
 * confirmed the current run. Decide reads the room's GEN_LOCK string first and falls back to a
 * room flag; outside an online room it uses the local config switches. Each player publishes
 * BuildPayload's "|"-joined string, whose last field is the run token. EveryClientReady compares
 * that token across all players, and NotifyUnconfirmedClients stores the lagging names for
 * ForcedOffReason and shows a toast. RoomWatch turns Photon callbacks into refreshes of
 * compatibility state, the room session and the GUI.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace RandomTerrainEnhance
{
    /// <summary>
    /// Decides per room which capabilities are active, from the room's GEN_LOCK and flags,
    /// and tracks which players have confirmed the current run.
    /// </summary>
    public static class Negotiate
    {
        /// <summary>
        /// Nicknames of players that had not confirmed, joined by 、. It is null until
        /// NotifyUnconfirmedClients runs and again after ResetRun.
        /// </summary>
        private static string _unconfirmed;
        /// <summary>
        /// Returns the same value for every target.
        /// </summary>
        public static string ForcedOffReason(ITerrainTarget t) { return _unconfirmed; }

        /// <summary>
        /// Null when there are no room options or when the property is missing or not a bool, so
        /// callers can tell unset from false.
        /// </summary>
        public static bool? GetRoomBool(string key)
        {
            if (!TrSession.HasRoomOptions) return null;
            return PhotonNetwork.CurrentRoom.CustomProperties[key] is bool b ? (bool?)b : null;
        }

        public static Plugin.GenLock? GetGenLock(ITerrainTarget t)
        {
            if (!TrSession.HasRoomOptions) return null;
            // GEN_LOCK is "seed|bake|fix|vf". With fewer than four fields or a non-integer seed
            // there is no lock. For example, "42|?|1|0" gives Seed 42, Bake unknown, Fix true and
            // Vf false.
            if (!(PhotonNetwork.CurrentRoom.CustomProperties[t.Keys.GenLock] is string raw)) return null;
            var p = raw.Split('|');
            int s;
            if (p.Length < 4 || !int.TryParse(p[0], out s)) return null;
            return new Plugin.GenLock
            {
                Seed = s,
                Bake = p[1] == "?" ? (bool?)null : p[1] == "1",
                Fix = p[2] == "1",
                Vf = p[3] == "1"
            };
        }

        public static bool LocalSwitch(Cap cap)
        {
            switch (cap)
            {
                case Cap.Rng: return Plugin.EnableGenFixes.Value;
                case Cap.ViewId: return Plugin.EnableViewFix.Value;
                // Sync has no local switch and is always on.
                case Cap.Sync: return true;
                default: return false;
            }
        }

        public static bool Decide(ITerrainTarget t, Cap cap)
        {
            // Off when the target is missing or unversioned, lacks the capability, or the session
            // is inactive.
            if (t == null || t.Version == null || (t.Caps & cap) == 0 || !TrSession.Active) return false;
            if (!TrSession.InOnlineRoom) return LocalSwitch(cap);
            // Only Rng and ViewId are decided by the room; GEN_LOCK wins when its seed matches.
            if (cap != Cap.Rng && cap != Cap.ViewId) return LocalSwitch(cap);
            var gl = GetGenLock(t);
            // A lock for another seed is ignored. The room flag then decides, and a missing flag
            // counts as off.
            if (gl != null && gl.Value.Seed == t.GetSeed())
                return cap == Cap.Rng ? gl.Value.Fix : gl.Value.Vf;
            return (GetRoomBool(cap == Cap.Rng ? t.Keys.Fix : t.Keys.ViewFix)) == true;
        }

        // A player is ready once it reports this run's token; the local player always is.
        private static bool Ready(Photon.Realtime.Player player, string token) =>
            player != null && (player.IsLocal || Plugin.ParsePlayer(player).RunToken == token);

        public static bool EveryClientReady(string token)
        {
            // True when the player list is empty.
            return PhotonNetwork.PlayerList.All(player => Ready(player, token));
        }

        public static void NotifyUnconfirmedClients(ITerrainTarget t, string token)
        {
            // Names are cut to 12 characters, and a null player appears as "?".
            _unconfirmed = string.Join("、", PhotonNetwork.PlayerList
                .Where(player => !Ready(player, token))
                .Select(player => Names.Truncate(player?.NickName ?? "?", 12)));
            Gui.AddToast(Loc.T(
                "[RandomTerrainEnhance] " + t.NameEn + " enhancements disabled for this run. Awaiting confirmation from " + _unconfirmed + ".",
                "[随机地形增强] 本局已关闭" + t.NameZh + "增强，未收到 " + _unconfirmed + " 的本局能力确认。"));
            Gui.Invalidate();
        }

        // The local player's capability payload, '|'-separated, ending with the run token.
        public static string BuildPayload(string token)
        {
            var bake = Plugin.GetLocalBake();
            // The field order is fixed: TR version, wind version, bake ("?" when unknown), this
            // mod's version, bake-forced, TFA version, two "-" fields, TFA lighting, scene guard, then
            // the token. Any "|" in the lighting value becomes "/" so it cannot split the payload.
            return string.Join("|", Targets.TR.Version ?? "-", Plugin.WindVersion ?? "-",
                bake == null ? "?" : (bake.Value ? "1" : "0"), Plugin.VERSION,
                Plugin.BakeForced ? "1" : "0", Arbiter.TfaVersion ?? "-", "-", "-",
                LocalMods.TfaLightingToken().Replace('|', '/'),
                (Plugin.EnableSceneGuard != null && Plugin.EnableSceneGuard.Value) ? "1" : "0",
                token);
        }

        internal static void ResetRun() { _unconfirmed = null; }
    }

    public class RoomWatch : IInRoomCallbacks, IMatchmakingCallbacks
    {
        public void OnPlayerEnteredRoom(Player newPlayer) { Gui.Invalidate(); }
        public void OnPlayerLeftRoom(Player otherPlayer) { Gui.Invalidate(); }
        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
        {
            // A change to either prop-view key asks RefreshRoom for a full refresh; any other
            // change passes false.
            TrCompatibility.RefreshRoom(propertiesThatChanged.ContainsKey(TrCompatibility.ViewsRunKey) ||
                propertiesThatChanged.ContainsKey("propViews"));
            if (propertiesThatChanged.ContainsKey(TrSession.RoomKey) ||
                propertiesThatChanged.ContainsKey(TrSession.OptionsKey))
                Plugin.Instance?.MaintainRoomSession();
            Gui.Invalidate();
        }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
        {
            // When a player's RTE property changes, only the master client re-runs PrepareRun.
            if (changedProps.ContainsKey(Plugin.PROP_PLAYER) && PhotonNetwork.IsMasterClient) Plugin.PrepareRun(false);
            Gui.Invalidate();
        }
        public void OnMasterClientSwitched(Player newMasterClient)
        {
            TrCompatibility.RefreshRoom(false);
            Plugin.Instance?.MaintainRoomSession();
            Gui.Invalidate();
        }
        public void OnJoinedRoom()
        {
            // Room properties are readable once the join has succeeded.
            TrCompatibility.RefreshRoom(true);
            Plugin.Instance?.MaintainRoomSession();
        }
        /// <summary>
        /// Compatibility state is cleared before the plugin handles leaving the room.
        /// </summary>
        public void OnLeftRoom() { TrCompatibility.LeaveRoom(); Plugin.Instance?.OnLeftRoom(); }
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
    }
}
