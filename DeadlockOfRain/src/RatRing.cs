/*
 * Runs one rat ring per cast: Begin ends any ring already on the owner, grounds a center under the
 * owner's feet, borrows rats from RatCrowd, lays them out in three lanes and starts the loop sound
 * and effect. Update moves the center with the owner and steers each rat round its lane with darts
 * at enemies inside; after End it scatters the rats outward and sinks them before returning them
 * to the pool. FixedUpdate damages, on the server at the row's interval, each hurtbox Inside
 * reports. OnDestroy returns any rats still held.
 */
using RoR2;
using RoR2.Networking;
using RoR2.Orbs;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain
{
    /// <summary>
    /// Primary — "King's Plague": a ring of rat dummies summoned at the
    /// caster's feet; anyone standing in the ring is bitten on every tick.
    /// When the ring ends the rats scatter outward and sink into the floor.
    /// </summary>
    public sealed class RatRing : MonoBehaviour
    {
        public static void Begin(CharacterBody owner, Sheets.SkillRow row)
        {
            // Re-casting while the previous ring still stands replaces it
            // rather than stacking two.
            foreach (RatRing old in owner.GetComponents<RatRing>())
            {
                // Old rings only switch to their ending phase and finish their scatter on their
                // own.
                old.End();
            }
            RatRing ring = owner.gameObject.AddComponent<RatRing>();
            ring.owner = owner;
            ring.row = row;
            ring.start = Time.time;
            ring.center = Ground(owner, row, owner.footPosition);
            // At least three rats, so each lane gets one.
            int n = Mathf.Max(3, (int)row.ChainCount);
            ring.rats = RatCrowd.Take(n);
            ring.angle = new float[n];
            ring.lane = new float[n];
            ring.turn = new float[n];
            ring.speed = new float[n];
            ring.dart = new float[n];
            ring.dartAt = new Vector3[n];
            // Three lanes: an inner lane, a crossing counter-orbit at 70%,
            // and a wide swing.
            float[] lanes = new float[] { 0.4f, 0.7f, 1f };
            for (int i = 0; i < n; i++)
            {
                int t = i % 3;
                ring.lane[i] = lanes[t] * row.Radius;
                ring.turn[i] = t == 1 ? -1f : 1f;
                // Lane speeds are about 6, 7.5 and 9, each jittered by up to 0.5.
                ring.speed[i] = 6f + t * 1.5f + UnityEngine.Random.Range(-0.5f, 0.5f);
                // Rats form groups of three spread evenly round the circle, each lane offset by
                // 0.4 rad; e.g. n = 7 gives three groups, so rat 4 (group 1, lane 1) starts at
                // 2π/3 + 0.4.
                ring.angle[i] = i / 3 * Mathf.PI * 2f / Mathf.Ceil(n / 3f) + t * 0.4f;
                ring.dart[i] = -1f;
            }
            ring.loop = Fx.Loop(row.Id, owner.footPosition);
            ring.vfx = Vfx.Play(row.Vfx, "loop", ring.center, row.Radius);
            LorviroTest.Report("rat-ring", true, owner.baseNameToken);
        }

        private static Vector3 Ground(CharacterBody owner, Sheets.SkillRow row, Vector3 fallback)
        {
            // Casts down from half a unit above the feet against world geometry, ignoring
            // triggers, reaching about Range below the feet; a miss returns the fallback.
            Vector3 from = owner.footPosition + Vector3.up * 0.5f;
            Ray ray = new Ray(from, Vector3.down);
            float max = row.Range + 0.5f;
            RaycastHit hit;
            return Physics.Raycast(ray, out hit, max, LayerIndex.world.mask,
                       QueryTriggerInteraction.Ignore)
                ? hit.point
                : fallback;
        }

        private void Update()
        {
            if (rats == null)
            {
                return;
            }
            float age = Time.time - start;
            float dt = Time.deltaTime;
            // The ring ends once the owner is gone or dead, or Duration has elapsed.
            if (!ending && (!owner || age >= row.Duration
                            || !owner.healthComponent || !owner.healthComponent.alive))
            {
                End();
            }
            if (owner && !ending)
            {
                // The old center is the fallback, so while the owner is too high above ground the
                // ring stays where it last landed.
                center = Ground(owner, row, center);
            }
            if (vfx)
            {
                vfx.transform.position = center;
            }

            for (int i = 0; i < rats.Count; i++)
            {
                Rat rat = rats[i];
                if (rat == null || !rat.Go)
                {
                    continue;
                }
                float r = lane[i];
                if (ending)
                {
                    // For 0.55 s after End each rat runs outward along its angle from its lane
                    // radius at 9 units per second; afterwards it sinks 1.5 units per second.
                    float e = Time.time - endAt;
                    Vector3 radial = new Vector3(Mathf.Cos(angle[i]), 0f, Mathf.Sin(angle[i]));
                    Vector3 fleeAt = center + radial * (r + e * 9f);
                    if (e < 0.55f)
                    {
                        rat.Run(fleeAt, radial, 9f, center.y, 6f);
                    }
                    else
                    {
                        rat.Pose(rat.Pos + Vector3.down * 1.5f * dt,
                                 rat.Go.transform.rotation, 0, 2f);
                    }
                    continue;
                }
                // Ramps from 0 to 1 over the first 0.4 s, so rats fan out from the center facing
                // outward at speed 10 before following their lane.
                float press = Mathf.Clamp01(age / 0.4f);
                // Dividing by the lane radius keeps linear speed near speed[i]; the floor of 1
                // caps the turn rate on small lanes.
                angle[i] += turn[i] * speed[i] / Mathf.Max(1f, r) * dt;
                Vector3 tangent = new Vector3(Mathf.Cos(angle[i]), 0f, Mathf.Sin(angle[i]));
                // The perpendicular of the radial direction, flipped by turn, points along the
                // direction of travel.
                Vector3 aim = new Vector3(-tangent.z, 0f, tangent.x) * turn[i];
                Vector3 onto = center + tangent * r * press;
                if (dart[i] >= 0f)
                {
                    float d = Time.time - dart[i];
                    // A dart lasts 0.5 s: pull rises to 1 over 0.25 s then falls back, moving the
                    // rat up to 85% of the way to the target, facing it going in and away coming
                    // back.
                    float pull = d < 0.25f ? d / 0.25f : Mathf.Max(0f, 1f - (d - 0.25f) / 0.25f);
                    if (d >= 0.5f)
                    {
                        dart[i] = -1f;
                    }
                    onto = Vector3.Lerp(onto, dartAt[i], pull * 0.85f);
                    aim = d < 0.25f ? dartAt[i] - onto : onto - dartAt[i];
                }
                rat.Run(onto, press < 1f ? tangent : aim, press < 1f ? 10f : speed[i],
                    center.y + 0.5f, 1.5f);
            }

            if (ending)
            {
                if (Time.time - endAt > 1f)
                {
                    // Clearing rats after returning them keeps OnDestroy from returning them
                    // twice.
                    RatCrowd.Give(rats);
                    rats = null;
                    Destroy(this);
                }
                return;
            }

            // Update has no server check, so darts and bite sounds are chosen on each client;
            // damage comes only from FixedUpdate.
            List<HurtBox> inside = Inside();

            // A random rat darts at someone standing in the ring.
            if (Time.time >= nextDart && inside.Count > 0)
            {
                nextDart = Time.time + 0.35f;
                int who = UnityEngine.Random.Range(0, rats.Count);
                CharacterBody body = inside[UnityEngine.Random.Range(0, inside.Count)]
                    .healthComponent.body;
                // A rat already mid-dart is not retargeted; that attempt is skipped until the next
                // 0.35 s slot.
                if (body && dart[who] < 0f)
                {
                    dart[who] = Time.time;
                    dartAt[who] = body.footPosition;
                    Vfx.Play(row.Vfx, "hit", body.corePosition, 1f);
                }
            }
            if (inside.Count > 0 && Time.time >= nextBiteSound)
            {
                nextBiteSound = Time.time + 0.5f;
                Fx.Sound(row.Id, "hit", center);
            }
        }

        private List<HurtBox> Inside()
        {
            // Searches wide enough for the ring plus its reach, then keeps only hurtboxes within
            // Radius horizontally and from 1.5 below to Reach above the center.
            List<HurtBox> candidates = Fx.Enemies(owner, center, row.Radius + row.Reach, 64);
            candidates.RemoveAll(h =>
            {
                CharacterBody body = h.healthComponent.body;
                Vector3 at = body ? body.footPosition : h.transform.position;
                Vector3 flat = at - center;
                float drop = flat.y;
                flat.y = 0f;
                return flat.magnitude > row.Radius || drop < -1.5f || drop > row.Reach;
            });
            return candidates;
        }

        private void FixedUpdate()
        {
            // nextTick starts at zero, so the first damage tick lands on the first server
            // FixedUpdate.
            if (ending || !owner || !NetworkServer.active
                || Time.fixedTime < nextTick)
            {
                return;
            }
            nextTick = Time.fixedTime + row.Interval;
            foreach (HurtBox h in Inside())
            {
                CharacterBody body = h.healthComponent.body;
                // DamagePct is a percentage, so 150 becomes a coefficient of 1.5.
                Fx.Hit(owner, h, row.DamagePct / 100f, row.ProcCoefficient,
                    body ? body.corePosition : h.transform.position);
            }
        }

        private CharacterBody owner;
        private Sheets.SkillRow row;
        private float start;
        private float nextTick;
        private float nextDart;
        private float nextBiteSound;
        private int loop;
        private Vector3 center;
        private List<Rat> rats;
        private float[] angle;
        private float[] lane;
        private float[] turn;
        private float[] speed;
        private float[] dart;
        private Vector3[] dartAt;
        private GameObject vfx;
        private bool ending;
        private float endAt;

        public void End()
        {
            // Repeated calls return at once, so the end sound and effect play a single time per
            // ring.
            if (ending)
            {
                return;
            }
            ending = true;
            endAt = Time.time;
            DeadlockAudio.Stop(loop);
            loop = 0;
            if (row != null)
            {
                Fx.Sound(row.Id, "end", center);
                Vfx.Play(row.Vfx, "end", center, row.Radius);
            }
            // the rats themselves stay, scurrying back under the floor
            Vfx.Stop(vfx, 0.5f);
            vfx = null;
        }

        private void OnDestroy()
        {
            // Handles removal before the scatter finished, returning any rats still held.
            DeadlockAudio.Stop(loop);
            Vfx.Stop(vfx, 0.2f);
            if (rats != null)
            {
                RatCrowd.Give(rats);
            }
        }
    }
}
