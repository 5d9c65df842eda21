// Stand-in for the engine's networking layer: NetworkServer, NetworkClient, NetworkConnection, NetworkMessage and
// NetworkManager as plain loopback inside one process, no sockets. StartHost makes both sides active with one local
// connection; a message sent is serialized into bytes and handed to the handler registered for its type on the
// other side. Spawn gives an object's NetworkIdentity its id so the object can be found (and written/read) by it.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() => reader.ReadMessage<TMsg>();
    }

    public enum QosType { Reliable, Unreliable, UnreliableSequenced, ReliableSequenced, StateUpdate, ReliableStateUpdate, AllCostDelivery }

    // One end of a link; Send hands the message to the handlers of the other end.
    public class NetworkConnection
    {
        internal Dictionary<short, NetworkMessageDelegate> peerHandlers;
        internal NetworkConnection peer;
        public int connectionId { get; internal set; }
        public bool isConnected { get; internal set; } = true;
        public string address { get; internal set; } = "localClient";

        public bool Send(short msgType, MessageBase msg)
        {
            if (!isConnected || peerHandlers == null) return false;
            var w = new NetworkWriter();
            msg.Serialize(w);
            if (!peerHandlers.TryGetValue(msgType, out var handler)) { Debug.LogError("Unknown message ID " + msgType + " connId:" + connectionId); return false; }
            handler(new NetworkMessage { msgType = msgType, conn = peer, reader = new NetworkReader(w.ToArray()) });
            return true;
        }
        public bool SendByChannel(short msgType, MessageBase msg, int channelId) => Send(msgType, msg);
        public void Disconnect() { isConnected = false; if (peer != null) peer.isConnected = false; }
    }

    public static class NetworkServer
    {
        static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        static readonly List<NetworkConnection> conns = new List<NetworkConnection>();
        static uint nextId = 1;

        public static bool active { get; private set; }
        public static bool dontListen { get; set; }
        public static List<NetworkConnection> connections => conns;

        public static bool Listen(int port) { active = true; return true; }
        public static void Shutdown()
        {
            foreach (var c in conns) c.Disconnect();
            conns.Clear();
            spawned.Clear();
            active = false;
        }
        internal static void AddConnection(NetworkConnection c) { c.connectionId = conns.Count; conns.Add(c); }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public static bool SendToAll(short msgType, MessageBase msg)
        {
            bool ok = true;
            foreach (var c in conns.ToArray()) ok &= c.Send(msgType, msg);
            return ok;
        }

        // Spawning needs an active server and a NetworkIdentity on the object.
        public static void Spawn(GameObject obj)
        {
            if (!active) { Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server."); return; }
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!id) { Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj); return; }
            if (id.id.IsEmpty()) id.id = new NetworkInstanceId(nextId++);
            spawned[id.id.Value] = id;
        }
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var id = obj.GetComponent<NetworkIdentity>();
            if (id) spawned.Remove(id.id.Value);
            Object.Destroy(obj);
        }
        public static GameObject FindLocalObject(NetworkInstanceId netId)
            => spawned.TryGetValue(netId.Value, out var id) && id ? id.gameObject : null;
    }

    public class NetworkClient
    {
        static readonly List<NetworkClient> clients = new List<NetworkClient>();
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public static bool active => clients.Exists(c => c.isConnected);
        public static List<NetworkClient> allClients => clients;
        public NetworkConnection connection { get; private set; }
        public bool isConnected => connection != null && connection.isConnected;

        // Links this client to the server in the same process: one connection each side.
        internal void ConnectLocal()
        {
            var toServer = new NetworkConnection { peerHandlers = NetworkServer.handlers };
            var toClient = new NetworkConnection { peerHandlers = handlers, peer = toServer };
            toServer.peer = toClient;
            NetworkServer.AddConnection(toClient);
            connection = toServer;
            clients.Add(this);
        }
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) => connection != null && connection.Send(msgType, msg);
        public void Disconnect() { connection?.Disconnect(); clients.Remove(this); }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public int networkPort = 7777;
        public static string networkSceneName { get; private set; } = "";
        public NetworkClient client { get; private set; }

        protected virtual void Awake() { if (!singleton) singleton = this; }

        public NetworkClient StartHost()
        {
            NetworkServer.Listen(networkPort);
            client = new NetworkClient();
            client.ConnectLocal();
            return client;
        }
        public void StopHost() { client?.Disconnect(); client = null; NetworkServer.Shutdown(); }

        // The server moves everyone to the scene: it becomes the active scene here.
        public virtual void ServerChangeScene(string newSceneName)
        {
            if (string.IsNullOrEmpty(newSceneName)) { Debug.LogError("ServerChangeScene empty scene name"); return; }
            networkSceneName = newSceneName;
            SceneManager.LoadScene(newSceneName);
        }
    }
}
