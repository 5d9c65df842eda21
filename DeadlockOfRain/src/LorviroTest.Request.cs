/*
 * Test mode is switched on only by a request file in a local test folder. Init reads that file
 * once, with plain string and regex matching, into static flags, hero and stage choices, and the
 * path of a results file. It then creates one persistent component. Write appends each check's
 * verdict to that results file, once per name. Report and WantsFire answer queries only while test
 * mode is active. The coroutines drive a run, kill a hero body and test its ragdoll, or photograph
 * models and pickups. The helpers place cameras, summon a standing ally and clear a stage of
 * monsters.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    // Test mode, only there when Lorviro asks for it.  Lorviro writes a small file listing the checks
    // to make; the mod notes what actually happened and writes it back.  Play mode starts a real
    // run and leaves the game open for someone who is here to play.  Normal play never touches a
    // single thing in here.
    public sealed partial class LorviroTest : MonoBehaviour
    {
        public static void Init()
        {
            try
            {
                // The request is looked for under the local application data folder, in a nested
                // "test" directory.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorviro", "test");
                // Each name in Slugs is tried in order, and the first with an existing .json file
                // wins. If none exists, Init returns before any flag is set, so test mode stays
                // off.
                string file = Slugs.Select(s => Path.Combine(dir, s + ".json")).FirstOrDefault(File.Exists);
                if (file == null)
                    return;
                string json = File.ReadAllText(file);
                // A file with no "checks" key is ignored as a whole, because without it there is
                // nowhere to write results.
                int at = json.IndexOf("\"checks\"", StringComparison.Ordinal);
                if (at < 0)
                    return;
                // The value is taken as the text between the first two double quotes after the
                // colon that follows "checks". The doubled backslashes of a JSON path are then
                // halved, so C:\\\\t\\\\c.txt becomes C:\\t\\c.txt.
                int start = json.IndexOf('"', json.IndexOf(':', at) + 1);
                int end = json.IndexOf('"', start + 1);
                checksFile = json.Substring(start + 1, end - start - 1).Replace("\\\\", "\\");
                // Each flag is true only for a literal true after its key, with any whitespace
                // around the colon. A missing key, false, or a quoted "true" leaves it false.
                Coop = Regex.IsMatch(json, "\"coop\"\\s*:\\s*true");
                Vanilla = Regex.IsMatch(json, "\"vanilla\"\\s*:\\s*true");
                Practice = Regex.IsMatch(json, "\"practice\"\\s*:\\s*true");
                Play = Regex.IsMatch(json, "\"play\"\\s*:\\s*true");
                God = Regex.IsMatch(json, "\"god\"\\s*:\\s*true");
                // Joining needs both co-op and a non-empty join address; otherwise a co-op
                // instance hosts.
                Joiner = Coop && LorviroJoin.JoinAddress != "";
                var heroes = Regex.Match(json, "\"heroes\"\\s*:\\s*\"([^\"]*)\"");
                if (heroes.Success)
                    TestHeroes = heroes.Groups[1].Value.Split(',').Select(h => h.Trim()).Where(h => h != "").ToList();
                // The pattern needs at least one character, so "stage": "" leaves TestStage as it
                // was.
                var stage = Regex.Match(json, "\"stage\"\\s*:\\s*\"([^\"]+)\"");
                if (stage.Success)
                    TestStage = stage.Groups[1].Value.Trim();
                ReadEnemies(json);
                var broken = Regex.Match(json, "\"break\"\\s*:\\s*\"([^\"]*)\"");
                if (broken.Success)
                    foreach (string id in broken.Groups[1].Value.Split(',').Select(h => h.Trim()).Where(h => h != ""))
                    {
                        // Each listed id is both remembered and marked failed in DeadlockCache, so
                        // the rest of the mod treats it as already failed.
                        Broken.Add(id);
                        DeadlockCache.MarkFailed(id, "broken on purpose by the test");
                    }
                // Co-op patches go in only for co-op tests, and are told whether this instance
                // joins or hosts.
                if (Coop)
                    CoopTestPatches.Apply(new Harmony("lorviro.deadlockofrain.cooptest"), Joiner);
                Log.Info("Lorviro test mode: reporting to " + checksFile + (Coop ? Joiner ? " (co-op test, joining)" : " (co-op test, hosting)" : ""));
                // The holder object survives scene loads, so coroutines started on it keep running
                // across stages. It is only created once every earlier step has succeeded; any
                // exception logs a warning and skips it.
                var go = new GameObject("DeadlockOfRainLorviroTest");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<LorviroTest>();
            }
            catch (Exception ex) { Log.Warn("Lorviro test mode off: " + ex.Message); }
        }
        /// <summary>
        /// Records that something was seen, under two keys: the bare name, and the name joined to
        /// who with a bar. A lookup can match either. Calls made outside test mode are dropped.
        /// </summary>
        public static void Report(string what, bool ok, string who)
        {
            if (!Active)
                return;
            seen.Add(what + "|" + who);
            seen.Add(what);
        }
        /// <summary>
        /// True only for the one body chosen as fireBody, and only until fireUntil. Unity's object
        /// test makes a destroyed body count as false.
        /// </summary>
        public static bool WantsFire(CharacterBody b) => Active && b && b == fireBody && Time.time < fireUntil;
        // A check written together with the proof behind it: every heading Lorviro is sent names what
        // was actually seen, so a pass says how it passed and a failure has what it found.  Write
        // keeps its one-word pass/fail shape, for the checks that have no proof to go with.
        public static void Check(string name, bool pass, string why)
        {
            // The reason goes into the results file only on a fail. On a pass it reaches only the
            // log, below.
            Write(name, pass, why);
            if (pass)
                Log.Info("Lorviro check detail: " + name + ": " + why);
        }
        /// <summary>
        /// The first verdict for a name is final; later calls with that name do nothing. A joining
        /// instance never writes, so in co-op only the host's results reach the file.
        /// </summary>
        private static void Write(string name, bool pass, string why = null)
        {
            if (!Active || Joiner || written.Contains(name))
                return;
            written.Add(name);
            // A fail with no reason is written as "not seen".
            string line = pass ? "pass " + name : "fail " + name + ": " + (why ?? "not seen");
            Log.Info("Lorviro check: " + line);
            // A failed append is only logged. The name is already marked written, so that verdict
            // is not tried again.
            try { File.AppendAllText(checksFile, line + Environment.NewLine); }
            catch (Exception ex) { Log.Warn(ex.Message); }
        }
        // vanilla: the game with the mod installed and nothing from it used, Lorviro's
        // baseline for anything that looks like a cost.
        private static System.Collections.IEnumerator VanillaRun()
        {
            // A few seconds' wait lets the game finish loading before a local user is polled for
            // once per frame.
            yield return new WaitForSeconds(3f);
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            while (user == null) { yield return null; user = LocalUserManager.GetFirstLocalUser(); }
            user.userProfile.SetSurvivorPreference(SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CommandoBody")));
            // The console command begins a classic run and hosts it, then the loop waits up to 60
            // unscaled seconds for the pre-game lobby.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"", false);
            float t0 = Time.unscaledTime;
            while (!PreGameController.instance && Time.unscaledTime - t0 < 60f) yield return null;
            yield return new WaitForSeconds(3f);
            // The start command is sent only if the lobby appeared. Otherwise the next wait simply
            // runs out.
            if (PreGameController.instance)
                RoR2.Console.instance.SubmitCmd(null, "pregame_start_run", false);
            t0 = Time.unscaledTime;
            // Up to 120 unscaled seconds are allowed for both the run and the player's body. Only
            // a missing body counts as failure.
            while ((user.cachedBody == null || !RoR2.Run.instance) && Time.unscaledTime - t0 < 120f)
                yield return null;
            if (!user.cachedBody) { Write("vanilla-run", false, "the run did not start"); yield break; }
            yield return new WaitForSeconds(4f);
            // A body still riding a vehicle is ejected so that it can move and fire.
            if (user.cachedBody && user.cachedBody.currentVehicle)
                user.cachedBody.currentVehicle.EjectPassenger(user.cachedBody.gameObject);
            // Each pass waits half a second, so the loop takes about VanillaSeconds in all, in
            // VanillaSeconds / 0.5 steps. God mode is set again every step, so a replaced body is
            // covered too.
            for (float t = 0f; t < VanillaSeconds; t += 0.5f)
            {
                var b = user.cachedBody;
                if (b)
                {
                    if (b.healthComponent) b.healthComponent.godMode = true;
                    var skills = b.skillLocator;
                    if (skills)
                    {
                        skills.primary?.ExecuteIfReady();
                        skills.secondary?.ExecuteIfReady();
                        skills.utility?.ExecuteIfReady();
                        skills.special?.ExecuteIfReady();
                    }
                    // Every two seconds, any enemy that comes near is taken apart by hand.
                    if ((int)(t * 2f) % 4 == 0)
                        foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Monster).ToArray())
                            if (tc && tc.body && tc.body.healthComponent && tc.body.healthComponent.alive
                                && (tc.transform.position - b.corePosition).sqrMagnitude < 60f * 60f)
                                tc.body.healthComponent.TakeDamage(new DamageInfo
                                {
                                    attacker = b.gameObject, inflictor = b.gameObject,
                                    damage = tc.body.healthComponent.fullCombinedHealth * 2f,
                                    position = tc.transform.position, procCoefficient = 1f, crit = false,
                                    damageColorIndex = DamageColorIndex.Default
                                });
                }
                yield return new WaitForSeconds(0.5f);
            }
            // Once the body has appeared, the check passes however the fighting went.
            Write("vanilla-run", true);
            Log.Info($"Lorviro test finished: vanilla Commando run, {VanillaSeconds:0} s");
        }
        // A hero's body is dropped in front of the player and killed: every bone has to go limp and
        // the head has to come down.
        private static System.Collections.IEnumerator TestRagdoll(CharacterBody player, HeroRow hero, string[] why)
        {
            // why[0] carries the result out of the coroutine: it stays empty on a pass and names
            // the reason on a fail.
            why[0] = "";
            GameObject prefab = Survivors.Bodies.TryGetValue(hero.Id, out GameObject found) ? found : null;
            if (!player || !prefab)
            {
                why[0] = "no body";
                yield break;
            }
            Vector3 aim = player.inputBank.aimDirection;
            aim.y = 0f;
            aim.Normalize();
            // The spot is 4 m ahead along the flattened aim. A ray cast from 2 m above it,
            // reaching up to 8 m down, moves it onto world geometry when the ray hits.
            Vector3 spot = player.footPosition + aim * 4f;
            if (Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 8f, LayerIndex.world.mask))
                spot = hit.point;
            // The body is dropped 1 m above the spot, turned to face the player, and spawned on
            // the network. A second's wait lets it settle before the model and ragdoll are read.
            GameObject go = Instantiate(prefab, spot + Vector3.up * 1f, Quaternion.LookRotation(-aim));
            NetworkServer.Spawn(go);
            CharacterBody body = go.GetComponent<CharacterBody>();
            yield return new WaitForSeconds(1f);
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            RagdollController rc = model ? model.GetComponent<RagdollController>() : null;
            if (!rc)
            {
                why[0] = "no RagdollController";
                if (go)
                    Destroy(go);
                yield break;
            }
            Transform head = model.GetComponent<ChildLocator>()?.FindChild("Head");
            // The head's starting height is measured from the feet. The ground height is kept now,
            // because the feet may move once the body dies.
            float headBefore = head ? head.position.y - body.footPosition.y : 0f;
            float groundY = body.footPosition.y;
            body.healthComponent.Suicide(null, null, default(DamageTypeCombo));
            yield return new WaitForSeconds(1.5f);
            // A bone counts as limp when its Rigidbody is no longer kinematic.
            int limp = rc.bones.Count(b => b && b.GetComponent<Rigidbody>() && !b.GetComponent<Rigidbody>().isKinematic);
            float headAfter = head ? head.position.y - groundY : 0f;
            Log.Info($"Lorviro test: {hero.Id} ragdoll: {limp}/{rc.bones.Length} bones limp, head {headBefore:F2} m -> {headAfter:F2} m above the ground");
            if (DevShots)
                Shot(hero.Id + "_ragdoll");
            // Bones are checked first. Then the head must fall to 60% of its starting height or
            // lower: a 1.80 m head has to end at or under 1.08 m. A model with no head bone fails
            // here as well.
            if (limp < rc.bones.Length)
                why[0] = $"{limp}/{rc.bones.Length} bones limp";
            else if (!head || headAfter > headBefore * 0.6f)
                why[0] = $"head stayed up ({headBefore:F2} -> {headAfter:F2} m)";
        }
        /// <summary>
        /// A screenshot is taken only when the devshots folder exists. Creating that folder is the
        /// switch for every dev picture.
        /// </summary>
        internal static void Shot(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots");
            if (Directory.Exists(dir))
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, name + ".png"));
        }
        private static bool DevShots => Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots"));
        // Every hero's display model, Commando first, and every hero's pickup in a row high above
        // the camera, photographed together.
        private static System.Collections.IEnumerator Lineup()
        {
            // The scene is built 40 m above the main camera, on a plane scaled to 30 by 30 m, out
            // of the player's view.
            Camera cam = Camera.main;
            if (!cam)
                yield break;
            Vector3 origin = cam.transform.position + Vector3.up * 40f;
            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Plane);
            floor.transform.position = origin;
            floor.transform.localScale = Vector3.one * 3f;
            var models = new List<GameObject>();
            SurvivorDef commando = SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.FindBodyPrefab("CommandoBody"));
            // Slot 0 is Commando, and then one slot per hero. A missing display prefab keeps its
            // slot, so the gap shows in the row.
            var displays = new List<GameObject> { commando ? commando.displayPrefab : null };
            foreach (HeroRow h in HeroRow.All)
                displays.Add(Survivors.Defs.TryGetValue(h.Id, out SurvivorDef def) ? def.displayPrefab : null);
            for (int i = 0; i < displays.Count; i++)
                if (displays[i])
                {
                    // Models sit 1.5 m apart and are centred on origin. With 5 slots, x runs from
                    // -3 through 0 to +3.
                    Vector3 at = origin + Vector3.right * (i - (displays.Count - 1) / 2f) * 1.5f;
                    GameObject model = Instantiate(displays[i], at, Quaternion.LookRotation(Vector3.back));
                    model.SetActive(true);
                    models.Add(model);
                }
            // The wait lets each display model start animating before its DeadlockAnimator reports
            // its pose.
            yield return new WaitForSeconds(1.5f);
            foreach (GameObject model in models)
            {
                DeadlockAnimator anim = model ? model.GetComponent<DeadlockAnimator>() : null;
                if (anim)
                    Log.Info("Lorviro test: lineup " + anim.HeroId + " pose: " + anim.Describe());
            }
            var pickups = new List<GameObject>();
            int n = 0;
            foreach (HeroRow h in HeroRow.All)
            {
                EquipmentDef eq = Equipment.OfHero(h.Id);
                GameObject prefab = eq ? eq.pickupModelPrefab : null;
                if (prefab)
                {
                    // Pickups form a second row 2.5 m nearer the camera, at half scale, 1.2 m
                    // apart. n counts only the placed ones, while centring uses every hero. With 4
                    // heroes, x is -1.8, -0.6, 0.6 and 1.8.
                    GameObject pickup = Instantiate(prefab, origin + new Vector3((n++ - (HeroRow.All.Length - 1) / 2f) * 1.2f, 0.4f, -2.5f), Quaternion.LookRotation(Vector3.back));
                    pickup.transform.localScale = Vector3.one * 0.5f;
                    pickup.SetActive(true);
                    pickups.Add(pickup);
                }
            }
            models.AddRange(pickups);
            // One frame passes so that the new objects exist before the picture is rendered.
            yield return null;
            var go = new GameObject("DevLineupCamera");
            // A copy of the main camera renders once into an off-screen texture. The pixels are
            // read back through RenderTexture.active, saved as PNG, and every temporary object is
            // destroyed afterwards.
            Camera c = go.AddComponent<Camera>();
            c.CopyFrom(cam);
            c.transform.position = origin + new Vector3(0f, 1.4f, -7.5f);
            c.transform.rotation = Quaternion.LookRotation(origin + Vector3.up * 1.1f - c.transform.position);
            c.fieldOfView = 50f;
            var shot = new RenderTexture(1600, 900, 24);
            c.targetTexture = shot;
            c.Render();
            RenderTexture.active = shot;
            var tex = new Texture2D(1600, 900, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            File.WriteAllBytes(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots"), "lineup_cam.png"), tex.EncodeToPNG());
            c.targetTexture = null;
            UnityEngine.Object.Destroy(shot);
            UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(tex);
            foreach (GameObject model in models)
                UnityEngine.Object.Destroy(model);
            UnityEngine.Object.Destroy(floor);
        }
        // A Commando on the player's side that stands still beside the hero and cannot be hurt.
        private static void DevCommando(CharacterBody hero)
        {
            // Summoning is server-only, so a client does nothing here.
            if (!NetworkServer.active)
                return;
            Vector3 side = Vector3.Cross(Vector3.up, hero.inputBank.aimDirection).normalized;
            // The ally stands 3 m ahead along the aim and 2.5 m to the other side of the
            // right-hand cross product, facing back toward the hero.
            Vector3 at = hero.footPosition - side * 2.5f + hero.inputBank.aimDirection * 3f;
            // Any earlier ally is killed first, so at most one stands at a time.
            if (devCommando && devCommando.master)
                devCommando.master.TrueKill();
            GameObject prefab = MasterCatalog.FindMasterPrefab("CommandoMonsterMaster");
            if (!prefab)
                return;
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = prefab, position = at, rotation = Quaternion.LookRotation(-hero.inputBank.aimDirection),
                teamIndexOverride = TeamIndex.Player, ignoreTeamMemberLimit = true
            }.Perform();
            if (!master)
                return;
            // Every BaseAI on the master is turned off, so the summoned body stands still. Its
            // body is then made unhurtable.
            foreach (RoR2.CharacterAI.BaseAI ai in master.GetComponents<RoR2.CharacterAI.BaseAI>())
                ai.enabled = false;
            devCommando = master.GetBody();
            if (devCommando)
                devCommando.healthComponent.godMode = true;
        }
        private static void DevCam(CharacterBody body, string name)
        {
            Camera cam = Camera.main;
            if (!cam || !body)
                return;
            Vector3 forward = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            float height = body.GetComponent<CapsuleCollider>().height;
            var go = new GameObject("DevShowcaseCamera");
            Camera c = go.AddComponent<Camera>();
            c.CopyFrom(cam);
            // The camera stands in front of the body and 2.2 m to one side. Its distance grows
            // with the capsule height above 1.8 m: a 3.6 m body is shot from 8.4 m. It aims at 55%
            // of the body's height.
            c.transform.position = body.footPosition + forward * 4.2f * Mathf.Max(1f, height / 1.8f) + side * 2.2f + Vector3.up * height * 0.9f;
            c.transform.rotation = Quaternion.LookRotation(body.footPosition + Vector3.up * height * 0.55f - c.transform.position);
            c.fieldOfView = 55f;
            var shot = new RenderTexture(1920, 1080, 24);
            c.targetTexture = shot;
            c.Render();
            RenderTexture.active = shot;
            var tex = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0);
            tex.Apply();
            RenderTexture.active = null;
            File.WriteAllBytes(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots"), name + ".png"), tex.EncodeToPNG());
            c.targetTexture = null;
            UnityEngine.Object.Destroy(shot);
            UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(tex);
        }
        private static System.Collections.IEnumerator PlayRun(LocalUser user)
        {
            // Play mode has no checks, so its end is logged straight away and the game is left
            // running.
            Log.Info($"Lorviro test finished: play mode, no checks; can't be hurt: {God}; the game stays open");
            // Extra spawns run on the plugin's own coroutine, independent of the god-mode loop
            // below.
            if (PlaySpawn != null) Plugin.Instance.StartCoroutine(PlaySpawns(user));
            if (!God)
                yield break;
            // The loop never ends. Every half second it makes the current body unhurtable again,
            // which also covers a new body after a respawn or stage change.
            while (true)
            {
                CharacterBody b = user?.cachedBody;
                if (b && b.healthComponent && !b.healthComponent.godMode)
                    b.healthComponent.godMode = true;
                yield return new WaitForSeconds(0.5f);
            }
        }


        private static System.Collections.IEnumerator ShowPickup(CharacterBody body, EquipmentDef def, string hero)
        {
            Vector3 aim = body.inputBank.aimDirection;
            aim.y = 0;
            aim.Normalize();
            Vector3 from = Vector3.Cross(Vector3.up, aim);
            // The droplet starts 3 m ahead and 1.5 m to the side, then is thrown up at 8 units per
            // second. 2.5 s are left for it to land.
            Vector3 pos = body.corePosition + aim * 3f + from * 1.5f;
            // Only the pickups that were not on the ground before this drop are measured.
            var before = new HashSet<GenericPickupController>(FindObjectsOfType<GenericPickupController>());
            PickupDropletController.CreatePickupDroplet(PickupCatalog.FindPickupIndex(def.equipmentIndex), pos, Vector3.up * 8f);
            yield return new WaitForSeconds(2.5f);
            var dropped = FindObjectsOfType<GenericPickupController>().Where(g => !before.Contains(g)).ToList();
            Camera cam = Camera.main;
            // Every mesh renderer is logged, inactive ones included, with its state, bounds and
            // material count.
            foreach (GenericPickupController g in dropped)
                foreach (MeshRenderer r in g.GetComponentsInChildren<MeshRenderer>(true))
                    Log.Info($"Lorviro test: {hero} pickup renderer {r.name}: active {r.gameObject.activeInHierarchy}, enabled {r.enabled}, bounds {r.bounds.center} size {r.bounds.size}, materials {r.sharedMaterials.Length}");
            if (dropped.Count > 0 && cam)
            {
                Vector3 spot = dropped[0].transform.position;
                MeshRenderer mr = dropped[0].GetComponentInChildren<MeshRenderer>();
                Log.Info($"Lorviro test: {hero} pickup at {spot}, figure centre {(mr ? mr.bounds.center : spot)}");
                // The camera aims at the first dropped pickup. It stands 2.2 m from the figure
                // toward the player and 0.8 m higher, looking at the figure's centre.
                if (mr) spot = mr.bounds.center - Vector3.up * 0.4f;
                var go = new GameObject("DevPickupCamera");
                Camera c = go.AddComponent<Camera>();
                c.CopyFrom(cam);
                c.transform.position = spot + (body.corePosition - spot).normalized * 2.2f + Vector3.up * 0.8f;
                c.transform.rotation = Quaternion.LookRotation(spot + Vector3.up * 0.4f - c.transform.position);
                c.fieldOfView = 45f;
                var shot = new RenderTexture(1280, 720, 24);
                c.targetTexture = shot;
                c.Render();
                RenderTexture.active = shot;
                var tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                File.WriteAllBytes(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "devshots"), hero + "_pickup.png"), tex.EncodeToPNG());
                c.targetTexture = null;
                UnityEngine.Object.Destroy(shot);
                UnityEngine.Object.Destroy(go);
                UnityEngine.Object.Destroy(tex);
            }
            // Only the pickups dropped here are taken back down.
            foreach (GenericPickupController g in dropped)
                if (g)
                    Destroy(g.gameObject);
        }
        internal static void QuietStage()
        {
            // Only the server changes directors and kills monsters.
            if (!NetworkServer.active)
                return;
            // The directors stop spawning, then every monster that is not a test target is killed.
            foreach (CombatDirector cd in UnityEngine.Object.FindObjectsOfType<CombatDirector>())
                cd.enabled = false;
            // The list is copied before killing, and bodies in targets are kept, so test enemies
            // survive the clear.
            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Monster).ToList())
                if (tc && tc.body && tc.body.master && !targets.Contains(tc.body))
                    tc.body.master.TrueKill();
        }
    }
}
