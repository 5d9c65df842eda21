// Stand-in for the resource-format library's entity transform helper.
using System.Numerics;
using ValveResourceFormat.ResourceTypes;
using ValveResourceFormat.Serialization.KeyValues;

namespace ValveResourceFormat.Utils
{
    public static class EntityTransformHelper
    {
        /// <summary>scale, then roll about X, pitch about Y, yaw about Z (degrees, "angles" = "pitch yaw roll"), then origin.</summary>
        public static Matrix4x4 ToTransformationMatrix(EntityLump.Entity entity)
        {
            var scale = KeyValuesText.Vector(entity.GetStringProperty("scales", "1 1 1"));
            var angles = KeyValuesText.Vector(entity.GetStringProperty("angles", "0 0 0")) * (float.Pi / 180f);
            var origin = KeyValuesText.Vector(entity.GetStringProperty("origin", "0 0 0"));
            return Matrix4x4.CreateScale(scale)
                * Matrix4x4.CreateRotationX(angles.Z)
                * Matrix4x4.CreateRotationY(angles.X)
                * Matrix4x4.CreateRotationZ(angles.Y)
                * Matrix4x4.CreateTranslation(origin);
        }
    }
}
