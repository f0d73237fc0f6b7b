/*
 * Finds an optional plugin by its GUID, records its version and binds its static Active property
 * getter; FaRun then reports whether that mode runs.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RandomTerrainEnhance
{
    public static class Arbiter
    {
        public const string TFA_GUID = Plugin.TFA_GUID;

        public static string TfaVersion { get; private set; }

        private static Func<bool> _active;

        public static void Detect()
        {
            if (!Chainloader.PluginInfos.TryGetValue(TFA_GUID, out var info)) return;
            TfaVersion = info.Metadata.Version.ToString();
            var t = AccessTools.TypeByName("TrueFinalAscent.FinalAscent");
            var getter = t != null ? AccessTools.PropertyGetter(t, "Active") : null;
            if (getter != null) _active = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
        }

        public static bool FaRun()
        {
            // In a room, a bool room property wins; without one, the local getter decides, and
            // with no plugin the result is false.
            if (PhotonNetwork.InRoom
                && PhotonNetwork.CurrentRoom?.CustomProperties?[Protocol.FaProp] is bool v) return v;
            return _active?.Invoke() ?? false;
        }
    }
}
