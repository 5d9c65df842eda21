// Stand-in for the resource-format library's physics data (PHYS block / .vphys DATA), read from the KeyValues text
// form described in Serialization/KeyValuesText.cs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using ValveKeyValue;
using ValveResourceFormat.Blocks;
using static ValveResourceFormat.Serialization.KeyValues.KeyValuesText;

namespace ValveResourceFormat.ResourceTypes
{
    public class PhysAggregateData : Block
    {
        public sealed record CollisionAttributes(string[] InteractAs, string[] InteractExclude);
        public sealed record MeshShape(int Attribute, Vector3[] Vertices, int[][] Triangles);
        public sealed record HullShape(int Attribute, Vector3[] Vertices, (int Origin, int Next)[] Edges, int[] Faces);
        public sealed record Part(MeshShape[] Meshes, HullShape[] Hulls);

        public CollisionAttributes[] Attributes { get; private set; }
        public Part[] Parts { get; private set; }

        protected internal override void Read(byte[] data)
        {
            base.Read(data);
            var root = Parse(data);
            Attributes = All(root, "attributes").Select(a => new CollisionAttributes(List(String(a, "interact_as")), List(String(a, "interact_exclude")))).ToArray();
            Parts = All(root, "part").Select(p => new Part(All(p, "mesh").Select(ReadMesh).ToArray(), All(p, "hull").Select(ReadHull).ToArray())).ToArray();
        }

        static string[] List(string s) => (s ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries);

        int Attribute(KVObject shape)
        {
            var index = int.Parse(String(shape, "attribute") ?? "0");
            if (Attributes.Length > 0 && (index < 0 || index >= Attributes.Length)) throw new InvalidDataException($"Collision attribute {index} does not exist.");
            return index;
        }

        static void Check(int index, int count, string what)
        {
            if (index < 0 || index >= count) throw new InvalidDataException($"{what} index {index} is out of range ({count}).");
        }

        MeshShape ReadMesh(KVObject m)
        {
            var vertices = Strings(m, "vertex").Select(Vector).ToArray();
            var triangles = Strings(m, "triangle").Select(t => Indices(t, 3)).ToArray();
            foreach (var t in triangles) foreach (var i in t) Check(i, vertices.Length, "Vertex");
            return new MeshShape(Attribute(m), vertices, triangles);
        }

        HullShape ReadHull(KVObject h)
        {
            var vertices = Strings(h, "vertex").Select(Vector).ToArray();
            var edges = Strings(h, "edge").Select(e => Indices(e, 2)).Select(e => (e[0], e[1])).ToArray();
            var faces = Strings(h, "face").Select(f => Indices(f, 1)[0]).ToArray();
            foreach (var (origin, next) in edges) { Check(origin, vertices.Length, "Vertex"); Check(next, edges.Length, "Half-edge"); }
            foreach (var f in faces) Check(f, edges.Length, "Half-edge");
            return new HullShape(Attribute(h), vertices, edges, faces);
        }
    }
}
