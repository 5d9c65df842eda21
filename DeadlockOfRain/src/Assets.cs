/*
 * Plain data holders for a skinned model: bones with a parent index, local pose and bindpose,
 * materials naming their textures and alpha settings, and animation clips whose tracks hold one
 * bone's positions and rotations per frame.
 */
using System.Collections.Generic;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DeadlockOfRain;

public sealed class BoneDef
{
    public string Name;
    public int Parent;
    public Vector3 Pos;
    public Quaternion Rot;
    public Vector3 Scale;
    public Matrix4x4 Bindpose;
}

public sealed class MaterialDef
{
    public string Name;
    public string Albedo;
    public string Normal;
    public int AlphaMode;
    public float Cutoff;
    public Color Color;
    public bool VertexColor;
    /// <summary>
    /// Emission starts opaque black rather than the all-zero default of Color.
    /// </summary>
    public Color Emission = Color.black;
}

public sealed class ClipDef
{
    public string Name;
    public float Length;
    public float Fps;
    public int Frames;
    /// <summary>
    /// Starts as an empty list, so tracks can be added without a null check.
    /// </summary>
    public System.Collections.Generic.List<TrackDef> Tracks = new System.Collections.Generic.List<TrackDef>();
}

/// <summary>one bone's pose over <see cref="ClipDef.Frames"/> frames</summary>
public sealed class TrackDef
{
    public int Bone;
    public Vector3[] Pos;
    public Quaternion[] Rot;
}
