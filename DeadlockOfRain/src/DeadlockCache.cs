/*
 * Locates the extracted Deadlock cache and serves its heroes, effect models, images and sprites on
 * demand. Open must run first: it sets Dir, reads the build label and the per-hero failures from
 * ready.json, and only then marks the cache Ready. Later lookups build paths under Dir and keep
 * results in dictionaries keyed by id or texture path; effect models, effect assets, images and
 * sprites cache a null result too, so a missing file is warned about once. Hero failures are
 * logged and gathered into one notice for the first-run screen.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DeadlockOfRain;

/// <summary>the heroes, effect models and images read from the extracted Deadlock cache</summary>
public static class DeadlockCache
{
    /// <summary>
    /// Prop, PropPose and PropAsset return null while this is null, but LoadHero and ImageFile
    /// combine it unchecked, so they need Open first.
    /// </summary>
    public static string Dir;
    public static bool Ready;
    /// <summary>
    /// Stays "?" when ready.json has no readable deadlockBuild; it is shown in the failure
    /// messages.
    /// </summary>
    public static string DeadlockBuild = "?";
    public static readonly Dictionary<string, HeroAsset> Heroes = new();
    /// <summary>
    /// Hero id to error text, filled from ready.json and by MarkFailed.
    /// </summary>
    public static readonly Dictionary<string, string> Failed = new();

    /// <summary>the local hero's cache folder, else DEADLOCKOFRAIN_CACHE, else the user's local app data</summary>
    public static string DefaultDir()
    {
        if (LocalHero.Dir != null) return LocalHero.Dir;
        string env = System.Environment.GetEnvironmentVariable("DEADLOCKOFRAIN_CACHE");
        if (!string.IsNullOrEmpty(env)) return env;
        return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "cache");
    }

    public static bool Open(string dir)
    {
        // Dir is set even when ready.json is missing, in which case Ready stays false.
        Dir = dir;
        string readyFile = Path.Combine(dir, "ready.json");
        if (!File.Exists(readyFile)) { Log.Error("Deadlock content is missing (" + readyFile + "). It is read from your own Deadlock install (Lorviro does it before the first start; the Thunderstore build on the loading screen)."); return false; }
        string ready = File.ReadAllText(readyFile);
        // Hand scan: the value is the text between the first two quotes after the colon, so
        // "deadlockBuild": "5100" gives 5100.
        int k = ready.IndexOf("\"deadlockBuild\"", System.StringComparison.Ordinal);
        if (k >= 0)
        {
            int c = ready.IndexOf(':', k), q1 = ready.IndexOf('"', c + 1), q2 = ready.IndexOf('"', q1 + 1);
            // q1 > 0 rejects a missing quote (-1), leaving DeadlockBuild unchanged.
            if (q1 > 0 && q2 > q1) DeadlockBuild = ready.Substring(q1 + 1, q2 - q1 - 1);
        }
        ReadFailed(ready);
        Ready = true;
        return true;
    }

    /// <summary>heroes the extractor could not read from this install (ready.json "failed"), as id -> error text</summary>
    private static void ReadFailed(string text)
    {
        // Cleared first so a second Open does not keep failures from an earlier read.
        Failed.Clear();
        int i = text.IndexOf("\"failed\"", System.StringComparison.Ordinal);
        if (i < 0) return;
        // Only text after "failed" is searched; each match needs "id" directly followed by
        // "error", whose value may hold escaped quotes, and Unescape turns sequences such as \"
        // back into plain characters.
        foreach (Match m in Regex.Matches(text.Substring(i), "\"id\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"error\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
            Failed[m.Groups[1].Value] = Regex.Unescape(m.Groups[2].Value);
        AnnounceFailed();
    }

    /// <summary>
    /// Adds or replaces one failure found at run time and announces the whole list again.
    /// </summary>
    public static void MarkFailed(string id, string why)
    {
        Failed[id] = why;
        FirstRun.Problem = null;   // the register turn brings the fresh notice
        AnnounceFailed();
    }

    private static void AnnounceFailed()
    {
        if (Failed.Count == 0) return;
        var heroes = new List<string>();
        // Every failed hero is logged on each call, named by its HeroRow display name when one
        // exists, else by its id.
        foreach (var kv in Failed)
        {
            Log.Error($"{kv.Key}: Deadlock build {DeadlockBuild} could not be read for this hero: {kv.Value}");
            var row = System.Array.Find(Sheets.HeroRow.All, h => h.Id == kv.Key);
            heroes.Add(row != null ? row.DisplayName : kv.Key);
        }
        // The notice is only built when none is pending, which is why MarkFailed clears Problem
        // before calling this.
        if (FirstRun.Problem == null)
        {
            FirstRun.ProblemHeader = "Risk of Deadlock: " + string.Join(", ", heroes) + " not available";
            FirstRun.Problem = string.Join(", ", heroes) + " couldn't be read from this Deadlock version (build " + DeadlockBuild + "); the other heroes are ready to play. " + (heroes.Count == 1 ? "Its" : "Their") + " portrait shows a red ! in character select.\n\n" + BuiltWith.Versions() + "\n\nDetails: BepInEx/LogOutput.log.";
        }
    }

    public static HeroAsset LoadHero(string id)
    {
        if (Heroes.TryGetValue(id, out var h)) return h;
        string dir = Path.Combine(Dir, "heroes", id), dlm = Path.Combine(dir, id + ".dlm");
        // A missing file is not cached, so a later call checks the disk again.
        if (!File.Exists(dlm)) { Log.Error("missing hero cache " + dlm); return null; }
        h = HeroAsset.Read(dlm, dir);
        Heroes[id] = h;
        return h;
    }
    private static readonly Dictionary<string, Mesh> props = new();
    /// <summary>an effect's baked model (props/&lt;id&gt;/&lt;id&gt;.dlm), as a mesh; null = no model for it</summary>
    public static Mesh Prop(string id)
    {
        if (string.IsNullOrEmpty(id) || id == "none" || Dir == null) return null;
        // A cached null means the model was missing or failed to read.
        if (props.TryGetValue(id, out var m)) return m;
        string dir = Path.Combine(Dir, "props", id), dlm = Path.Combine(dir, id + ".dlm");
        try
        {
            if (File.Exists(dlm))
            {
                var a = HeroAsset.Read(dlm, dir);
                var tris = new List<int>();
                // All submeshes are merged into one triangle list for a single submesh 0.
                foreach (var s in a.Submeshes) tris.AddRange(s.Value);
                m = new Mesh { name = "mshDeadlock_" + id };
                // 16-bit indices reach only 65535, so e.g. 70000 vertices switch to 32-bit
                // indices.
                m.indexFormat = a.Positions.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                m.vertices = a.Positions; m.normals = a.Normals; m.uv = a.Uvs; m.SetTriangles(tris, 0, true); m.RecalculateBounds();
                // false keeps the vertex data readable on the CPU after the upload.
                m.UploadMeshData(false);
            }
            else Log.Warn($"effect model {id} not in the cache; a simple shape stands in");
        }
        catch (System.Exception e) { Log.Warn($"effect model {id}: {e.Message}"); m = null; }
        // Stored even when null, so a missing model warns only once.
        props[id] = m;
        return m;
    }
    /// <summary>an effect model's vertices in another pose (props/&lt;id&gt;/&lt;id&gt;@m{k}.dlm), or null</summary>
    public static Vector3[] PropPose(string id, int k)
    {
        if (string.IsNullOrEmpty(id) || id == "none" || Dir == null) return null;
        // k = 2 reads props/<id>/<id>@m2.dlm; the result is not cached, so every call reads the
        // file again.
        string dir = Path.Combine(Dir, "props", id), dlm = Path.Combine(dir, id + "@m" + k + ".dlm");
        try { return File.Exists(dlm) ? HeroAsset.Read(dlm, dir).Positions : null; }
        catch (System.Exception e) { Log.Warn($"effect model {id} pose {k}: {e.Message}"); return null; }
    }
    private static readonly Dictionary<string, HeroAsset> propAssets = new();
    /// <summary>an effect model as a full asset, or null</summary>
    public static HeroAsset PropAsset(string id)
    {
        if (string.IsNullOrEmpty(id) || id == "none" || Dir == null) return null;
        // A cache apart from props: the same file is read again here, and a null result is kept as
        // well.
        if (propAssets.TryGetValue(id, out var a)) return a;
        string dir = Path.Combine(Dir, "props", id), dlm = Path.Combine(dir, id + ".dlm");
        try { if (File.Exists(dlm)) a = HeroAsset.Read(dlm, dir); else Log.Warn($"effect model {id} not in the cache"); }
        catch (System.Exception e) { Log.Warn($"effect model {id}: {e.Message}"); a = null; }
        propAssets[id] = a;
        return a;
    }

    private static readonly Dictionary<string, Texture2D> images = new();
    /// <summary>
    /// Backslashes become slashes, ".vtex" is removed, then slashes become underscores:
    /// materials/hero/skin.vtex maps to images/materials_hero_skin.png.
    /// </summary>
    public static string ImageFile(string vtex) => Path.Combine(Dir, "images", vtex.Replace('\\', '/').Replace(".vtex", "").Replace('/', '_') + ".png");

    public static Texture2D Image(string vtex)
    {
        if (string.IsNullOrEmpty(vtex) || vtex == "none") return null;
        if (images.TryGetValue(vtex, out var t)) return t;
        string file = ImageFile(vtex);
        if (File.Exists(file))
        {
            // A 2x2 placeholder with mipmaps; LoadImage resizes it to the PNG's size.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // A texture that fails to decode is destroyed and null is cached in its place.
            if (!t.LoadImage(File.ReadAllBytes(file))) { Log.Warn("unreadable image " + file); Object.Destroy(t); t = null; }
            else
            {
                t.wrapMode = TextureWrapMode.Clamp;
                t.name = Path.GetFileNameWithoutExtension(file);
            }
        }
        else Log.Warn("missing image " + file);
        images[vtex] = t;
        return t;
    }

    private static readonly Dictionary<string, Sprite> sprites = new();
    /// <summary>a cached image as a sprite, or null</summary>
    public static Sprite Sprite(string vtex)
    {
        if (string.IsNullOrEmpty(vtex) || vtex == "none") return null;
        if (sprites.TryGetValue(vtex, out var s)) return s;
        var t = Image(vtex);
        // The sprite covers the whole texture, pivoted at its centre at 100 pixels per unit; a
        // null texture yields a cached null sprite.
        s = t ? UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f) : null;
        sprites[vtex] = s;
        return s;
    }
}
