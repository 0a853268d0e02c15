// Stand-in for Photon (PUN and its realtime client): one process is one client, singleplayer or
// the master of a multiplayer room (PhotonNetwork.InRoom, set by the host). PhotonView ids are
// unique and looked up by Find/GetPhotonView.
using System.Collections.Generic;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        private static int _lastId;

        /// <summary>True while this client is in a multiplayer room.</summary>
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; } = true;
        public static bool OfflineMode => !InRoom;

        public static int AllocateViewID() => ++_lastId;

        internal static void Register(PhotonView view)
        {
            _views[view.ViewID] = view;
            if (view.ViewID > _lastId) _lastId = view.ViewID;
        }

        public static PhotonView GetPhotonView(int viewId) =>
            _views.TryGetValue(viewId, out PhotonView v) && v != null ? v : null;

        public static void Destroy(GameObject go) => Object.Destroy(go);
    }

    public class PhotonView : MonoBehaviour
    {
        private int _viewId;

        public int ViewID
        {
            get => _viewId;
            set
            {
                _viewId = value;
                if (value != 0) PhotonNetwork.Register(this);
            }
        }

        /// <summary>Views of this client's own objects; another player's are not.</summary>
        public bool IsMine { get; set; } = true;

        public static PhotonView Find(int viewId) => PhotonNetwork.GetPhotonView(viewId);
    }
}
