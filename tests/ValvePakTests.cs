using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using ValvePak;
using Xunit;

public class ValvePakTests : IDisposable
{
    private readonly string Dir = Directory.CreateTempSubdirectory("vpk").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    // Writes NAME_dir.vpk (version 2) and NAME_000.vpk; each file is (ext, path, name, preload, data, archive index).
    private string WritePackage(params (string Ext, string Path, string Name, byte[] Preload, byte[] Data, ushort Archive)[] files)
    {
        var tree = new MemoryStream();
        var dirData = new MemoryStream();
        var archive = new MemoryStream();
        var w = new BinaryWriter(tree);
        void Str(string s) { w.Write(Encoding.UTF8.GetBytes(s)); w.Write((byte)0); }

        foreach (var ext in files.GroupBy(f => f.Ext))
        {
            Str(ext.Key);
            foreach (var path in ext.GroupBy(f => f.Path))
            {
                Str(path.Key);
                foreach (var f in path)
                {
                    var data = f.Archive == Package.DirArchiveIndex ? dirData : archive;
                    Str(f.Name);
                    w.Write(Crc32.HashToUInt32(f.Preload.Concat(f.Data).ToArray()));
                    w.Write((ushort)f.Preload.Length);
                    w.Write(f.Archive);
                    w.Write((uint)data.Position);
                    w.Write((uint)f.Data.Length);
                    w.Write((ushort)0xFFFF);
                    w.Write(f.Preload);
                    data.Write(f.Data);
                }
                Str("");
            }
            Str("");
        }
        Str("");

        var dirPath = Path.Combine(Dir, "pak01_dir.vpk");
        using (var o = new BinaryWriter(File.Create(dirPath)))
        {
            o.Write(0x55AA1234u);
            o.Write(2u);
            o.Write((uint)tree.Length);
            o.Write((uint)dirData.Length);
            o.Write(0u);
            o.Write(0u);
            o.Write(0u);
            o.Write(tree.ToArray());
            o.Write(dirData.ToArray());
        }
        File.WriteAllBytes(Path.Combine(Dir, "pak01_000.vpk"), archive.ToArray());
        return dirPath;
    }

    [Fact]
    public void Read_ListsEntriesByExtension_AndReadsEachBack()
    {
        var one = Encoding.UTF8.GetBytes("in the numbered archive");
        var two = Encoding.UTF8.GetBytes("after the tree");
        var preload = new byte[] { 1, 2, 3 };
        var path = WritePackage(
            ("vsvg_c", "panorama/icons", "one", Array.Empty<byte>(), one, 0),
            ("vsvg_c", "panorama/icons", "two", preload, two, Package.DirArchiveIndex),
            ("txt", " ", "readme", preload, Array.Empty<byte>(), Package.DirArchiveIndex));

        using var package = new Package();
        package.Read(path);

        Assert.Equal(new[] { "txt", "vsvg_c" }, package.Entries!.Keys.OrderBy(k => k));
        var icons = package.Entries["vsvg_c"];
        Assert.Equal(new[] { "panorama/icons/one.vsvg_c", "panorama/icons/two.vsvg_c" }, icons.Select(e => e.GetFullPath()).OrderBy(p => p));

        var expected = new Dictionary<string, byte[]>
        {
            ["panorama/icons/one.vsvg_c"] = one,
            ["panorama/icons/two.vsvg_c"] = preload.Concat(two).ToArray(),
            ["readme.txt"] = preload,
        };
        foreach (var entry in package.Entries.Values.SelectMany(l => l))
        {
            package.ReadEntry(entry, out var data, validateCrc: true);
            Assert.Equal(expected[entry.GetFullPath()], data);
        }

        Assert.Same(icons.Single(e => e.FileName == "one"), package.FindEntry("Panorama\\Icons\\ONE.vsvg_c"));
        Assert.Null(package.FindEntry("panorama/icons/three.vsvg_c"));
    }

    [Fact]
    public void Read_MissingFile_Throws()
    {
        using var package = new Package();
        Assert.Throws<FileNotFoundException>(() => package.Read(Path.Combine(Dir, "none_dir.vpk")));
    }

    [Fact]
    public void Read_BadSignature_Throws()
    {
        var path = Path.Combine(Dir, "bad.vpk");
        File.WriteAllBytes(path, new byte[28]);
        using var package = new Package();
        Assert.Throws<InvalidDataException>(() => package.Read(path));
    }
}
