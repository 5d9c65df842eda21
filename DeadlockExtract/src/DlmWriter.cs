using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using SharpGLTF.Animations;
using SharpGLTF.Schema2;
using SkiaSharp;
using ValveResourceFormat.IO;

namespace DeadlockExtract;

/// <summary>
/// Writes a hero model as a .dlm file: bones, skinned mesh, materials and
/// sampled animation clips. Positions and rotations are mirrored in X for the
/// target engine's basis.
/// </summary>
public static class DlmWriter
{
  const float Fps = 30f;

  /// <summary>Source 2 point → Unity: negate X.</summary>
  static Vector3 P(Vector3 v) => new(-v.X, v.Y, v.Z);

  static Quaternion Q(Quaternion q) => new(q.X, -q.Y, -q.Z, q.W);

  /// <summary>
  /// Unity's matrix for a Source 2 one: the transpose, with row 0 and
  /// column 0 negated (the X→−X reflection applied on both sides, so the
  /// corner element keeps its sign).
  /// </summary>
  static float[] UnityMatrix(Matrix4x4 m) => new[] { m.M11, -m.M21, -m.M31, -m.M41, -m.M12, m.M22, m.M32, m.M42, -m.M13, m.M23, m.M33, m.M43, -m.M14, m.M24, m.M34, m.M44 };

  static Matrix4x4 World(Node n)
  {
    var m = n.LocalMatrix;
    for (var p = n.VisualParent; p != null; p = p.VisualParent)
      m = m * p.LocalMatrix;
    return m;
  }

