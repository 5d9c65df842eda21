// Stand-in for the resource-format library's Model, World and EntityLump resources, read from the KeyValues text
// form described in Serialization/KeyValuesText.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValveKeyValue;
using ValveResourceFormat.Blocks;
using static ValveResourceFormat.Serialization.KeyValues.KeyValuesText;

namespace ValveResourceFormat.ResourceTypes
{
    public class Model : Block
    {
        public string Name { get; private set; }
        /// <summary>Paths of the physics resources the model refers to.</summary>
        public string[] ReferencedPhysics { get; private set; }

        protected internal override void Read(byte[] data)
        {
            base.Read(data);
            var root = Parse(data);
            Name = String(root, "name");
            ReferencedPhysics = Strings(root, "physics").ToArray();
        }
    }

    public class World : Block
    {
        private string[] lumps = Array.Empty<string>();

        public IEnumerable<string> GetEntityLumpNames() => lumps;

        protected internal override void Read(byte[] data)
        {
            base.Read(data);
            lumps = Strings(Parse(data), "entitylump").ToArray();
        }
    }

    public class EntityLump : Block
    {
        public sealed class Entity
        {
            private readonly Dictionary<string, string> properties = new(StringComparer.OrdinalIgnoreCase);

            internal Entity(KVObject obj)
            {
                foreach (var c in obj.Children) properties[c.Name] = c.Value.ToString(CultureInfo.InvariantCulture);
            }

            public string GetStringProperty(string name, string defaultValue = null) => properties.TryGetValue(name, out var v) ? v : defaultValue;

            public int GetIntegerProperty(string name, int defaultValue = 0) =>
                properties.TryGetValue(name, out var v) ? int.Parse(v, NumberStyles.Integer, CultureInfo.InvariantCulture) : defaultValue;
        }

        public List<Entity> Entities { get; } = new();
        public List<string> ChildLumps { get; } = new();

        protected internal override void Read(byte[] data)
        {
            base.Read(data);
            var root = Parse(data);
            ChildLumps.AddRange(Strings(root, "child"));
            Entities.AddRange(All(root, "entity").Select(e => new Entity(e)));
        }
    }
}
