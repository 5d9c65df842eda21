/*
 * Watches a fighter during a live skill test and records what its skills actually did, then checks
 * that record against a sheet row's expected effects. An Effects instance gathers peaks and flags
 * from repeated Poll calls and from damage and heal callbacks. Missing turns its fields into pass
 * or fail for each expected entry. Punches moves the fighter into reach of the first live target,
 * fires the primary skill and feeds hits into the same Effects. The co-op helpers pass "what|n"
 * lines between two game instances through small files in a local folder.
 */
using BepInEx;
using DeadlockOfRain.Enemies;
using DeadlockOfRain.Sheets;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.CameraModes;
using RoR2.CharacterAI;
using RoR2.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace DeadlockOfRain;

public sealed partial class LorviroTest : MonoBehaviour
{
    /// <summary>
    /// Nothing here resets a value: Poll and the callbacks only add, take a maximum or set a flag
    /// to true, so one instance holds the peak over every call made on it.
    /// </summary>
    internal sealed class Effects
    {
        public float Damage;
        public float Healed;
        public float Moved;
        public float Pulled;
        public float Lifted;
        public bool Invulnerable;
        public float Barrier;
        public float Spun;
        public float Speed;
        public float Knocked;
        public bool Stun, Burn, Cloak, Charged, Disarm, Hidden;
        public readonly HashSet<string> EnemyBuffs = new HashSet<string>();
        public readonly HashSet<string> SelfBuffs = new HashSet<string>();

        /// <summary>
        /// Foot height of each target the first time Poll sees it; Lifted is measured from this.
        /// </summary>
        readonly Dictionary<CharacterBody, float> startY = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// NaN means no yaw has been seen yet, so the first poll only stores a yaw and adds no
        /// turning.
        /// </summary>
        float lastYaw = float.NaN;
        /// <summary>
        /// Horizontal distance to each target at first sighting; Pulled is measured from this.
        /// </summary>
        readonly Dictionary<CharacterBody, float> startGap = new Dictionary<CharacterBody, float>();

        public void Poll(CharacterBody b, Vector3 start, IEnumerable<CharacterBody> targets)
        {
            // Straight-line distance from the start point, not path length: going 5 m out and back
            // leaves Moved at 5.
            Moved = Mathf.Max(Moved, Vector3.Distance(start, b.corePosition));
            if (b.hasCloakBuff) Cloak = true;
            var cm = b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (cm && cm.invisibilityCount > 0) Hidden = true;
            if (b.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) Invulnerable = true;
            if (b.healthComponent) Barrier = Mathf.Max(Barrier, b.healthComponent.barrier);
            if (b.characterDirection != null)
            {
                // DeltaAngle wraps around, so a yaw going from 350 to 10 adds 20 degrees, not 340.
                if (!float.IsNaN(lastYaw)) Spun += Mathf.Abs(Mathf.DeltaAngle(lastYaw, b.characterDirection.yaw));
                lastYaw = b.characterDirection.yaw;
            }
            foreach (var kv in Buffs.Defs) if (b.HasBuff(kv.Value)) SelfBuffs.Add(kv.Key);
            foreach (var t in targets)
            {
                // Dead or destroyed targets are skipped, so nothing is recorded from them after
                // death.
                if (!t || !t.healthComponent || !t.healthComponent.alive) continue;
                foreach (var kv in Buffs.Defs) if (t.HasBuff(kv.Value)) EnemyBuffs.Add(kv.Key);
                // A stun counts only while the target's "Body" state machine is in StunState when
                // Poll runs.
                var sm = EntityStateMachine.FindByCustomName(t.gameObject, "Body");
                if (sm && sm.state is EntityStates.StunState) Stun = true;
                var dot = DotController.FindDotController(t.gameObject);
                if (dot && dot.HasDotActive(DotController.DotIndex.Burn)) Burn = true;
                if (DLC2Content.Buffs.DisableAllSkills && t.HasBuff(DLC2Content.Buffs.DisableAllSkills)) Disarm = true;
                // Height is dropped so that only horizontal closing counts as a pull.
                var d = t.corePosition - b.corePosition; d.y = 0;
                if (!startGap.ContainsKey(t)) startGap[t] = d.magnitude;
                // Positive when the target is closer than at first sighting; 8 m at the start and
                // 5 m now gives 3. Pushing it away gives a negative value, which never lowers the
                // maximum.
                Pulled = Mathf.Max(Pulled, startGap[t] - d.magnitude);
                if (!startY.ContainsKey(t)) startY[t] = t.footPosition.y;
                Lifted = Mathf.Max(Lifted, t.footPosition.y - startY[t]);
            }
        }

        /// <summary>A hit of this fighter's on one of its targets.</summary>
        public void OnDamage(DamageReport r) => Damage += r.damageDealt;

