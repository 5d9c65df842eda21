/*
 * Sets up and runs in-game test scenes. It picks a flat arena, probes the ground, keeps a ring of
 * passive enemies alive for practice, checks where shots start on the model, and scripts checks of
 * a bat combo skill and of the wraith hero's materials, cards, full auto and reload. The tests are
 * coroutines that teleport the body to the shared `arena` point, where a zero vector means no
 * arena was chosen and the body's feet are used instead. They summon victims into the shared
 * `targets` list and clear it with `KillTargets` between stages. They drive the input bank or
 * skill slots directly and append failure notes to `why[0]`, so an empty string there means a test
 * passed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using DeadlockOfRain.States;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.Skills;
using UnityEngine;
using EntityStates;

namespace DeadlockOfRain
{
    public sealed partial class LorviroTest : MonoBehaviour
    {
        /// <summary>
        /// Keeps ten enemies standing around the test spot and never returns on its own, so it runs
        /// until the coroutine is stopped. It exits at once only when the master has no body.
        /// </summary>
        private static IEnumerator PracticeRing(CharacterMaster master)
        {
            CharacterBody body = master ? master.GetBody() : null;
            if (!body) yield break;
            KillTargets();
            QuietStage();
            // A zero `arena` means none was chosen, so the ring is centred on the player's feet.
            Vector3 centre = arena != Vector3.zero ? arena : body.footPosition;
            TeleportHelper.TeleportBody(body, centre + Vector3.up * 0.5f, false);
            // Zeroing the velocity stops momentum from before the teleport carrying the player out
            // of the ring.
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            var spots = new List<Vector3>();
            // Ten spots sit 36 degrees apart and alternate between 6 m and 9.5 m from the centre.
            // For example, i = 1 gives an angle of 0.628 rad at a radius of 9.5 m.
            for (int i = 0; i < 10; i++)
            {
                float angle = i * Mathf.PI * 2f / 10f;
                Vector3 spot = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (i % 2 == 0 ? 6f : 9.5f);
                // The ray starts 6 m above the circle and reaches 20 m, so it finds floor up to 14
                // m below the centre height. On a miss the spot stays on the flat circle.
                if (Physics.Raycast(spot + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 20f, LayerIndex.world.mask))
                    spot = hit.point;
                spots.Add(spot + Vector3.up * 0.5f);
            }
            // The slots line up with `spots` by index. Empty slots read as dead, so the first pass
            // fills all ten.
            var pack = new CharacterBody[spots.Count];
            Log.Info("Lorviro test: practice ring: 10 harmless enemies within 10 m of the test spot; the game stays open");
            while (true)
            {
                // The body is fetched again on each pass and god mode is set again, so the player
                // stays immune even if the body changes.
                CharacterBody me = master.GetBody();
                if (me && me.healthComponent) me.healthComponent.godMode = true;
                for (int i = 0; i < pack.Length; i++)
                {
                    // A living occupant keeps its slot. Only dead or missing ones are respawned,
                    // once every 3 s.
                    if (pack[i] && pack[i].healthComponent && pack[i].healthComponent.alive) continue;
                    // Slots 2, 5 and 8 (i % 3 == 2) get Beetles and the other seven get Lemurians.
                    GameObject prefab = MasterCatalog.FindMasterPrefab(i % 3 == 2 ? "BeetleMaster" : "LemurianMaster");
                    if (!prefab) continue;
                    // `ignoreTeamMemberLimit` lets all ten spawn even when the monster team is
                    // already at its cap.
                    CharacterMaster summoned = new MasterSummon
                    {
                        masterPrefab = prefab,
                        position = spots[i],
                        rotation = Quaternion.identity,
                        teamIndexOverride = TeamIndex.Monster,
                        ignoreTeamMemberLimit = true
                    }.Perform();
                    if (!summoned) continue;
                    // Turning off every BaseAI on the master leaves the enemy standing still
                    // without attacking, which is what makes the ring harmless.
                    foreach (BaseAI ai in summoned.GetComponents<BaseAI>()) ai.enabled = false;
                    // Thirty BoostHp stacks make each enemy last longer under practice fire before
                    // it needs respawning.
                    if (summoned.inventory) summoned.inventory.GiveItem(RoR2Content.Items.BoostHp, 30);
                    pack[i] = summoned.GetBody();
                }
                // Directors are turned off on every pass, which also catches any that were spawned
                // since the last pass.
                foreach (CombatDirector director in Object.FindObjectsOfType<CombatDirector>())
                    director.enabled = false;
                yield return new WaitForSeconds(3f);
            }
        }

        /// <summary>
        /// Kills each summoned target that still has a body and master, then empties the list,
        /// destroyed entries included, so the next stage starts with no victims.
        /// </summary>
        private static void KillTargets()
        {
            foreach (CharacterBody b in targets)
                if (b && b.master) b.master.TrueKill();
            targets.Clear();
        }

        /// <summary>
        /// Returns null when both muzzles look right, otherwise a string of problem notes. In C#,
        /// appending to a null string works like appending to an empty one.
        /// </summary>
        private static string MuzzleCheck(CharacterBody body, string heroId)
        {
            string problems = null;
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            ChildLocator locator = model ? model.GetComponent<ChildLocator>() : null;
            // Checks the right muzzle first, then the left one.
            foreach (bool left in new[] { false, true })
            {
                Transform muzzle = Fx.Muzzle(body, left);
                // The left muzzle is only checked on models that have one.
                if (left && !(locator && locator.FindChild("MuzzleLeft"))) continue;
                Transform hand = locator ? locator.FindChild(left ? "HandL" : "HandR") : null;
                bool onModel = muzzle && model && muzzle.IsChildOf(model);
                // A value of -1 means the muzzle or the hand bone is missing. The later check only
                // flags distances above 2 m, so a missing hand is never reported.
                float fromHand = muzzle && hand ? Vector3.Distance(muzzle.position, hand.position) : -1f;
                float fromAim = muzzle && body.inputBank ? Vector3.Distance(muzzle.position, body.inputBank.aimOrigin) : -1f;
                string side = left ? "left" : "right";
                Log.Info(string.Format("Lorviro test: {0} muzzle {1}: {2} (parent {3}), {4:F2} m from the hand, {5:F2} m from the camera's aim origin, on the model {6}",
                    heroId, side, muzzle ? muzzle.name : "none", muzzle && muzzle.parent ? muzzle.parent.name : "-", fromHand, fromAim, onModel));
                // A muzzle outside the model hierarchy is flagged first. Only a muzzle that is on
                // the model gets the 2 m hand-distance test.
                if (!onModel)
                    problems += heroId + ": " + side + " shots start at " + (muzzle ? muzzle.name : "nothing") + ", not a bone of the gun; ";
                else if (fromHand > 2f)
                    problems += string.Format("{0}: {1} muzzle {2} is {3:F2} m from the hand; ", heroId, side, muzzle.name, fromHand);
            }
            return problems;
        }

        /// <summary>
        /// Tries candidate centres in order: 14 m ahead of the landing, the landing itself, then up
        /// to 80 human ground nodes within 80 m. Each centre is tried against eight headings 45
        /// degrees apart, starting with `forward`. The first centre and heading that pass every
        /// probe win, and the heading is written back through `forward`.
        /// </summary>
        private static Vector3 FindArena(Vector3 landing, ref Vector3 forward)
        {
            var directions = new List<Vector3> { forward };
            for (int i = 1; i < 8; i++)
                directions.Add(Quaternion.Euler(0f, 45f * i, 0f) * forward);
            var centres = new List<Vector3> { landing + forward * 14f, landing };
            NodeGraph nodes = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (nodes)
            {
                foreach (NodeGraph.NodeIndex node in nodes.FindNodesInRange(landing, 0f, 80f, HullMask.Human).Take(80))
                    if (nodes.GetNodePosition(node, out Vector3 at)) centres.Add(at);
            }
            foreach (Vector3 centre in centres)
            {
                // A centre counts only if floor is found between 30 m above it and 60 m below it.
                if (!Ground(centre, 30f, 60f, out Vector3 floor)) continue;
                foreach (Vector3 dir in directions)
                {
                    // `side` is perpendicular to the heading and level with the ground, so the
                    // third probe lands 2 m off the firing line.
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    bool flat = true;
                    // The probes sit 6 m and 10 m ahead and 11.5 m ahead offset 2 m sideways. Each
                    // needs ground within 2 m above and 4 m below, no more than 1.5 m of height
                    // from the floor, and a clear world line between the two points 1 m up.
                    foreach (Vector3 probe in new[] { floor + dir * 6f, floor + dir * 10f, floor + dir * 11.5f + side * 2f })
                    {
                        if (Ground(probe, 2f, 4f, out Vector3 point) && Mathf.Abs(point.y - floor.y) <= 1.5f &&
                            !Physics.Linecast(floor + Vector3.up * 1f, point + Vector3.up * 1f, LayerIndex.world.mask))
                            continue;
                        flat = false;
                        break;
                    }
                    if (flat)
                    {
                        forward = dir;
                        return floor;
                    }
                }
            }
            // When no candidate passes, the landing point is used and `forward` is left unchanged.
            Log.Warn("Lorviro test: no flat arena found near the landing; using the landing spot");
            return landing;
        }

        /// <summary>
        /// Casts straight down from `above` metres over the point for `above + depth` metres. On a
        /// miss, `point` keeps the input position and the method returns false.
        /// </summary>
        private static bool Ground(Vector3 at, float above, float depth, out Vector3 point)
        {
            point = at;
            if (!Physics.Raycast(at + Vector3.up * above, Vector3.down, out RaycastHit hit, above + depth, LayerIndex.world.mask))
                return false;
            point = hit.point;
            return true;
        }

        /// <summary>
        /// Needs the runtime, a "bat_combo" sheet row, a secondary slot and a "Weapon" state
        /// machine. Without any of these it records one note and stops.
        /// </summary>
        private IEnumerator TestBillyBat(CharacterMaster master, HeroRow hero, string[] why)
        {
            why[0] = "";
            CharacterBody body = master.GetBody();
            HeroRuntime rt = body ? body.GetComponent<HeroRuntime>() : null;
            SkillRow bat = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "bat_combo");
            GenericSkill gs = body ? body.skillLocator.secondary : null;
            EntityStateMachine weapon = body
                ? EntityStateMachine.FindByCustomName(body.gameObject, "Weapon") : null;
            if (!rt || bat == null || !gs || !weapon)
            {
                why[0] = "billy bat: no runtime, row, slot or weapon machine; ";
                yield break;
            }
            KillTargets();
            if (arena != Vector3.zero)
            {
                TeleportHelper.TeleportBody(body, arena + Vector3.up * 0.5f, false);
                if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
            }
            Vector3 fwd = arenaForward;
            // The victim stands 3 m ahead along `arenaForward`, close enough to be hit, and gets
            // 200 BoostHp stacks so it survives every swing.
            CharacterBody t = Summon(body, body.footPosition + fwd * 3f + Vector3.up * 0.5f);
            if (t && t.master && t.master.inventory) t.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 200);
            if (t) targets.Add(t);
            yield return new WaitForSeconds(1f);
            weapon.SetNextStateToMain();
            var pcmc = master.GetComponent<PlayerCharacterMasterController>();
            // The player controller is turned off so it cannot overwrite the scripted input bank
            // values during the test.
            if (pcmc) pcmc.enabled = false;
            InputBankTest ib = body.inputBank;
            Vector3 look = t ? (t.corePosition - ib.aimOrigin).normalized : fwd;
            // The expected swing time shrinks with attack speed. For example, a 0.6 s row at
            // attack speed 1.5 gives 0.4 s.
            float swingWant = bat.Duration / body.attackSpeed;
            try
            {
                SkillDef batDef = gs.skillDef;
                if (!batDef.mustKeyPress) why[0] += "billy bat: holding the key repeats it (mustKeyPress off); ";
                // The cooldown is expected to equal the sheet swing duration to within 0.01 s.
                if (Mathf.Abs(batDef.baseRechargeInterval - bat.Duration) > 0.01f) why[0] += string.Format("billy bat: cooldown {0:F2} s, swing {1:F2} s; ", batDef.baseRechargeInterval, bat.Duration);
                gs.Reset();
                ib.skill2.PushState(false);
                yield return new WaitForFixedUpdate();   // an edge before the press
                int before = BatCombo.Swings;
                float start = -1f, end = -1f;
                // Holds M2 for 2 s of fixed steps. It records the time the weapon first enters
                // BatCombo and the first time it leaves, so one held press should give exactly one
                // swing.
                for (float w = 0f; w < 2f; w += Time.fixedDeltaTime)
                {
                    ib.aimDirection = look;
                    ib.skill2.PushState(true);
                    bool swinging = weapon.state is BatCombo;
                    if (swinging && start < 0f) start = Time.time;
                    if (!swinging && start >= 0f && end < 0f) end = Time.time;
                    yield return new WaitForFixedUpdate();
                }
                ib.skill2.PushState(false);
                int n = BatCombo.Swings - before;
                // If the swing never ended, the duration is -1, which then fails the range check
                // below.
                float dur = end > 0f ? end - start : -1f;
                Log.Info(string.Format("Lorviro test: {0} M2 held 2 s: {1} swing(s), the swing lasted {2:F2} s (want 1, {3:F2} s), cooldown {4:F2} s",
                    hero.Id, n, dur, swingWant, gs.skillDef.baseRechargeInterval));
                if (n != 1) why[0] += string.Format("billy bat: holding M2 for 2 s swung {0} times (want 1); ", n);
                // The swing duration passes from 0.08 s under to 0.12 s over the expected time.
                // For a 0.4 s target that is 0.32 to 0.52 s.
                if (dur < swingWant - 0.08f || dur > swingWant + 0.12f) why[0] += string.Format("billy bat: a swing lasted {0:F2} s, want {1:F2}; ", dur, swingWant);
                yield return new WaitForSeconds(0.5f);

                // Three presses give three swings; a press mid-swing must not start an extra one.
                rt.LastSwingEnd = -99f;
                gs.Reset();
                before = BatCombo.Swings;
                int extra = 0;
                for (int k = 0; k < 3; k++)
                {
                    ib.aimDirection = look;
                    ib.skill2.PushState(true);
                    yield return new WaitForFixedUpdate();
                    ib.skill2.PushState(false);                 // a fresh press needs an edge
                    yield return new WaitForFixedUpdate();
                    // Waits 40% into the swing and then presses again, so the press lands in the
                    // middle of the swing.
                    yield return new WaitForSeconds(swingWant * 0.4f);
                    int mid = BatCombo.Swings;
                    ib.skill2.PushState(true);
                    yield return new WaitForFixedUpdate();
                    ib.skill2.PushState(false);
                    yield return new WaitForFixedUpdate();
                    // Any change in the global swing counter across the mid-swing press counts as
                    // an extra swing.
                    if (BatCombo.Swings != mid) extra++;
                    // After the swing ends, the slot gets up to 0.3 s to get its stock back before
                    // it is reported as not ready.
                    while (weapon.state is BatCombo)
                        yield return new WaitForFixedUpdate();
                    for (float w = 0f; w < 0.3f && gs.stock < 1; w += Time.fixedDeltaTime)
                        yield return new WaitForFixedUpdate();
                    if (gs.stock < 1)
                        why[0] += string.Format("billy bat: not ready {0:F1} s after swing {1} ended; ", 0.3f, k + 1);
                }
                int n2 = BatCombo.Swings - before;
                Log.Info(string.Format("Lorviro test: {0} M2 three presses: {1} swings (want 3), combo at {2} (want 3), {3} extra swing(s) from mid-swing presses",
                    hero.Id, n2, rt.Combo, extra));
                if (n2 != 3) why[0] += string.Format("billy bat: three presses gave {0} swings; ", n2);
                if (rt.Combo != 3) why[0] += string.Format("billy bat: the combo reached swing {0}, want 3; ", rt.Combo);
                if (extra > 0) why[0] += string.Format("billy bat: a press mid-swing started {0} more; ", extra);
            }
            finally
            {
                // Releases M2 and gives control back to the player whether the steps above finish
                // or throw.
                ib.skill2.PushState(false);
                if (pcmc) pcmc.enabled = true;
            }
            KillTargets();
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Runs, in order, the vertex-colour check, the four card suits, three further wraith
        /// checks, and, when the hero has a "full_auto" row, the full-auto and reload check. Every
        /// failure is appended to `why[0]`.
        /// </summary>
        private IEnumerator TestWraith(CharacterMaster master, HeroRow hero, string[] why)
        {
            why[0] = "";
            CharacterBody body = master.GetBody();
            HeroRuntime rt = body ? body.GetComponent<HeroRuntime>() : null;
            SkillRow gunRow = body ? Survivors.GunRow(body) : null;
            SkillRow fa = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "full_auto");
            if (!rt || gunRow == null)
            {
                why[0] = "wraith: no runtime or gun; ";
                yield break;
            }
            // A material counts as kept when a renderer whose material name contains it, ignoring
            // case, has any vertex colour channel below 250, or has a main texture named ending in
            // "_vertexcolours". Once one renderer sets `kept`, the flag stays true for that
            // material.
            foreach (string mat in hero.VertexColorMaterials)
            {
                if (mat == "none") continue;
                bool kept = false;
                Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
                if (model)
                {
                    foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (!smr.sharedMaterial || !smr.sharedMesh ||
                            smr.sharedMaterial.name.IndexOf(mat, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                        foreach (Color32 col in smr.sharedMesh.colors32)
                        {
                            if (col.r < 250 || col.g < 250 || col.b < 250)
                            {
                                kept = true;
                                break;
                            }
                        }
                        Texture2D tex = smr.sharedMaterial.mainTexture as Texture2D;
                        if (!kept && tex && tex.name.EndsWith("_vertexcolours")) kept = true;
                    }
                }
                Log.Info("Lorviro test: " + hero.Id + " material " + mat + ": vertex colours " + (kept ? "kept" : "MISSING (all white)"));
                Report("vertex-colours", kept, body.baseNameToken);
                if (!kept) why[0] += "vertex-colours: " + mat + " has none; ";
            }

            Vector3 fwd = arenaForward;
            Vector3 spot = arena != Vector3.zero ? arena : body.footPosition;
            string[] names = { "bleed", "crit", "stun", "burn" };
            // Each pass forces one suit through `CardTrick.TestSuit`: 0 bleed, 1 crit, 2 stun, 3
            // burn. Each pass uses a fresh target 9 m ahead.
            for (int suit = 0; suit < 4; suit++)
            {
                KillTargets();
                EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
                if (weapon) weapon.SetNextStateToMain();
                TeleportHelper.TeleportBody(body, spot + Vector3.up * 0.5f, false);
                if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
                CharacterBody t = Summon(body, spot + fwd * 9f + Vector3.up * 0.5f);
                if (!t)
                {
                    why[0] += "card " + names[suit] + ": no target; ";
                    continue;
                }
                if (t.master && t.master.inventory) t.master.inventory.GiveItem(RoR2Content.Items.BoostHp, 200);
                targets.Add(t);
                yield return new WaitForSeconds(0.8f);
                Vector3 look = (t.corePosition - body.inputBank.aimOrigin).normalized;
                AimCamera(body, look);
                // Ten frames of aiming let the aim settle on the target before the cast.
                for (int f = 0; f < 10; f++)
                {
                    body.inputBank.aimDirection = look;
                    yield return null;
                }
                bool crit = false, effect = false;
                float dmg = 0f;
                // Adds up damage from this body to this target only. Hits marked as Primary are
                // skipped, so gun shots don't count toward the card.
                System.Action<DamageReport> onDamage = r =>
                {
                    if (r == null || r.attackerBody != body || r.victimBody != t ||
                        r.damageInfo.damageType.damageSource == DamageSource.Primary) return;
                    dmg += r.damageDealt;
                    if (r.damageInfo.crit) crit = true;
                };
                // The handler is removed and the forced suit reset to -1 in `finally`, so neither
                // leaks into later stages.
                GlobalEventManager.onServerDamageDealt += onDamage;
                CardTrick.TestSuit = suit;
                try
                {
                    GenericSkill gs = body.skillLocator.secondary;
                    gs.Reset();
                    gs.ExecuteIfReady();
                    // Watches for 1.5 s and keeps re-aiming while the target lives. Each suit has
                    // its own sign: an active bleed or burn, a StunState in the target's "Body"
                    // machine, or a critical hit.
                    for (float w = 0f; w < 1.5f; w += Time.deltaTime)
                    {
                        if (t && t.healthComponent && t.healthComponent.alive)
                        {
                            body.inputBank.aimDirection = (t.corePosition - body.inputBank.aimOrigin).normalized;
                            DotController dots = DotController.FindDotController(t.gameObject);
                            EntityStateMachine bodyMachine = EntityStateMachine.FindByCustomName(t.gameObject, "Body");
                            if (suit == 0 && dots && dots.HasDotActive(DotController.DotIndex.Bleed)) effect = true;
                            if (suit == 3 && dots && dots.HasDotActive(DotController.DotIndex.Burn)) effect = true;
                            if (suit == 2 && bodyMachine && bodyMachine.state is StunState) effect = true;
                        }
                        if (suit == 1 && crit) effect = true;
                        yield return null;
                    }
                }
                finally
                {
                    GlobalEventManager.onServerDamageDealt -= onDamage;
                    CardTrick.TestSuit = -1;
                }
                Log.Info(string.Format("Lorviro test: {0} card {1}: damage {2:F0}, crit {3}, trick seen {4}",
                    hero.Id, names[suit], dmg, crit, effect));
                if (DevShots && suit == 2) Shot(hero.Id + "_card_stun");
                // A suit fails on zero damage or when its effect was never seen.
                if (dmg <= 0f || !effect)
                    why[0] += string.Format("card {0}: damage {1:F0}, trick seen {2}; ", names[suit], dmg, effect);
            }
            KillTargets();
            // Yielding these IEnumerators makes Unity run each sub-test to its end before the next
            // one starts.
            yield return TestWraithCards(body, hero, rt, fwd, spot, why);
            yield return TestWraithMind(body, hero, fwd, spot, why);
            yield return TestWraithThrowCredit(body, hero, fwd, spot, why);
            KillTargets();

            if (fa != null)
            {
                EntityStateMachine weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
                if (weapon) weapon.SetNextStateToMain();
                yield return new WaitForSeconds(0.3f);
                // The magazine is set to 3 rounds before casting the special, so the `ammo !=
                // clip` check shows whether full auto refilled it.
                rt.Reloading = false;
                rt.Ammo = 3;
                GenericSkill special = body.skillLocator.special;
                special.Reset();
                special.ExecuteIfReady();
                yield return new WaitForSeconds(fa.Duration + 0.3f);
                int ammo = rt.Ammo;
                bool buffOn = GunState.FullAutoOn(body);
                if (DevShots) Shot(hero.Id + "_fullauto");
                Vector3 up = (fwd + Vector3.up * 0.6f).normalized;
                AimCamera(body, up);
                // Presses primary once and publishes the body and a deadline 12 s ahead in
                // `fireBody` and `fireUntil`. `spent` becomes the time until reloading starts,
                // which marks the magazine as empty.
                float fired = Time.time;
                float spent = -1f;
                fireBody = body;
                fireUntil = Time.time + 12f;
                body.skillLocator.primary.ExecuteIfReady();
                while (Time.time - fired < 12f)
                {
                    body.inputBank.aimDirection = up;
                    if (rt.Reloading)
                    {
                        spent = Time.time - fired;
                        break;
                    }
                    yield return null;
                }
                fireBody = null;
                float r0 = Time.time;
                float reloaded = -1f;
                // Waits up to the sheet reload time plus 2 s for the reload to finish. If it never
                // does, `reloaded` stays -1.
                while (Time.time - r0 < gunRow.ReloadTime + 2f)
                {
                    if (!rt.Reloading)
                    {
                        reloaded = Time.time - r0;
                        break;
                    }
                    yield return null;
                }
                // The reload passes from 0.15 s early to 0.3 s late. For a 2 s sheet time that is
                // 1.85 to 2.3 s, and -1 always fails.
                bool reloadOk = reloaded >= gunRow.ReloadTime - 0.15f && reloaded <= gunRow.ReloadTime + 0.3f;
                Log.Info(string.Format("Lorviro test: {0} reload took {1:F2} s (sheet {2:F1} s)", hero.Id, reloaded, gunRow.ReloadTime));
                Report("reload-time", reloadOk, body.baseNameToken);
                if (!reloadOk)
                    why[0] += string.Format("reload-time: {0:F2} s, sheet {1:F1} s; ", reloaded, gunRow.ReloadTime);
                bool buffOff = !GunState.FullAutoOn(body);
                // The clip size comes from the full-auto row when it is positive, otherwise from
                // the gun row. `plain` is how long the normal gun would take, for example 20
                // rounds at 0.1 s is 2 s, and full auto must empty the magazine within 85% of
                // that, here 1.7 s.
                int clip = (int)(fa.ClipSize > 0f ? fa.ClipSize : gunRow.ClipSize);
                float plain = clip * gunRow.Interval;
                Log.Info(string.Format("Lorviro test: {0} full auto: magazine {1}/{2}, buff {3}, emptied in {4:F2} s (plain gun {5:F2} s), buff off after the reload {6}",
                    hero.Id, ammo, clip, buffOn, spent, plain, buffOff));
                if (ammo != clip || !buffOn)
                    why[0] += string.Format("{0}: magazine {1}, buff {2}; ", fa.Id, ammo, buffOn);
                if (spent < 0f || spent > plain * 0.85f)
                    why[0] += string.Format("{0}: magazine emptied in {1:F2} s, plain {2:F2} s; ", fa.Id, spent, plain);
                if (!buffOff) why[0] += fa.Id + ": buff still on after the reload; ";
                // The final wait covers a second reload, so the gun is ready again when the test
                // ends.
                yield return new WaitForSeconds(gunRow.ReloadTime + 0.3f);
            }
        }
    }
}