  /// <summary>
  /// Converts the mesh nodes of a hero's model and writes <c>{id}.dlm</c>.
  /// <paramref name="vmat"/> may return a material's source .vmat info, which
  /// supplies tint, emission, vertex-colour and cut-out flags for the shader.
  /// </summary>
  public static string Write(ModelRoot model, HeroEntry hero, string dir, Action<string> log,
      Func<string, VmatInfo>? vmat = null)
  {
    var meshNodes = model.LogicalNodes.Where(n => n.Mesh != null).ToList();

    // Joints actually used by the geometry, plus parents that are joints of
    // some skin (the root bone excluded).
    var bones = new List<Node>();
    var bIndex = new Dictionary<Node, int>();
    foreach (var n in meshNodes)
      if (n.Skin != null)
        for (var i = 0; i < n.Skin.JointsCount; i++)
        {
          var b = n.Skin.GetJoint(i).Joint;
          if (!bIndex.ContainsKey(b)) { bIndex[b] = bones.Count; bones.Add(b); }
        }
    for (var i = 0; i < bones.Count; i++)
    {
      if (bones[i].VisualParent is not { } p || bIndex.ContainsKey(p)
          || p.VisualParent == null // not the root bone
          || !model.LogicalSkins.Any(s => Enumerable.Range(0, s.JointsCount).Any(k => s.GetJoint(k).Joint == p)))
        continue;
      bIndex[p] = bones.Count;
      bones.Add(p);
    }

    // Bind matrices from the joints' own inverse bind matrices, where defined.
    var ibm = new Matrix4x4[bones.Count];
    var haveIbm = new bool[bones.Count];
    foreach (var n in meshNodes)
      if (n.Skin != null)
        for (var i = 0; i < n.Skin.JointsCount; i++)
        {
          var (j, m) = n.Skin.GetJoint(i);
          var bi = bIndex[j];
          if (haveIbm[bi]) continue;
          Matrix4x4.Invert(m, out var inv);
          ibm[bi] = inv;
          haveIbm[bi] = true;
        }

    using var fs = File.Create(Path.Combine(dir, $"{hero.Id}.dlm"));
    using var w = new BinaryWriter(fs);
    w.Write("DLM2".ToCharArray());
    w.Write(bones.Count);
    for (var i = 0; i < bones.Count; i++)
    {
      var b = bones[i];
      var pi = b.VisualParent != null && bIndex.TryGetValue(b.VisualParent, out var x) ? x : -1;
      Matrix4x4.Decompose(pi >= 0 ? b.LocalMatrix : World(b), out var scale, out var rot, out var pos);
      w.Write(b.Name ?? $"bone{i}");
      w.Write(pi);
      // Rest pose in local (PRS) form…
      WriteV3(w, P(pos));
      WriteQ(w, Q(rot));
      WriteV3(w, scale);
      // …and the inverse bind pose the skin recorded, in Unity's basis.
      // A joint without an IBM falls back to inverse(accumulated world).
      Matrix4x4.Invert(haveIbm[i] ? ibm[i] : World(b), out var unity);
      foreach (var v in UnityMatrix(unity)) w.Write(v);
    }

    var verts = new List<Vector3>();
    var normals = new List<Vector3>();
    var uvs = new List<Vector2>();
    var boneIdx = new List<(int, int, int, int)>();
    var weights = new List<Vector4>();
    var colors = new List<Vector4>();
    var subIdx = new List<(int Mat, List<int> Tris)>();
    var matKeys = new List<(SharpGLTF.Schema2.Material? Mat, string? Tex)>();
    foreach (var node in meshNodes)
    {
      // The mesh name's last segment, when listed among the hero's split
      // parts, gets a material key of its own.
      var part = (node.Mesh!.Name ?? "").Split('.').Last();
      var textureKey = hero.Split.Contains(part, StringComparer.OrdinalIgnoreCase) ? part : null;
      var jointMap = new int[node.Skin?.JointsCount ?? 0];
      for (var i = 0; i < jointMap.Length; i++)
        jointMap[i] = bIndex[node.Skin!.GetJoint(i).Joint];
      var fallback = 0; // unskinned vertices bind to bone 0
      var done = new Dictionary<int, int>(); // source vertex offset → ours
      foreach (var prim in node.Mesh.Primitives)
      {
        if (prim.DrawPrimitiveType != PrimitiveType.TRIANGLES) continue;
        var pos = prim.GetVertexAccessor("POSITION")?.AsVector3Array();
        if (pos == null) continue;
        var nrm = prim.GetVertexAccessor("NORMAL")?.AsVector3Array();
        var uv = prim.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
        var joints = prim.GetVertexAccessor("JOINTS_0")?.AsVector4Array();
        var wt = prim.GetVertexAccessor("WEIGHTS_0")?.AsVector4Array();
        var col = prim.GetVertexAccessor("COLOR_0")?.AsColorArray(1);

        var key = prim.GetVertexAccessor("POSITION")!.LogicalIndex;
        if (!done.TryGetValue(key, out var baseVertex))
        {
          baseVertex = verts.Count;
          done[key] = baseVertex;
          for (var i = 0; i < pos.Count; i++)
          {
            verts.Add(P(pos[i]));
            normals.Add(nrm != null ? P(nrm[i]) : Vector3.UnitY);
            var t = uv != null ? uv[i] : Vector2.Zero;
            uvs.Add(new Vector2(t.X, 1 - t.Y)); // DirectX → GL V
            colors.Add(col != null ? col[i] : Vector4.One);
            if (joints != null && wt != null && jointMap.Length > 0)
            {
              var joint = joints[i];
              boneIdx.Add((jointMap[(int)joint.X], jointMap[(int)joint.Y], jointMap[(int)joint.Z], jointMap[(int)joint.W]));
              weights.Add(wt[i]);
            }
            else
            {
              boneIdx.Add((fallback, 0, 0, 0));
              weights.Add(new Vector4(1, 0, 0, 0));
            }
          }
        }

        var ind = prim.GetIndices();
        var tris = new List<int>(ind.Count);
        for (var t = 0; t + 2 < ind.Count; t += 3)
        {
          // Flip winding for the mirrored basis.
          tris.Add(baseVertex + (int)ind[t]);
          tris.Add(baseVertex + (int)ind[t + 2]);
          tris.Add(baseVertex + (int)ind[t + 1]);
        }
        var mat = prim.Material;
        var mi = mat == null && textureKey == null ? -1 : matKeys.IndexOf((mat, textureKey));
        if (mat != null || textureKey != null)
        {
          if (mi < 0)
          {
            mi = matKeys.Count;
            matKeys.Add((mat, textureKey));
          }
        }
        var si = subIdx.FindIndex(s => s.Mat == mi);
        if (si >= 0) subIdx[si].Tris.AddRange(tris);
        else subIdx.Add((mi, tris));
      }
    }

    w.Write(verts.Count);
    foreach (var v in verts) WriteV3(w, v);
    foreach (var v in normals) WriteV3(w, v);
    foreach (var v in uvs) { w.Write(v.X); w.Write(v.Y); }
    for (var i = 0; i < verts.Count; i++)
    {
      var (a, b, c, d) = boneIdx[i];
      var wt = weights[i];
      var sum = wt.X + wt.Y + wt.Z + wt.W;
      // A zero weight sum hands the vertex to the first bone slot rather
      // than emitting an all-zero vertex.
      if (sum <= 0) { wt = new Vector4(1, 0, 0, 0); sum = 1; }
      w.Write(a); w.Write(b); w.Write(c); w.Write(d);
      w.Write(wt.X / sum); w.Write(wt.Y / sum); w.Write(wt.Z / sum); w.Write(wt.W / sum);
    }

    w.Write(subIdx.Count);
    foreach (var (m, tris) in subIdx)
    {
      w.Write(Math.Max(0, m)); // -1 (no material) maps to material 0
      w.Write(tris.Count);
      foreach (var t in tris) w.Write(t);
    }

    if (matKeys.Count == 0) matKeys.Add((null, null));

    w.Write(matKeys.Count);
    var texCache = new Dictionary<SharpGLTF.Schema2.Material, (string Albedo, string Normal)>();
    var infos = new List<VmatInfo?>();
    for (var m = 0; m < matKeys.Count; m++)
    {
      var (mat, texName) = matKeys[m];
      w.Write((mat?.Name ?? "default") + (texName != null ? $"@{texName}" : ""));
      string albedo, normal;
      if (mat != null && texCache.TryGetValue(mat, out var cached)) { albedo = cached.Albedo; normal = cached.Normal; }
      else
      {
        albedo = SaveChannel(mat, "BaseColor", dir, $"m{m}_albedo.png", 2048, log);
        normal = SaveChannel(mat, "Normal", dir, $"m{m}_normal.png", 1024, log);
        // A material used under several keys exports its textures once.
        if (mat != null) texCache[mat] = (albedo, normal);
      }
      w.Write(albedo);
      w.Write(normal);
      var tint = mat?.FindChannel("BaseColor")?.Color ?? Vector4.One;

      // Tint, glow, vertex-colour and cut-out flags come from the source
      // .vmat. Where we have it, a cut-out flag turns an opaque material
      // into a masked one and the tint multiplies the base colour.
      var info = mat?.Name != null && vmat != null ? vmat(mat.Name) : null;
      if (info is { AlphaTest: true } && mat!.Alpha == AlphaMode.OPAQUE) w.Write(1);
      else w.Write(mat?.Alpha switch { AlphaMode.MASK => 1, AlphaMode.BLEND => 2, _ => 0 });
      w.Write(mat?.AlphaCutoff ?? 0.5f);
      if (info != null) tint *= new Vector4(info.Tint, 1);
      infos.Add(info);
      w.Write(tint.X);
      w.Write(tint.Y);
      w.Write(tint.Z);
      w.Write(tint.W);
    }

    // Animations: the hero's clips, one per short name. Each bone that
    // actually moves becomes a track of its sampled local pose.
    var anims = model.LogicalAnimations
        .Where(a => hero.Clips.Contains(Short(a.Name), StringComparer.OrdinalIgnoreCase))
        .GroupBy(a => Short(a.Name), StringComparer.OrdinalIgnoreCase)
        .Select(g => g.First())
        .ToList();
    w.Write(anims.Count);
    var animTracks = 0;
    foreach (var anim in anims)
    {
      var duration = anim.Duration;
      var len = Math.Max(duration, 1f / Fps);
      var n = Math.Max(1, (int)Math.Round(len * Fps) + 1);
      w.Write(Short(anim.Name));
      w.Write(len);
      w.Write(Fps);
      w.Write(n);

      var tracks = new List<(int Bone, Vector3[] Pos, Quaternion[] Rot)>();
      var translations = new Dictionary<Node, AnimationChannel>();
      var rotations = new Dictionary<Node, AnimationChannel>();
      foreach (var ch in anim.Channels)
      {
        if (ch.TargetNode is not Node nd) continue;
        if (ch.TargetNodePath == PropertyPath.translation) translations.TryAdd(nd, ch);
        else if (ch.TargetNodePath == PropertyPath.rotation) rotations.TryAdd(nd, ch);
      }
      for (var i = 0; i < bones.Count; i++)
      {
        var bone = bones[i];
        var pos = new Vector3[n];
        var rot = new Quaternion[n];
        var move = false;
        Matrix4x4.Decompose(bone.LocalMatrix, out var baseScale, out var baseRot, out var basePos);
        Matrix4x4? top = bone.VisualParent is { } vp && !bIndex.ContainsKey(vp) ? World(vp) : null;
        var tSampler = translations.GetValueOrDefault(bone)?.GetTranslationSampler()?.CreateCurveSampler(true);
        var rSampler = rotations.GetValueOrDefault(bone)?.GetRotationSampler()?.CreateCurveSampler(true);
        if (tSampler == null && rSampler == null) continue;
        for (var f = 0; f < n; f++)
        {
          var tt = Math.Min(f / Fps, duration);
          pos[f] = tSampler?.GetPoint(tt) ?? basePos;
          rot[f] = Quaternion.Normalize(rSampler?.GetPoint(tt) ?? baseRot);
          if (Vector3.DistanceSquared(pos[f], basePos) > 1e-8f || MathF.Abs(Quaternion.Dot(rot[f], baseRot)) < 0.999999f)
            move = true;
          // Top bones carry their rest pose in world space; match it.
          if (top != null)
            Matrix4x4.Decompose(Matrix4x4.CreateScale(baseScale) * Matrix4x4.CreateFromQuaternion(rot[f]) * Matrix4x4.CreateTranslation(pos[f]) * top.Value, out _, out rot[f], out pos[f]);
        }
        if (move) tracks.Add((i, pos, rot));
      }
      w.Write(tracks.Count);
      animTracks += tracks.Count;
      foreach (var (bi, pos, rot) in tracks)
      {
        w.Write(bi);
        // Constant tracks store a single key; the count tells the reader
        // how many keys follow. Quaternions of opposite sign count as equal.
        var constP = pos.All(p => Vector3.DistanceSquared(p, pos[0]) < 1e-8f);
        w.Write(constP ? 1 : n);
        for (var f = 0; f < (constP ? 1 : n); f++) WriteV3(w, P(pos[f]));
        var constR = rot.All(q => MathF.Abs(Quaternion.Dot(q, rot[0])) > 0.999999f);
        w.Write(constR ? 1 : n);
        for (var f = 0; f < (constR ? 1 : n); f++) WriteQ(w, Q(rot[f]));
      }
    }

    var hasColors = infos.Any(i => i is { VertexColor: true });
    w.Write(hasColors ? 1 : 0);
    if (hasColors)
      foreach (var c in colors) { w.Write(c.X); w.Write(c.Y); w.Write(c.Z); w.Write(c.W); }
    foreach (var info in infos)
    {
      var e = info?.Emission ?? Vector3.Zero;
      w.Write(e.X);
      w.Write(e.Y);
      w.Write(e.Z);
      w.Write(info is { VertexColor: true } ? 1 : 0);
    }
    var styled = infos.Count(i => i != null
        && (i.VertexColor || i.Emission != Vector3.Zero || i.Tint != Vector3.One || i.AlphaTest));
    if (styled > 0)
      log($"  {hero.Id}: {styled} material(s) with Deadlock tint/glow/vertex colour/cut-out"
          + (hasColors ? ", vertex colours kept" : ""));

    var missing = hero.Clips.Where(c => !anims.Any(a => string.Equals(Short(a.Name), c, StringComparison.OrdinalIgnoreCase))).ToList();
    if (missing.Count > 0)
      log($"  {hero.Id}: clips not found: {string.Join(", ", missing)}");
    var minY = verts.Count > 0 ? verts.Min(p => p.Y) : 0;
    var maxY = verts.Count > 0 ? verts.Max(p => p.Y) : 0;
    return $"{bones.Count} bones, {verts.Count} verts, {subIdx.Count} submeshes, {matKeys.Count} materials, {anims.Count}/{hero.Clips.Count} clips ({animTracks} tracks), height {maxY - minY:F3} m";
  }

