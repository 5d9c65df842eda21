using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// <summary>
    /// Ultimate, the Goo Cube: the caster is held in place and invulnerable while enemies in reach
    /// are tethered, drained and debuffed.
    ///
    /// <para>The cube the player sees is only an effect; a <c>SiphonNearbyController</c> attached to
    /// the caster does the draining on the server.</para>
    ///
    /// <para>When the hold ends, a blast hits everything around him, a puddle is left at his feet,
    /// and enemies in the blast are debuffed and knocked back.</para>
    /// </summary>
    [Kind("goo_cube")]
    public sealed class GooCube : DlrState
    {
        private float nextGoo = 1f;
        // Horizontal velocity carried into the hold, then bled off.
        private Vector3 slide, lastPos;
        private readonly List<Vector3> tetherTo = new List<Vector3>();
        private GameObject cube, tethers, urn;
        private int loop;
        private bool burst, locked;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);

            // Freeze the model for the hold.
            Freeze(true);

            // The cube around him and the tether lines.
            float cubeSize = CubeSize(characterBody);
            cube   = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, cubeSize, transform);
            tethers = Vfx.Play(row.Vfx, "tether", characterBody.corePosition, 1f);

            // Park the retained horizontal velocity; FixedUpdate drives it to zero below.
            if (characterMotor) { var v = characterMotor.velocity; slide = new Vector3(v.x, 0f, v.z); }
            lastPos = transform.position;

            // No other skills while holding.
            if (isAuthority) { LockSkills(true); locked = true; }

            if (!Server) return;
            // Invulnerable for the hold.
            characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, row.Duration + 0.2f);

            // Server side: a siphon field that drains enemies in range, attached to the caster so it
            // follows him.
            var prefab = Fx.Prefab(row.Effect);
            if (!prefab) return;
            urn = Object.Instantiate(prefab, transform.position, Quaternion.identity);
            var field = urn.GetComponent<SiphonNearbyController>();
            if (field)
            {
                field.Networkradius        = row.Range;
                field.NetworkmaxTargets    = (int)row.ChainCount;
                field.damagePerSecondCoefficient = Coef;
                field.tickRate             = 1f / Mathf.Max(0.05f, row.Interval);
                field.allowSiphonOutOfCombat = true;
                field.ignoreTeamMasks      = false;
            }
            urn.GetComponent<NetworkedBodyAttachment>()
                .AttachToGameObjectAndSpawn(gameObject);
            Object.Destroy(urn, row.Duration);
        }

        /// <summary>
        /// Box edge for the held cube: a quarter taller than the body's capsule, never under 2.2.
        /// </summary>
        public static float CubeSize(RoR2.CharacterBody b)
        {
            var cap = b ? b.GetComponent<CapsuleCollider>() : null;
            float h = cap ? cap.height : 2f;
            return Mathf.Max(2.2f, h * 1.25f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Hold him in place, no sprinting.
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterBody.isSprinting = false;

                // Bleed off the retained horizontal velocity, and drop it entirely once he has
                // stopped moving.
                Vector3 step = transform.position - lastPos; step.y = 0f;
                if (fixedAge > 0.1f && slide.sqrMagnitude > 1f &&
                    step.magnitude < slide.magnitude * Time.fixedDeltaTime * 0.2f)
                    slide = Vector3.zero;
                slide *= Mathf.Exp(-0.25f * Time.fixedDeltaTime);
                var v = characterMotor.velocity;
                characterMotor.velocity = new Vector3(slide.x, v.y, slide.z);
            }
            lastPos = transform.position;

            // Tether lines to up to ChainCount enemies in reach.
            tetherTo.Clear();
            foreach (var hb in Fx.Enemies(characterBody, characterBody.corePosition, row.Range, (int)row.ChainCount))
                tetherTo.Add(hb.healthComponent.body ? hb.healthComponent.body.corePosition
                                                     : hb.transform.position);
            Vfx.SetTethers(tethers, characterBody.corePosition, tetherTo);

            // Once a second the server adds a debuff stack to each enemy in reach.
            if (Server && fixedAge >= nextGoo)
            {
                nextGoo += 1f;
                foreach (var hb in Fx.Enemies(characterBody, characterBody.corePosition, row.Range, (int)row.ChainCount))
                    if (hb.healthComponent.body && row.Debuff != "none")
                        Buffs.AddStacks(characterBody, hb.healthComponent.body, row.Debuff, 1);
            }

            if (isAuthority && fixedAge >= row.Duration)
                outer.SetNextStateToMain();
        }

        private void Burst()
        {
            burst = true;
            Vector3 at = characterBody.corePosition;
            Vfx.Stop(cube, 0.1f); cube = null;
            Vfx.Stop(tethers, 0.1f); tethers = null;
            Vfx.Play(row.Vfx, "hit", characterBody.footPosition, row.Radius);
            Sound("hit");
            Sound("end");
            // The puddle left at his feet.
            var puddle = row.Extra != "none" ? Sheet.Skill(row.Extra) : null;
            if (puddle != null && row.Reach > 0f)
                DlrPuddle.Plant(characterBody, puddle, characterBody.footPosition, row.Reach, Server);

            if (Server)
            {
                characterBody.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
                if (urn) Object.Destroy(urn);
                // SplashPct is percentage points of the cast damage, as everywhere else in the kit,
                // hence the /100.
                Fx.Blast(characterBody, at, row.Radius, row.SplashPct / 100f, row.ProcCoefficient);
                foreach (var hb in Fx.Enemies(characterBody, at, row.Radius, 64))
                {
                    var ch = hb.healthComponent.body;
                    if (!ch) continue;
                    if (row.Debuff != "none")
                        Buffs.AddStacks(characterBody, ch, row.Debuff, Mathf.Max(1, (int)row.BuffStacks));
                    if (row.Knockback > 0f && !ch.isChampion)
                        Fx.KnockBack(characterBody, hb.healthComponent, ch.corePosition - at, row.Knockback);
                }

                // Refresh the caster's own buff for its full duration.
                var wand = Sheet.Buff(row.Buff);
                if (wand != null) { Buffs.Clear(characterBody, row.Buff); Buffs.AddTimed(characterBody, row.Buff, wand.Duration); }
            }
        }

        private void Freeze(bool on)
        {
            if (anim) anim.Freeze(on); else { var a = GetModelAnimator(); if (a) a.speed = on ? 0f : 1f; }
        }

        public override void OnExit()
        {
            // Killed or interrupted mid-hold: the burst still happens.
            if (row != null && !burst) Burst();
            Freeze(false);
            DeadlockAudio.Stop(loop);
            if (locked) LockSkills(false);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
