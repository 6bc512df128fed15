// Stand-in for Photon PUN 2 (PhotonUnityNetworking and PhotonRealtime): the room, network instantiation, views and RPCs.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Room
    {
        public int PlayerCount { get; }
        internal Room(int jugadores) { PlayerCount = jugadores; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All }

    public static class PhotonNetwork
    {
        // Los prefabs que se pueden crear por la red, por su nombre de Resources.
        internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        // Lo que se ha mandado por la red: Instantiate, Destroy y RPC.
        internal static readonly List<string> Registro = new List<string>();
        static int ultimaVista = 1000;

        public static Photon.Realtime.Room CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom != null;

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject prefab;
            if (!InRoom || !Prefabs.TryGetValue(prefabName, out prefab)) return null;
            GameObject go = Object.Instantiate(prefab, null, true);
            go.transform.position = position;
            go.transform.rotation = rotation;
            PhotonView vista = go.GetComponent<PhotonView>();
            if (vista != null) vista.ViewID = ++ultimaVista;
            Registro.Add("Instantiate " + prefabName);
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            Registro.Add("Destroy " + targetGo.name);
            Object.Destroy(targetGo);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; internal set; }

        // Sin red de verdad: la llamada se hace aqui mismo en los componentes del objeto.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Registro.Add("RPC " + methodName);
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
                mb.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(mb, parameters);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
