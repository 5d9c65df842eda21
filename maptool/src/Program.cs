/*
 * Acts as the command-line entry point for the map tool. Main sets invariant culture and sends -i
 * to icon extraction before any map checks. Otherwise it validates the map name, resolves the game
 * folder, requires the map package and runs the physics dump or the entity dump. EntityDump walks
 * each entity lump of the map's world and places each modelled entity's physics in world space via
 * its own transform composed with its parent's. It writes the same RHPHYS1 layout as PhysDump,
 * carrying entity metadata in each shape's first string. Any exception ends as its message on
 * stderr with exit code 2.
 */
using System.IO;
using System.Text.RegularExpressions;
using ValvePak;
using ValveResourceFormat;
using ValveResourceFormat.Blocks;
using ValveResourceFormat.IO;
using ValveResourceFormat.Renderer;
using ValveResourceFormat.Renderer.Entities;
using ValveResourceFormat.ResourceTypes;
using ValveResourceFormat.Serialization.KeyValues;
using ValveResourceFormat.Utils;

static class Program
{
    /// <summary>
    /// Returns the argument after the first occurrence of name, or def when the flag is missing or
    /// is the last argument.
    /// </summary>
    static string Arg(string[] a, string name, string def = "")
    {
        var i = Array.IndexOf(a, name);
        return i < 0 || i + 1 >= a.Length ? def : a[i + 1];
    }
    static int Main(string[] args)
    {
        // Invariant culture keeps number formatting in output independent of the machine's locale.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
        // No arguments at all shows usage and exits with 0.
        if (args.Contains("--help") || args.Length == 0) { Console.WriteLine("maptool --phys-dump FILE --map NAME [--csgo DIR]\nmaptool --out FILE --map NAME [--csgo DIR]\nmaptool -i VPK_OR_VSVG -o DIR [-f prefix,prefix] [-e vsvg_c] [-d]"); return 0; }
        // Icon mode (-i input -o output_dir [-f prefixes])
        if (args.Contains("-i"))
            return Icons.Run(Arg(args, "-i"), Arg(args, "-o"), Arg(args, "-f"));
        var map = Arg(args, "--map", "de_dust2");
        // Letters, digits and underscores only, so the name cannot add separators or ".." to the
        // package and resource paths built from it.
        if (!Regex.IsMatch(map, "^[a-zA-Z0-9_]+$")) throw new ArgumentException("Invalid map name");
        // Precedence is --csgo, then CS2DL_CSGO, then the locator; an empty result makes the next
        // check fail with not found.
        var csgo = Arg(args, "--csgo", Environment.GetEnvironmentVariable("CS2DL_CSGO") ?? CsgoLocator.Find() ?? "");
        if (!File.Exists(Path.Join(csgo, "maps", map + ".vpk"))) throw new FileNotFoundException("Map VPK not found: " + map);
        // If both modes are given, --phys-dump wins.
        if (args.Contains("--phys-dump")) return PhysDump.Run(csgo, map, Arg(args, "--phys-dump"));
        if (args.Contains("--out")) return EntityDump.Run(args, csgo);
        throw new ArgumentException("Expected --phys-dump, --out or -i; see --help");
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 2; }
    }
}

