/*
 * Reads one binary model file into public arrays and lists, then turns them into Unity meshes and
 * textures on demand. Read consumes the file in a fixed section order (bones, vertex attributes,
 * submeshes, materials, clips, then a DLM2-only tail), so each section must be parsed fully before
 * the next starts. Parts later uses Bones, Positions, Normals, Uvs, Weights, Colors, Materials and
 * Submeshes, and caches its result after the first call. Texture resolves file names against Dir
 * and caches each result, including a null result.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace DeadlockOfRain
{
    /// <summary>
    /// A character model read from one binary DLM file: bone hierarchy with bindposes,
    /// vertex positions, normals, UVs and bone weights, submeshes, materials and the
    /// animation clips it carries. Textures are separate PNG files next to it.
    /// </summary>
    public sealed class HeroAsset
    {
        public string Dir;
        public BoneDef[] Bones;
        public Vector3[] Positions;
        public Vector3[] Normals;
        public Vector2[] Uvs;
        public Color[] Colors;
        public BoneWeight[] Weights;
        public MaterialDef[] Materials;
        /// <summary>
        /// Null until the first Parts call and never rebuilt afterwards, so edits to the vertex
        /// arrays or Submeshes after that call do not reach the meshes.
        /// </summary>
        Mesh[] parts;

        /// <summary>
        /// Reads x, y, z in that order, twelve bytes in all.
        /// </summary>
        static Vector3 V3(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        /// <summary>
        /// Reads x, y, z, w in file order with no normalisation.
        /// </summary>
        static Quaternion Q(BinaryReader r)
        {
            return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        /// <summary>
        /// Reads a mesh file. DLM1 = no vertex colours; DLM2 adds optional per-vertex colours
        /// plus per-material emission and a vertex-colour flag.
        /// </summary>
        public static HeroAsset Read(string file, string dir)
        {
            HeroAsset a = new HeroAsset { Dir = dir };
            // With this encoding, ReadString expects a 7-bit length prefix followed by UTF-8
            // bytes, and ReadChars(4) decodes four UTF-8 characters for the magic.
            using (BinaryReader b = new BinaryReader(File.OpenRead(file), System.Text.Encoding.UTF8))
            {
                string magic = new string(b.ReadChars(4));
                // Both versions share the whole layout up to the clips; DLM2 only appends a
                // trailing block.
                if (magic != "DLM1" && magic != "DLM2")
                    throw new InvalidDataException("not a DLM file: " + file);

                int bones = b.ReadInt32();
                a.Bones = new BoneDef[bones];
                for (int i = 0; i < bones; i++)
                {
                    // Object initialisers run in source order, so the file must store name,
                    // parent, position, rotation and then scale.
                    BoneDef d = new BoneDef { Name = b.ReadString(), Parent = b.ReadInt32(), Pos = V3(b), Rot = Q(b), Scale = V3(b) };
                    Matrix4x4 m = new Matrix4x4();
                    // Row is k / 4 and column is k % 4, so the sixteen floats are row-major: k = 6
                    // lands in m[1,2].
                    for (int k = 0; k < 16; k++) m[k / 4, k % 4] = b.ReadSingle();
                    d.Bindpose = m;
                    a.Bones[i] = d;
                }

                int verts = b.ReadInt32();
                a.Positions = new Vector3[verts];
                a.Normals = new Vector3[verts];
                a.Uvs = new Vector2[verts];
                a.Weights = new BoneWeight[verts];
                // Each attribute is stored as its own block of verts entries rather than
                // interleaved per vertex.
                for (int i = 0; i < verts; i++) a.Positions[i] = V3(b);
                for (int i = 0; i < verts; i++) a.Normals[i] = V3(b);
                for (int i = 0; i < verts; i++) a.Uvs[i] = new Vector2(b.ReadSingle(), b.ReadSingle());
                // Each record holds all four bone indices first, then the four weights.
                for (int i = 0; i < verts; i++)
                    a.Weights[i] = new BoneWeight
                    {
                        boneIndex0 = b.ReadInt32(),
                        boneIndex1 = b.ReadInt32(),
                        boneIndex2 = b.ReadInt32(),
                        boneIndex3 = b.ReadInt32(),
                        weight0 = b.ReadSingle(),
                        weight1 = b.ReadSingle(),
                        weight2 = b.ReadSingle(),
                        weight3 = b.ReadSingle(),
                    };

                int submeshes = b.ReadInt32();
                for (int i = 0; i < submeshes; i++)
                {
                    // The material index is not range-checked here; Parts checks it only before
                    // looking up vertex colours.
                    int material = b.ReadInt32();
                    int count = b.ReadInt32();
                    int[] tris = new int[count];
                    // Indices point into the shared vertex arrays, not into a per-submesh range.
                    for (int t = 0; t < count; t++) tris[t] = b.ReadInt32();
                    a.Submeshes.Add(new KeyValuePair<int, int[]>(material, tris));
                }

                int materials = b.ReadInt32();
                a.Materials = new MaterialDef[materials];
                for (int i = 0; i < materials; i++)
                    a.Materials[i] = new MaterialDef
                    {
                        Name = b.ReadString(),
                        Albedo = b.ReadString(),
                        Normal = b.ReadString(),
                        AlphaMode = b.ReadInt32(),
                        Cutoff = b.ReadSingle(),
                        Color = new Color(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle()),
                    };

                int clips = b.ReadInt32();
                for (int i = 0; i < clips; i++)
                {
                    // Frames is read as stored and is not compared with the key counts of the
                    // tracks.
                    ClipDef clip = new ClipDef { Name = b.ReadString(), Length = b.ReadSingle(), Fps = b.ReadSingle(), Frames = b.ReadInt32() };
                    int tracks = b.ReadInt32();
                    for (int t = 0; t < tracks; t++)
                    {
                        TrackDef trk = new TrackDef { Bone = b.ReadInt32() };
                        // Position and rotation key counts are independent, so a track may have
                        // more of one than the other.
                        int p = b.ReadInt32();
                        trk.Pos = new Vector3[p];
                        for (int f = 0; f < p; f++) trk.Pos[f] = V3(b);
                        int q = b.ReadInt32();
                        trk.Rot = new Quaternion[q];
                        for (int f = 0; f < q; f++) trk.Rot[f] = Q(b);
                        clip.Tracks.Add(trk);
                    }
                    // Keys are case-insensitive, so a later clip whose name differs only in case
                    // replaces an earlier one.
                    a.Clips[clip.Name] = clip;
                }

                if (magic == "DLM2")
                {
                    // Only the value 1 means a colour block follows; any other value leaves Colors
                    // null.
                    if (b.ReadInt32() == 1)
                    {
                        a.Colors = new Color[verts];
                        for (int i = 0; i < verts; i++) a.Colors[i] = new Color(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle());
                    }
                    // One emission-and-flag record per material, in the same order as the
                    // materials block; emission alpha is forced to 1.
                    foreach (MaterialDef m in a.Materials)
                    {
                        m.Emission = new Color(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), 1f);
                        m.VertexColor = b.ReadInt32() == 1;
                    }
                }
            }
            return a;
        }

        /// <summary>
        /// One mesh per authored submesh, so the model's parts keep their own material
        /// instead of being flattened into one mesh.
        /// </summary>
        public Mesh[] Parts
        {
            get
            {
                if (parts != null) return parts;

                // Built from bone order so BoneWeight indices select the matching bindpose; every
                // part gets the same array instance.
                Matrix4x4[] bindposes = new Matrix4x4[Bones.Length];
                for (int i = 0; i < bindposes.Length; i++) bindposes[i] = Bones[i].Bindpose;

                parts = new Mesh[Submeshes.Count];
                for (int s = 0; s < Submeshes.Count; s++)
                {
                    int[] tris = Submeshes[s].Value;
                    // unweld into this submesh's own vertex stream
                    Dictionary<int, int> remap = new Dictionary<int, int>();
                    int[] flat = new int[tris.Length];
                    List<Vector3> part = new List<Vector3>();
                    List<Vector3> nrm = new List<Vector3>();
                    List<Vector2> uv = new List<Vector2>();
                    List<BoneWeight> w = new List<BoneWeight>();
                    for (int i = 0; i < tris.Length; i++)
                    {
                        int o;
                        if (!remap.TryGetValue(tris[i], out o))
                        {
                            o = part.Count;
                            remap[tris[i]] = o;
                            part.Add(Positions[tris[i]]);
                            nrm.Add(Normals[tris[i]]);
                            uv.Add(Uvs[tris[i]]);
                            w.Add(Weights[tris[i]]);
                        }
                        flat[i] = o;
                    }

                    Mesh mesh = new Mesh { name = Path.GetFileName(Dir) + "_part" + s };
                    // Switches to 32-bit indices above 65000 local vertices, below the 65535 limit
                    // of 16-bit indices.
                    mesh.indexFormat = part.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                    mesh.SetVertices(part);
                    mesh.SetNormals(nrm);
                    mesh.SetUVs(0, uv);
                    // the model's per-vertex colours where the material uses them; white otherwise
                    Color32[] col = new Color32[part.Count];
                    // Colours are copied only when the file had a colour block, the material index
                    // is in range and that material is flagged for vertex colour.
                    if (Colors != null && Submeshes[s].Key >= 0 && Submeshes[s].Key < Materials.Length && Materials[Submeshes[s].Key].VertexColor)
                    {
                        // The key is the shared vertex index and the value the local slot, so
                        // every local vertex gets its source colour.
                        foreach (KeyValuePair<int, int> m in remap)
                            col[m.Value] = Colors[m.Key];
                    }
                    else
                    {
                        for (int i = 0; i < col.Length; i++) col[i] = new Color32(255, 255, 255, 255);
                    }
                    mesh.colors32 = col;
                    mesh.boneWeights = w.ToArray();
                    mesh.bindposes = bindposes;
                    // Passing true also computes the bounds from the vertices.
                    mesh.SetTriangles(flat, 0, true);
                    // Needs the positions, normals, UVs and triangles already set, which is why it
                    // runs after them.
                    mesh.RecalculateTangents();
                    // Passing false keeps the CPU-side copy, so the mesh data stays readable after
                    // upload.
                    mesh.UploadMeshData(false);
                    parts[s] = mesh;
                }
                return parts;
            }
        }

        public List<KeyValuePair<int, int[]>> Submeshes = new List<KeyValuePair<int, int[]>>();

        // named clips the model carries
        public Dictionary<string, ClipDef> Clips = new Dictionary<string, ClipDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the file string exactly as passed in, not by the combined path.
        /// </summary>
        readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        /// <summary>Loads a texture from the model's folder, cached per file.</summary>
        public Texture2D Texture(string file, bool linear)
        {
            if (string.IsNullOrEmpty(file)) return null;
            Texture2D t;
            // A cached null is returned here too, so a missing file is looked up on disk only
            // once.
            if (textures.TryGetValue(file, out t)) return t;
            string p = Path.Combine(Dir, file);
            if (File.Exists(p))
            {
                // The 2x2 size is only a placeholder that LoadImage replaces with the image's
                // size; linear true skips sRGB conversion.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
                t.LoadImage(File.ReadAllBytes(p));
                t.name = Path.GetFileName(Dir) + "_" + file;
                // only textures whose dimensions are multiples of 4 are compressed
                if (t.width % 4 == 0 && t.height % 4 == 0)
                    t.Compress(true);
                // Regenerates the mip levels and marks the texture no longer readable, releasing
                // its CPU copy.
                t.Apply(true, true);
            }
            textures[file] = t;
            return t;
        }
    }
}
