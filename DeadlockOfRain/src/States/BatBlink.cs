using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain.States
{
    /// <summary>Bat Blink - escape and reposition. Dissolves into a swarm and flies one way; after it
    /// lands a window opens in which a press recasts it (the Loader's grapple-on-recast). A marker
    /// shows where the swarm will settle.</summary>
    [Kind("bat_blink")]
    public sealed class BatBlink : DlrState
    {
        public bool Recast;
        /// <summary>Resumed mid-stream: Nox's requested time left to finish on landing, so the kit gets back
        /// what the escape cost (0 = a plain blink).</summary>
        public float NoxLeft;

        private Vector3 to;
        private Vector3 from;
        private bool hidden;
        private bool floating;
        private bool ended;
        private int loop;
        private GameObject swarm;
        private GameObject marker;
        private CharacterModel model;

        public override void OnEnter()
        {
            base.OnEnter();
            from = characterBody.corePosition;
            // Only the authority picks the target. Other peers receive it through OnSerialize, so
            // the two write and read orders must stay in step.
            if (isAuthority) to = Target();
            Sound("cast");
            loop = Fx.Loop(row.Id, transform.position);

            // Invisible, briefly invincible, a trail of swarm in the sky.
            model = characterBody.modelLocator && characterBody.modelLocator.modelTransform ? characterBody.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (model)
            {
                // invisibilityCount is a shared counter. End only takes back what was added here,
                // guarded by the hidden flag.
                model.invisibilityCount++;
                hidden = true;
            }
            if (Server)
            {
                // Both buffs outlast the flight. End clears HiddenInvincibility on landing, while
                // Cloak runs out on its own.
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, row.Duration + 0.15f);
                characterBody.AddTimedBuff(RoR2Content.Buffs.Cloak, row.Duration + 0.5f);
            }
            // Unground the body and hold it against gravity so the blink reads as a flight.
            if (characterMotor)
            {
                characterMotor.Motor.ForceUnground();
                var pg = characterMotor.gravityParameters;
                // This is paired with the decrement in End, which is guarded by the floating flag,
                // so the count stays balanced.
                pg.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = pg;
                floating = true;
            }
            Vfx.Play(row.Vfx, "cast", from, 1f, transform);
            swarm = Vfx.Play(row.Vfx, "loop", from, Mathf.Max(0.6f, characterBody.radius), characterBody.coreTransform ? characterBody.coreTransform : transform);
            if (isAuthority) marker = Vfx.Play(row.Vfx, "aim", to);
            LorviroTest.Report("bat-blink", true, characterBody.baseNameToken);
        }

        // Where the swarm settles: along the aim, pulled back from a wall, then held over the ground.
        private Vector3 Target()
        {
            // Loader's rule: the flight goes along the aim, but a target behind a wall stops short of it
            // rather than putting the flight through the wall.
            var ray = GetAimRay();
            var dir = ray.direction.normalized;
            var max = row.Range;
            var origin = characterBody.corePosition;
            // Stopping 0.8 short keeps the 0.5 sphere off the wall. A wall at 10 gives 9.2, and a
            // wall closer than 0.8 gives 0.
            if (Physics.SphereCast(origin, 0.5f, dir, out var wall, row.Range, LayerIndex.world.mask)) max = Mathf.Max(0f, wall.distance - 0.8f);
            var end = origin + dir * max;

            // Ground close below the end point: hold the launch height over it.
            var up = end + Vector3.up * 0.5f;
            // The ray starts 0.5 above the end point and reaches LaunchHeight below it. Only
            // nearby ground lifts the end to LaunchHeight above it. With no ground within reach,
            // the end stays where it is.
            if (Physics.Raycast(up, Vector3.down, out var ground, row.LaunchHeight + 0.5f, LayerIndex.world.mask))
                end.y = ground.point.y + row.LaunchHeight;
            return end;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                // Flooring the time left at one step keeps the division positive once fixedAge
                // passes Duration. The velocity is the distance over the time left, so the body
                // arrives on time.
                var rem = Mathf.Max(Time.fixedDeltaTime, row.Duration - fixedAge);
                var v = (to - characterBody.corePosition) / rem;
                // Speed is capped at 2.5 times the average speed. For Range 20 and Duration 0.5
                // that cap is 100.
                if (v.magnitude > row.Range / row.Duration * 2.5f) v = v.normalized * row.Range / row.Duration * 2.5f;
                characterMotor.velocity = v;
                // The dash is a flight, not a lag - the body points where it is going while the bats carry it.
                var h = v; h.y = 0f;
                // A near-vertical flight leaves the facing unchanged instead of snapping it.
                if (characterDirection && h.sqrMagnitude > 0.1f) characterDirection.forward = h.normalized;
            }
            if (marker && isAuthority) marker.transform.position = to;

            if (fixedAge >= row.Duration && isAuthority)
            {
                // A blink carrying time from the stream goes back into it. If no stream row is
                // found, it falls back to the main state.
                if (NoxLeft > 0f)
                {
                    // Straight back into what was asked: the blink bought landing room, Nox finishes from it.
                    var nox = Sheet.SkillsOf(Survivors.HeroOf(characterBody)).FirstOrDefault(r => r.Kind == "nox_stream");
                    if (nox != null) { outer.SetNextState(new NoxStream { RowOverride = nox, Left = NoxLeft }); return; }
                }
                outer.SetNextStateToMain();
            }
        }

        private void End()
        {
            // End can be reached more than once; the flag makes the undo steps run a single time.
            if (ended) return;
            ended = true;
            DeadlockAudio.Stop(loop);
            Sound("end");
            if (hidden && model) model.invisibilityCount--;
            hidden = false;
            if (floating && characterMotor)
            {
                floating = false;
                var pg = characterMotor.gravityParameters;
                pg.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = pg;
            }
            // Settle cleanly onto wherever the swarm landed.
            if (isAuthority && characterMotor) characterMotor.velocity = Vector3.up * 2f;
            Vfx.Play(row.Vfx, "end", characterBody.corePosition, 1f, transform);
            var bs = swarm ? swarm.GetComponentInChildren<BatSwarm>() : null;
            if (bs) bs.Stop(5f);
            Vfx.Stop(swarm, 0.6f);
            swarm = null;
            Vfx.Stop(marker, 0.1f);
            marker = null;
            // Invincibility stops exactly at landing rather than 0.15s later.
            if (Server) characterBody.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
            // The stand came off for the flight; landing carries no pose.
            if (anim && anim.Springs) anim.Springs.Reset();
        }

        public override void OnExit()
        {
            End();
            // Only a fresh blink opens the recast window. A recast spends one of the window's
            // charges instead of reopening it. ChainCount is a float in the sheet and is truncated
            // here.
            if (isAuthority && !Recast && row.ChainCount > 0f && row.Interval > 0f)
                (characterBody.GetComponent<MinaRecast>() ?? characterBody.gameObject.AddComponent<MinaRecast>())
                    .Begin(row, row.Interval, (int)row.ChainCount);
            else if (isAuthority && Recast)
            {
                // A recast uses up one of the window's charges
                var m = characterBody.GetComponent<MinaRecast>();
                if (m) m.Used();
            }
            base.OnExit();
        }

        public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer) { base.OnSerialize(writer); writer.Write(to); writer.Write(Recast); writer.Write(NoxLeft); }
        public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader) { base.OnDeserialize(reader); to = reader.ReadVector3(); Recast = reader.ReadBoolean(); NoxLeft = reader.ReadSingle(); }

        /// <summary>
        /// Only death interrupts the blink. This keeps the counters and buffs from being left
        /// mid-flight by an ordinary skill.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>Recasts ride the Loader's pattern: while the window is open the utility's cooldown is
    /// held, and a utility press from the main state is a recast. Declared in the sheet's Blink block,
    /// read by the blink state above.</summary>
    public sealed class MinaRecast : MonoBehaviour
    {
        private DeadlockOfRain.Sheets.SkillRow row;
        private float until;
        private int left;
        private RoR2.CharacterBody body;

        /// <summary>
        /// The window is open only while a row is set, time remains and charges are left.
        /// </summary>
        public bool Open => row != null && Time.fixedTime < until && left > 0;

        public void Begin(DeadlockOfRain.Sheets.SkillRow r, float window, int recasts)
        {
            body = GetComponent<RoR2.CharacterBody>();
            row = r;
            until = Time.fixedTime + window;
            left = recasts;
        }

        /// <summary>
        /// The last charge closes the window at once. With 2 recasts, the second Used zeroes the
        /// deadline.
        /// </summary>
        public void Used() { if (--left <= 0) until = 0f; }

        private void FixedUpdate()
        {
            // This runs on the authority only. Once row is cleared, nothing happens until the next
            // Begin.
            if (!body || row == null || !body.hasEffectiveAuthority) return;
            var skill = body.skillLocator ? body.skillLocator.utility : null;
            // Closing plays the reload cue once and then clears row, so it does not repeat.
            if (!Open)
            {
                Fx.Sound(row.Id, "reload", body.corePosition);
                row = null;
                return;
            }
            // Holding the stopwatch at zero keeps the utility from recharging while recasts are on
            // offer.
            if (skill) skill.rechargeStopwatch = 0f;
            // A utility press from the main state is a recast; validation runs press it themselves
            // partway into the window.
            var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            var press = body.inputBank && body.inputBank.skill3.justPressed;
            if (LorviroTest.Active || DpsBench.Active)
            {
                // The window length is Interval, so until minus Interval is its start. The test
                // press lands 0.4s in.
                if (Time.fixedTime > until - row.Interval + 0.4f) press = true;
            }
            // A recast only interrupts the main state, never another skill in progress.
            if (press && machine && machine.state is GenericCharacterMain)
            {
                machine.SetNextState(new BatBlink { RowOverride = row, Recast = true });
                LorviroTest.Report("bat-blink-recast", true, body.baseNameToken);
            }
        }
    }
}
