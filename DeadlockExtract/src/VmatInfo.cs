using System.Numerics;

namespace DeadlockExtract;

/// <summary>
/// VMAT material information extracted from a material file.
/// </summary>
public sealed record VmatInfo(Vector3 Tint, bool AlphaTest, bool VertexColor, Vector3 Emission);
