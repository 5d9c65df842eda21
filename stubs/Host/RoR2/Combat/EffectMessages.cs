// Plain stand-in for the host game's effect replication, with only what EffectManager.SpawnEffect needs: a transmitted
// effect in a networked game travels as a message, a server's to every connected client and a client's to the server,
// which passes it on to every client; each client spawns it where the message arrives. Offline, and on a server that
// listens with no client connected, the effect is spawned at once, as for one local game.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class EffectManager
    {
        // The effect message's type, one of the game's own above the engine's.
        const short EffectMsgType = 52;

        sealed class EffectMessage : MessageBase
        {
            public EffectIndex index;
            public EffectData data = new EffectData();

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write((int)index);
                writer.Write(data.origin);
                writer.Write(data.rotation);
                writer.Write(data.scale);
                writer.Write(data.color.r); writer.Write(data.color.g); writer.Write(data.color.b); writer.Write(data.color.a);
                writer.Write(data.start);
                writer.Write(data.genericFloat);
                writer.Write(data.genericBool);
                writer.Write(data.genericUInt);
                writer.Write(data.modelChildIndex);
                writer.Write(data.ResolveNetworkedObjectReference());
                writer.Write(data.ResolveHurtBoxReference());
            }

            public override void Deserialize(NetworkReader reader)
            {
                index = (EffectIndex)reader.ReadInt32();
                data.origin = reader.ReadVector3();
                data.rotation = reader.ReadQuaternion();
                data.scale = reader.ReadSingle();
                data.color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                data.start = reader.ReadVector3();
                data.genericFloat = reader.ReadSingle();
                data.genericBool = reader.ReadBoolean();
                data.genericUInt = reader.ReadUInt32();
                data.modelChildIndex = reader.ReadInt32();
                data.SetNetworkedObjectReference(reader.ReadGameObject());
                data.SetHurtBoxReference(reader.ReadGameObject());
            }
        }

        // Sends the effect when there is someone to send it to; false when it is to be spawned here.
        static bool Transmitted(EffectIndex index, EffectData data)
        {
            var message = new EffectMessage { index = index, data = data };
            if (NetworkServer.active)
            {
                if (NetworkServer.connections.Count == 0) return false;
                Register();
                NetworkServer.SendToAll(EffectMsgType, message);
                return true;
            }
            var client = NetworkClient.allClients.Find(c => c.isConnected);
            if (client == null) return false;
            Register();
            client.Send(EffectMsgType, message);
            return true;
        }

        static void Register()
        {
            NetworkServer.RegisterHandler(EffectMsgType, msg => NetworkServer.SendToAll(EffectMsgType, msg.ReadMessage<EffectMessage>()));
            foreach (var client in NetworkClient.allClients) client.RegisterHandler(EffectMsgType, OnClientReceived);
        }

        static void OnClientReceived(NetworkMessage msg)
        {
            var message = msg.ReadMessage<EffectMessage>();
            var def = EffectCatalog.GetEffectDef(message.index);
            if (def != null) SpawnEffect(def.prefab, message.data, false);
        }
    }
}
