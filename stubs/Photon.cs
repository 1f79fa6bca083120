// Stand-in for Photon PUN, the host game's networking: the room, the master client, item
// instantiation from the item database, and PhotonView RPCs called on the object's components.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { AllBuffered }

    public class Room
    {
        public Dictionary<object, object> CustomProperties { get; } = new();
    }

    public static class PhotonNetwork
    {
        /// <summary>Set by the host.</summary>
        public static bool IsMasterClient { get; set; } = true;
        public static bool InRoom { get; set; }
        public static Room CurrentRoom { get; set; }

        /// <summary>A new object copied from the item that the database holds under that name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool roomObject)
        {
            if (!ItemDatabase.TryGetItem(prefabName, out var item)) return null;
            var go = new GameObject(prefabName);
            foreach (var c in item.gameObject.components) go.AddCopy(c);
            go.transform.position = position;
            go.transform.rotation = rotation;
            var pv = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
            pv.IsMine = IsMasterClient;
            return go;
        }

        public static void Destroy(GameObject targetGo) { Object.Destroy(targetGo); }
    }

    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; }

        /// <summary>Calls the method of that name on this object's components, as Photon does.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var c in gameObject.components.ToArray())
                c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(c, parameters);
        }
    }
}
