/*
 * Locates the extracted cache folder and loads content from it on demand. Open records the folder,
 * reads ready.json for the Deadlock build label and the list of heroes that failed to extract, and
 * sets Ready. Heroes, effect models, images and sprites are each loaded once per id and kept in
 * static dictionaries; effect models, images and sprites also cache null for missing or failed
 * content, so each problem is logged only once. The loaders read Dir, which Open sets; LoadHero
 * uses it without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using DeadlockOfRain.Sheets;
using UnityEngine;

namespace DeadlockOfRain {
    /// <summary>What the extractor read from Deadlock's own files on this machine.</summary>
    public static class DeadlockCache {
        /// <summary>
        /// Set by Open even when ready.json is missing; null until then.
        /// </summary>
        public static string Dir;
        /// <summary>
        /// Stays "?" unless Open finds a deadlockBuild entry.
        /// </summary>
        public static string DeadlockBuild = "?";
        public static bool Ready;

        public static string DefaultDir() {
            // A non-empty environment variable overrides the default folder under local
            // application data.
            string e = Environment.GetEnvironmentVariable("DEADLOCKOFRAIN_CACHE");
            if (!string.IsNullOrEmpty(e)) return e;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "DeadlockOfRain", "cache");
        }

        /// <summary>
        /// Returns false and leaves Ready false when ready.json is absent.
        /// </summary>
        public static bool Open(string dir) {
            Dir = dir;
            string ready = Path.Combine(dir, "ready.json");
            if (!File.Exists(ready)) {
                Log.Error("Deadlock content is missing (" + ready + "). It is read from your own Deadlock install " +
                          "(Lorviro does it before the first start; the Thunderstore build on the loading screen).");
                return false;
            }
            string s = File.ReadAllText(ready);
            int bk = s.IndexOf("\"deadlockBuild\"", StringComparison.Ordinal);
            if (bk >= 0) {
                // Takes the text between the first two quotes after the key's colon.
                int q1 = s.IndexOf('"', s.IndexOf(':', bk) + 1), q2 = s.IndexOf('"', q1 + 1);
                if (q1 > 0 && q2 > q1) DeadlockBuild = s.Substring(q1 + 1, q2 - q1 - 1);
            }
            ReadFailed(s);
            Ready = true;
            return true;
        }

        /// <summary>
        /// Rebuilds Failed from the text after the "failed" key; each entry must have "id" followed
        /// by "error", and JSON escapes in the error are undone with Regex.Unescape.
        /// </summary>
        static void ReadFailed(string text) {
            Failed.Clear();
            int f = text.IndexOf("\"failed\"", StringComparison.Ordinal);
            if (f < 0) return;
            foreach (Match m in Regex.Matches(text.Substring(f), "\"id\"\\s*:\\s*\"([^\"]+)\"\\s*,\\s*\"error\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                Failed[m.Groups[1].Value] = Regex.Unescape(m.Groups[2].Value);
            AnnounceFailed();
        }

        /// <summary>
        /// Hero id to the reason it could not be read; it is cleared each time Open reads
        /// ready.json.
        /// </summary>
        public static readonly Dictionary<string, string> Failed = new Dictionary<string, string>();

        /// <summary>A hero that failed to read: the rest of the roster still plays and the problem screen says so.</summary>
        public static void MarkFailed(string id, string why) {
            Failed[id] = why;
            // Clearing the problem lets AnnounceFailed rebuild the message so that it includes
            // this hero.
            FirstRun.Problem = null;
            AnnounceFailed();
        }

        /// <summary>
        /// Logs every failure on each call, but writes the problem text only if no other problem is
        /// set; heroes are named by display name when HeroRow knows the id, otherwise by the raw
        /// id.
        /// </summary>
        static void AnnounceFailed() {
            if (Failed.Count == 0) return;
            var names = new List<string>();
            foreach (KeyValuePair<string, string> kv in Failed) {
                Log.Error(kv.Key + ": Deadlock build " + DeadlockBuild + " could not be read for this hero: " + kv.Value);
                HeroRow h = Array.Find(HeroRow.All, x => x.Id == kv.Key);
                names.Add(h != null ? h.DisplayName : kv.Key);
            }
            if (FirstRun.Problem == null) {
                FirstRun.ProblemHeader = "Deadlock of Rain: " + String.Join(", ", names) + " not available";
                FirstRun.Problem = String.Join(", ", names) + " couldn't be read from this Deadlock version (build " + DeadlockBuild +
                    "); the other heroes are ready to play. " + (names.Count == 1 ? "Its" : "Their") + " portrait shows a red ! in character select.\n\n" +
                    BuiltWith.Versions() + "\n\nDetails: BepInEx/LogOutput.log.";
            }
        }

        public static readonly Dictionary<string, HeroAsset> Heroes = new Dictionary<string, HeroAsset>();

        /// <summary>
        /// A missing file returns null without caching, so a later call looks again; an exception
        /// from HeroAsset.Read propagates and nothing is cached.
        /// </summary>
        public static HeroAsset LoadHero(string id) {
            HeroAsset a;
            if (Heroes.TryGetValue(id, out a)) return a;
            string cache = Path.Combine(Dir, "heroes", id);
            string dlm = Path.Combine(cache, id + ".dlm");
            if (!File.Exists(dlm)) { Log.Error("missing hero cache " + dlm); return null; }
            a = HeroAsset.Read(dlm, cache);
            Heroes[id] = a;
            return a;
        }

        readonly static Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
        readonly static Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        /// <summary>A Deadlock effect model: geometry only, shared and cached under <c>cache/props/</c>.</summary>
        public static Mesh Prop(string id) {
            if (string.IsNullOrEmpty(id) || id == "none" || Dir == null) return null;
            Mesh m;
            if (props.TryGetValue(id, out m)) return m;
            string file = Path.Combine(Dir, "props", id), dlm = Path.Combine(file, id + ".dlm");
            try {
                if (File.Exists(dlm)) {
                    var asset = HeroAsset.Read(dlm, file);
                    var tris = new List<int>();
                    // All submeshes are merged into a single triangle list, so the mesh has one
                    // submesh.
                    foreach (KeyValuePair<int, int[]> sub in asset.Submeshes) tris.AddRange(sub.Value);
                    // Above 65000 vertices, 32-bit indices are used because 16-bit indices cannot
                    // address that many.
                    m = new Mesh { name = "mshDeadlock_" + id, indexFormat = asset.Positions.Length > 65000
                            ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                        vertices = asset.Positions, normals = asset.Normals, uv = asset.Uvs };
                    m.SetTriangles(tris, 0, true);
                    m.RecalculateBounds();
                    // Passing false keeps the CPU copy of the mesh readable after upload.
                    m.UploadMeshData(false);
                } else Log.Warn("effect model " + id + " not in the cache (extractor 1.5.0+ reads it); a simple shape stands in");
            } catch (Exception e) { Log.Warn("effect model " + id + ": " + e.Message); m = null; }
            // Null is cached too, so a missing or broken model is looked for and logged only once.
            props[id] = m;
            return m;
        }

        /// <summary>The effect model as an asset (its materials included), cached under <c>cache/props/</c>.</summary>
        public static HeroAsset PropAsset(string id) {
            if (string.IsNullOrEmpty(id) || id == "none" || Dir == null) return null;
            HeroAsset a;
            if (propAssets.TryGetValue(id, out a)) return a;
            string file = Path.Combine(Dir, "props", id), dlm = Path.Combine(file, id + ".dlm");
            try {
                if (File.Exists(dlm)) a = HeroAsset.Read(dlm, file);
                else Log.Warn("effect model " + id + " not in the cache (extractor 1.6.0+ reads it)");
            } catch (Exception e) { Log.Warn("effect model " + id + ": " + e.Message); a = null; }
            // Null is cached as with Prop, but under a separate dictionary, so Prop and PropAsset
            // each read the file once.
            propAssets[id] = a;
            return a;
        }
        readonly static Dictionary<string, Mesh> props = new Dictionary<string, Mesh>();
        readonly static Dictionary<string, HeroAsset> propAssets = new Dictionary<string, HeroAsset>();

        public static string ImageFile(string vtex) {
            // Backslashes and slashes become underscores and ".vtex" is dropped, so
            // "hud/icons/x.vtex" maps to images/hud_icons_x.png.
            return Path.Combine(Dir, "images", vtex.Replace('\\', '/').Replace(".vtex", "").Replace('/', '_') + ".png");
        }

        public static Texture2D Image(string vtex) {
            if (string.IsNullOrEmpty(vtex) || vtex == "none") return null;
            Texture2D t;
            if (images.TryGetValue(vtex, out t)) return t;
            string file = ImageFile(vtex);
            if (File.Exists(file)) {
                // The 2×2 size is replaced by LoadImage with the PNG's own size; mipmaps are
                // enabled.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                // A failed decode destroys the texture, and null is cached for that name.
                if (!t.LoadImage(File.ReadAllBytes(file))) { Log.Warn("unreadable image " + file); UnityEngine.Object.Destroy(t); t = null; }
                else { t.wrapMode = TextureWrapMode.Clamp; t.name = Path.GetFileNameWithoutExtension(file); }
            } else Log.Warn("missing image " + file);
            // Null is cached for missing files as well, so each missing image warns only once.
            images[vtex] = t;
            return t;
        }

        public static Sprite Sprite(string vtex) {
            if (string.IsNullOrEmpty(vtex) || vtex == "none") return null;
            Sprite s;
            if (sprites.TryGetValue(vtex, out s)) return s;
            Texture2D t = Image(vtex);
            // The sprite covers the whole texture with a centred pivot at 100 pixels per unit; a
            // missing image caches a null sprite.
            s = t ? UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f) : null;
            sprites[vtex] = s;
            return s;
        }
    }
}
