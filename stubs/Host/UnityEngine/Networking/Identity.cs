// Stand-in for the engine's networking layer: object ids (NetworkInstanceId, NetworkHash128), NetworkIdentity and
// NetworkBehaviour. Ids are given out by NetworkServer.Spawn; server and client are the same process (loopback).
using System;
using System.Globalization;

namespace UnityEngine.Networking
{
    public readonly struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(0);
        public bool IsEmpty() => Value == 0;
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    // A 128-bit asset id kept as 16 bytes; Parse reads up to 32 hex digits, two per byte, first digits first.
    public struct NetworkHash128 : IEquatable<NetworkHash128>
    {
        byte[] bytes;
        public static NetworkHash128 Parse(string text)
        {
            text ??= "";
            if (text.Length > 32) throw new FormatException("NetworkHash128.Parse: more than 32 hex digits: " + text);
            var b = new byte[16];
            for (int i = 0; i < text.Length; i++)
            {
                int d = Convert.ToInt32(text[i].ToString(), 16);
                b[i / 2] |= (byte)(i % 2 == 0 ? d << 4 : d);
            }
            return new NetworkHash128 { bytes = b };
        }
        public bool IsValid() => bytes != null && Array.Exists(bytes, x => x != 0);
        public bool Equals(NetworkHash128 o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is NetworkHash128 h && Equals(h);
        public override int GetHashCode() => ToString().GetHashCode();
        public override string ToString() => bytes == null ? new string('0', 32) : Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        NetworkHash128 m_AssetId;
        internal NetworkInstanceId id;
        public NetworkHash128 assetId => m_AssetId;
        public NetworkInstanceId netId => id;
        public bool isServer => NetworkServer.active && !id.IsEmpty();
        public bool isClient => NetworkClient.active && !id.IsEmpty();
        public bool serverOnly { get; set; }
        public bool localPlayerAuthority { get; set; }
        internal bool isLocalPlayer;
        public bool hasAuthority => isLocalPlayer || (isServer && !localPlayerAuthority);
    }

    // A component of a networked object: its flags come from the object's NetworkIdentity.
    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity Identity => GetComponent<NetworkIdentity>();
        public NetworkIdentity netIdentity => Identity;
        public NetworkInstanceId netId => Identity ? Identity.netId : NetworkInstanceId.Invalid;
        public bool isServer => Identity && Identity.isServer;
        public bool isClient => Identity && Identity.isClient;
        public bool isLocalPlayer => Identity && Identity.isLocalPlayer;
        public bool hasAuthority => Identity && Identity.hasAuthority;
    }
}
