// Stand-in for the resource-format library's block value reading: the plain text form that this stand-in uses.
//
// DATA blocks of models, worlds, entity lumps and physics resources, and PHYS blocks, hold KeyValues (KV1) text,
// parsed with ValveKeyValue. Lists are repeated keys, in order; vectors are "x y z" strings.
//   PhysAggregateData (PHYS block, or DATA of .vphys):
//     "phys" { "attributes" { "interact_as" "a,b"  "interact_exclude" "c" }   (repeated; index = order)
//              "part" { "mesh" { "attribute" "0"  "vertex" "x y z" ...  "triangle" "i j k" ... }
//                       "hull" { "attribute" "0"  "vertex" "x y z" ...
//                                "edge" "origin next" ...   (half-edge: origin vertex, next half-edge of its face)
//                                "face" "e" ... } } }       (face: one of its half-edges)
//   Model (DATA of .vmdl):     "model" { "name" "models/x.vmdl"  "physics" "models/x.vphys" ... }
//                              (physics in the model's own PHYS block comes first)
//   World (DATA of .vwrld):    "world" { "entitylump" "maps/m/entities/default_ents.vents" ... }
//   EntityLump (DATA of .vents): "entities" { "child" "path.vents" ...  "entity" { "classname" "..."  "origin" "x y z"
//                              "angles" "pitch yaw roll"  "scales" "x y z"  "model" "..."  ... } ... }
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using ValveKeyValue;

namespace ValveResourceFormat.Serialization.KeyValues
{
    public static class KeyValuesText
    {
        public static KVObject Parse(byte[] data)
        {
            using var stream = new MemoryStream(data);
            return KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(stream);
        }

        public static IEnumerable<KVObject> All(KVObject obj, string key) =>
            obj.Children.Where(c => string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase));

        public static string String(KVObject obj, string key) => All(obj, key).Select(c => c.Value.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();

        public static IEnumerable<string> Strings(KVObject obj, string key) => All(obj, key).Select(c => c.Value.ToString(CultureInfo.InvariantCulture));

        public static float[] Numbers(string text, int count)
        {
            var parts = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != count) throw new InvalidDataException($"Expected {count} numbers: \"{text}\"");
            return parts.Select(p => float.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        }

        public static Vector3 Vector(string text) { var n = Numbers(text, 3); return new Vector3(n[0], n[1], n[2]); }

        public static int[] Indices(string text, int count)
        {
            var parts = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != count) throw new InvalidDataException($"Expected {count} indices: \"{text}\"");
            return parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
