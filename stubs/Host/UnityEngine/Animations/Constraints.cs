// Stand-in for the host engine's UnityEngine.Animations namespace. The mod's files name the namespace in a using
// line but call none of its types; Axis is here so that the namespace exists.
namespace UnityEngine.Animations
{
    [System.Flags]
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }
}
