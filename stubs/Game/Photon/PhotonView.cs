// Stand-in for the network client's PhotonView and RPC subset: view IDs in the client's registry, ownership and RPCs run on every peer the target names.
using System;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All }

    /// <summary>Marks a method that RPC calls may run.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class PhotonView : MonoBehaviour
    {
        private int _viewId;

        /// <summary>Setting it registers the view under the new ID (0 leaves it unregistered).</summary>
        public int ViewID
        {
            get => _viewId;
            set
            {
                PhotonNetwork.RegisterView(this, _viewId, value);
                _viewId = value;
            }
        }

        /// <summary>0 for a room object (scene objects, objects the master allocated for the room).</summary>
        public int OwnerActorNr => _viewId / PhotonNetwork.MAX_VIEW_IDS;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        /// <summary>The master controls room objects; outside a room everything is ours.</summary>
        public bool IsMine => !PhotonNetwork.InRoom || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : Owner != null && Owner.IsLocal);

        /// <summary>Runs the [PunRPC] method of that name on this view's components on every peer.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
            => PhotonNetwork.Rpc(this, methodName, parameters ?? new object[0]);

        internal void Execute(string methodName, object[] parameters)
        {
            bool found = false;
            foreach (var component in GetComponents<MonoBehaviour>())
            {
                var method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), true));
                if (method == null) continue;
                found = true;
                try { method.Invoke(component, parameters); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            if (!found) Debug.LogError($"[Photon] PhotonView {ViewID} ({name}) has no method '{methodName}' marked [PunRPC]");
        }

        private void OnDestroy() => PhotonNetwork.RegisterView(this, _viewId, 0);
    }

    /// <summary>A behaviour with a cached photonView.</summary>
    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _photonView;
        public PhotonView photonView => _photonView ? _photonView : _photonView = GetComponent<PhotonView>();
    }
}
