// Stand-in for Photon PUN 2 and Photon Realtime: one local client (actor 1, the master client) in a room with one
// remote player (actor 2) who has no plug-in. What this client sends is logged as one "[net]" line; what reaches this
// client runs here, and the host can deliver an event or an object from the remote player.
using System;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Generic.Dictionary<object, object>
    {
        public override string ToString() => "{" + string.Join(", ", this.Select(p => $"{p.Key}: {p.Value}")) + "}";
    }

    /// <summary>Nothing is really sent in the stand-in, so there is no delivery to choose: one option serves.</summary>
    public struct SendOptions
    {
        public static SendOptions SendReliable => default;
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }
}

namespace Photon.Realtime
{
    public class Player(int actorNumber)
    {
        public int ActorNumber { get; } = actorNumber;

        public bool IsLocal => this == Photon.Pun.PhotonNetwork.LocalPlayer;
    }

    public enum ReceiverGroup
    {
        Others,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            string content = customEventContent is Array array ? string.Join(", ", array.Cast<object>()) : $"{customEventContent}";
            Photon.Pun.PhotonNetwork.Log($"event {eventCode} to {raiseEventOptions.Receivers}: {content}");
            return true;
        }

        /// <summary>Stand-in only: an event from another player reaches this client.</summary>
        public void Receive(EventData photonEvent)
        {
            Photon.Pun.PhotonNetwork.Log($"event {photonEvent.Code} from actor {photonEvent.Sender}");
            EventReceived?.Invoke(photonEvent);
        }
    }
}

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget
    {
        All,
    }

    public static class PhotonNetwork
    {
        private const string ItemsFolder = "0_Items/";
        private static int _nextViewId = 1001;

        public static bool InRoom { get; set; } = true;

        public static bool IsMasterClient => InRoom;

        public static Player LocalPlayer { get; } = new(1);

        /// <summary>Stand-in only: the other player in the room, whose client has no plug-in.</summary>
        public static Player RemotePlayer { get; } = new(2);

        public static LoadBalancingClient NetworkingClient { get; } = new();

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation) =>
            Spawn(LocalPlayer, prefabName, position, rotation, "instantiate");

        /// <summary>The game's room-owned item spawn, by the item's bare prefab name.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation) =>
            Spawn(null, ItemsFolder + prefabName, position, rotation, "instantiate room item");

        /// <summary>Stand-in only: an object that the remote player instantiated reaches this client.</summary>
        public static GameObject InstantiateFromRemote(string prefabName, Vector3 position, Quaternion rotation) =>
            Spawn(RemotePlayer, prefabName, position, rotation, "received instantiate from actor 2:");

        public static void Destroy(GameObject targetGo)
        {
            Photon.Pun.PhotonNetwork.Log($"destroy {targetGo.name} view {targetGo.GetComponent<PhotonView>()?.ViewID}");
            UnityEngine.Object.Destroy(targetGo);
        }

        /// <summary>Stand-in only: one line for each thing that crosses the network.</summary>
        internal static void Log(string what) => Debug.Log($"[net] t={Time.time:F2} {what}");

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);

        private static GameObject Spawn(Player owner, string path, Vector3 position, Quaternion rotation, string what)
        {
            GameObject prefab = Resources.Load<GameObject>(path);
            if (prefab == null)
            {
                Debug.LogError($"PhotonNetwork: no prefab at Resources path '{path}'");
                return null;
            }
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView view = instance.GetComponent<PhotonView>();
            view.ViewID = _nextViewId++;
            view.Owner = owner;
            Photon.Pun.PhotonNetwork.Log($"{what} {path} at {position} view {view.ViewID}");
            return instance;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        /// <summary>Null for a room object, which the master client controls.</summary>
        public Player Owner { get; set; }

        public bool IsMine => Owner == null ? PhotonNetwork.IsMasterClient : Owner.IsLocal;

        /// <summary>Runs the [PunRPC] method on this object's components: every call goes to all, this client
        /// included.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Photon.Pun.PhotonNetwork.Log($"RPC {methodName} to {target} on {name} view {ViewID}");
            foreach (Component component in gameObject.components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)) && m.GetParameters().Length == parameters.Length);
                method?.Invoke(component, parameters);
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _photonView;

        public PhotonView photonView => _photonView ??= GetComponent<PhotonView>();
    }
}
