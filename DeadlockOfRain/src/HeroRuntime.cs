using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DeadlockOfRain;

/// <summary>
/// Per-body hero state: clip and timed reload, footstep and landing sounds, air dodges, hang, the
/// rider model and cloak untargeting. Ammo -1 means the clip has not been set yet.
/// </summary>
public sealed class HeroRuntime : MonoBehaviour
{
    int clip;
    public bool Reloading, AltMuzzle;
    public float SmokeUntil;
    public int RefundHits;
    public float Spin;
    CharacterBody body;
    Sheets.HeroRow hero;
    Sheets.SoundRow steps, lands;
    Transform rider;
    bool riderHidden;
    GameObject frenzy;
    float nextStep, airTime;
    float reloadTime, reloadProgress;
    bool zoneHeard;

    // The reload's own minigame: while reloading, the window is open and
    // pressing reload tries to land in it. Hit = the sheet's good rate,
    // miss = its bad rate, so the minigame is what changes the speed.
    public enum ActiveTry { None, Hit, Missed }
    public ActiveTry Try;
    public float ZoneFrom, ZoneTo, ReloadStarted, LastReloadTook;

    public int Ammo = -1;
    public float SpinReleasedAt = -99;
    public float LastSwingEnd = -99;
    int dodgesUsed;
    public float ComboUntil;
    public int Combo;
    public float GunBlockedUntil;
    public int Octagon;

    void Awake() => body = GetComponent<CharacterBody>();

    void Start()
    {
        hero = Sheet.Hero(Survivors.HeroOf(body));
        if (hero == null) return;
        // AddBuff is a server call. The HasBuff check keeps the buff from stacking if something
        // else already granted it.
        if (hero.ImmuneToForce && NetworkServer.active
            && !body.HasBuff(RoR2Content.Buffs.ImmuneToPhysicsForces))
            body.AddBuff(RoR2Content.Buffs.ImmuneToPhysicsForces);
        var gun = Sheet.SkillsOf(hero.Id).FirstOrDefault(s => s.Slot == "primary");
        if (Sheet.SkillsOf(hero.Id).Any(s => s.Kind == "card_trick")
            && !GetComponent<WraithCardHalo>()) gameObject.AddComponent<WraithCardHalo>();
        if (MinaRuntime.Wanted(hero) && !GetComponent<MinaRuntime>())
            gameObject.AddComponent<MinaRuntime>();
        if (Sheet.SkillsOf(hero.Id).Any(s => s.Kind == "aura_toggle")
            && !GetComponent<States.VictorAura>())
            gameObject.AddComponent<States.VictorAura>();
        if (States.PaigeRuntime.Wanted(hero) && !GetComponent<States.PaigeRuntime>())
            gameObject.AddComponent<States.PaigeRuntime>();
        if (States.BabaRuntime.Wanted(hero) && !GetComponent<States.BabaRuntime>())
            gameObject.AddComponent<States.BabaRuntime>();
        steps = gun == null ? null : Sheet.Sound(gun.Id + "/step");
        // Heroes without their own landing sound reuse the step sound.
        lands = gun == null ? null : Sheet.Sound(gun.Id + "/land") ?? steps;
        var model = body.modelLocator ? body.modelLocator.modelTransform : null;
        // "none" skips the bone search. Inactive children are searched too, and the bone's scale
        // is kept so it can be restored after hiding.
        if (model && hero.RiderBone != "none")
            foreach (var tr in model.GetComponentsInChildren<Transform>(true))
                if (tr.name == hero.RiderBone)
                {
                    rider = tr;
                    riderScale = tr.localScale;
                    break;
                }
    }

    public static bool Melee(CharacterBody b)
        => b && Sheets.BuffRow.All.Any(d => d.Melee && Buffs.Count(b, d.Id) > 0);

    public static bool NoGun(CharacterBody b)
    {
        if (!b) return false;
        if (Sheets.BuffRow.All.Any(d => d.NoGun && Buffs.Count(b, d.Id) > 0)) return true;
        var g = Survivors.GunSlot(b);
        return g && g.skillDef && g.skillDef == CharacterBody.CommonAssets.disabledSkill;
    }

