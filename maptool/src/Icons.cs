/*
 * Holds two build-time extractors over the game's packaged resources. Icons takes either one
 * compiled vector-graphic file or every vsvg_c entry of a package whose forward-slash path starts
 * with one of the given prefixes. Extract checks each one, writes its embedded SVG bytes under the
 * output root and bumps a shared ref counter. PhysDump loads a map's physics from the
 * world_physics model's PHYS block, or else from the standalone physics resource. It writes every
 * mesh and convex hull as expanded triangles in an RHPHYS1 file: magic, shape count, then per
 * shape a kind byte, two length-prefixed UTF-8 strings, a triangle count and nine floats per
 * triangle.
 */
using ValvePak;
using ValveResourceFormat;
using ValveResourceFormat.IO;
using ValveResourceFormat.Renderer;
using ValveResourceFormat.ResourceTypes;

/// <summary>Build-time extractor. Reads compiled .vsvg_c icons from a VPK or a single file
/// and writes each as .svg preserving path.</summary>
static class Icons
{
    public static int Run(string inputFile, string outputDir, string filter)
    {
        if (string.IsNullOrWhiteSpace(outputDir)) throw new ArgumentException("Missing -o output directory");
        var root = Path.GetFullPath(outputDir);
        Directory.CreateDirectory(root);
        // An empty filter gives no prefixes, so every vsvg_c entry matches below; "a/,b/" gives
        // two prefixes.
        var prefixes = filter.Split(',', StringSplitOptions.RemoveEmptyEntries);
        int count = 0;
        // The extension test ignores case, and anything else is read as a package; a single file's
        // bare name becomes its output name, so it lands directly in the root.
        if (inputFile.EndsWith(".vsvg_c", StringComparison.OrdinalIgnoreCase))
        {
            using var input = File.OpenRead(inputFile);
            Extract(Path.GetFileName(inputFile), input, root, ref count);
        }
        else
        {
            using var package = new Package();
            package.Read(inputFile);
            // Entries are grouped by extension; a package without vsvg_c entries leaves count at
            // zero and fails below.
            if (package.Entries != null && package.Entries.TryGetValue("vsvg_c", out var entries))
            {
                foreach (var entry in entries)
                {
                    // Slashes are normalised before the ordinal, case-sensitive prefix test.
                    var name = entry.GetFullPath().Replace('\\', '/');
                    if (prefixes.Length == 0 || prefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal)))
                    {
                        package.ReadEntry(entry, out var entryData);
                        using var entryStream = new MemoryStream(entryData);
                        Extract(name, entryStream, root, ref count);
                    }
                }
            }
        }
        // Zero extracted icons is an error, so a filter that matches nothing fails rather than
        // producing an empty directory.
        if (count == 0) throw new InvalidDataException("No matching SVG icons found");
        Console.WriteLine($"Extracted {count} SVG icons");
        return 0;
    }
    private static void Extract(string name, Stream stream, string root, ref int count)
    {
        using var res = new Resource { FileName = name };
        res.Read(stream);
        // One unexpected entry aborts the whole run; files already written stay on disk.
        if (res.ResourceType != ResourceType.PanoramaVectorGraphic || res.DataBlock is not Panorama pano)
            throw new InvalidDataException("Expected compiled SVG: " + name);
        // The slice drops the seven characters of ".vsvg_c": "icons/a.vsvg_c" becomes
        // root/icons/a.svg.
        var path = Path.GetFullPath(Path.Join(root, name[..^7] + ".svg"));
        // GetFullPath has already resolved any ".." segments; the separator is appended so a
        // sibling such as "outX" does not pass as inside "out".
        if (!path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe VPK path: " + name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, pano.Data);
        count++;
    }
}

