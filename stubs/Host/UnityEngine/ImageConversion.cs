// Plain stand-in for the engine's ImageConversion, with only the members the mod calls: it hands the bytes to the
// texture (Texture2D.LoadImage keeps them; no image codec is rebuilt).
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }
}
