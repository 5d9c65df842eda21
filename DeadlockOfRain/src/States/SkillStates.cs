/*
 * Entity states for three more skills. Barrage locks onto a target with row.LockRange. It refunds
 * the stock and exits if none is found; otherwise it starts a BarrageVolley with a seed the
 * authority picked and sent to other peers. FlyingCloak throws a cloak partway through its cast
 * and lets the body keep walking meanwhile. On the authority it also gets or adds a
 * PocketCloakRecast and calls Begin on it. CloakPort moves the body to the owner's cloak, ends the
 * cloak, and returns to the main state after 0.05 s.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    [Kind("barrage")]
    public sealed class Barrage : DlrState
    {
        private int seed;
        private bool started;

        public override void OnEnter()
        {
            base.OnEnter();
            // The seed is drawn only on the authority and sent through OnSerialize, so every peer
            // passes the same seed to BarrageVolley.
            if (isAuthority) seed = Random.Range(1, int.MaxValue);

            HurtBox target = LockOn(row.LockRange);
            if (!target)
            {
                if (isAuthority)
                {
                    // Only the authority refunds and exits; other peers just skip the volley.
                    RefundStock();
                    outer.SetNextStateToMain();
                }
                return;
            }

            started = true;
            Sound("cast");
            if (anim) anim.Gesture("secondary", 1f);
            characterBody.SetAimTimer(1f);
            if (Server) Buffs.Clear(characterBody, row.Buff);
            BarrageVolley.Begin(characterBody, row, target, seed, Server);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // With no target the state exits on its first tick; otherwise it exits after
            // MinDuration.
            if (isAuthority && (!started || fixedAge >= row.MinDuration)) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(seed); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); seed = reader.ReadInt32(); }
    }

    [Kind("flying_cloak")]
    public sealed class FlyingCloak : DlrState
    {
        private bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) OwnerAim = HandAim(HandStart(false));
            Sound("cast");
            if (anim) anim.Gesture("utility", 1f);
            characterBody.SetAimTimer(1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            PocketParts.KeepWalking(characterBody, characterMotor, characterDirection, inputBank);
            // The cloak is thrown at 60 % of MinDuration, so with MinDuration 0.5 it leaves the
            // hand at 0.3 s.
            if (!thrown && fixedAge >= row.MinDuration * 0.6f) Throw();
            if (isAuthority && fixedAge >= row.MinDuration) outer.SetNextStateToMain();
        }

        private void Throw()
        {
            thrown = true;
            Vector3 start = HandStart(false);
            Vector3 dir = HandAim(start).normalized;
            DlrCloak.Launch(characterBody, row, start, dir, Server);
            // Reuses the body's existing PocketCloakRecast when there is one, so repeat casts
            // don't stack components.
            if (isAuthority)
                (characterBody.GetComponent<PocketCloakRecast>() ?? characterBody.gameObject.AddComponent<PocketCloakRecast>()).Begin(row);
        }

        public override void OnExit()
        {
            // Leaving early still throws the cloak, as long as the row exists.
            if (!thrown && row != null) Throw();
            base.OnExit();
        }
    }

    public sealed class CloakPort : DlrState
    {
        private Vector3 from, to;

        public override void OnEnter()
        {
            base.OnEnter();
            from = characterBody.corePosition;
            DlrCloak cloak = DlrCloak.Of(characterBody);
            // The target is set only on the authority and reaches other peers by OnDeserialize;
            // with no cloak it is the body's own core.
            if (isAuthority) to = cloak ? cloak.transform.position : from;
            if (cloak) cloak.End(false);

            Vfx.Play(row.Vfx, "port", from, 1f);
            Vfx.Play(row.Vfx, "port", to, 1f);
            Fx.Sound(row.Id, "reload", to);

            if (isAuthority)
            {
                // The core-to-foot offset is subtracted so that the body's core, not its feet,
                // ends up on the cloak's position.
                Vector3 foot = to - (characterBody.corePosition - characterBody.footPosition);
                TeleportHelper.TeleportBody(characterBody, foot, false);
                if (characterMotor)
                {
                    characterMotor.velocity = Vector3.zero;
                    characterMotor.Motor.ForceUnground(0.1f);
                }
            }
            LorviroTest.Report("cloak-teleport", true, characterBody.baseNameToken);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge > 0.05f) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(to); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); to = reader.ReadVector3(); }

        /// <summary>
        /// Only Death-priority states can interrupt this one.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