/// <summary>Build-time converter: reads the physics block of the map's world_physics model out of the
/// game's map VPK and writes a simple binary triangle dump.</summary>
static class PhysDump
{
    /// <summary>
    /// The map name reaches here already validated by Main, and the package path is rebuilt from
    /// it.
    /// </summary>
    public static int Run(string csgo, string map, string outPath)
    {
        var vpk = Path.Join(csgo, "maps", map + ".vpk");
        var package = new Package(); package.Read(vpk);
        using var loader = new GameFileLoader(package, vpk);
        PhysAggregateData? phys = null;
        // The model is tried first, and the standalone physics resource only when the model file
        // is absent.
        var f = loader.LoadFile("maps/" + map + "/world_physics.vmdl_c");
        if (f != null)
            phys = (PhysAggregateData?)f.GetBlockByType(BlockType.PHYS);
        else
        {
            f = loader.LoadFile("maps/" + map + "/world_physics.vphys_c");
            if (f != null) phys = (PhysAggregateData?)f.DataBlock;
        }
        // Exit code 2 matches the other failure paths.
        if (phys == null) { Console.Error.WriteLine("no world physics"); return 2; }
        var r = new Rubikon(phys);
        using var w = new BinaryWriter(File.Create(outPath));
        // The eight-byte magic includes its trailing NUL.
        w.Write(System.Text.Encoding.ASCII.GetBytes("RHPHYS1\0"));
        // The count is written up front and must equal the shapes written by the two loops below.
        w.Write((uint)(r.Meshes.Length + r.Hulls.Length));
        // Each string is a ushort byte length followed by its UTF-8 bytes.
        void Str(string s) { var b = System.Text.Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
        long totalTri = 0;
        foreach (var m in r.Meshes)
        {
            w.Write((byte)0);
            Str(string.Join(',', m.InteractAs));
            Str(string.Join(',', m.InteractExclude));
            w.Write((uint)m.Triangles.Length);
            foreach (var t in m.Triangles)
            {
                // Indices are expanded to three positions, so each triangle takes 36 bytes with no
                // shared vertices.
                var v = new[] { m.VertexPositions[t.X], m.VertexPositions[t.Y], m.VertexPositions[t.Z] };
                foreach (var p in v) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
            }
            totalTri += m.Triangles.Length;
        }
        foreach (var h in r.Hulls)
        {
            w.Write((byte)1);
            Str(string.Join(',', h.InteractAs));
            Str(string.Join(',', h.InteractExclude));
            // Fan-triangulate each convex face from its first vertex.
            var tris = new List<System.Numerics.Vector3>();
            foreach (var e0 in h.FaceEdgeIndices)
            {
                List<System.Numerics.Vector3> face = new(); int e = e0;
                // Follows Next links from the face's starting half-edge until it returns,
                // collecting each origin vertex; the 256-step cap ends the walk if the loop never
                // closes.
                for (int g = 0; g < 256; g++) { face.Add(h.VertexPositions[h.HalfEdges[e].Origin]); e = h.HalfEdges[e].Next; if (e == e0) break; }
                // A face of n vertices yields n-2 triangles: quad v0..v3 gives (v0,v1,v2) and
                // (v0,v2,v3).
                for (int i = 1; i + 1 < face.Count; i++) { tris.Add(face[0]); tris.Add(face[i]); tris.Add(face[i + 1]); }
            }
            w.Write((uint)(tris.Count / 3));
            foreach (var v in tris) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
            totalTri += tris.Count / 3;
        }
        // The summary groups shapes by kind and interaction labels, for example "mesh:a x3".
        Console.WriteLine($"parts {phys.Parts.Length}, meshes {r.Meshes.Length}, hulls {r.Hulls.Length}, triangles {totalTri}; {string.Join("; ", r.Meshes.Select(m => "mesh:" + string.Join('+', m.InteractAs)).Concat(r.Hulls.Select(x => "hull:" + string.Join('+', x.InteractAs))).GroupBy(s => s).Select(g => $"{g.Key} x{g.Count()}"))}");
        return 0;
    }
}
