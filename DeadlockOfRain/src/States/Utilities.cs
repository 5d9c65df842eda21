/*
 * Character skill states and two per-body components for a set of heroes. A bolt is planted where
 * the aim first meets a wall or foe. An aimed lob is held and then thrown. A sprint lays fire
 * patches behind the runner and shoves foes in its path. A shotgun primary fires a spread of
 * pellets. A strand is cast out and reeled back, damaging what it sweeps. BabaRuntime keeps Baba's
 * Hex as stacks of the "baba_hex" buff: Threadsap adds stacks through AddHex, SpendHex clears
 * them, and one stack fades on the server every HexFade seconds. Where an aim point matters, the
 * authority computes it and sends it through OnSerialize, so every peer plants or draws the same
 * thing. GrannyLegs attaches BabaLegsRecast, which later pushes the body's state machine into
 * BabaStomp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain.States
{
    /// <summary>Lash Out / Discharge: a bolt that stops at whatever it reaches.</summary>
    [Kind("delayed_blast")]
    public sealed class DelayedBlast : DlrState
    {
        /// <summary>
        /// Landing point and the enemy body hit, if any. Both are set on the authority and reach
        /// other peers through OnDeserialize.
        /// </summary>
        Vector3 point;
        GameObject stuckTo;

        public override void OnEnter()
        {
            base.OnEnter();
            if (anim) anim.Gesture("utility", 1.0f);
            Sound("cast");
            characterBody.SetAimTimer(2f);
            if (isAuthority)
            {
                // The default is full range along the aim, kept when the cast finds nothing that
                // stops it.
                var ray = GetAimRay();
                point = ray.origin + ray.direction * row!.Range;
                // SphereCastAll does not return hits in order, so they are sorted nearest first
                // and the loop stops at the first one that qualifies.
                foreach (var hit in Physics.SphereCastAll(ray, 0.5f, row.Range,
                             LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                             QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    var hurt = hit.collider.GetComponent<HurtBox>();
                    // A hurtbox is skipped unless it belongs to a body on another team. Colliders
                    // without a HurtBox, such as walls, always stop the bolt.
                    if (hurt && !(hurt.healthComponent && hurt.healthComponent.body &&
                        hurt.healthComponent.body.teamComponent.teamIndex != teamComponent.teamIndex)) continue;
                    // A zero distance means the sphere already overlapped this collider at the
                    // start, where the reported point is not usable. The collider's closest point
                    // to the ray origin is used instead.
                    point = hit.distance > 0f ? hit.point : hit.collider.ClosestPoint(ray.origin);
                    if (hurt) stuckTo = hurt.healthComponent.body.gameObject;
                    break;
                }
            }
            // When stuck to a body, the blast follows its core transform, or its root transform if
            // it has none. Otherwise the target stays null and the blast stays at point.
            Transform? target = null;
            var stuckBody = stuckTo ? stuckTo.GetComponent<CharacterBody>() : null;
            if (stuckBody) target = stuckBody.coreTransform ? stuckBody.coreTransform : stuckBody.transform;
            // Runs on every peer with the same point and target. Server tells Plant whether this
            // peer is the server.
            DlrDelayed.Plant(characterBody, row!, point, target, Server);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Must write in the same order OnDeserialize reads: point, then stuckTo.
            writer.Write(point); writer.Write(stuckTo);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            point = reader.ReadVector3(); stuckTo = reader.ReadGameObject();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The cast lasts a fixed 0.25 s regardless of attack speed. Only the authority changes
            // state.
            if (fixedAge >= 0.25f && isAuthority) outer.SetNextStateToMain();
        }
    }

    /// <summary>Hold the arc; primary throws, secondary cancels.</summary>
    [Kind("lob")]
    public sealed class ThrowLob : DlrState
    {
        /// <summary>
        /// Only created on the authority, so the arc preview in Update is drawn only there.
        /// </summary>
        GameObject? marker;
        /// <summary>
        /// Reused each frame; Predict fills it with the arc's points.
        /// </summary>
        readonly List<Vector3> path = new();

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(2f);
            if (isAuthority)
                marker = Vfx.Play(row!.Vfx, "aim", transform.position, row.Radius);
        }

        public override void Update()
        {
            base.Update();
            if (!marker) return;
            // Predicts from the muzzle along the current aim, fills path, and returns the landing
            // point used to place the marker.
            var land = DlrLob.Predict(characterBody, row!, MuzzlePos(false), GetAimRay().direction, path);
            Vfx.SetArc(marker!, path, land);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            characterBody.SetAimTimer(2f);
            // In automated test or bench runs the arc throws itself after 0.8 s, and cancelling is
            // disabled.
            bool bench = LorviroTest.Active || DpsBench.Active;
            // The throw is a separate state carrying this row through RowOverride. Its duration
            // then scales with attack speed.
            if ((inputBank && inputBank.skill1.justPressed) || (bench && fixedAge >= 0.8f))
                outer.SetNextState(new LobThrow { RowOverride = row });
            else if (!bench && inputBank && inputBank.skill2.justPressed && fixedAge > 0.1f)
            {
                // A secondary press only cancels after the first 0.1 s.
                RefundStock();                              // cancel: the arc charge wasn't spent
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // Runs however the state ends, whether by throw, cancel or interruption.
            Vfx.Stop(marker, 0.1f);
            base.OnExit();
        }
        /// <summary>
        /// Only interruptions of PrioritySkill or higher can replace the held arc.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Has no Kind attribute. In this code it is entered only from ThrowLob.
    /// </summary>
    public sealed class LobThrow : DlrState
    {
        /// <summary>
        /// Guards the single launch, whether it comes from FixedUpdate or from OnExit.
        /// </summary>
        bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            // Duration shrinks with attack speed. For example, Duration 1.0 at attack speed 2
            // gives 0.5 s, with the launch at 0.15 s.
            dur = row!.Duration / attackSpeedStat;
            if (anim) anim.Gesture("secondary", 1.0f);
            Sound("cast");
            characterBody.SetAimTimer(2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The launch happens at 30% of the duration and runs on every peer, with Server passed
            // through.
            if (!thrown && fixedAge >= dur * 0.3f)
            {
                thrown = true;
                DlrLob.Launch(characterBody, row!, MuzzlePos(false), ThrowDir, Server);
            }
            if (fixedAge >= dur && isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // If the state is cut short before the launch point, the lob is still launched so the
            // throw is not lost.
            if (!thrown && row != null) { thrown = true; DlrLob.Launch(characterBody, row, MuzzlePos(false), ThrowDir, Server); }
            base.OnExit();
        }
    }

    /// <summary>Firefly Sprint: move faster; torches the ground behind him as he runs.</summary>
    [Kind("dash_trail")]
    public sealed class DashTrail : DlrState
    {
        /// <summary>
        /// Handle of the looping sound, stopped in OnExit.
        /// </summary>
        int loop;
        GameObject? flames;
        /// <summary>
        /// Foot position of the last fire patch. A new patch is laid once the feet move Radius away
        /// from it.
        /// </summary>
        Vector3 lastPatch;
        /// <summary>
        /// Last usable flat heading, kept when the current facing flattens to almost nothing.
        /// </summary>
        Vector3 heading = Vector3.forward;
        /// <summary>
        /// Buff name taken from the hero's primary skill and handed to each fire pocket.
        /// </summary>
        string pocketBuff = "none";
        /// <summary>
        /// Each foe is hit and knocked aside at most once per sprint.
        /// </summary>
        readonly HashSet<HealthComponent> shoved = new();

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            loop = Fx.Loop(row!.Id, transform.position);
            flames = Vfx.Play(row.Vfx, "loop", characterBody.footPosition, 1, transform);
            // Unless Radius is 100 m or more, the first FixedUpdate is always far enough away to
            // lay a patch.
            lastPatch = characterBody.footPosition + Vector3.up * 100f;   // force a first patch
            if (anim) anim.Override("utility_loop", row.Duration, true);
            // Added only on the server for the full duration. OnExit clears it, even on an early
            // exit.
            if (Server) Buffs.AddTimed(characterBody, row.Buff, row.Duration);
            pocketBuff = Sheet.SkillOf(row.Hero, "primary").Buff;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor && inputBank)
            {
                var wish = inputBank.moveVector;
                // With no move input, the sprint runs along the aim with its height removed.
                if (wish.sqrMagnitude < 0.01f) { wish = GetAimRay().direction; wish.y = 0f; }
                wish.Normalize();
                characterMotor.moveDirection = wish;
                // Adds the extra (MoveSpeedMult − 1) share of speed on top of normal movement. At
                // speed 7 and mult 1.5 that is 3.5 m/s more, so 10.5 m/s in all.
                characterMotor.rootMotion += wish * moveSpeedStat * (row!.MoveSpeedMult - 1f) * Time.fixedDeltaTime;
                if (characterDirection) characterDirection.forward = wish;
            }

            // With Radius 2, a patch lands every 2 m run. The effect plays on every peer, but the
            // fire pocket is planted only on the server.
            if (Vector3.Distance(characterBody.footPosition, lastPatch) >= row!.Radius)
            {
                lastPatch = characterBody.footPosition;
                Vfx.Play(row.Vfx, "hit", lastPatch, row.Radius, null, null, 0f, row.ChainCount);
                if (Server) DlrFirePocket.Plant(characterBody, row, pocketBuff, lastPatch);
            }

            // Facing is flattened. If it is nearly vertical, the previous heading is fed to
            // MotionDir instead.
            var heading = characterDirection ? characterDirection.forward : transform.forward;
            heading.y = 0f;
            this.heading = MotionDir(heading.sqrMagnitude > 0.01f ? heading.normalized : this.heading);
            if (Server && row.Knockback > 0f)
            {
                var clear = this.heading;
                // Finds enemies in a sphere centred 1.2 m ahead along the heading, with a radius
                // of the body's radius plus 1.5 m.
                foreach (var hurt in Fx.Enemies(characterBody,
                                                transform.position + clear * 1.2f,
                                                characterBody.radius + 1.5f))     // shove those running into you
                {
                    // Add returns false for a foe already struck this sprint.
                    if (!shoved.Add(hurt.healthComponent)) continue;
                    Fx.Hit(characterBody, hurt, Coef, row.ProcCoefficient, hurt.transform.position);
                    Fx.KnockAside(characterBody, hurt.healthComponent, clear, row.Knockback);
                    Relay.Sound(row.Id, "hit", hurt.transform.position);
                }
            }
            // Ends after Duration seconds, which is not scaled by attack speed.
            if (isAuthority && fixedAge >= row!.Duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (Server) Buffs.Clear(characterBody, row!.Buff);
            Vfx.Stop(flames, 0.6f);
            DeadlockAudio.Stop(loop);
            Sound("end");
            if (anim) anim.StopOverride();
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Baba's Hex — a running count of yellow orbiting balls on him, capped at five.
    /// They come off when he hits something or fade on their own.
    /// The +5/10/20/35/50 m lands on his NEXT shot.
    /// </summary>
    public sealed class BabaRuntime : MonoBehaviour
    {
        /// <summary>Metres added to the next shot, by the Hex count.</summary>
        public static readonly float[] HexBonus = { 0f, 5f, 10f, 20f, 35f, 50f };
        /// <summary>
        /// FixedUpdate removes one stack each time this interval elapses, and every AddHex call
        /// restarts it.
        /// </summary>
        public const float HexFade = 5f;     // seconds until the next ball fades

        CharacterBody? body;
        DeadlockOfRain.Sheets.HeroRow? hero;
        /// <summary>
        /// Null when the hero has no skill of kind "granny_legs"; Update then never shows the Legs
        /// effects.
        /// </summary>
        SkillRow? legs;                      // checked every frame in Update — cache it
        float nextFade;
        /// <summary>
        /// −1 never equals a count, so the first Update always runs the halo branch.
        /// </summary>
        int lastHex = -1;
        /// <summary>
        /// The last Legs state seen, so start and end effects play once per change rather than
        /// every frame.
        /// </summary>
        bool legsOn;
        GameObject? hexFx;
        GameObject? legsFx;
        DeadlockAnimator? anim;

        public static bool Wanted(DeadlockOfRain.Sheets.HeroRow? h) =>
            h != null && h.PassiveBuff == "baba_hex";

        void Awake() => body = GetComponent<CharacterBody>();

        void Start()
        {
            // Runs after Awake, so body is already set when the hero is looked up.
            hero = Sheet.Hero(Survivors.HeroOf(body!));
            legs = hero != null
                 ? Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Kind == "granny_legs") : null;
        }

        // ---- server side ---------------------------------------------------

        public static int Hex(CharacterBody b) => Buffs.Count(b, "baba_hex");
        /// <summary>
        /// Counts above five clamp to the last entry. For example, 7 stacks give index 5, which is
        /// 50 m, and 3 stacks give 20 m.
        /// </summary>
        public static float Bonus(CharacterBody b) => HexBonus[Mathf.Clamp(Hex(b), 0, HexBonus.Length - 1)];

        /// <summary>Gathered up from a struck foe — capped at five.</summary>
        public static void AddHex(CharacterBody? b, int n)
        {
            // Does nothing off the server, for a null body, or for a non-positive count.
            if (!b || n <= 0 || !NetworkServer.active) return;
            int have = Hex(b);
            // Fills up to five at most. For example, having 3 and gaining 4 adds 2.
            int add = Mathf.Min(5 - have, n);
            for (int i = 0; i < add; i++) Buffs.AddTimed(b, "baba_hex", 0f, 5);
            var rt = b.GetComponent<BabaRuntime>();
            // The fade timer restarts even when nothing was added, so a full count is held as long
            // as gains keep coming.
            if (rt) rt.nextFade = Time.fixedTime + HexFade;
            // The sound and report only fire when at least one stack was actually added.
            if (add > 0)
            {
                Relay.Sound("baba_threadsap/hex", "cast", b.corePosition);
                LorviroTest.Report("baba-hex", true, b.baseNameToken);
            }
        }

        /// <summary>The whole count, spent on one shot. Returns the added metres.</summary>
        public static float SpendHex(CharacterBody b, Vector3 at)
        {
            // The count is read on any peer, and the bonus is returned everywhere. For example, 4
            // stacks give 35 m. The stacks are cleared only on the server.
            int stacks = Hex(b);
            if (stacks <= 0) return 0f;
            float add = HexBonus[Mathf.Clamp(stacks, 0, HexBonus.Length - 1)];
            if (NetworkServer.active)
            {
                Buffs.Clear(b, "baba_hex");
                Relay.Sound("baba_threadsap/hex", "hit", at);
                Relay.Vfx("baba_hex", "hit", at, add);
                LorviroTest.Report("baba-hex-spent", true, b.baseNameToken);
                if (LorviroTest.Active || DpsBench.Active) Log.Info($"Baba spends {stacks} Hex: +{add} m");
            }
            return add;
        }

        void FixedUpdate()
        {
            // Fading is server-side only. Five stacks with no new gains fade one every 5 s, the
            // last 25 s after the final gain.
            if (!NetworkServer.active || !body) return;
            if (Hex(body) > 0 && Time.fixedTime >= nextFade)
            {
                var def = Buffs.Get("baba_hex");
                // If the buff definition is missing, no stack is removed, but the timer still
                // advances.
                if (def) body.RemoveBuff(def);
                nextFade = Time.fixedTime + HexFade;
            }
        }

        /// <summary>The orbiting halo, rebuilt on every count change.</summary>
        void Update()
        {
            // Runs on every peer and drives visuals from the body's buff counts.
            if (!body) return;

            int now = Hex(body);
            // The halo is rebuilt only when the count changes, sized by the count. At zero it is
            // stopped and not replaced.
            if (now != lastHex)
            {
                Vfx.Stop(hexFx, 0.3f);
                hexFx = null;
                if (now > 0) hexFx = Vfx.Play("baba_hex", "loop", body.corePosition, now,
                                              body.transform);
                lastHex = now;
            }

            // Legs visuals follow the Legs buff's presence. The method returns early when the
            // state is unchanged.
            bool on = legs != null && Buffs.Count(body, legs.Buff) > 0;
            if (on == legsOn) return;

            legsOn = on;
            // The animator is looked up lazily and cached once found.
            if (!anim) anim = DeadlockAnimator.Of(body);
            if (on)
            {
                // Sets alternate locomotion clips while Legs is on. Passing nulls in the off
                // branch clears them.
                if (anim) anim.AltLoco("utility", "utility_loop", "melee_air");
                legsFx = Vfx.Play(legs!.Vfx!, "loop", body.footPosition, 1, body.transform);
            }
            else
            {
                if (anim) anim.AltLoco(null, null, null);
                Vfx.Stop(legsFx, 0.6f);
                legsFx = null;
                Vfx.Play(legs!.Vfx!, "end", body.footPosition);
                Fx.Sound(legs.Id, "end", body.footPosition);
            }
        }

        /// <summary>
        /// Stops both looping effects if the component goes away while they are still playing.
        /// </summary>
        void OnDestroy()
        {
            Vfx.Stop(hexFx, 0.2f);
            Vfx.Stop(legsFx, 0.2f);
        }
    }

    /// <summary>
    /// Yucky Shot (Pilfer's Dart) — a shotgun: one BulletAttack per pellet, spread in a triangle around
    /// the aim, each foe struck at most once per shot.
    /// </summary>
    [Kind("gun_baba")]
    public sealed class GunBaba : GunState
    {
        // Pellet offsets around the direction of aim.
        static readonly Vector2[] Triangle = { new(0f, 1f), new(-0.866f, -0.5f), new(0.866f, -0.5f) };
        /// <summary>
        /// Cleared at the start of every shot and shared by all of its pellets through PelletHit.
        /// </summary>
        readonly HashSet<HealthComponent> hitThisShot = new();

        protected override bool Shoot(Ray aim, bool left)
        {
            hitThisShot.Clear();                                   // a foe counts once per shot
            // Despite the names, across lies in the vertical plane through the aim, square to it,
            // and upward is horizontal. Turning about across swings a pellet sideways by off.x
            // degrees, and turning about upward tilts it by off.y.
            var across = Vector3.Cross(aim.direction, Vector3.Cross(Vector3.up, aim.direction)).normalized;
            var upward = Vector3.Cross(Vector3.up, aim.direction).normalized;
            // The crit roll is made once, so every pellet of a volley shares the same result.
            bool crit  = RollCrit();            // one roll for the volley, like a Huntress bolt spread
            // At least one pellet is fired. A fractional Pellets value is truncated.
            int pellets = Mathf.Max(1, (int)row!.Pellets);
            for (int i = 0; i < pellets; i++)
            {
                // Pellet i uses triangle corner i mod 3, scaled by half the spread. With SpreadDeg
                // 10, pellet 0 is offset (0, 5) and pellet 1 (−4.33, −2.5) degrees, and a fourth
                // pellet reuses pellet 0's direction.
                var off = Triangle[i % Triangle.Length] * (row!.SpreadDeg * 0.5f);
                var dir = Quaternion.AngleAxis(off.x, across) * Quaternion.AngleAxis(-off.y, upward) * aim.direction;
                new BulletAttack {
                    // Each BulletAttack fires one bullet with zero spread, so it travels exactly
                    // along dir.
                    owner = gameObject, weapon = gameObject,
                    origin = aim.origin, aimVector = dir,
                    minSpread = 0f, maxSpread = 0f, bulletCount = 1,
                    damage = damageStat * Coef,
                    procCoefficient = row!.ProcCoefficient,
                    force = 100f,
                    tracerEffectPrefab = Fx.Prefab(row!.Effect!),
                    muzzleName = left ? "MuzzleLeft" : "MuzzleRight",
                    hitEffectPrefab = null,                // the callback plays ours instead
                    isCrit = crit, radius = 0.3f, smartCollision = true,
                    maxDistance = row!.Range,
                    falloffModel = BulletAttack.FalloffModel.None,
                    hitCallback = PelletHit,
                    damageType = new DamageTypeCombo { damageType = DamageType.Generic,
                                                       damageTypeExtended = DamageTypeExtended.Generic,
                                                       damageSource = DamageSource.Primary }
                }.Fire();
            }
            return true;
        }

        /// <summary>
        /// Plays the impact, lets a foe count once per shot and scales the damage by distance
        /// before the default hit.
        /// </summary>
        bool PelletHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            // An enemy counts ONCE per shot.
            var hurt = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            // Only living bodies on another team count as foes. Other hits are never deduplicated
            // and play the "impact" effect.
            bool foe = hurt && hurt.alive && hurt.body &&
                       hurt.body.teamComponent.teamIndex != characterBody.teamComponent.teamIndex;
            // A foe already struck this shot returns false without effects or damage.
            if (foe && !hitThisShot.Add(hurt)) return false;

            Vfx.Play(row!.Vfx, foe ? "hit" : "impact",
                     hit.point, 1f, null, hit.point + hit.surfaceNormal);
            // Damage falls off with the hit's distance.
            float dmg = attack.damage;
            // Linear falloff between the two distances. With start 10, end 30 and min 40%, a hit
            // at 20 m gives InverseLerp 0.5, then Lerp(1, 0.4, 0.5) = 0.7, so 70% damage. Hits
            // closer than 10 m take full damage and hits past 30 m take 40%.
            if (row!.FalloffEnd > row.FalloffStart)
                attack.damage = dmg * Mathf.Lerp(1f, row.FalloffMinPct / 100f,
                                                 Mathf.InverseLerp(row.FalloffStart, row.FalloffEnd, hit.distance));
            // The default hit handling deals the scaled damage.
            bool reach = BulletAttack.defaultHitCallback.Invoke(attack, ref hit);
            // The original damage is restored, so a later hit by the same attack scales from the
            // unscaled base.
            attack.damage = dmg;
            return reach;
        }
    }

    /// <summary>
    /// Threadsap — a strand cast out to the aimed point; after a short hang it REELS BACK along the
    /// same line, striking every foe it sweeps. Each foe struck gives Baba one Hex when the reel ends.
    /// </summary>
    [Kind("threadsap")]
    public sealed class Threadsap : DlrState
    {
        /// <summary>
        /// Vector3.zero stands for no cast. Begin and FixedUpdate both check for it.
        /// </summary>
        Vector3 end;                          // where the reel turns back
        /// <summary>
        /// Lengths of the outgoing, hanging and reeling phases, set in Begin.
        /// </summary>
        float outTime, holdTime, backTime;
        /// <summary>
        /// caught means the tip has reached end, reeling means the return has begun, and done means
        /// Finish has run.
        /// </summary>
        bool caught, reeling, done;
        Vector3 lastTip;                      // where the thread's tip sat last frame
        int loop, hits;                       // looped sound; struck bodies given effects, capped
        GameObject? thread;
        /// <summary>
        /// Each foe is damaged once per cast. The size of this set becomes the Hex gained.
        /// </summary>
        readonly HashSet<HealthComponent> hit = new();

        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            if (anim) anim.Gesture("secondary", 1.4f);
            characterBody.SetAimTimer(2f);
            // The end point is chosen on the authority and reaches other peers through
            // OnDeserialize. Begin then runs on every peer.
            if (isAuthority) end = EndPoint();
            Begin();
        }

        void Begin()
        {
            if (end == Vector3.zero) return;
            var tip = MuzzlePos(false);
            float away = Vector3.Distance(tip, end);
            // For example, 30 m away at Speed 60 with MinDuration 0.4 gives an outTime of max(0.2,
            // 0.5) = 0.5 s. With Duration 1.2, backTime is max(0.4, 0.7) = 0.7 s.
            outTime  = Mathf.Max(row!.MinDuration * 0.5f, away / Mathf.Max(1f, row.Speed));
            holdTime = row.HangTime;
            backTime = Mathf.Max(row.MinDuration, row.Duration - outTime);
            thread = Vfx.Play(row.Vfx!, "loop", tip, row.Radius, Fx.Muzzle(characterBody, false), end);
            // The first sweep of the reel therefore starts from the end point. The outgoing path
            // is never swept.
            lastTip = end;                    // the strand was never here — it snaps on
        }

        /// <summary>
        /// Where the strand goes: the bench's pack centre, else the first wall or foe along the aim,
        /// else full range.
        /// </summary>
        Vector3 EndPoint()
        {
            var ray = GetAimRay();
            // When the bench has a pack centre, the strand goes 1 m above it and the aim is
            // ignored.
            if (DpsBench.PackCentre is { } packCentre) return packCentre + Vector3.up;
            var far = ray.GetPoint(row!.Range);
            foreach (var hit in Physics.SphereCastAll(ray, 0.6f, row.Range,
                         LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
                         QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                var hurt = hit.collider.GetComponent<HurtBox>();
                if (hurt && !(hurt.healthComponent && hurt.healthComponent.body &&
                    hurt.healthComponent.body.teamComponent.teamIndex != teamComponent.teamIndex)) continue;
                // Unlike DelayedBlast, zero-distance overlaps at the start are skipped rather than
                // used.
                if (hit.distance <= 0f) continue;
                // A foe stops the strand at its core position, and a wall at the hit point.
                far = hurt ? hurt.healthComponent.body.corePosition : hit.point;
                break;
            }
            return far;
        }

        /// <summary>Where the strand's tip is right now — pushed OUT first, then REELED back to the muzzle.</summary>
        Vector3 Tip()
        {
            var tip = MuzzlePos(false);
            // Outgoing: the tip moves linearly from the muzzle to end over outTime. During the
            // hang it rests at end.
            if (!caught) return Vector3.Lerp(tip, end, Mathf.Clamp01(fixedAge / outTime));
            if (!reeling) return end;
            float s = Mathf.Clamp01((fixedAge - outTime - holdTime) / backTime);
            // Smoothstep. s = 0.5 gives 0.5 and s = 0.25 gives 0.156, so the reel starts and ends
            // slowly.
            return Vector3.Lerp(end, tip, s * s * (3f - 2f * s));     // eases in and out
        }

        public override void Update()
        {
            base.Update();
            // The thread is redrawn each frame from the muzzle to the tip, with phase 0 going out,
            // 1 hanging and 2 reeling.
            if (thread && end != Vector3.zero)
                Vfx.SetThread(thread!, MuzzlePos(false), Tip(), reeling ? 2 : caught ? 1 : 0);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // No end point: nothing to cast.
            if (end == Vector3.zero) { if (isAuthority && fixedAge > 0.1f) outer.SetNextStateToMain(); return; }
            // Keeps the aim pose for as long as the strand is out.
            characterBody.SetAimTimer(1f);

            // Each phase change fires once, guarded by its flag.
            if (!caught && fixedAge >= outTime)
            {
                caught = true;
                Fx.Sound(row!.Id + "/reel", "hit", end);
                Vfx.Play(row.Vfx!, "catch", end, row.Radius);
            }
            if (caught && !reeling && fixedAge >= outTime + holdTime)
            {
                reeling = true;
                Fx.Sound(row!.Id + "/reel", "cast", end);                 // the reel: wind
                loop = Fx.Loop(row.Id, transform.position);
            }

            // Each step sweeps from last step's tip to this one's, so a fast reel cannot pass over
            // a foe between frames.
            if (reeling && !done)
            {
                var tip = Tip();
                if (Server) Sweep(lastTip, tip);
                lastTip = tip;
                // Finish runs once, when all three phases have elapsed.
                if (fixedAge >= outTime + holdTime + backTime) Finish();
            }
        }

        /// <summary>Every foe under the strand between where its tip was and where it is now. Server only.</summary>
        void Sweep(Vector3 a, Vector3 b)
        {
            float len = Vector3.Distance(a, b);
            // Samples about every 0.75 Radius along the segment. A 6 m segment with Radius 2 gives
            // n = 4, which is five checks 1.5 m apart.
            int n = Mathf.Max(1, Mathf.CeilToInt(len / (row!.Radius * 0.75f)));
            for (int i = 0; i <= n; i++)
                foreach (var hurt in Fx.Enemies(characterBody, Vector3.Lerp(a, b, i / (float)n), row!.Radius))
                {
                    var health = hurt.healthComponent;
                    // Foes already struck this cast are skipped, even when found again by
                    // overlapping samples.
                    if (!hit.Add(health)) continue;
                    var p = health.body ? health.body.corePosition : hurt.transform.position;
                    Fx.Hit(characterBody, hurt, Coef, row.ProcCoefficient, p,
                           new DamageTypeCombo { damageType = DamageType.Generic,
                                                 damageTypeExtended = DamageTypeExtended.Generic,
                                                 damageSource = DamageSource.Secondary });
                    // Every foe takes damage, but only the first eight get hit effects and sounds.
                    if (hits++ < 8) { Relay.Vfx(row.Vfx!, "hit", p, 1f); Relay.Sound(row.Id, "hit", p); }
                }
        }

        void Finish()
        {
            done = true;
            DeadlockAudio.Stop(loop);
            Sound("end");
            Vfx.Play(row!.Vfx!, "end", MuzzlePos(false), row.Radius);
            // AddHex receives the number of distinct foes struck and caps the total at five.
            if (Server) BabaRuntime.AddHex(characterBody, hit.Count);
            if (isAuthority) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // An exit during the reel but before Finish still grants Hex. An exit before the reel
            // grants none.
            if (!done && reeling && Server) BabaRuntime.AddHex(characterBody, hit.Count);
            DeadlockAudio.Stop(loop);
            Vfx.Stop(thread, 0.2f);
            base.OnExit();
        }

        /// <summary>
        /// Only end is sent. Phase timings are rebuilt from it by Begin on each peer.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(end); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); end = reader.ReadVector3(); }

        /// <summary>
        /// Only interruptions of PrioritySkill or higher can cut the strand short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Granny's Legs — puts the Legs buff on fresh for its full duration and opens the recast window
    /// on the body. The state itself ends after MIN DURATION.
    /// </summary>
    [Kind("granny_legs")]
    public sealed class GrannyLegs : DlrState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Sound("cast");
            Vfx.Play(row!.Vfx!, "cast", characterBody.footPosition, row.Radius, transform);
            if (Server)   // clear before adding so two sets never stack
            {
                Buffs.Clear(characterBody, row.Buff);
                Buffs.AddTimed(characterBody, row.Buff, row.Duration);
            }
            // One recast component per body, added on first use. Begin restarts its window on
            // every cast.
            if (isAuthority) (characterBody.GetComponent<BabaLegsRecast>() ?? characterBody.gameObject.AddComponent<BabaLegsRecast>()).Begin(row);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The state ends after MinDuration, while the buff runs its full Duration.
            if (isAuthority && fixedAge >= row!.MinDuration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Any interruption can end this state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    /// <summary>
    /// Granny's Legs' recast, kept on the body: while the window or the Legs buff lasts, a utility press
    /// puts the body's state machine into the stomp.
    /// </summary>
    public sealed class BabaLegsRecast : MonoBehaviour
    {
        SkillRow? row;
        float until;
        float nextBot;
        CharacterBody? body;

        /// <summary>
        /// The window runs Duration seconds from now. The test bot's first press comes 0.6 s in.
        /// </summary>
        public void Begin(SkillRow r) { body = GetComponent<CharacterBody>(); row = r; until = Time.fixedTime + r.Duration; nextBot = Time.fixedTime + 0.6f; }

        /// <summary>
        /// Open while the window lasts or the Legs buff is present, whichever ends later.
        /// </summary>
        public bool Open => row != null && (Time.fixedTime < until || Buffs.Count(body!, row.Buff) > 0);

        void FixedUpdate()
        {
            // Runs only on the body's authority, where input is read.
            if (!body || row == null || !body.hasEffectiveAuthority) return;
            var sm = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
            bool stomping = sm && sm.state is BabaStomp;
            // Once closed and no stomp is running, the row is dropped and the component idles
            // until the next Begin.
            if (!Open && !stomping) { row = null; return; }

            // Hold the utility's recharge while the window or the stomp runs.
            var utility = body.skillLocator ? body.skillLocator.utility : null;
            // The utility recharge is held at zero even while only the stomp runs.
            if (utility) utility.rechargeStopwatch = 0f;

            if (!Open) return;
            bool pressed = body.inputBank && body.inputBank.skill3.justPressed;
            // In test runs a bot presses it so the recast path gets exercised.
            if ((LorviroTest.Active || DpsBench.Active) && Time.fixedTime >= nextBot)
            {
                pressed = true;
                nextBot = Time.fixedTime + 1.1f;
            }
            // The press only works from the main state. Presses while another state runs are
            // ignored.
            if (pressed && sm && sm.state is EntityStates.GenericCharacterMain)
            {
                // The stomp carries the Legs row through RowOverride.
                sm.SetNextState(new BabaStomp { RowOverride = row });
                LorviroTest.Report("baba-stomp", true, body.baseNameToken);
            }
        }
    }
}
