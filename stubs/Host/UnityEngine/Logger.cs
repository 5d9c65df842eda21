// Plain stand-in for the engine's Logger type, with only the members the mod calls (the mod only names the type).
namespace UnityEngine
{
    public class Logger
    {
    }
}