    void LateUpdate()
    {
        if (rider)
        {
            // The rider belongs on the mokrill's back; while it swings, its
            // own frenzy model is the rider.
            var melee = Melee(body);
            if (melee && !riderHidden)
            {
                riderHidden = true;
                rider.localScale = Vector3.zero;
                frenzy = Vfx.Play("mokrill_punch", "frenzy", body.footPosition,
                    body.radius, transform);
            }
            else if (!melee && riderHidden)
            {
                riderHidden = false;
                rider.localScale = riderScale;
                Vfx.Stop(frenzy, 0.6f);
                frenzy = null;
            }
            else if (melee) rider.localScale = Vector3.zero;
        }
        // Once this returns, wasGrounded stops updating, so only living bodies with a step sound
        // track landings.
        if (steps == null || !body || !body.characterMotor || !body.healthComponent
            || !body.healthComponent.alive) return;
        var m = body.characterMotor;
        var grounded = m.isGrounded;
        if (!grounded) airTime += Time.deltaTime;
        else
        {
            // Short hops stay silent. Only a fall of more than 0.6 s plays the landing sound and
            // shake.
            if (!wasGrounded && airTime > 0.6f)
            {
                Fx.Sound(lands.Skill, "hit", body.footPosition);
                if (hero.LandShake > 0)
                    ShakeEmitter.CreateSimpleShakeEmitter(body.footPosition,
                        new Wave { amplitude = hero.LandShake, frequency = 25f }, 0.3f, 12f, true);
            }
            airTime = 0;
            var v = m.velocity;
            v.y = 0;
            if (v.magnitude > 1f && Time.time >= nextStep)
            {
                // The step gap shrinks with horizontal speed: at 5.5 it is 0.5 s, and at speeds of
                // 2 or less it holds at 1.375 s.
                nextStep = Time.time + 2.75f / Mathf.Max(2f, v.magnitude);
                Fx.Sound(steps.Skill, "cast", body.footPosition);
            }
        }
        wasGrounded = grounded;
    }

    /// <summary>
    /// Reads as full (1) whenever no reload is running.
    /// </summary>
    public float ReloadFraction => Reloading && reloadTime > 0
        ? Mathf.Clamp01(reloadProgress) : 1f;

    // What draws the reload arc: the running rate and the base time, so a
    // good hit shows as a faster arc.
    public float ReloadRate => reloadRate;
    public float ReloadBaseTime => reloadTime;

    public void BeginReload(Sheets.SkillRow gun, float attackSpeed)
    {
        if (Reloading) return;
        Reloading = true;
        clip = (int)gun.ClipSize;
        // Attack speed is floored at 0.1, so a ReloadTime of 2 s never stretches past 20 s.
        reloadTime = gun.ReloadTime / Mathf.Max(0.1f, attackSpeed);
        reloadProgress = 0;
        reloadRate = 1;
        Try = ActiveTry.None;
        zoneHeard = false;
        ReloadStarted = Time.time;
        var r = Sheet.Reload;
        // The window is sized in fractions of progress. With 0.3 s over a 1.5 s reload, half is
        // 0.1, so a 0.5 center gives 0.4 to 0.6. The result is clamped to 0.03 to 0.97.
        var half = Mathf.Min(r.WindowSeconds / Mathf.Max(0.05f, reloadTime), 0.94f) / 2f;
        ZoneFrom = Mathf.Max(0.03f, r.WindowCenter - half);
        ZoneTo = Mathf.Min(0.97f, r.WindowCenter + half);
        Fx.Sound(gun.Id, "reload", transform.position);
    }

    // Reload on the button, when the clip isn't full.
    public bool ManualReload()
    {
        var g = Survivors.GunRow(body);
        // A negative Ammo means the clip was never filled, so the button does nothing.
        if (g == null || g.ClipSize <= 0 || Reloading || Ammo < 0 || Ammo >= (int)g.ClipSize)
            return false;
        if (!body.healthComponent || !body.healthComponent.alive || Melee(body) || NoGun(body))
            return false;
        States.GunState.BeginReloadFor(body);
        if (Reloading) LorviroTest.Report("reload-button", true, body.baseNameToken);
        return Reloading;
    }

