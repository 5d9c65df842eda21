// Plain stand-in for the mod-loader helper library's Director plug-in: installed beside the loader, it is listed in
// Chainloader.PluginInfos under its GUID as every installed plug-in is; its API is DirectorAPI (DirectorAPI.cs).
namespace R2API
{
    [BepInEx.BepInPlugin("com.bepis.r2api.director", "R2API.Director", "2.0.0")]
    public sealed class DirectorPlugin : BepInEx.BaseUnityPlugin { }
}
