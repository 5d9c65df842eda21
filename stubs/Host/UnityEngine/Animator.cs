// Stand-in for the host engine's Animator (mecanim). Its states are those of its controller: one base layer whose
// states are named after the controller's clips. Play sets a layer's current state and time, Update moves the time
// by deltaTime * speed; StringToHash is a CRC-32 of the name. Nothing is blended or posed.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    // The engine's compiled controller: the mod's callers only reach its clips.
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        sealed class Layer { public string name; public int state; public float time; }
        RuntimeAnimatorController controller;
        readonly List<Layer> layers = new List<Layer>();

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; layers.Clear(); if (value != null) layers.Add(new Layer { name = "Base Layer" }); }
        }
        public float speed { get; set; } = 1f;
        public int layerCount => layers.Count;
        public string GetLayerName(int layerIndex) => layers[layerIndex].name;

        public bool HasState(int layerIndex, int stateID)
            => layerIndex >= 0 && layerIndex < layers.Count && controller.animationClips.Any(c => c != null && StringToHash(c.name) == stateID);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                if ((layer >= 0 && i != layer) || !HasState(i, stateNameHash)) continue;
                layers[i].state = stateNameHash;
                if (!float.IsNegativeInfinity(normalizedTime)) layers[i].time = normalizedTime;
            }
        }

        public void Update(float deltaTime)
        {
            foreach (var l in layers) l.time += deltaTime * speed;
        }

        static readonly uint[] table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (var b in Encoding.UTF8.GetBytes(name ?? "")) crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)(crc ^ 0xFFFFFFFFu);
        }
    }
}
