using DeadlockOfRain.Sheets;
using DeadlockOfRain.States;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    // Throws one of four suited cards (random), aimed at the locked target while it lives.
    [Kind("card_trick")]
    public sealed class CardTrick : DlrState
    {
        CardSuit suit;
        bool thrown;
        Vector3 fromOffset; // hand offset from the body core, fixed per cast

        // Test harness only: force a suit by index.
        public static int TestSuit = -1;

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                LockOn(row.LockRange);
                var pick = TestSuit >= 0 ? TestSuit % 4 : UnityEngine.Random.Range(0, 4);
                suit = (CardSuit)pick;
                fromOffset = HandPos() - characterBody.corePosition; // pre-throw hand pose, in body space, constant per cast
            }
            Sound("cast");
            if (anim) anim.Gesture("secondary", 1.4f);
            Vfx.Play(row.Vfx, "cast", cardFrom(), row.Radius, null, null, (int)suit);
            characterBody.SetAimTimer(1f);
        }

        // A little ahead of the aim origin and off to the left of the ray.
        Vector3 HandPos()
        {
            var aim = GetAimRay();
            var right = Vector3.Cross(Vector3.up, aim.direction).normalized;
            return aim.origin + aim.direction * 0.8f - right * 0.35f;
        }

        // The hand pose to replay: core + the stored offset, else the live hand position.
        Vector3 cardFrom() => fromOffset == Vector3.zero
            ? HandPos()
            : (Vector3)(characterBody.corePosition + fromOffset);

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            if (!thrown && fixedAge >= row.Duration * 0.4f) Throw();
            if (fixedAge >= row.Duration && isAuthority) outer.SetNextStateToMain();
        }

        void Throw()
        {
            thrown = true;
            DlrCard.Launch(characterBody, row, cardFrom(), ThrowDir,
                LockTarget && LockTarget.healthComponent && LockTarget.healthComponent.alive ? LockTarget : null, suit, Server);
        }

        public override void OnExit()
        {
            if (row != null && !thrown) Throw(); // interrupted -> still fired (the card is the skill)
            base.OnExit();
        }
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write((byte)suit); writer.Write(fromOffset); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); suit = (CardSuit)reader.ReadByte(); fromOffset = reader.ReadVector3(); }
    }
}
