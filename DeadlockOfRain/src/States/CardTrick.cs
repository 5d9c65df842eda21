using RoR2;
using UnityEngine; using UnityEngine.Networking;
using DeadlockOfRain.Sheets;
using DeadlockOfRain;

namespace DeadlockOfRain.States {
    [Kind("card_trick")]
    public sealed class CardTrick : DlrState {
        /// <summary>
        /// A value of 0 or more forces the suit (taken modulo 4); -1 rolls one of the four at
        /// random.
        /// </summary>
        public static int TestSuit = -1;
        CardSuit suit;
        Vector3 fromOffset;
        const float CoatFlare = 9f;
        bool thrown;

        public override void OnEnter() {
            base.OnEnter();
            if (isAuthority) {
                LockOn(row.LockRange);
                suit = (CardSuit)(TestSuit >= 0 ? TestSuit % 4 : UnityEngine.Random.Range(0, 4));
                // Stored relative to the core so the throw origin follows the body. Only the
                // authority computes it; other peers receive it.
                fromOffset = HandPos() - characterBody.corePosition;
            }
            Sound("cast");
            if (anim) {
                bool up = characterMotor && !characterMotor.isGrounded && anim.HasClip("secondary_air");
                anim.Gesture(up ? "secondary_air" : "secondary", 1.4f);
                // The follow-through's lean away from the aim, as a spring kick.
                if (anim.Springs) {
                    var dir = GetAimRay().direction; dir.y = 0;
                    var side = Vector3.Cross(Vector3.up, dir).normalized;
                    // CoatFlare scales the whole kick.
                    anim.Springs.Kick((side * 0.6f - dir.normalized * 0.5f + Vector3.up * 0.4f) * CoatFlare);
                }
            }
            Vfx.Play(row.Vfx, "cast", From(), row.Radius, index: (int)suit);
            characterBody.SetAimTimer(1);
        }

        // The hand muzzle if the body has one apart from its aim origin, else a point just off the aim ray.
        Vector3 HandPos() {
            var hand = Fx.Muzzle(characterBody, false);
            if (hand && hand != characterBody.aimOriginTransform) return hand.position;
            var ray = GetAimRay();
            var flat = Vector3.Cross(Vector3.up, ray.direction).normalized;
            return ray.origin + ray.direction * 0.8f - flat * 0.35f;
        }
        /// <summary>
        /// A zero offset, meaning none was computed or received, falls back to the hand position
        /// now.
        /// </summary>
        Vector3 From() => fromOffset != Vector3.zero ? characterBody.corePosition + fromOffset : HandPos();

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            // The card leaves at 40% of the duration.
            if (!thrown && fixedAge >= row.Duration * 0.4f) Throw();
            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        void Throw() {
            thrown = true;
            DlrCard.Launch(characterBody, row, From(), ThrowDir,
                LockTarget && LockTarget.healthComponent && LockTarget.healthComponent.alive ? LockTarget : null, suit, Server);
        }

        // If the state ends another way first (stunned, moved), it is still cast rather than dropped.
        public override void OnExit() { if (row != null && !thrown) Throw(); base.OnExit(); }

        // Sent, rather than left to each client: the suit is a roll.
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write((byte)suit); writer.Write(fromOffset); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); suit = (CardSuit)reader.ReadByte(); fromOffset = reader.ReadVector3(); }
    }
}