        /// <summary>A heal on this fighter; only positive amounts count.</summary>
        public void OnHeal(float amount) { if (amount > 0f) Healed += amount; }

        /// <summary>Which of the row's expected effects this fighter's live behavior did not produce.</summary>
        public List<string> Missing(SkillRow row)
        {
            var missing = new List<string>();
            foreach (var e in row.Expect)
            {
                // Entries are "name" or "name:arg"; arg is everything after the first colon, such
                // as a buff key from Buffs.Defs.
                var name = e.Split(':')[0];
                var arg = e.Contains(":") ? e.Substring(e.IndexOf(':') + 1) : "";
                // Moved needs more than 3 m, and Pulled and Lifted more than 1 m; an unknown name
                // always counts as missing.
                bool ok = name switch
                {
                    "enemy_damage" => Damage > 0f,
                    "enemy_stun" => Stun,
                    "enemy_burn" => Burn,
                    "enemy_debuff" => EnemyBuffs.Contains(arg),
                    "self_buff" => SelfBuffs.Contains(arg),
                    "self_heal" => Healed > 0f,
                    "self_move" => Moved > 3f,
                    "self_cloak" => Cloak,
                    "enemy_disarm" => Disarm,
                    "enemy_pulled" => Pulled > 1f,
                    "self_hidden" => Hidden,
                    "self_invulnerable" => Invulnerable,
                    "self_barrier" => Barrier > 0f,
                    "enemy_knockup" => Lifted > 1f,
                    _ => false,
                };
                // The whole entry, arg included, is reported.
                if (!ok) missing.Add(e);
            }
            return missing;
        }

        public override string ToString() =>
            $"damage {Damage:F0}, stun {Stun}, burn {Burn}, enemy buffs [{string.Join(",", EnemyBuffs)}], " +
            $"self buffs [{string.Join(",", SelfBuffs)}], healed {Healed:F0}, moved {Moved:F1} m, cloak {Cloak}, " +
            $"disarm {Disarm}, pulled {Pulled:F1} m, hidden {Hidden}, spun {Spun:F0} deg, lifted {Lifted:F1} m, " +
            $"invulnerable {Invulnerable}, barrier {Barrier:F0}";
    }

    private static readonly List<Note> notes = new List<Note>();

    static readonly string[] Slugs = { "risk-of-deadlock-2", "deadlock-of-rain" };
    static readonly HashSet<string> seen = new HashSet<string>();
    static readonly HashSet<string> written = new HashSet<string>();
    static readonly List<string> Broken = new List<string>();
    static readonly List<CharacterBody> targets = new List<CharacterBody>();
    static Vector3 arenaForward = Vector3.forward;

    /// <summary>
    /// Sets the test flag, then holds the caller for two frames; nothing here clears the flag.
    /// </summary>
    internal static IEnumerator PressReload() { ReloadInput.TestPress = true; yield return null; yield return null; }

    private IEnumerator Punches(CharacterBody body, Effects fx)
    {
        if (!body) yield break;
        // Snapshot of the targets at the start, so bodies added to targets later are not credited
        // with hits.
        var victims = new HashSet<CharacterBody>(targets);
        Action<DamageReport> onDamage = rep =>
        {
            // Only hits dealt by this body to a snapshot victim add to Damage.
            if (rep != null && rep.attackerBody == body && rep.victimBody && victims.Contains(rep.victimBody))
                fx.Damage += rep.damageDealt;
        };
        GlobalEventManager.onServerDamageDealt += onDamage;
        try
        {
        var aimAt = targets.FirstOrDefault(x => x && x.healthComponent && x.healthComponent.alive);
        // Restores the target to full health so the punch lands on a live target.
        if (aimAt) aimAt.healthComponent.HealFraction(1, default);

        var c = Sheet.Stats(Survivors.HeroOf(body));
        // Speed is the current move speed over the sheet's base; 8.4 over 7 gives 1.2. The 0.1
        // floor prevents division by zero.
        if (c != null) fx.Speed = body.moveSpeed / Mathf.Max(0.1f, c.BaseMoveSpeed);

        // Step into reach first; hitting from 10 m away looks nothing like a real swing.
        if (aimAt) TeleportHelper.TeleportBody(body, aimAt.footPosition - (aimAt.footPosition - body.footPosition).normalized * (body.radius + aimAt.radius + 1f), false);
        // Gives the teleport time to settle before the swing.
        yield return new WaitForSeconds(0.2f);

        // Starting point for Knocked; the largest distance the target moves from here is kept.
        var aimFrom = aimAt ? aimAt.footPosition : Vector3.zero;

        // Shared static state for the 1.5 s firing window; the finally block clears fireBody.
        fireBody = body; fireUntil = Time.time + 1.5f;
        body.skillLocator.primary.ExecuteIfReady();
        float t0 = Time.time;
        // Re-aims at the target every frame for 1.6 s, since the target may move when hit.
        while (Time.time - t0 < 1.6f)
        {
            if (aimAt && body) body.inputBank.aimDirection = (aimAt.corePosition - body.inputBank.aimOrigin).normalized;
            if (aimAt) fx.Knocked = Mathf.Max(fx.Knocked, Vector3.Distance(aimFrom, aimAt.footPosition));
            // A screenshot is taken in the 50 ms window starting 0.6 s after the skill fires.
            if (Time.time - t0 > 0.6f && Time.time - t0 < 0.65f) Shot(Survivors.HeroOf(body) + "_punch");
            yield return null;
        }
        }
        finally { GlobalEventManager.onServerDamageDealt -= onDamage; fireBody = null; }
    }

