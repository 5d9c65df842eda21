// Stand-in for the host game's character states: GenericCharacterMain (moves and jumps the body from its input
// bank and uses the skill of each held button), StunState and HurtState (hold the body for their duration, then go
// back to the main state) and GenericCharacterDeath (lets the model's ragdoll go limp, plays the death sound and
// animation, and removes the body a moment later).
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            var bank = inputBank;
            if (!bank) return;
            var motor = characterMotor;
            var direction = characterDirection;
            if (direction) direction.moveVector = bank.moveVector;
            if (!motor) return;
            motor.moveDirection = bank.moveVector;
            var body = characterBody;
            if (bank.jump.justPressed && body && motor.jumpCount < body.maxJumpCount)
            {
                ApplyJumpVelocity(motor, body, 1f, 1f, false);
                motor.jumpCount++;
            }
            // Each held skill button uses its slot's skill when it is ready; a skill that wants a key press takes one
            // press at most once.
            var skills = skillLocator;
            if (!skills) return;
            HandleSkill(skills.primary, ref bank.skill1);
            HandleSkill(skills.secondary, ref bank.skill2);
            HandleSkill(skills.utility, ref bank.skill3);
            HandleSkill(skills.special, ref bank.skill4);
        }

        static void HandleSkill(GenericSkill slot, ref InputBankTest.ButtonState button)
        {
            if (!button.down || !slot || slot.skillDef && slot.skillDef.mustKeyPress && button.pressUsed) return;
            if (slot.ExecuteIfReady()) button.pressUsed = true;
        }

        // Up at the body's jump power (times the vertical bonus); along the wished move direction at its move speed
        // (times the horizontal bonus). A vault keeps the current horizontal speed instead.
        public static void ApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody,
                                             float horizontalBonus, float verticalBonus, bool vault = false)
        {
            var velocity = characterMotor.velocity;
            if (!vault)
            {
                var move = characterMotor.moveDirection;
                move.y = 0f;
                float speed = characterBody.moveSpeed * horizontalBonus;
                velocity.x = move.x * speed;
                velocity.z = move.z * speed;
            }
            velocity.y = characterBody.jumpPower * verticalBonus;
            characterMotor.velocity = velocity;
            characterMotor.ForceUnground();
        }
    }

    // Held in place until the duration has passed.
    public class StunState : BaseState
    {
        public float duration = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            var motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    // A flinch: the body stops wishing to move until the duration has passed.
    public class HurtState : BaseState
    {
        public float duration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            var motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }

    public class GenericCharacterDeath : BaseState
    {
        protected Transform cachedModelTransform { get; private set; }

        public override void OnEnter()
        {
            base.OnEnter();
            cachedModelTransform = GetModelTransform();
            var motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
            // A model with a ragdoll goes limp, carried on at the body's speed.
            var ragdoll = cachedModelTransform ? cachedModelTransform.GetComponent<RagdollController>() : null;
            if (ragdoll) ragdoll.BeginRagdoll(motor ? motor.velocity : Vector3.zero);
            PlayDeathSound();
            PlayDeathAnimation();
        }

        // The body itself goes a moment after the death; a model the death state took off it stays.
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 2f && gameObject) Destroy(gameObject);
        }

        protected virtual void PlayDeathSound() { }
        protected virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
