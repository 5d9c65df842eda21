// Stand-in for the resource-format library's physics shape view (Rubikon): every part's meshes and hulls of a
// PhysAggregateData, with their collision attribute's interaction strings.
using System.Linq;
using System.Numerics;
using ValveResourceFormat.ResourceTypes;

namespace ValveResourceFormat.Renderer
{
    public sealed class Rubikon
    {
        public readonly record struct Triangle(int X, int Y, int Z);
        public readonly record struct HalfEdge(int Origin, int Next);

        public sealed class Mesh
        {
            public string[] InteractAs { get; init; }
            public string[] InteractExclude { get; init; }
            public Vector3[] VertexPositions { get; init; }
            public Triangle[] Triangles { get; init; }
        }

        public sealed class Hull
        {
            public string[] InteractAs { get; init; }
            public string[] InteractExclude { get; init; }
            public Vector3[] VertexPositions { get; init; }
            public HalfEdge[] HalfEdges { get; init; }
            public int[] FaceEdgeIndices { get; init; }
        }

        public Mesh[] Meshes { get; }
        public Hull[] Hulls { get; }

        public Rubikon(PhysAggregateData phys)
        {
            PhysAggregateData.CollisionAttributes Attr(int i) =>
                i < phys.Attributes.Length ? phys.Attributes[i] : new PhysAggregateData.CollisionAttributes(new string[0], new string[0]);
            Meshes = phys.Parts.SelectMany(p => p.Meshes).Select(m => new Mesh
            {
                InteractAs = Attr(m.Attribute).InteractAs,
                InteractExclude = Attr(m.Attribute).InteractExclude,
                VertexPositions = m.Vertices,
                Triangles = m.Triangles.Select(t => new Triangle(t[0], t[1], t[2])).ToArray(),
            }).ToArray();
            Hulls = phys.Parts.SelectMany(p => p.Hulls).Select(h => new Hull
            {
                InteractAs = Attr(h.Attribute).InteractAs,
                InteractExclude = Attr(h.Attribute).InteractExclude,
                VertexPositions = h.Vertices,
                HalfEdges = h.Edges.Select(e => new HalfEdge(e.Origin, e.Next)).ToArray(),
                FaceEdgeIndices = h.Faces,
            }).ToArray();
        }
    }
}
