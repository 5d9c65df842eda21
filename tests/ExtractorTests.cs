using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using SharpGLTF.Schema2;
using SkiaSharp;
using Xunit;

public class ExtractorTests : IDisposable
{
    private readonly string Dir = Directory.CreateTempSubdirectory("extract").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    private static Accessor Data<T>(ModelRoot m, T[] items, DimensionType dim, EncodingType enc, int per = 1) where T : struct
    {
        var a = m.CreateAccessor();
        a.SetVertexData(m.UseBufferView(MemoryMarshal.AsBytes(items.AsSpan()).ToArray(), 0, null, 0, BufferMode.ARRAY_BUFFER), 0, items.Length / per, new SharpGLTF.Memory.AttributeFormat(dim, enc, false));
        return a;
    }

    // One triangle skinned to two bones (b1 a child of b0), a 2x2 base-colour PNG, and clip "anims/idle" turning b1.
    // With a holder, b0 hangs under a non-joint node of that transform and the clip turns b0 too.
    private string Model(Matrix4x4? holder = null)
    {
        var m = ModelRoot.CreateModel();
        var scene = m.UseScene("s");
        var top = holder != null ? scene.CreateNode("holder") : null;
        if (top != null) top.LocalMatrix = holder.Value;
        var b0 = top != null ? top.CreateNode("b0") : scene.CreateNode("b0");
        var b1 = b0.CreateNode("b1");
        b1.LocalMatrix = Matrix4x4.CreateTranslation(0, 1, 0);
        var prim = m.CreateMesh("hero.body").CreatePrimitive();
        prim.SetVertexAccessor("POSITION", Data(m, new[] { Vector3.Zero, Vector3.UnitX, new Vector3(0, 2, 0) }, DimensionType.VEC3, EncodingType.FLOAT));
        prim.SetVertexAccessor("TEXCOORD_0", Data(m, new[] { Vector2.Zero, Vector2.UnitX, Vector2.UnitY }, DimensionType.VEC2, EncodingType.FLOAT));
        prim.SetVertexAccessor("JOINTS_0", Data(m, new ushort[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0 }, DimensionType.VEC4, EncodingType.UNSIGNED_SHORT, 4));
        prim.SetVertexAccessor("WEIGHTS_0", Data(m, new[] { Vector4.UnitX, Vector4.UnitX, Vector4.UnitX }, DimensionType.VEC4, EncodingType.FLOAT));
        var ind = m.CreateAccessor();
        ind.SetIndexData(m.UseBufferView(MemoryMarshal.AsBytes(new ushort[] { 0, 1, 2, 0 }.AsSpan()).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, 3, IndexEncodingType.UNSIGNED_SHORT);
        prim.SetIndexAccessor(ind);
        using var bmp = new SKBitmap(2, 2);
        bmp.Erase(SKColors.Red);
        prim.Material = m.CreateMaterial("skin");
        prim.Material.InitializePBRMetallicRoughness();
        prim.Material.FindChannel("BaseColor").Value.SetTexture(0, m.UseImage(bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray()));
        var body = scene.CreateNode("body");
        body.Mesh = prim.LogicalParent;
        body.Skin = m.CreateSkin("skin");
        body.Skin.BindJoints(Matrix4x4.Identity, b0, b1);
        var idle = m.CreateAnimation("anims/idle");
        var turn = new Dictionary<float, Quaternion> { [0] = Quaternion.Identity, [1] = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 1) };
        idle.CreateRotationChannel(b1, turn);
        if (top != null) idle.CreateRotationChannel(b0, turn);
        var file = Path.Combine(Dir, "hero.glb");
        m.SaveGLB(file);
        return file;
    }

    [Fact]
    public void WritesHeroCacheAndListsMissingModelAsFailed()
    {
        var outDir = Path.Combine(Dir, "out");
        Assert.Equal(0, DeadlockExtract.Program.Main(new[] { "--out", outDir, "--build", "6000", "--hero", "haze=" + Model(), "--clips", "idle",
            "--hero", "ghost=" + Path.Combine(Dir, "ghost.glb") }));

        var dlm = Path.Combine(outDir, "heroes", "haze", "haze.dlm");
        using (var r = new BinaryReader(File.OpenRead(dlm)))
        {
            Assert.Equal("DLM2", new string(r.ReadChars(4)));
            Assert.Equal(2, r.ReadInt32()); // both bones
        }
        Assert.True(File.Exists(Path.Combine(outDir, "heroes", "haze", "m0_albedo.png")));
        var ready = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "ready.json"))).RootElement;
        Assert.Equal("6000", ready.GetProperty("deadlockBuild").GetString());
        var failed = Assert.Single(ready.GetProperty("failed").EnumerateArray());
        Assert.Equal(new[] { "id", "error" }, failed.EnumerateObject().Select(p => p.Name));
        Assert.Equal("ghost", failed.GetProperty("id").GetString());
        Assert.Contains("ghost.glb", failed.GetProperty("error").GetString());
        Assert.False(File.Exists(Path.Combine(outDir, "heroes", "ghost", "ghost.dlm")));
    }

    // A top bone under a moved, turned non-joint node starts its clip at its written rest pose, not at its local one.
    [Fact]
    public void TopBoneUnderAMovedNode_ItsTrackStartsAtItsRestPose()
    {
        var outDir = Path.Combine(Dir, "out");
        var hero = Model(Matrix4x4.CreateRotationX(0.7f) * Matrix4x4.CreateTranslation(0, 2, 1));
        Assert.Equal(0, DeadlockExtract.Program.Main(new[] { "--out", outDir, "--build", "6000", "--hero", "haze=" + hero, "--clips", "idle" }));

        var haze = DeadlockOfRain.HeroAsset.Read(Path.Combine(outDir, "heroes", "haze", "haze.dlm"), outDir);
        var track = haze.Clips["idle"].Tracks.Single(t => t.Bone == 0);
        Assert.Equal(0f, UnityEngine.Quaternion.Angle(haze.Bones[0].Rot, track.Rot[0]), 2);
        Assert.Equal(0f, UnityEngine.Vector3.Distance(haze.Bones[0].Pos, track.Pos[0]), 3);
    }

    [Fact]
    public void HeroWithoutModelPathIsRejected() =>
        Assert.Equal(2, DeadlockExtract.Program.Main(new[] { "--out", Dir, "--hero", "haze" }));
}
