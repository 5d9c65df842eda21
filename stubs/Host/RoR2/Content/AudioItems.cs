// Plain stand-ins for the host game's RoR2.Audio and RoR2.Items namespaces, which the mod's files import: a networked
// sound event definition, and the base of a behaviour an item stack gives a body; and a body's sound names (SfxLocator).
using UnityEngine;

namespace RoR2
{
    /// <summary>The names of the sounds a body plays on its own occasions.</summary>
    public class SfxLocator : MonoBehaviour
    {
        public string deathSound = "";
        public string barkSound = "";
    }
}

namespace RoR2.Audio
{
    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName = "";
    }
}

namespace RoR2.Items
{
    public abstract class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        public int stack;
    }
}
