using System.Collections.Generic;
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    [Kind("burrow")]
    public sealed class Burrow : DlrState
    {
        public const float SinkDelay = 0.1f, SinkTime = 0.45f;
        private GameObject mound;
        private int loop;
        private bool hidden;
        private float lastHealth;
        private float airborne;
        // CharacterModel.invisibilityCount hides the MODEL; the mound is
        // spawned separately, not by the model, so it shows.
        private CharacterModel model;
        private Transform modelBase;
        private Vector3 baseLocal;

        /// <summary>Metres the model sinks underground — the capsule height
        /// plus a margin.</summary>
        public static float Depth(CharacterBody b)
        {
            var c = b ? b.GetComponent<CapsuleCollider>() : null;
            return (c ? c.height : 2.5f) + 0.5f;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius);
            if (anim) anim.Gesture("utility", 1f);
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration + 1f);
            model = characterBody.modelLocator && characterBody.modelLocator.modelTransform
                ? characterBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            // Sinking moves the model base by a LOCAL offset, so it rides
            // along with the body.
            modelBase = characterBody.modelLocator ? characterBody.modelLocator.modelBaseTransform : null;
            if (modelBase) baseLocal = modelBase.localPosition;
            lastHealth = healthComponent ? healthComponent.health : 0f;
        }

        public override void Update()
        {
            base.Update();
            if (hidden || !modelBase) return;
            // Ease-in sink starting just after the mound raises; well done
            // before the Hide() threshold below.
            float s = Mathf.Clamp01((age - SinkDelay) / SinkTime);
            modelBase.localPosition = baseLocal + Vector3.down * Depth(characterBody) * (s * s);
        }
        private List<float> hitsTaken = new List<float>();

        private void Hide()
        {
            if (hidden) return;
            hidden = true;
            if (model) model.invisibilityCount++;
            if (modelBase) modelBase.localPosition = baseLocal;
            Vfx.Play(row.Vfx, "under", characterBody.footPosition, row.Radius);
            loop = Fx.Loop(row.Id, transform.position);
            mound = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, row.Radius, transform);
        }

        private void Show()
        {
            // Back to the current base pose, whatever the sink did.
            if (modelBase) modelBase.localPosition = baseLocal;
            if (!hidden) return;
            hidden = false;
            if (model) model.invisibilityCount--;
            DeadlockAudio.Stop(loop);
            loop = 0;
            Vfx.Stop(mound, 0.8f);
            mound = null;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hidden && fixedAge >= 0.55f) Hide();
            if (!isAuthority || !characterMotor) return;

            // No sprinting while burrowed.
            bool lorviro = LorviroTest.Active || DpsBench.Active;
            characterBody.isSprinting = false;
            // Test benches walk straight along the aim.
            var input = inputBank ? inputBank.moveVector : Vector3.zero;
            if (lorviro)
            {
                input = GetAimRay().direction;
                input.y = 0f;
                input.Normalize();
            }
            // Each hit taken within the last 1.5s slows the creep by one
            // unit of move speed, stacking.
            if (healthComponent != null && healthComponent.health < lastHealth - 0.5f) hitsTaken.Add(fixedAge);
            lastHealth = healthComponent != null ? healthComponent.health : 0f;
            hitsTaken.RemoveAll(t => fixedAge - t > 1.5f);
            float speed = Mathf.Max(1f, moveSpeedStat);
            characterMotor.moveDirection = input * Mathf.Clamp01((speed - hitsTaken.Count) / speed);
            // characterDirection's forward is what the stock walk/idle
            // animation (ForwardSpeed) tracks — movement direction alone
            // leaves it playing walked backwards.
            if (characterDirection && input.sqrMagnitude > 0.01f) characterDirection.forward = input;
            // Leaving the ground for more than 0.15s pops the burrow.
            airborne = characterMotor.isGrounded ? 0f : airborne + Time.fixedDeltaTime;
            // Only the holder may end their own burrow early.
            bool eject = fixedAge >= row.MinDuration && inputBank
                && (inputBank.skill3.justPressed || inputBank.jump.justPressed);
            if (fixedAge >= row.Duration || eject
                || (airborne > 0.15f && fixedAge > 0.55f)
                || (lorviro && fixedAge >= 1.2f))
                outer.SetNextState(new BurrowPop { RowOverride = row });
        }

        public override void OnExit()
        {
            Show();
            if (Server) Buffs.Clear(characterBody, row.Buff);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => InterruptPriority.Death;
    }

    /// <summary>The eruption at the end of the burrow.</summary>
    public sealed class BurrowPop : DlrState
    {
        private const float RiseTime = 0.3f;
        private int hits;
        private float next = 0.15f;
        private Transform modelBase;
        private Vector3 baseLocal;

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("hit");

            Vfx.Play(row.Vfx, "hit", characterBody.footPosition, row.Radius);
            if (anim) anim.Override("special", 0.15f + row.Interval * row.Burst + 0.2f, false);
            modelBase = characterBody.modelLocator ? characterBody.modelLocator.modelBaseTransform : null;
            if (modelBase)
            {
                baseLocal = modelBase.localPosition;
                Rise();
            }
        }

        // Ease-out climb from a full depth down back to the base pose.
        private void Rise()
        {
            float t = Mathf.Clamp01(age / RiseTime);
            float eased = 1f - (1f - t) * (1f - t);
            modelBase.localPosition = baseLocal + Vector3.down * Burrow.Depth(characterBody) * (1f - eased);
        }

        public override void Update()
        {
            base.Update();
            if (modelBase) Rise();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (hits < row.Burst && fixedAge >= next)
            {
                hits++;
                next = fixedAge + row.Interval;
                if (Server) foreach (var h in Fx.Enemies(characterBody, characterBody.corePosition, row.Radius))
                {
                    var b = h.healthComponent.body;
                    if (!b) continue;
                    Fx.Hit(characterBody, h, Coef, row.ProcCoefficient, b.corePosition);
                    if (row.Debuff != "none") Buffs.Apply(characterBody, b, row.Debuff, 1f);
                    // Only the first hit launches, so targets are not
                    // launched once per hit.
                    if (hits == 1 && row.Knockback > 0f && (!b.isChampion || row.BossMult > 0f))
                        h.healthComponent.TakeDamageForce(new Vector3(0f, row.Knockback * (b.isChampion ? row.BossMult : 1f)
                            * (b.characterMotor ? b.characterMotor.mass : b.rigidbody ? b.rigidbody.mass : 100f), 0f), true, true);
                }
            }
            if (isAuthority && fixedAge >= 0.15f + row.Interval * row.Burst + 0.1f) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (modelBase) modelBase.localPosition = baseLocal;
            Sound("end");
            if (anim) anim.StopOverride();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
            => InterruptPriority.PrioritySkill;
    }
}