  /// <summary>Last path segment of a name: strip/soul_orb_idle01 → soul_orb_idle01.</summary>
  static string Short(string? name) => (name ?? "").Replace('\\', '/').Split('/').Last();

  /// <summary>Exports one material channel's PNG; "" when unset or on error.</summary>
  static string SaveChannel(SharpGLTF.Schema2.Material? mat, string channel, string dir, string file, int max, Action<string> log)
  {
    try
    {
      if (mat?.FindChannel(channel)?.Texture?.PrimaryImage is not { } image) return "";
      var raw = image.Content.Content.ToArray();
      using var src = SKBitmap.Decode(raw);
      if (src == null) return "";
      var bmp = src;
      try
      {
        if (src.Width > max || src.Height > max)
        {
          float scale = max / (float)Math.Max(src.Width, src.Height);
          bmp = src.Resize(new SKImageInfo((int)(src.Width * scale), (int)(src.Height * scale), SKColorType.Rgba8888, SKAlphaType.Unpremul), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        File.WriteAllBytes(Path.Combine(dir, file), TextureExtract.ToPngImage(bmp));
      }
      finally
      {
        if (!ReferenceEquals(bmp, src)) bmp.Dispose();
      }
      return file;
    }
    catch (Exception e)
    {
      log($"  texture {mat?.Name}/{channel}: {e.Message}");
      return "";
    }
  }
  static void WriteV3(BinaryWriter w, Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
  static void WriteQ(BinaryWriter w, Quaternion q) { w.Write(q.X); w.Write(q.Y); w.Write(q.Z); w.Write(q.W); }
}
