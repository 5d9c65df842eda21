/*
 * Searches Steam install roots (the registry SteamPath, a fixed default, then library paths listed
 * in libraryfolders.vdf) and returns the first game folder containing pak01_dir.vpk, or null.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;
static class CsgoLocator
{
    /// <summary>
    /// Library paths are appended while a snapshot of the roots is scanned, so they are searched
    /// for the game but their own vdf files are never read; registry errors are ignored.
    /// </summary>
    public static string? Find(){var game=Path.Join("steamapps","common","Counter-Strike Global Offensive","game","csgo");var roots=new List<string>();try{using var k=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");if(k?.GetValue("SteamPath") is string s)roots.Add(s.Replace('/', '\\'));}catch{}roots.Add(@"C:\Program Files (x86)\Steam");foreach(var r in roots.ToArray()){var vdf=Path.Join(r,"steamapps","libraryfolders.vdf");if(File.Exists(vdf))foreach(Match m in Regex.Matches(File.ReadAllText(vdf),@"""path""\s+""([^""]+)"""))roots.Add(m.Groups[1].Value.Replace("\\\\","\\"));}foreach(var r in roots){var g=Path.Join(r,game);if(File.Exists(Path.Join(g,"pak01_dir.vpk")))return g;}return null;}
}