/// <summary>Build-time collider dump. For each world entity lump we place every entity model
/// and dump its physics triangles in world space.</summary>
static class EntityDump
{
    static string Arg(string[] a, string name, string def)
    {
        var i = Array.IndexOf(a, name);
        return i < 0 || i + 1 >= a.Length ? def : a[i + 1];
    }
    public static int Run(string[] args, string csgo)
    {
        var map = Arg(args, "--map", "de_dust2");
        // The output defaults to "<map>.ent.phys".
        var outPath = Arg(args, "--out", map + ".ent.phys");
        var vpk = Path.Join(csgo, "maps", map + ".vpk");
        // Unlike Main, a missing package here returns 2 instead of throwing.
        if (!File.Exists(vpk)) { Console.Error.WriteLine("map vpk not found: " + vpk); return 2; }
        var package = new Package(); package.Read(vpk);
        using var loader = new GameFileLoader(package, vpk);
        // A missing world, or a block of another type, yields null.
        var world = loader.LoadFileCompiled("maps/" + map + "/world.vwrld")?.DataBlock as World;
        if (world == null) { Console.Error.WriteLine("no world"); return 2; }
        // accumulate shapes: (kind 0 mesh / 1 hull, name, list of triangles)
        var shapes = new List<(byte kind, string name, List<System.Numerics.Vector3> tris)>();
        foreach (var lumpName in world.GetEntityLumpNames())
        {
            // Null lump names and lumps that fail to load are skipped silently.
            if (lumpName == null) continue;
            if (loader.LoadFileCompiled(lumpName)?.DataBlock is not EntityLump lump) continue;
            foreach (var t in EntityLumpTraversal.EnumerateEntities(lump, loader, System.Numerics.Matrix4x4.Identity))
            {
                var e = t.Entity;
                var cls = e.GetStringProperty("classname") ?? "";
                var modelRef = e.GetStringProperty("model");
                // Entities without a model, and worldspawn, contribute no shapes.
                if (string.IsNullOrEmpty(modelRef) || cls == "worldspawn") continue;
                if (loader.LoadFileCompiled(modelRef)?.DataBlock is not Model model) continue;
                PhysAggregateData? phys = null;
                // A failed physics load only warns; phys stays null and the entity adds nothing.
                try { phys = EntityCollider.LoadPhysics(model, loader); } catch (Exception ex) { Console.Error.WriteLine("warning: physics load failed for " + modelRef + ": " + ex.Message); }
                // With System.Numerics row vectors the left matrix applies first: the entity's own
                // transform, then its parent's.
                var xf = EntityTransformHelper.ToTransformationMatrix(e) * t.ParentTransform;
                // "solid" may be stored as a string or as an integer
                string solid;
                // A string value is tried first, then an integer (6 becomes "6"), else empty.
                try { solid = e.GetStringProperty("solid", ""); }
                catch { try { solid = e.GetIntegerProperty("solid", -1).ToString(); } catch { solid = ""; } }
                var targetName = e.GetStringProperty("targetname") ?? "";
                if (phys != null)
                {
                    var rub = new Rubikon(phys);
                    // The metadata leads the shape name and InteractAs labels follow it
                    // comma-separated, e.g. "ent=func_door;solid=6;name=door1;model=m,a".
                    var meta = $"ent={cls};solid={solid};name={targetName};model={modelRef}";
                    foreach (var m in rub.Meshes)
                    {
                        var points = new List<System.Numerics.Vector3>();
                        foreach (var tri in m.Triangles)
                        {
                            points.Add(System.Numerics.Vector3.Transform(m.VertexPositions[tri.X], xf));
                            points.Add(System.Numerics.Vector3.Transform(m.VertexPositions[tri.Y], xf));
                            points.Add(System.Numerics.Vector3.Transform(m.VertexPositions[tri.Z], xf));
                        }
                        shapes.Add((0, string.Join(',', new[] { meta }.Concat(m.InteractAs)), points));
                    }
                    foreach (var h in rub.Hulls)
                    {
                        var points = new List<System.Numerics.Vector3>();
                        foreach (var eg in h.FaceEdgeIndices)
                        {
                            var poly = new List<System.Numerics.Vector3>();
                            int e0 = eg;
                            // Uses the same half-edge walk and fan triangulation as PhysDump, but
                            // each vertex is moved into world space.
                            for (int g = 0; g < 256; g++) { poly.Add(h.VertexPositions[h.HalfEdges[e0].Origin]); e0 = h.HalfEdges[e0].Next; if (e0 == eg) break; }
                            for (int i = 1; i + 1 < poly.Count; i++)
                            {
                                points.Add(System.Numerics.Vector3.Transform(poly[0], xf)); points.Add(System.Numerics.Vector3.Transform(poly[i], xf)); points.Add(System.Numerics.Vector3.Transform(poly[i + 1], xf));
                            }
                        }
                        shapes.Add((1, string.Join(',', new[] { meta }.Concat(h.InteractAs)), points));
                    }
                }
            }
        }
        // The file is created only after all lumps are processed, so an earlier failure leaves no
        // partial output.
        using var outStream = new BinaryWriter(File.Create(outPath));
        outStream.Write(System.Text.Encoding.ASCII.GetBytes("RHPHYS1\0"));
        outStream.Write((uint)shapes.Count);
        // Bytes are cut to 65535 so the length fits the ushort prefix.
        void Str(string s) { var b = System.Text.Encoding.UTF8.GetBytes(s); if (b.Length > 65535) b = b[..65535]; outStream.Write((ushort)b.Length); outStream.Write(b); }
        foreach (var (kind, name, list) in shapes)
        {
            outStream.Write(kind);
            Str(name);
            // The second string is always empty here; the exclusion labels are not carried, but
            // the layout still matches PhysDump's.
            Str("");
            outStream.Write((uint)(list.Count / 3));
            foreach (var v in list) { outStream.Write(v.X); outStream.Write(v.Y); outStream.Write(v.Z); }
        }
        // The summary goes to stderr, unlike PhysDump's stdout summary.
        Console.Error.WriteLine($"{shapes.Count} entity shapes, {shapes.Sum(s => s.tris.Count / 3)} triangles -> {outPath}");
        return 0;
    }
}
