/*
 * Plain data holders for a model's bones, materials and animation clips, with fields and no
 * behaviour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DeadlockOfRain {
    public sealed class BoneDef {
        public string Name;
        public int Parent;
        public Vector3 Pos; public Quaternion Rot; public Vector3 Scale;
        public Matrix4x4 Bindpose;
    }

    public sealed class MaterialDef {
        public string Name;
        public string Albedo;
        public string Normal;
        public int AlphaMode;
        public float Cutoff;
        public Color Color;
        /// <summary>
        /// Defaults to black, so a material gives off no emission unless this is set.
        /// </summary>
        public Color Emission = Color.black;
        public bool VertexColor;
    }

    public sealed class ClipDef {
        public string Name;
        public float Length, Fps;
        public int Frames;
        /// <summary>
        /// Starts empty rather than null, so tracks can be added straight away.
        /// </summary>
        public List<TrackDef> Tracks = new List<TrackDef>();
    }
    public sealed class TrackDef {
        public int Bone;
        public Vector3[] Pos;
        public Quaternion[] Rot;
    }
}