    // Tried while reloading. Only the first landing in a reload counts;
    // afterwards the window is closed, pressing it does nothing.
    public bool TryActive()
    {
        if (!Reloading || Try != ActiveTry.None) return false;
        var r = Sheet.Reload;
        var hit = reloadProgress >= ZoneFrom && reloadProgress <= ZoneTo;
        Try = hit ? ActiveTry.Hit : ActiveTry.Missed;
        // The new rate only applies to the progress still left, not to what has already elapsed.
        reloadRate = hit ? r.HitSpeed : r.MissSpeed;
        ReloadHud.Sound(hit ? r.HitSound : r.MissSound);
        var an = DeadlockAnimator.Of(body);
        if (an) an.GestureSpeed("reload", reloadRate);
        Relay.Reload(body, hit ? 1 : 2);
        return true;
    }

    public void FinishReload(Sheets.SkillRow gun)
    {
        // The guard makes a second finish, after Update already completed the reload, a no-op.
        if (!Reloading || gun == null) return;
        Reloading = false;
        Ammo = (int)gun.ClipSize;
        LastReloadTook = Time.time - ReloadStarted;
        LorviroTest.Report("gun-reloads", true, body ? body.baseNameToken : "");
    }

    public int Extra => DlrPuddle.Supply(body);

    /// <summary>
    /// Puddle supply can be fired even mid-reload. The clip itself only counts when no reload is
    /// running.
    /// </summary>
    public bool CanFire => Extra > 0 || (!Reloading && Ammo > 0);
    public int Rounds => Extra + (Reloading ? 0 : Mathf.Max(0, Ammo));

    public void Spend(int n = 1)
    {
        // Rounds come from the Puddle first. Only the remainder comes off the clip, never below 0,
        // and none during a reload.
        n -= DlrPuddle.Draw(body, n);
        if (n > 0 && !Reloading)
            Ammo = Mathf.Max(0, Ammo - n);
    }

    void Update()
    {
        if (hero != null && hero.AirDodges > 0 && body && body.inputBank
            && body.inputBank.jump.justPressed)
            jumpPressed = true;
        if (hero != null && body && body.hasEffectiveAuthority && ReloadInput.Pressed(body))
        {
            if (Reloading) TryActive();
            else ManualReload();
        }
        if (!Reloading) return;
        // At rate 1 and a 2 s reload, progress grows by 0.5 per second. A hit or miss rescales the
        // remaining time.
        reloadProgress += Time.deltaTime * reloadRate / Mathf.Max(0.05f, reloadTime);
        // The entry cue plays at most once per reload, and not at all once a try was made.
        if (!zoneHeard && Try == ActiveTry.None && reloadProgress >= ZoneFrom)
        {
            zoneHeard = true;
            if (body && body.hasEffectiveAuthority) ReloadHud.Sound(Sheet.Reload.EnterSound);
        }
        if (reloadProgress >= 1f)
        {
            Reloading = false;
            // This uses the clip size captured when the reload began.
            Ammo = clip;
            LastReloadTook = Time.time - ReloadStarted;
            LorviroTest.Report("gun-reloads", true, body ? body.baseNameToken : "");
        }
    }

    public int Dodges => hero == null ? 0 : (int)hero.AirDodges;
    public int DodgesLeft => Dodges - dodgesUsed;

    public void UseDodge() => dodgesUsed++;

    // Landing: the dodge count and this air's hang budget both start over.
    public void RefreshDodges()
    {
        dodgesUsed = 0;
        hangUsed = 0;
    }

    // Seconds the hang has left. 0 once the hang has run out.
    public float HangLeft => Mathf.Max(0f, hangUntil - Time.fixedTime);

    public void HangFor(float seconds, float budget)
    {
        if (!body || !body.characterMotor || body.characterMotor.isGrounded || hangUsed >= budget)
            return;
        var now = Time.fixedTime;
        var left = Mathf.Max(0f, hangUntil - now);
        // Extends the hang to `seconds` from now, capped by the unspent budget. With 0.4 s left,
        // seconds 1, budget 1.5 and 1.2 already used, the extension is min(0.6, 0.3) = 0.3.
        var add = Mathf.Min(seconds - left, budget - hangUsed);
        if (add <= 0) return;
        hangUsed += add;
        hangUntil = now + left + add;
    }

    // Ends the hang; no more hanging until the next landing.
    public void EndHang()
    {
        hangUntil = 0;
        // MaxValue fails every budget check until a landing resets hangUsed.
        hangUsed = float.MaxValue;
    }

