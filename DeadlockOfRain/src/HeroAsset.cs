/*
 * Loads a skinned hero model from a binary DLM1 or DLM2 file and turns it into Unity meshes and
 * textures. Read fills the public arrays for bones, vertex streams, surfaces, materials and
 * animation clips in the file's fixed order. DLM2 adds optional per-vertex colours and
 * per-material emission and vertex-colour flags at the end. On first access, Parts builds one
 * skinned mesh per surface and caches them. Surfaces whose material uses vertex colours can go
 * through AtlasPart instead, which bakes the colours into a per-material texture that
 * VertexColorAtlas returns; Texture loads image files relative to Dir and caches each by name.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace DeadlockOfRain
{
    public sealed class HeroAsset
    {
        /// <summary>
        /// Folder that texture file names are resolved against; its last path component also
        /// prefixes mesh and texture names.
        /// </summary>
        public string Dir;
        public BoneDef[] Bones;
        /// <summary>
        /// Positions, Normals, Uvs, Weights and Colors are parallel arrays indexed by the file's
        /// vertex index.
        /// </summary>
        public Vector3[] Positions, Normals;
        public Vector2[] Uvs;
        public Color[] Colors;        // DLM2 per-vertex RGBA
        public BoneWeight[] Weights;
        /// <summary>
        /// Each entry pairs a material index (Key) with a flat triangle list (Value) of indices
        /// into the shared vertex arrays; the list order is the file order and also the part index.
        /// </summary>
        public List<KeyValuePair<int, int[]>> Submeshes = new List<KeyValuePair<int, int[]>>();
        public MaterialDef[] Materials;
        /// <summary>
        /// Names are compared case-insensitively, and a later clip with the same name replaces an
        /// earlier one.
        /// </summary>
        public Dictionary<string, ClipDef> Clips = new Dictionary<string, ClipDef>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Must be set before Parts is first read, since the built parts are cached.
        /// </summary>
        public bool AtlasVertexColors;
        /// <summary>
        /// Keyed by file name only and holds null for missing or unreadable images, so those are
        /// not tried again.
        /// </summary>
        readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        Mesh mesh;
        Mesh[] parts;

        public static HeroAsset Read(string file, string dir)
        {
            HeroAsset a = new HeroAsset { Dir = dir };
            // The file is read strictly in sequence with no section lengths, so every section must
            // be consumed in exactly this order; a truncated file ends in an EndOfStreamException
            // from BinaryReader.
            using (BinaryReader r = new BinaryReader(File.OpenRead(file), Encoding.UTF8))
            {
                string magic = new string(r.ReadChars(4));
                if (magic != "DLM1" && magic != "DLM2") throw new InvalidDataException("not a DLM file: " + file);
                int bones = r.ReadInt32();
                a.Bones = new BoneDef[bones];
                for (int i = 0; i < bones; i++)
                {
                    // Parent is stored as read, with no range check here.
                    BoneDef b = new BoneDef { Name = r.ReadString(), Parent = r.ReadInt32(), Pos = V3(r), Rot = Q(r), Scale = V3(r) };
                    Matrix4x4 m = new Matrix4x4();
                    // Sixteen floats in row-major order: k=5 lands at row 1, column 1.
                    for (int k = 0; k < 16; k++) m[k / 4, k % 4] = r.ReadSingle();
                    b.Bindpose = m;
                    a.Bones[i] = b;
                }
                int verts = r.ReadInt32();
                a.Positions = new Vector3[verts]; a.Normals = new Vector3[verts]; a.Uvs = new Vector2[verts]; a.Weights = new BoneWeight[verts];
                // Each vertex stream is stored as a whole block rather than interleaved per
                // vertex.
                for (int i = 0; i < verts; i++) a.Positions[i] = V3(r);
                for (int i = 0; i < verts; i++) a.Normals[i] = V3(r);
                for (int i = 0; i < verts; i++) a.Uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                // All four bone indices come before the four weights.
                for (int i = 0; i < verts; i++) a.Weights[i] = new BoneWeight
                {
                    boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
                    weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle()
                };
                int subs = r.ReadInt32();
                for (int s = 0; s < subs; s++)
                {
                    // n counts indices, not triangles, so n=9 means three triangles.
                    int material = r.ReadInt32(), n = r.ReadInt32();
                    int[] tris = new int[n];
                    for (int i = 0; i < n; i++) tris[i] = r.ReadInt32();
                    a.Submeshes.Add(new KeyValuePair<int, int[]>(material, tris));
                }
                int mats = r.ReadInt32();
                a.Materials = new MaterialDef[mats];
                for (int i = 0; i < mats; i++)
                    a.Materials[i] = new MaterialDef
                    {
                        Name = r.ReadString(), Albedo = r.ReadString(), Normal = r.ReadString(),
                        AlphaMode = r.ReadInt32(), Cutoff = r.ReadSingle(),
                        Color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                    };
                int clips = r.ReadInt32();
                for (int i = 0; i < clips; i++)
                {
                    ClipDef c = new ClipDef { Name = r.ReadString(), Length = r.ReadSingle(), Fps = r.ReadSingle(), Frames = r.ReadInt32() };
                    int tr = r.ReadInt32();
                    for (int t = 0; t < tr; t++)
                    {
                        // Position and rotation keys carry their own counts, so the two arrays may
                        // differ in length.
                        TrackDef td = new TrackDef { Bone = r.ReadInt32() };
                        int np = r.ReadInt32(); td.Pos = new Vector3[np]; for (int k = 0; k < np; k++) td.Pos[k] = V3(r);
                        int nr = r.ReadInt32(); td.Rot = new Quaternion[nr]; for (int k = 0; k < nr; k++) td.Rot[k] = Q(r);
                        c.Tracks.Add(td);
                    }
                    a.Clips[c.Name] = c;
                }
                // DLM2 appends its data after the clips, so a DLM1 file leaves Colors null and
                // each material's Emission and VertexColor at their defaults.
                if (magic == "DLM2")
                {
                    // A flag of 1 means one RGBA colour per vertex follows; any other value means
                    // none.
                    if (r.ReadInt32() == 1)
                    {
                        a.Colors = new Color[verts];
                        for (int i = 0; i < verts; i++) a.Colors[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    }
                    // One emission RGB triple and one vertex-colour flag per material, in material
                    // order; emission alpha is fixed at 1.
                    foreach (MaterialDef m in a.Materials)
                    {
                        m.Emission = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 1f);
                        m.VertexColor = r.ReadInt32() == 1;
                    }
                }
            }
            return a;
        }

        static Vector3 V3(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        /// <summary>
        /// Components are read in x, y, z, w order.
        /// </summary>
        static Quaternion Q(BinaryReader r) { return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        // One mesh per surface. A surface whose material uses vertex colours gets them in the mesh,
        // or, when atlasing is on, baked into a texture; any other surface is coloured white.
        public Mesh[] Parts
        {
            get
            {
                // Built only once, so later reads return the same meshes even if the fields have
                // changed.
                if (parts != null) return parts;
                // One bind-pose array is shared by every part, because the bone weights keep the
                // file's bone indices.
                Matrix4x4[] bp = new Matrix4x4[Bones.Length];
                for (int i = 0; i < bp.Length; i++) bp[i] = Bones[i].Bindpose;
                parts = new Mesh[Submeshes.Count];
                for (int s = 0; s < Submeshes.Count; s++)
                {
                    int mat = Submeshes[s].Key;
                    // Atlasing needs the flag, colour data and a valid material index whose
                    // material has VertexColor set.
                    if (AtlasVertexColors && Colors != null && mat >= 0 && mat < Materials.Length && Materials[mat].VertexColor)
                    {
                        Mesh atlased = AtlasPart(s, bp);
                        // AtlasPart returns null for an empty surface or an atlas over 4096; the
                        // test uses Unity's object truth check, so such surfaces fall through to
                        // the plain path below.
                        if (atlased) { parts[s] = atlased; continue; }
                    }
                    int[] source = Submeshes[s].Value;
                    // Compacts the surface: each file vertex it uses gets a new index in first-use
                    // order, so source {7,3,7} becomes vertices [7,3] and tris {0,1,0}.
                    Dictionary<int, int> remap = new Dictionary<int, int>();
                    int[] tris = new int[source.Length];
                    List<Vector3> pos = new List<Vector3>(), nrm = new List<Vector3>();
                    List<Vector2> uv = new List<Vector2>();
                    List<BoneWeight> wts = new List<BoneWeight>();
                    for (int i = 0; i < source.Length; i++)
                    {
                        int v;
                        if (!remap.TryGetValue(source[i], out v))
                        {
                            v = pos.Count;
                            remap[source[i]] = v;
                            pos.Add(Positions[source[i]]); nrm.Add(Normals[source[i]]);
                            uv.Add(Uvs[source[i]]); wts.Add(Weights[source[i]]);
                        }
                        tris[i] = v;
                    }
                    Mesh m = new Mesh { name = Path.GetFileName(Dir) + "_part" + s };
                    // Switches to 32-bit indices above 65000 vertices, because 16-bit indices top
                    // out at 65535.
                    m.indexFormat = pos.Count > 65000 ? Rendering.IndexFormat.UInt32 : Rendering.IndexFormat.UInt16;
                    m.SetVertices(pos); m.SetNormals(nrm); m.SetUVs(0, uv);
                    Color32[] cols = new Color32[pos.Count];
                    int matIndex = Submeshes[s].Key;
                    // Colours are copied through remap, so each compact vertex takes its file
                    // vertex's colour.
                    if (Colors != null && matIndex >= 0 && matIndex < Materials.Length && Materials[matIndex].VertexColor)
                        foreach (KeyValuePair<int, int> kv in remap) cols[kv.Value] = Colors[kv.Key];
                    else
                        for (int i = 0; i < cols.Length; i++) cols[i] = new Color32(255, 255, 255, 255);
                    m.colors32 = cols;
                    m.boneWeights = wts.ToArray();
                    m.bindposes = bp;
                    // Passing true makes Unity compute the bounds from the triangles.
                    m.SetTriangles(tris, 0, true);
                    // Tangents come from the normals and UVs set above.
                    m.RecalculateTangents();
                    // Passing false keeps the mesh data readable on the CPU.
                    m.UploadMeshData(false);
                    parts[s] = m;
                }
                return parts;
            }
        }

        /// <summary>
        /// Holds one texture per material index, shared by all surfaces using that material.
        /// </summary>
        readonly Dictionary<int, Texture2D> atlases = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Holds a material's pixel buffer only while that material's surfaces are still being
        /// written.
        /// </summary>
        readonly Dictionary<int, Color32[]> atlasPixels = new Dictionary<int, Color32[]>();

        // Every triangle of the surface gets its own 4x4 block of texels, filled by interpolating
        // its three vertex colours; its vertices are mapped to three corners of that block.
        Mesh AtlasPart(int s, Matrix4x4[] bp)
        {
            int[] source = Submeshes[s].Value;
            int matIndex = Submeshes[s].Key;
            int tris = source.Length / 3;
            // first counts the triangles of earlier surfaces with the same material and total
            // counts all of them, so each triangle gets a global slot first+t in the shared atlas.
            int total = 0, first = 0;
            for (int o = 0; o < Submeshes.Count; o++)
                if (Submeshes[o].Key == matIndex)
                {
                    if (o < s) first += Submeshes[o].Value.Length / 3;
                    total += Submeshes[o].Value.Length / 3;
                }
            // Gives a square grid of 4x4 blocks rounded up to a power of two: total=10 gives
            // ceil(sqrt 10)=4, then 16, so size 16 with 4 blocks per row.
            int size = Mathf.NextPowerOfTwo(Mathf.CeilToInt(Mathf.Sqrt(total)) * 4);
            // Above 4096, that is more than 1024*1024 triangles for the material, no atlas is
            // made.
            if (tris == 0 || size > 4096) return null;
            int perRow = size / 4;
            Color32[] px;
            if (!atlasPixels.TryGetValue(matIndex, out px)) atlasPixels[matIndex] = px = new Color32[size * size];
            // No vertices are shared, so every triangle corner becomes its own vertex and its UV
            // can point into that triangle's block.
            Vector3[] pos = new Vector3[tris * 3], nrm = new Vector3[tris * 3];
            Vector2[] uv = new Vector2[tris * 3];
            BoneWeight[] wts = new BoneWeight[tris * 3];
            int[] index = new int[tris * 3];
            Color32[] cols = new Color32[tris * 3];
            for (int t = 0; t < tris; t++)
            {
                // With perRow 4, slot 5 starts at texel column 4, row 4.
                int px0 = ((first + t) % perRow) * 4, py = ((first + t) / perRow) * 4;
                Color[] c = new Color[3];
                for (int k = 0; k < 3; k++)
                {
                    int v = source[t * 3 + k], nv = t * 3 + k;
                    pos[nv] = Positions[v]; nrm[nv] = Normals[v]; wts[nv] = Weights[v]; index[nv] = nv;
                    // The vertex colour is plain white, because the real colour lives in the
                    // texture.
                    cols[nv] = new Color32(255, 255, 255, 255);
                    c[k] = Colors[v];
                }
                // UVs point at the centres (+0.5) of the block's corner texels and are divided by
                // size to fall within 0..1.
                uv[t * 3] = new Vector2(px0 + 0.5f, py + 0.5f) / size;
                uv[t * 3 + 1] = new Vector2(px0 + 3.5f, py + 0.5f) / size;
                uv[t * 3 + 2] = new Vector2(px0 + 0.5f, py + 3.5f) / size;
                for (int x = 0; x < 4; x++)
                    for (int y = 0; y < 4; y++)
                    {
                        // The texel at row offset x and column offset y gives the second vertex
                        // weight w=y/3 and the third u=x/3, matching the UVs: column offset 3 is
                        // the second vertex and row offset 3 the third.
                        float w = y / 3f, u = x / 3f;
                        // Texels past the diagonal are normalised onto the edge between the second
                        // and third vertices: x=2, y=3 gives w=1, u=0.67, scaled to 0.6 and 0.4,
                        // leaving the first vertex weight 0.
                        if (w + u > 1f) { float s2 = w + u; w /= s2; u /= s2; }
                        Color col = c[0] * (1 - w - u) + c[1] * w + c[2] * u;
                        col.a = 1;
                        // The colour is converted to gamma space before storing.
                        px[(py + x) * size + px0 + y] = ((Color)col).gamma;
                    }
            }
            // Keyed by material index; surfaces sharing a material fill their own blocks of one
            // shared atlas.
            if (!atlases.TryGetValue(matIndex, out Texture2D atlas))
            {
                // One RGBA32 texture without mipmaps per material, created by the first of its
                // surfaces to reach here.
                atlas = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = Materials[matIndex].Name + "_vertexcolours" };
                atlas.wrapMode = TextureWrapMode.Clamp; atlas.filterMode = FilterMode.Bilinear;
                atlases[matIndex] = atlas;
            }
            // The material's last surface makes the atlas unreadable and drops its pixels.
            bool last = first + tris == total;
            // Uploads the whole shared buffer on every surface, so blocks written by earlier
            // surfaces stay in place.
            atlas.SetPixels32(px); atlas.Apply(false, last);
            if (last) atlasPixels.Remove(matIndex);
            // Indices here are always 32-bit, since the vertex count is three times the triangle
            // count.
            Mesh m = new Mesh { name = Path.GetFileName(Dir) + "_part" + s + "_vc", indexFormat = Rendering.IndexFormat.UInt32 };
            m.vertices = pos; m.normals = nrm; m.uv = uv; m.colors32 = cols; m.boneWeights = wts; m.bindposes = bp;
            m.SetTriangles(index, 0, true);
            m.RecalculateTangents();
            m.UploadMeshData(false);
            return m;
        }

        public Texture2D VertexColorAtlas(MaterialDef def)
        {
            // The material's position in Materials is the atlas key.
            int i = System.Array.IndexOf(Materials, def);
            // Returns null until Parts has built an atlas for that material.
            return i >= 0 && atlases.TryGetValue(i, out Texture2D t) ? t : null;
        }

        public Texture2D Texture(string file, bool linear)
        {
            if (string.IsNullOrEmpty(file)) return null;
            if (textures.TryGetValue(file, out Texture2D t)) return t;
            string path = Path.Combine(Dir, file);
            if (File.Exists(path))
            {
                // The 2x2 size is a placeholder that LoadImage replaces; mipmaps are on, and
                // linear picks linear rather than sRGB sampling.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
                if (!t.LoadImage(File.ReadAllBytes(path))) { Log.Warn("unreadable image " + path); Object.Destroy(t); t = null; }
                else
                {
                    t.name = Path.GetFileName(Dir) + "_" + file;
                    // Block compression works on 4x4 blocks, so only sizes divisible by 4 are
                    // compressed; true asks for higher quality.
                    if (t.width % 4 == 0 && t.height % 4 == 0) t.Compress(true);
                    // Rebuilds the mipmaps and makes the texture non-readable, freeing its CPU
                    // copy.
                    t.Apply(true, true);
                }
            }
            // The result is stored even when null, and the linear flag of the first request for a
            // file is the one kept.
            textures[file] = t;
            return t;
        }
    }
}