    /// <summary>
    /// Turns each camera that follows this body by calling SetPitchYawFromLookVector, through
    /// reflection, on every per-camera entry in the private camToRawInstanceData dictionary; rigs
    /// without that field or method are skipped without error.
    /// </summary>
    internal static void AimCamera(CharacterBody body, Vector3 look)
    {
        foreach (var cam in CameraRigController.readOnlyInstancesList)
        {
            if (cam.targetBody != body || cam.cameraMode == null) continue;
            if (!(AccessTools.Field(typeof(CameraModeBase), "camToRawInstanceData").GetValue(cam.cameraMode) is System.Collections.IDictionary cams)) continue;
            foreach (var raw in cams.Values)
            {
                var m = raw?.GetType().GetMethod("SetPitchYawFromLookVector");
                if (m != null) m.Invoke(raw, new object[] { look });
            }
        }
    }

    /// <summary>
    /// Only on the server: spawns a Lemurian on the player team with its AI disabled, so it stands
    /// still; returns null on any failure.
    /// </summary>
    private static CharacterBody Summon(CharacterBody owner, Vector3 at)
    {
        if (!NetworkServer.active) return null;
        var prefab = MasterCatalog.FindMasterPrefab("LemurianMaster");
        if (!prefab) return null;
        var result = new MasterSummon { masterPrefab = prefab, position = at, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Player, ignoreTeamMemberLimit = true }.Perform();
        if (!result) return null;
        var ai = result.GetComponent<BaseAI>();
        if (ai) ai.enabled = false;
        return result.GetBody();
    }

    static string coopDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain", "coop");
    static string StepFile => Path.Combine(coopDir, "step.txt");
    static string AckFile => Path.Combine(coopDir, "ack.txt");
    /// <summary>
    /// Writes to a temp file, then swaps it in, so a reader sees the old line, no file, or the full
    /// new line, never part of one.
    /// </summary>
    static void Put(string file, string line) { var t = file + ".tmp"; File.WriteAllText(t, line); if (File.Exists(file)) File.Delete(file); File.Move(t, file); }
    /// <summary>
    /// Null for a missing or unreadable file; otherwise the fields split on '|'.
    /// </summary>
    static string[] Get(string file) { try { return File.Exists(file) ? File.ReadAllText(file).Trim().Split('|') : null; } catch { return null; } }

    /// <summary>
    /// Polls every 0.1 s in real time, so time scale has no effect. On timeout it only logs a
    /// warning and returns, and the caller carries on.
    /// </summary>
    private static IEnumerator WaitAck(string what, int n, float timeout)
    {
        float t0 = Time.unscaledTime;
        while (Time.unscaledTime - t0 < timeout)
        {
            var a = Get(AckFile);
            if (a != null && a.Length >= 2 && a[0] == what && a[1] == n.ToString()) yield break;
            yield return new WaitForSecondsRealtime(0.1f);
        }
        Log.Warn($"co-op test: no '{what} {n}' from the joiner after {timeout} s");
    }
    /// <summary>
    /// Single non-waiting check for the same "what|n" acknowledgement that WaitAck waits for.
    /// </summary>
    static bool Acked(string what, int n)
    {
        var a = Get(AckFile);
        return a != null && a.Length >= 2 && a[0] == what && a[1] == n.ToString();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark, so commas can separate the parts: (1.5, 0,
    /// -2) becomes "1.5,0,-2".
    /// </summary>
    static string V(Vector3 v) => $"{v.x.ToString(CultureInfo.InvariantCulture)},{v.y.ToString(CultureInfo.InvariantCulture)},{v.z.ToString(CultureInfo.InvariantCulture)}";
    /// <summary>
    /// Inverse of the writer above; fewer than three parts or a malformed number throws.
    /// </summary>
    static Vector3 V(string s) { var p = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray(); return new Vector3(p[0], p[1], p[2]); }
}
