using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States {
    /// <summary>
    /// Starts a pulsing aura around the hero that damages nearby enemies and
    /// stacks the row's buff on them.
    /// </summary>
    [Kind("aura_pulse")]
    public sealed class AuraPulse : DlrState {
        public override void OnEnter() {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Gesture("special");
            var aura = gameObject.GetComponent<PulseAura>() ?? gameObject.AddComponent<PulseAura>();
            aura.Begin(characterBody, row);
            TimedLoop.Run(gameObject, row, row.Duration,
                     Vfx.Play(row.Vfx, "loop", characterBody.footPosition, row.Radius, transform));
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // The aura lives on the body, which outlives this state; this side
            // only owns input, so handing the skill back is immediate.
            if (fixedAge >= 0.2f && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    /// <summary>
    /// Pulses a buff onto everything in a radius at a steady rate. On the body
    /// itself so the pulses outlive the state that started them.
    /// </summary>
    public sealed class PulseAura : MonoBehaviour {
        CharacterBody owner;
        Sheets.SkillRow row;
        float until, next;
        string hitVfx;

        public void Begin(CharacterBody body, Sheets.SkillRow r) {
            owner = body; row = r;
            until = Time.fixedTime + r.Duration;
            next = Time.fixedTime;
            // The pulse borrows the primary skill's hit effect when both
            // apply the same buff.
            var mode = Survivors.HeroOf(body);
            var primary = mode != null ? Sheet.SkillOf(mode, "primary") : null;
            hitVfx = primary != null && primary.Buff == r.Buff ? primary.Vfx : "none";
            enabled = true;
        }

        void FixedUpdate() {
            if (!owner || row == null || Time.fixedTime >= until ||
                !owner.healthComponent || !owner.healthComponent.alive) { enabled = false; return; }
            if (Time.fixedTime < next) return;
            next = Time.fixedTime + row.Interval;

            var at = owner.footPosition;
            Vfx.Play(row.Vfx, "hit", at, row.Radius);
            Fx.Sound(row.Id, "hit", at);
            if (!NetworkServer.active) return;
            foreach (var hb in Fx.Enemies(owner, owner.corePosition, row.Radius)) {
                var b = hb.healthComponent.body;
                if (!b) continue;
                Fx.Hit(owner, hb, row.DamagePct / 100f, row.ProcCoefficient, b.corePosition);
                bool isNew = false;
                for (int i = 0; i < Mathf.Max(1, (int)row.BuffStacks); i++) isNew |= Buffs.Stack(owner, b, row.Buff);
                Relay.Vfx(hitVfx, isNew ? "trigger" : "hit", b.corePosition, 1f, b.gameObject);
            }
        }
    }

    /// <summary>
    /// Keeps a skill's loop sound and effect running on an object for a set
    /// time, then ends them. A new run of the same skill ends the old one.
    /// </summary>
    public sealed class TimedLoop : MonoBehaviour {
        GameObject vfx;
        int sound;
        string skill;
        float until;

        public static void Run(GameObject on, Sheets.SkillRow row, float duration, GameObject vfx) {
            foreach (var old in on.GetComponents<TimedLoop>())
                if (old.skill == row.Id) old.Finish();
            var t = on.AddComponent<TimedLoop>();
            t.vfx = vfx;
            t.skill = row.Id;
            t.until = Time.time + duration;
            t.sound = Fx.Loop(row.Id, on.transform.position);
        }

        void Update() { if (Time.time >= until) Finish(); }

        void Finish() {
            if (!this) return;
            DeadlockAudio.Stop(sound);
            sound = 0;
            Vfx.Stop(vfx, 1f);
            vfx = null;
            Fx.Sound(skill, "end", transform.position);
            Destroy(this);
        }

        void OnDestroy() {
            DeadlockAudio.Stop(sound);
            Vfx.Stop(vfx, 1f);
        }
    }
}
