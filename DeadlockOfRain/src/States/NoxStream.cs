using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// <summary>Nox Nostra - channel. Mina lifts and floats; a cone of rot rides the aim, tapering from
    /// its reach at her mouth to its radius at the target, and bites on every interval. A Bat Blink
    /// press while she floats spends a charge and turns the body into the swarm, carrying the stream's
    /// time left into the blink.</summary>
    [Kind("nox_stream")]
    public sealed class NoxStream : DlrState
    {
        /// <summary>Resumed mid-stream: the time the stream has left to run when Bat Blink hands back.</summary>
        public float Left;
        private const float RiseTime = 0.6f;

        private float length;
        private float nextTick;
        private bool ended;
        private bool floating;
        private bool toBlink;
        private bool resumed;
        private bool reported;
        private int loop;
        private int ticks;
        private int bites;
        private GameObject reticle;
        private GameObject hint;
        private GameObject lift;
        private GameObject stream;
        private Vfx.NoxStreamFx streamFx;
        private Vector3 target;

        public override void OnEnter()
        {
            base.OnEnter();
            // A resumed stream runs for the time carried back from the blink. It skips the rise,
            // and its first bite lands on the first frame.
            resumed = Left > 0f;
            // No re-cast: the mid-flight landing drives a fresh state with the time it had left
            length = resumed ? Left : row.Duration;
            // A fresh stream bites first at the end of the rise, 0.6s in.
            nextTick = resumed ? 0f : RiseTime;
            if (!resumed)
            {
                Sound("cast");
                if (anim) anim.Override("special_start", RiseTime, false);
                Vfx.Play(row.Vfx, "cast", characterBody.footPosition, row.Radius, transform);
            }
            loop = Fx.Loop(row.Id, transform.position);
            if (anim) anim.Hold("special_loop");
            // No fall damage for the float.
            characterBody.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            if (characterMotor)
            {
                characterMotor.Motor.ForceUnground();
                var pg = characterMotor.gravityParameters;
                pg.channeledAntiGravityGranterCount++;
                characterMotor.gravityParameters = pg;
                floating = true;
            }
            lift = Vfx.Play(row.Vfx, "loop", characterBody.corePosition, 1f, transform);
            // Every peer computes the target for its own visuals. Only the authority uses it to
            // place the reticle.
            target = Target();
            if (isAuthority)
            {
                reticle = Vfx.Play(row.Vfx, "aim", target, row.Radius);
                hint = FlightHint.Show(characterBody, length, true);
            }
        }

        private Vector3 Mouth
        {
            get
            {
                // The aim stripped of pitch, over the chest.
                var fwd = GetAimRay().direction; fwd.y = 0f;
                // The mouth is 0.5 ahead along the flat aim and 0.2 below the core. An aim
                // straight up or down gives no forward offset.
                return characterBody.corePosition + (fwd.sqrMagnitude > 0.01f ? fwd.normalized * 0.5f : Vector3.zero)
                    - Vector3.up * 0.2f;
            }
        }

        private Vector3 Target()
        {
            if (DpsBench.PackCentre is { } pack) return pack;
            if (LorviroTest.Active && TestTarget is { } t) return t;
            var ray = GetAimRay();
            // Cone pinned to the aim; the range stops at a wall.
            var end = ray.origin + ray.direction * row.Range;
            // The wall ray reaches 1.5 times Range, but the horizontal clamp below still caps the
            // distance at Range from the body.
            if (Physics.Raycast(ray, out var wall, row.Range * 1.5f, LayerIndex.world.mask)) end = wall.point;

            // Clamped to the hover's reach and settled onto the ground under the aim point - Loader's
            // GrappleTarget rule.
            var off = end - transform.position; off.y = 0f;
            if (off.magnitude > row.Range) end = transform.position + off.normalized * row.Range;
            // The end point drops onto ground up to 300 below a spot 2 above it. With no ground
            // found, it stays in the air.
            if (Physics.Raycast(end + Vector3.up * 2f, Vector3.down, out var hit, 300f, LayerIndex.world.mask))
                end = hit.point;
            return end;
        }

        private System.Collections.Generic.List<HurtBox> Inside()
        {
            var apex = Mouth;
            var line = target - apex;
            // Flooring the length at 0.5 keeps the division defined when the target is under the
            // mouth.
            var len = Mathf.Max(0.5f, line.magnitude);
            var dir = line / len;
            // The cone tapers from the reach at the mouth to the radius at the target.
            var hits = new System.Collections.Generic.List<HurtBox>();
            // The query sphere is centred mid-cone, padded by Radius plus 2, so the whole cone
            // fits inside it.
            foreach (var hb in Fx.Enemies(characterBody, apex + line * 0.5f, len * 0.5f + row.Radius + 2f))
            {
                var body = hb.healthComponent.body;
                var pad = body ? body.radius : 0.5f;
                bool In(Vector3 p)
                {
                    var q = p - apex;
                    var t = Vector3.Dot(q, dir);
                    if (t < 0f || t > len + 2f) return false;
                    // The cone's width grows along its length. With Reach 2 and Radius 6, halfway
                    // out the limit is 4 plus the body's radius. Past the target it stays at
                    // Radius for 2 more.
                    var r = Mathf.Lerp(row.Reach, row.Radius, Mathf.Clamp01(t / len)) + pad;
                    return (q - dir * t).sqrMagnitude <= r * r;
                }
                // A body counts if its core or its feet are inside, so tall or short bodies both
                // register.
                if (In(body ? body.corePosition : hb.transform.position) || (body && In(body.footPosition))) hits.Add(hb);
            }
            return hits;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // An orphan authority state must not spin out the timed duration against a body already
            // back in its normal loop.
            if (row == null) { if (isAuthority) outer.SetNextStateToMain(); return; }
            target = Target();

            if (isAuthority && characterMotor)
            {
                characterBody.isSprinting = false;
                characterMotor.moveDirection = Vector3.zero;
                // Milking the rise to the launch height; after that the hover holds the altitude.
                var rise = (resumed || fixedAge >= RiseTime) ? 0f : row.LaunchHeight / RiseTime;
                characterMotor.velocity = new Vector3(0f, rise, 0f);
                // turn with the aim - her legs stay planted under the cone
                var fwd = GetAimRay().direction; fwd.y = 0f;
                if (characterDirection) characterDirection.moveVector = fwd.sqrMagnitude > 0.09f ? fwd.normalized : characterDirection.forward;
                // Refreshed every frame, the block lapses 0.15s after the stream ends.
                if (rt != null) rt.GunBlockedUntil = Time.time + 0.15f; // nothing fires through the cone

                // Bat Blink's press ends the stream: the charge is spent by hand below and the stream's
                // time left is carried into the blink.
                var utility = skillLocator ? skillLocator.utility : null;
                var blink = Survivors.RowFor(utility);
                if ((inputBank && inputBank.skill3.justPressed)
                    || (LorviroTest.Active && !TestTarget.HasValue && fixedAge >= 2.5f && fixedAge < 2.6f))
                {
                    // The charge is deducted by hand because the blink is entered directly, not
                    // through the skill. The carried time is at least 0.3: length 4 at age 1.5
                    // carries 2.5.
                    if ((resumed || fixedAge >= RiseTime) && blink != null && blink.Kind == "bat_blink"
                        && utility.stock > 0 && fixedAge < length - 0.3f /* a stream that has run does not get a free reset */)
                    {
                        utility.DeductStock(1);
                        toBlink = true;
                        outer.SetNextState(new BatBlink { RowOverride = blink, NoxLeft = Mathf.Max(0.3f, length - fixedAge) });
                        return;
                    }
                }

                // cancellable by the alt key and by its own timer
                var t4 = !DpsBench.Active && inputBank && inputBank.skill4.justPressed && fixedAge >= row.MinDuration;
                if (fixedAge >= length || t4) { outer.SetNextStateToMain(); return; }
            }

            if (reticle) reticle.transform.position = target;
            // Nothing fires and no tick is counted while she is still lifting.
            if (!resumed && fixedAge < RiseTime) return; // still lifting - the mouth is not there yet

            if (!stream)
            {
                // Opens from the mouth - the thing visibly leaving her - and the reach rides it as it moves.
                stream = Vfx.Play(row.Vfx, "stream", Mouth, row.Radius, null, target, 0f, row.Reach);
                streamFx = stream ? stream.GetComponent<Vfx.NoxStreamFx>() : null;
                Fx.Sound(row.Id, "reload", characterBody.corePosition);
            }
            if (streamFx)
            {
                streamFx.Aim(Mouth, target);
                // The shown fraction is of the full Duration, so a resumed stream starts partly
                // spent.
                streamFx.TimeLeft((length - fixedAge) / Mathf.Max(0.1f, row.Duration));
            }
            if (fixedAge >= nextTick)
            {
                nextTick += row.Interval;
                Tick();
            }
        }

        private void Tick()
        {
            var hits = Inside();
            ticks++; bites += hits.Count;
            if (Server)
            {
                foreach (var hb in hits)
                    // No flinch: it is a breath, not a body blow. The tick position rides the victim.
                    Fx.Hit(characterBody, hb, row.DamagePct / 100f, row.ProcCoefficient, hb.transform.position,
                        new DamageTypeCombo { damageType = DamageType.Generic, damageTypeExtended = DamageTypeExtended.Generic, damageSource = DamageSource.Special },
                        DamageColorIndex.Default,
                        null, false);
            }
            if (streamFx) streamFx.Pulse();
            if (hits.Count > 0)
            {
                Fx.Sound(row.Id, "hit", target);
                // At most three hit effects play per tick, however many were caught.
                foreach (var hb in hits.Take(3))
                    Vfx.Play(row.Vfx, "hit", hb.transform.position);
                if (!reported) { reported = true; LorviroTest.Report("nox-stream", true, characterBody.baseNameToken); }
            }
        }

        private void End()
        {
            if (ended) return;
            ended = true;
            DeadlockAudio.Stop(loop);
            Vfx.Stop(reticle, 0.1f);
            reticle = null;
            if (hint) Destroy(hint);
            if (streamFx) streamFx.Release();
            Vfx.Stop(stream, 1.2f);
            stream = null;
            var bs = lift ? lift.GetComponentInChildren<BatSwarm>() : null;
            if (bs) bs.Stop(4f);
            Vfx.Stop(lift, 0.5f);
            lift = null;
            if (floating && characterMotor)
            {
                floating = false;
                var pg = characterMotor.gravityParameters;
                pg.channeledAntiGravityGranterCount--;
                characterMotor.gravityParameters = pg;
            }
            if (LorviroTest.Active || DpsBench.Active) Log.Info($"nox nostra: stream done, {ticks} ticks, {bites} bites ({(ticks > 0 ? (float)bites / ticks : 0f):F1} enemies a tick)");
        }

        public override void OnExit()
        {
            // End clears the stream, so it is read first to tell whether the rot was ever out.
            var fired = stream; // whether the rot was actually out before End clears the effect
            End();
            if (anim)
            {
                anim.StopOverride();
                if (!toBlink) anim.Hold(null);
            }
            // On a hand-off to the blink, the end sound, the end effect and the soft landing are
            // skipped, because the flight goes on.
            if (!toBlink)
            {
                Sound("end");
                if (fired) Vfx.Play(row.Vfx, "end", target, row.Radius);
                // The component is only added when none is present, so repeated streams do not
                // stack it.
                if (!Survivors.NoFallDamage(characterBody) && characterBody.GetComponent<SoftLanding>() == null)
                    characterBody.gameObject.AddComponent<SoftLanding>();
            }
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Left); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Left = reader.ReadSingle(); }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
        /// <summary>A fixed target for validation runs.</summary>
        public static Vector3? TestTarget;
    }
}
