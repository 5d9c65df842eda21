using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Reflection;
using System.Text;
using ValvePak;
using Xunit;

public class MaptoolTests : IDisposable
{
    private readonly string Dir = Directory.CreateTempSubdirectory("maptool").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    private static int Run(params string[] args) =>
        (int)Type.GetType("Program, maptool", true).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });

    // A compiled resource: header (size, version 12, block table offset and count), block table, blocks.
    private static byte[] Res(params (string Type, string Text)[] blocks)
    {
        var data = blocks.Select(b => Encoding.UTF8.GetBytes(b.Text)).ToArray();
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        int table = 16, pos = table + 12 * blocks.Length;
        w.Write((uint)(pos + data.Sum(d => d.Length))); w.Write((ushort)12); w.Write((ushort)0); w.Write(8u); w.Write((uint)blocks.Length);
        for (int i = 0; i < blocks.Length; i++)
        {
            w.Write(Encoding.ASCII.GetBytes(blocks[i].Type));
            w.Write((uint)(pos - (table + 12 * i + 4))); w.Write((uint)data[i].Length);
            pos += data[i].Length;
        }
        foreach (var d in data) w.Write(d);
        return m.ToArray();
    }

    // A single-file package (version 2), every file after the tree.
    private string Vpk(string path, params (string Path, byte[] Data)[] files)
    {
        var tree = new BinaryWriter(new MemoryStream());
        var body = new MemoryStream();
        void Str(string s) { tree.Write(Encoding.UTF8.GetBytes(s)); tree.Write((byte)0); }
        foreach (var ext in files.GroupBy(f => f.Path[(f.Path.LastIndexOf('.') + 1)..]))
        {
            Str(ext.Key);
            foreach (var dir in ext.GroupBy(f => Path.GetDirectoryName(f.Path).Replace('\\', '/')))
            {
                Str(dir.Key);
                foreach (var f in dir)
                {
                    Str(Path.GetFileNameWithoutExtension(f.Path));
                    tree.Write(Crc32.HashToUInt32(f.Data)); tree.Write((ushort)0); tree.Write(Package.DirArchiveIndex);
                    tree.Write((uint)body.Position); tree.Write((uint)f.Data.Length); tree.Write((ushort)0xFFFF);
                    body.Write(f.Data);
                }
                Str("");
            }
            Str("");
        }
        Str("");
        var t = ((MemoryStream)tree.BaseStream).ToArray();
        path = Path.Combine(Dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var o = new BinaryWriter(File.Create(path));
        o.Write(Package.MagicNumber); o.Write(2u); o.Write((uint)t.Length); o.Write((uint)body.Length); o.Write(0u); o.Write(0u); o.Write(0u);
        o.Write(t); o.Write(body.ToArray());
        return path;
    }

    // Reads an RHPHYS1 dump: (kind, name, vertex coordinates).
    private static List<(byte Kind, string Name, float[] Coords)> ReadDump(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        Assert.Equal("RHPHYS1\0", Encoding.ASCII.GetString(r.ReadBytes(8)));
        string Str() => Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
        var shapes = Enumerable.Range(0, (int)r.ReadUInt32()).Select(_ =>
        {
            var kind = r.ReadByte(); var name = Str(); Str();
            var coords = Enumerable.Range(0, (int)r.ReadUInt32() * 9).Select(_ => r.ReadSingle()).ToArray();
            return (kind, name, coords);
        }).ToList();
        Assert.Equal(r.BaseStream.Length, r.BaseStream.Position);
        return shapes;
    }

    // One mesh (one triangle) and one hull (a flat two-sided triangle: 6 half-edges, 2 faces).
    private const string Phys = """
        "phys"
        {
            "attributes" { "interact_as" "default" "interact_exclude" "" }
            "attributes" { "interact_as" "solid,player" "interact_exclude" "debris" }
            "part"
            {
                "mesh" { "attribute" "0" "vertex" "0 0 0" "vertex" "1 0 0" "vertex" "0 2 0" "triangle" "0 1 2" }
                "hull"
                {
                    "attribute" "1"
                    "vertex" "0 0 5" "vertex" "3 0 5" "vertex" "0 3 5"
                    "edge" "0 1" "edge" "1 2" "edge" "2 0" "edge" "0 4" "edge" "2 5" "edge" "1 3"
                    "face" "0" "face" "3"
                }
            }
        }
        """;

    [Fact]
    public void PhysDump_WritesMeshAndHullTriangles()
    {
        Vpk("maps/m1.vpk", ("maps/m1/world_physics.vmdl_c", Res(("DATA", "\"model\" { \"name\" \"world\" }"), ("PHYS", Phys))));
        var outPath = Path.Combine(Dir, "m1.phys");

        Assert.Equal(0, Run("--phys-dump", outPath, "--map", "m1", "--csgo", Dir));

        var shapes = ReadDump(outPath);
        Assert.Equal((byte)0, shapes[0].Kind);
        Assert.Equal("default", shapes[0].Name);
        Assert.Equal(new float[] { 0, 0, 0, 1, 0, 0, 0, 2, 0 }, shapes[0].Coords);
        Assert.Equal((byte)1, shapes[1].Kind);
        Assert.Equal("solid,player", shapes[1].Name);
        Assert.Equal(new float[] { 0, 0, 5, 3, 0, 5, 0, 3, 5, 0, 0, 5, 0, 3, 5, 3, 0, 5 }, shapes[1].Coords);
    }

    [Fact]
    public void EntityDump_PlacesModelPhysicsInWorldSpace()
    {
        const string ents = """
            "entities"
            {
                "entity" { "classname" "worldspawn" "model" "models/box.vmdl" }
                "entity" { "classname" "prop_static" "model" "models/box.vmdl" "origin" "10 0 0" "angles" "0 90 0" "solid" "6" "targetname" "crate" }
            }
            """;
        Vpk("maps/m2.vpk",
            ("maps/m2/world.vwrld_c", Res(("DATA", "\"world\" { \"entitylump\" \"maps/m2/entities/default_ents.vents\" }"))),
            ("maps/m2/entities/default_ents.vents_c", Res(("DATA", ents))),
            ("models/box.vmdl_c", Res(("DATA", "\"model\" { \"physics\" \"models/box.vphys\" }"))),
            ("models/box.vphys_c", Res(("DATA", Phys))));
        var outPath = Path.Combine(Dir, "m2.ent.phys");

        Assert.Equal(0, Run("--out", outPath, "--map", "m2", "--csgo", Dir));

        var shapes = ReadDump(outPath);
        Assert.Equal(2, shapes.Count);
        Assert.Equal("ent=prop_static;solid=6;name=crate;model=models/box.vmdl,default", shapes[0].Name);
        // yaw 90 turns (1,0,0) to (0,1,0) and (0,2,0) to (-2,0,0); then origin (10,0,0)
        Assert.Equal(new float[] { 10, 0, 0, 10, 1, 0, 8, 0, 0 }, shapes[0].Coords.Select(c => MathF.Round(c, 4)));
    }

    [Fact]
    public void Icons_ExtractsOnlyFilteredPrefix()
    {
        var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\"/>";
        var vpk = Vpk("icons.vpk",
            ("panorama/images/hud/a.vsvg_c", Res(("DATA", svg))),
            ("panorama/images/other/b.vsvg_c", Res(("DATA", "<svg/>"))));
        var outDir = Path.Combine(Dir, "out");

        Assert.Equal(0, Run("-i", vpk, "-o", outDir, "-f", "panorama/images/hud"));

        Assert.Equal(new[] { Path.Combine(outDir, "panorama/images/hud/a.svg") }, Directory.GetFiles(outDir, "*", SearchOption.AllDirectories));
        Assert.Equal(svg, File.ReadAllText(Path.Combine(outDir, "panorama/images/hud/a.svg")));
    }

    // An output directory given with a trailing separator still takes the icons.
    [Fact]
    public void Icons_OutputDirWithTrailingSeparator_WritesTheIcons()
    {
        var vpk = Vpk("icons.vpk", ("panorama/images/hud/a.vsvg_c", Res(("DATA", "<svg/>"))));
        var outDir = Path.Combine(Dir, "out");

        Assert.Equal(0, Run("-i", vpk, "-o", outDir + Path.DirectorySeparatorChar));
        Assert.Equal("<svg/>", File.ReadAllText(Path.Combine(outDir, "panorama/images/hud/a.svg")));
    }

    [Fact]
    public void Icons_RefusesPathLeavingOutputDir()
    {
        var vpk = Vpk("evil.vpk", ("../evil.vsvg_c", Res(("DATA", "<svg/>"))));

        Assert.Equal(2, Run("-i", vpk, "-o", Path.Combine(Dir, "out")));
        Assert.False(File.Exists(Path.Combine(Dir, "evil.svg")));
    }

    [Fact]
    public void BadArguments_ExitWith2()
    {
        Assert.Equal(2, Run("-i", "icons.vpk"));
        Assert.Equal(2, Run("--phys-dump", "x", "--map", "../m", "--csgo", Dir));
        Assert.Equal(2, Run("--phys-dump", "x", "--map", "nomap", "--csgo", Dir));
    }
}
