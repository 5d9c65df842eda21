// Plain stand-in for the engine's Cursor and CursorLockMode, with only the members the mod calls: the cursor keeps
// whether it is shown and how it is locked (no device is touched).
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