    // Consumables and the Puddle. `pct` is the percent of the clip to add.
    public void Refill(Sheets.SkillRow gun, float pct)
    {
        if (gun == null || pct <= 0 || gun.ClipSize <= 0) return;
        // At least one round is always added. For example, 10% of a 30 clip adds 3, and 10% of a 4
        // clip adds 1.
        var add = Mathf.Max(1, Mathf.RoundToInt(gun.ClipSize * pct / 100f));
        if (Reloading)
        {
            // Mid-reload the clip is empty; a refill should leave ammo, not
            // arrive in time to be thrown away by the reload finishing.
            Reloading = false;
            Ammo = 0;
        }
        // An unset clip counts as full before the refill is added.
        if (Ammo < 0) Ammo = (int)gun.ClipSize;
        Ammo = Mathf.Min((int)gun.ClipSize, Ammo + add);
    }

    bool jumpPressed;
    float airSince;

    void BillyFixedUpdate()
    {
        var m = body.characterMotor;
        if (m.isGrounded)
        {
            // Touching the ground resets dodges and hang, and restarts the air timer.
            dodgesUsed = 0;
            hangUsed = 0;
            airSince = Time.fixedTime;
        }

        if (jumpPressed)
        {
            jumpPressed = false;
            // The dodge is the move AFTER the air jump is spent, not instead
            // of it: both jumps go first, then the dodge goes off in whatever
            // direction is held. The space of time right after leaving the
            // ground doesn't count - maneuvering with the first jump would
            // otherwise dodge-cancel in mid-air.
            if (!m.isGrounded && Time.fixedTime - airSince > 0.1f && m.jumpCount >= body.maxJumpCount)
                BillyAir.TryDodge(body);
        }

        // The hang: an anti-gravity grant held across fixed ticks.
        var hanging = Time.fixedTime < hangUntil && !m.isGrounded;
        // The granter count only changes on transitions, so each +1 is matched by exactly one -1.
        if (hanging != this.hanging)
        {
            this.hanging = hanging;
            var g = m.gravityParameters;
            g.channeledAntiGravityGranterCount += hanging ? 1 : -1;
            m.gravityParameters = g;
        }
        // Upward motion is kept during the hang, but falling is stopped.
        if (hanging && m.velocity.y < 0)
        {
            var v = m.velocity;
            v.y = 0;
            m.velocity = v;
        }
    }
    bool hanging;

    float hangUntil, hangUsed;


    float nextUntarget;
    /// <summary>
    /// Starting at 1 means the first jump from the ground (0 to 1) is never scaled.
    /// </summary>
    int lastJumps = 1;

    void FixedUpdate()
    {
        if (hero != null && hero.AirDodges > 0 && body && body.hasEffectiveAuthority
            && body.characterMotor)
            BillyFixedUpdate();
        // After an air jump is spent (second jump or later, first upward
        // moment) the climb comes out at the sheet's reduced power.
        if (hero != null && hero.AirJumpMult != 1f && body && body.hasEffectiveAuthority
            && body.characterMotor)
        {
            var m = body.characterMotor;
            // Only an added jump that is already rising gets scaled. For example, with a
            // multiplier of 0.7 an upward speed of 20 becomes 14.
            if (m.jumpCount > lastJumps && lastJumps >= 1 && !m.isGrounded && m.velocity.y > 0)
            {
                var v = m.velocity;
                v.y *= hero.AirJumpMult;
                m.velocity = v;
                LorviroTest.Report("air-jump", true, body.baseNameToken);
            }
            lastJumps = m.jumpCount;
        }
        if (!NetworkServer.active || !body || !body.hasCloakBuff
            || Time.fixedTime < nextUntarget) return;
        // The sweep runs at most every 0.2 s, and only on the server while cloaked.
        nextUntarget = Time.fixedTime + 0.2f;
        foreach (var m in CharacterMaster.readOnlyInstancesList)
        {
            // Only AI on other teams has its target on this body cleared.
            if (!m || m.teamIndex == body.teamComponent.teamIndex || m.AiComponents == null) continue;
            foreach (var ai in m.AiComponents)
                if (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject == gameObject)
                    ai.currentEnemy.Reset();
        }
    }
    Vector3 riderScale = Vector3.one;
    bool wasGrounded = true;
    float reloadRate = 1f;

}
