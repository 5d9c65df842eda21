using System;
using System.Linq;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;
using HarmonyLib;
using UnityEngine.Networking;
using Path = System.IO.Path;
using BepInEx.Configuration;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    public sealed class HeroRuntime : MonoBehaviour
    {
        // Ammo is local state: each player manages their own clip.
        public int Ammo = -1; // -1 until the first reload or refill; reads as a full clip
        public bool Reloading;

        private float reloadEnd;
        private int clip;
        public bool AltMuzzle;
        public float SmokeUntil;

        private CharacterBody body;
        private Sheets.HeroRow hero;
        private SoundRow steps;
        private SoundRow lands;
        private Transform rider;
        private bool riderHidden;
        private GameObject frenzy;
        private float nextStep, airTime;
        private float reloadTime;           // seconds a reload takes
        private int dodgesUsed;
        private float airSince;             // fixedTime when the body was last on the ground
        private float nextUntarget;         // server: next time to clear enemies targeting this cloaked body

        public float ComboUntil;            // combo window (fixedTime until which the combo still counts)
        public int Combo;
        public float GunBlockedUntil;

        public int Octagon;

        private float hangUntil;            // fixedTime before which the body hangs in the air
        private float hangUsed, hangBudget; // seconds of float used / allowed this fall
        private bool hanging;
        private bool jumpPressed;           // jump press carried to the fixed update

        private Vector3 riderScale = Vector3.one;
        private bool wasGrounded = true;
        public float LastSwingEnd = -99f;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            hero = Sheet.Hero(Survivors.HeroOf(body));
            if (hero == null) return;
            // heroes the sheet marks as immune to physics forces
            if (hero.ImmuneToForce && NetworkServer.active)
                if (!body.HasBuff(RoR2Content.Buffs.ImmuneToPhysicsForces))
                    body.AddBuff(RoR2Content.Buffs.ImmuneToPhysicsForces);
            var primary = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Slot == "primary");
            steps = primary == null ? null : Sheet.Sound(primary.Id + "/step");
            lands = primary == null ? null : (Sheet.Sound(primary.Id + "/land") ?? steps);
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            if (model && hero.RiderBone != "none")
                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                    if (t.name == hero.RiderBone) { rider = t; riderScale = t.localScale; break; }
        }

        // True while the body carries any buff marked melee; the rider is hidden meanwhile.
        public static bool Melee(CharacterBody b)
        {
            if (!b) return false;
            foreach (var bf in BuffRow.All)
                if (bf.Melee && Buffs.Count(b, bf.Id) > 0) return true;
            return false;
        }

        // A body can't fire while a no-gun buff is on it or its primary is the disabled skill.
        public static bool NoGun(CharacterBody b)
        {
            if (!b) return false;
            foreach (var bf in BuffRow.All)
                if (bf.NoGun && Buffs.Count(b, bf.Id) > 0) return true;
            var p = b.skillLocator ? b.skillLocator.primary : null;
            return p && p.skillDef && p.skillDef == CharacterBody.CommonAssets.disabledSkill;
        }

        private void LateUpdate()
        {
            if (rider)
            {
                var bike = Melee(body);
                if (bike != riderHidden)
                {
                    riderHidden = bike;
                    rider.localScale = bike ? Vector3.zero : riderScale;
                    if (bike)
                        frenzy = Vfx.Play("mokrill_punch", "frenzy", body.footPosition, body.radius, body.transform);
                    else
                    {
                        Vfx.Stop(frenzy, 0.6f);
                        frenzy = null;
                    }
                }
                else if (bike) rider.localScale = Vector3.zero; // keep the rider hidden
            }

            if (steps == null || !body || !body.characterMotor) return;
            if (!body.healthComponent || !body.healthComponent.alive) return;
            var motor = body.characterMotor;
            bool grounded = motor.isGrounded;
            if (!grounded) airTime += Time.deltaTime;
            else
            {
                if (!wasGrounded && airTime > 0.6f)
                {
                    Fx.Sound(lands.Skill, "hit", body.footPosition);
                    if (hero.LandShake > 0f)
                        ShakeEmitter.CreateSimpleShakeEmitter(body.footPosition, new Wave
                        { amplitude = hero.LandShake, frequency = 25f }, 0.3f, 12f, true);
                }
                airTime = 0f;
                var vel = motor.velocity;
                vel.y = 0f;
                if (vel.magnitude > 1f && Time.time >= nextStep)
                {
                    nextStep = Time.time + 2.75f / Mathf.Max(2f, vel.magnitude);
                    Fx.Sound(steps.Skill, "cast", body.footPosition);
                }
            }

            wasGrounded = grounded;
        }

        // Reload

        public float ReloadFraction => Reloading && reloadTime > 0f
            ? Mathf.Clamp01(1f - (reloadEnd - Time.time) / reloadTime) : 1f;

        public void BeginReload(SkillRow gun, float attackSpeed)
        {
            if (Reloading) return;
            Reloading = true;
            clip = (int)gun.ClipSize;
            reloadTime = gun.ReloadTime / Mathf.Max(0.1f, attackSpeed);
            reloadEnd = Time.time + reloadTime;
            Fx.Sound(gun.Id, "reload", transform.position);
        }

        // Extra rounds from a held puddle, spent before the magazine.
        public int Extra => DlrPuddle.Supply(body);
        public bool CanFire => Extra > 0 || (!Reloading && Ammo > 0);
        // Everything that can be fired right now: puddle rounds plus the loaded magazine.
        public int Rounds => Extra + (Reloading ? 0 : Mathf.Max(0, Ammo));

        public void Spend(int n)
        {
            n -= DlrPuddle.Draw(body, n);
            if (n > 0 && !Reloading) Ammo = Mathf.Max(0, Ammo - n);
        }

        void Update()
        {
            if (hero != null && hero.AirDodges > 0f && body && body.inputBank && body.inputBank.jump.justPressed)
                jumpPressed = true;
            if (Reloading && Time.time >= reloadEnd)
            {
                Reloading = false;
                Ammo = clip;
                LorviroTest.Report("gun-reloads", true, body ? body.baseNameToken : "");
            }
        }

        // Air dodges: a jump pressed mid-air with no jumps left becomes a dodge; landing refreshes them.

        public int Dodges => hero == null ? 0 : (int)hero.AirDodges;
        public int DodgesLeft => Dodges - dodgesUsed;
        public void UseDodge() => dodgesUsed++;
        public void RefreshDodges()
        {
            dodgesUsed = 0;
            hangUsed = 0f;
        }
        public float HangLeft => Mathf.Max(0f, hangUntil - Time.fixedTime);

        // Float in mid-air for a while, up to a budget of hang time per fall.
        public void HangFor(float seconds, float budget)
        {
            if (!body || !body.characterMotor || body.characterMotor.isGrounded || hangUsed >= budget) return;
            var now = Time.fixedTime;
            var banked = Mathf.Max(0f, hangUntil - now);
            var add = Mathf.Min(seconds - banked, budget - hangUsed);
            if (add <= 0f) return;
            hangUsed += add;
            hangUntil = now + banked + add;
        }

        // Ends the hang and blocks any more until the body lands.
        public void EndHang() { hangUntil = 0f; hangUsed = float.MaxValue; }

        // Tops the magazine up by a percentage of its size.
        public void Refill(SkillRow gun, float pct)
        {
            if (gun == null || pct <= 0f || gun.ClipSize <= 0f) return;
            var amount = Mathf.Max(1, Mathf.RoundToInt(gun.ClipSize * pct / 100f));
            if (Reloading) // a reload in progress is cancelled and the refill counts from empty
            {
                Reloading = false;
                Ammo = 0;
            }
            if (Ammo < 0) Ammo = (int)gun.ClipSize; // never reloaded: the magazine is full
            Ammo = Mathf.Min((int)gun.ClipSize, Ammo + amount);
        }

        private void BillyFixedUpdate()
        {
            var motor = body.characterMotor;
            if (motor.isGrounded)
            {
                dodgesUsed = 0;
                hangUsed = 0f;
                airSince = Time.fixedTime;
            }
            if (jumpPressed)
            {
                jumpPressed = false;
                // a jump pressed with no jumps left becomes a dodge; the short grace keeps the press
                // that left the ground from dodging
                if (!motor.isGrounded && Time.fixedTime - airSince > 0.1f && motor.jumpCount >= body.maxJumpCount)
                    BillyAir.TryDodge(body);
            }
            bool want = Time.fixedTime < hangUntil && !motor.isGrounded;
            if (want != hanging)
            {
                hanging = want;
                var g = motor.gravityParameters;
                g.channeledAntiGravityGranterCount += want ? 1 : -1;
                motor.gravityParameters = g;
            }
            if (want && motor.velocity.y < 0f) // the hang also stops a fall already under way
            {
                var v = motor.velocity;
                v.y = 0f;
                motor.velocity = v;
            }
        }

        private int lastJumps;
        private void FixedUpdate()
        {
            if (hero != null && hero.AirDodges > 0f && body && body.hasEffectiveAuthority && body.characterMotor)
                BillyFixedUpdate();
            // Air jumps after the first are scaled by the hero's air jump multiplier.
            if (hero != null && hero.AirJumpMult != 1f && body && body.hasEffectiveAuthority && body.characterMotor)
            {
                var motor = body.characterMotor;
                if (motor.jumpCount > lastJumps && lastJumps >= 1 && !motor.isGrounded && motor.velocity.y > 0f)
                {
                    var v = motor.velocity;
                    v.y *= hero.AirJumpMult;
                    motor.velocity = v;
                    LorviroTest.Report("air-jump", true, body.baseNameToken);
                }
                lastJumps = motor.jumpCount;
            }
            if (!NetworkServer.active || !body || !body.hasCloakBuff || Time.fixedTime < nextUntarget) return;
            nextUntarget = Time.fixedTime + 0.2f; // 5 checks a second
            // while cloaked, enemy AIs targeting this body lose their target
            foreach (var master in CharacterMaster.readOnlyInstancesList)
            {
                if (!master || master.teamIndex == body.teamComponent.teamIndex || master.AiComponents == null) continue;
                foreach (var ai in master.AiComponents)
                    if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject == body.gameObject)
                        ai.currentEnemy.Reset();
            }
        }

    }
}
