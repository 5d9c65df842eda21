using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain {
    /// <summary>
    /// Pocket's shared pieces: the briefcase on his model and as a thrown prop (with its lid and
    /// its pop), the flying coat, Frog Form's frogs, the satchel's tethers, and the ground and
    /// enemy checks his states and the server's landing watch use.
    /// </summary>
    public static class PocketParts {
        /// <summary>The frog prop's width in the model file (3 m wide, 1 m tall).</summary>
        const float FrogWidth = 3f;

        /// <summary>The briefcase on the hero's model: the first of the hero's rest bones
        /// (the case bones, "suitcase1", "suitcase2") found on it, or null.</summary>
        public static Transform Case(CharacterBody owner) {
            if (!owner || !owner.modelLocator || !owner.modelLocator.modelTransform) return null;
            string hero = Survivors.HeroOf(owner);
            var rows = hero != null ? System.Array.Find(Sheets.AnimRow.All, a => a.Hero == hero) : null;
            if (rows == null || rows.RestBones == null) return null;
            var all = owner.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true);
            foreach (var n in rows.RestBones) {
                if (n == "none") continue;
                foreach (var t in all) if (t.name == n) return t;
            }
            return null;
        }

        /// <summary>Where things leave the case: the case bone, or the body's centre without one.</summary>
        public static Vector3 CaseMouth(CharacterBody owner) {
            var c = Case(owner);
            return c ? c.position : owner ? owner.corePosition : Vector3.zero;
        }

        /// <summary>The briefcase prop, placed, facing along the flat facing and scaled; it
        /// never sinks into the floor (CaseFloorGuard) and its lid starts shut. Null when the
        /// prop isn't in the cache.</summary>
        public static GameObject CaseProp(string propId, Vector3 at, Vector3 facing, float scale) {
            if (propId == null || propId == "none") return null;
            var built = PropModels.Build(propId);
            if (built == null) return null;
            var go = built.Root;
            facing.y = 0f;
            go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward));
            go.transform.localScale = Vector3.one * scale * ModelBuilder.GlobalScale;
            go.AddComponent<CaseFloorGuard>();
            var clips = Sheet.Effect(propId)?.Clips;
            var lid = go.AddComponent<CaseLid>();
            lid.Init(built.Anim, clips != null && clips.Length > 0 && clips[0] != "none" ? clips[0] : null);
            return go;
        }

        /// <summary>The case pops away: it shrinks to nothing over the given time and is gone.</summary>
        public static void Pop(GameObject caseRoot, float time = 0.25f) {
            if (!caseRoot) return;
            var p = caseRoot.GetComponent<CasePop>();
            if (!p) p = caseRoot.AddComponent<CasePop>();
            p.Begin(time);
        }

        /// <summary>Flying Cloak's coat: the prop (his coat alone) looping its first clip, or null.</summary>
        public static GameObject CloakModel(string propId) {
            if (propId == null || propId == "none") return null;
            var built = PropModels.Build(propId);
            if (built == null) return null;
            built.Root.transform.localScale = Vector3.one * ModelBuilder.GlobalScale;
            var clips = Sheet.Effect(propId)?.Clips;
            string clip = clips != null && clips.Length > 0 && clips[0] != "none" ? clips[0] : null;
            if (built.Anim && clip != null && built.Anim[clip] != null) {
                built.Anim[clip].wrapMode = WrapMode.Loop;
                built.Anim.Play(clip);
            }
            return built.Root;
        }

        /// <summary>A plain green frog shape for when the frog prop isn't in the cache, as wide as
        /// the prop so FrogScale fits it too.</summary>
        public static GameObject FrogStandIn() {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "PocketFrogStandIn";
            var col = go.GetComponent<Collider>();
            if (col) Object.Destroy(col);
            var rend = go.GetComponent<Renderer>();
            if (rend) rend.material.color = new Color(0.35f, 0.62f, 0.25f);
            var root = new GameObject("PocketFrog");
            go.transform.SetParent(root.transform, false);
            go.transform.localScale = new Vector3(FrogWidth, FrogWidth / 3f, FrogWidth);
            go.transform.localPosition = Vector3.up * FrogWidth / 6f;
            return root;
        }

        /// <summary>The frog prop's scale for a frog the given size across.</summary>
        public static float FrogScale(float size) => size / FrogWidth;

        /// <summary>The ground below a point (DlrLob's floor ray).</summary>
        public static Vector3 Floor(Vector3 at) => DlrLob.Floor(at);

        /// <summary>A short ray under the feet: true on the world's ground. Works on the server
        /// for a joined player's body too, where the motor's own flag isn't kept.</summary>
        public static bool Grounded(CharacterBody body) {
            if (!body) return false;
            return Physics.Raycast(body.footPosition + Vector3.up * 0.2f, Vector3.down, 0.45f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Standing on an enemy: a short ray under the feet meets another team's hurtbox.</summary>
        public static bool OnEnemy(CharacterBody body) {
            if (!body) return false;
            var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            foreach (var hit in Physics.RaycastAll(body.footPosition + Vector3.up * 0.2f, Vector3.down, 0.6f,
                         LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                var hb = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                var hc = hb ? hb.healthComponent : null;
                if (!hc || hc == body.healthComponent || !hc.alive || !hc.body) continue;
                if (hc.body.teamComponent && hc.body.teamComponent.teamIndex != team) return true;
            }
            return false;
        }

        /// <summary>Walking keeps working during a throw: the authority's move input goes to the
        /// motor, and the body turns with its aim.</summary>
        public static void KeepWalking(CharacterBody body, CharacterMotor motor, CharacterDirection direction, InputBankTest input) {
            if (!body || !input || !body.hasEffectiveAuthority) return;
            if (motor) motor.moveDirection = input.moveVector;
            if (direction) {
                var aim = input.aimDirection;
                aim.y = 0f;
                direction.moveVector = aim.sqrMagnitude > 0.001f ? aim.normalized : input.moveVector;
            }
        }

        /// <summary>The satchel's tethers: one line from the case to each drained enemy, the
        /// effect's first line copied as needed, spare lines hidden.</summary>
        public static void SetTethers(GameObject tethers, Vector3 from, List<Vector3> to) {
            if (!tethers) return;
            var lines = new List<LineRenderer>(tethers.GetComponentsInChildren<LineRenderer>(true));
            if (lines.Count == 0) return;
            while (lines.Count < to.Count) {
                var copy = Object.Instantiate(lines[0].gameObject, lines[0].transform.parent);
                lines.Add(copy.GetComponent<LineRenderer>());
            }
            for (int i = 0; i < lines.Count; i++) {
                bool on = i < to.Count;
                lines[i].enabled = on;
                if (!on) continue;
                lines[i].positionCount = 2;
                lines[i].SetPosition(0, from);
                lines[i].SetPosition(1, to[i]);
            }
        }
    }

    /// <summary>The case shrinking away after Pop, then destroyed.</summary>
    public sealed class CasePop : MonoBehaviour {
        float time, age;
        Vector3 from;
        public void Begin(float t) { time = Mathf.Max(0.01f, t); age = 0f; from = transform.localScale; }
        void Update() {
            age += Time.deltaTime;
            float k = Mathf.Clamp01(age / time);
            // a small swell before it shrinks: a pop, not a fade
            transform.localScale = from * (k < 0.3f ? Mathf.Lerp(1f, 1.15f, k / 0.3f) : Mathf.Lerp(1.15f, 0f, (k - 0.3f) / 0.7f));
            if (k >= 1f) Destroy(gameObject);
        }
    }
}
