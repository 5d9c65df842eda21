// Plain stand-in for the host game's HurtBoxReference and its network read/write, with only the members the mod calls:
// a hurt box named by the object that owns it (its body) and its place in the model's hurt box group, so it can cross
// the network as an object id and a number.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct HurtBoxReference
    {
        public GameObject rootObject;
        // 0 for the body's main hurt box, else the index in its group plus one.
        public byte hurtBoxIndexPlusOne;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox)
        {
            if (!hurtBox) return default;
            return new HurtBoxReference
            {
                rootObject = hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null,
                hurtBoxIndexPlusOne = (byte)(hurtBox.indexInGroup >= 0 ? hurtBox.indexInGroup + 1 : 0),
            };
        }

        public HurtBox ResolveHurtBox()
        {
            if (!rootObject) return null;
            var body = rootObject.GetComponent<CharacterBody>();
            if (hurtBoxIndexPlusOne > 0)
            {
                var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
                var group = model ? model.GetComponent<HurtBoxGroup>() : null;
                int i = hurtBoxIndexPlusOne - 1;
                if (group && i < group.hurtBoxes.Length && group.hurtBoxes[i]) return group.hurtBoxes[i];
            }
            return body ? body.mainHurtBox : null;
        }

        public void Write(NetworkWriter writer)
        {
            writer.Write(rootObject);
            writer.Write(hurtBoxIndexPlusOne);
        }

        public void Read(NetworkReader reader)
        {
            rootObject = reader.ReadGameObject();
            hurtBoxIndexPlusOne = reader.ReadByte();
        }
    }

    public static class HurtBoxReferenceNetworkExtensions
    {
        public static void Write(this NetworkWriter writer, HurtBoxReference hurtBoxReference) => hurtBoxReference.Write(writer);

        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader)
        {
            var r = default(HurtBoxReference);
            r.Read(reader);
            return r;
        }
    }
}
