/*
 * A self-steering card projectile. Launch builds a GameObject carrying this component, bends the
 * throw off the aim and starts a looping sound and visual. Each physics tick, FixedUpdate re-reads
 * the owner's aim and picks a point to chase. That point is the enemy under the crosshair, a kept
 * or nearby target, or wherever the aim ray meets the world. The card turns toward it at a capped
 * rate and sweeps a sphere along its step. A wall or enemy hit plays the end or hit effects, runs
 * Splash, then Done. Exceeding the row's Range or the owner dying also ends it.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace DeadlockOfRain {
// One card, alive: leaves the hand aimed along the throw, hunts the aim with its
// hitbox, and pops on the first wall or enemy
public sealed class DlrCard : MonoBehaviour
{
    public static void Launch(CharacterBody owner, Sheets.SkillRow row, Vector3 from, Vector3 dir,
        HurtBox target, CardSuit suit, bool damage)
    {
        // the throw arcs out around its own side axis
        Vector3 up = Vector3.Cross(Vector3.up, dir).normalized;
        // Yaws the throw by -LaunchArcDeg around world up and tilts it by 30% of that around the
        // side axis. For LaunchArcDeg 20 that is a -20° yaw and a -6° tilt, which steering then
        // pulls back toward the aim.
        Vector3 d0 = (Quaternion.AngleAxis(-row.LaunchArcDeg, Vector3.up)
            * Quaternion.AngleAxis(-row.LaunchArcDeg * 0.3f, up)) * dir;
        GameObject go = new GameObject("DlrCard_" + row.Id);
        go.transform.position = from;
        go.transform.rotation = Quaternion.LookRotation(d0);
        DlrCard st = go.AddComponent<DlrCard>();
        st.owner = owner;
        st.row = row;
        st.dir = d0.normalized;
        st.target = target;
        st.suit = suit;
        st.damage = damage;
        // The loop handle is kept so Done and OnDestroy can stop the sound.
        st.loop = Fx.Loop(row.Id, from);
        st.vfx = Vfx.Play(row.Vfx, "loop", from, row.Radius, go.transform, null, (int)suit);
    }

    CharacterBody owner; Sheets.SkillRow row;
    Vector3 dir; HurtBox target, aimed; CardSuit suit;
    bool damage; float travelled, nextLook;
    int loop;
    GameObject vfx;

    /// <summary>
    /// AimCone and KeepLock are angles in degrees from the aim ray. CloseIn is the distance inside
    /// which turning speeds up.
    /// </summary>
    const float AimCone = 8f, KeepLock = 20f, CloseIn = 8f;

    bool Alive(HurtBox hb)
        => hb && hb.healthComponent && hb.healthComponent.alive && hb.healthComponent.body;

    // the aim: the ray down the player's look, and the enemy nearest to it
    Ray Aim(out HurtBox under)
    {
        under = null;
        InputBankTest inputs = owner.inputBank;
        Ray ray = inputs ? inputs.GetAimRay() : new Ray(owner.corePosition, owner.transform.forward);
        BullseyeSearch search = new BullseyeSearch
        {
            searchOrigin = ray.origin,
            searchDirection = ray.direction,
            maxAngleFilter = AimCone,
            maxDistanceFilter = row.Range,
            teamMaskFilter = TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex),
            filterByLoS = true,
            sortMode = BullseyeSearch.SortMode.Angle
        };
        search.RefreshCandidates();
        search.FilterOutGameObject(owner.gameObject);
        // Results are sorted by angle, so the first is the enemy closest to the look ray; under
        // stays null when none qualify.
        foreach (HurtBox hb in search.GetResults()) { under = hb; break; }
        return ray;
    }

    void FixedUpdate()
    {
        // Ends the card outright once its owner is gone or dead.
        if (!owner || !owner.healthComponent || !owner.healthComponent.alive)
            { Done(); return; }
        float dt = Time.fixedDeltaTime;
        Vector3 from = transform.position;
        Ray ray = Aim(out HurtBox under);
        // Aim runs every tick, but the target is re-chosen at most every 0.1 s.
        if (Time.time >= nextLook)
        {
            nextLook = Time.time + 0.1f;
            aimed = under;
            // Only when nothing is under the aim and the old target is dead or more than 20° off
            // the aim does it fall back to the enemy nearest the card within SeekRange. That
            // fallback may be null.
            if (!Alive(aimed) && !(Alive(target) && Vector3.Angle(ray.direction, target.healthComponent.body.corePosition - ray.origin) <= KeepLock))
            {
                List<HurtBox> near = Fx.Enemies(owner, from, row.SeekRange, 1);
                target = near.Count > 0 ? near[0] : null;
            }
        }
        Vector3 want;
        // Priority: the enemy under the crosshair, then a target still within KeepLock or within
        // SeekRange, else the aim ray's world hit or a point Range along it.
        if (Alive(aimed)) { target = aimed; want = aimed.healthComponent.body.corePosition; }
        else if ((Alive(target) && Vector3.Angle(ray.direction, target.healthComponent.body.corePosition - ray.origin) <= KeepLock)
            || (Alive(target) && Vector3.Distance(from, target.healthComponent.body.corePosition) <= row.SeekRange))
            want = target.healthComponent.body.corePosition;
        else want = Physics.Raycast(ray, out RaycastHit fin, row.Range * 2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
            ? fin.point : ray.origin + ray.direction * row.Range;
        Vector3 to = want - from;
        // With TurnRate 180 and the goal within 8 m, the rate is 540°/s. At a 0.02 s tick that is
        // 10.8° of turn.
        float rate = row.TurnRate * (to.sqrMagnitude < CloseIn * CloseIn ? 3f : 1f);
        // Skips turning when the goal is within 0.1 m, where the direction to it is unreliable.
        if (to.sqrMagnitude > 0.01f)
            dir = Vector3.RotateTowards(dir, to.normalized, rate * Mathf.Deg2Rad * dt, 0f).normalized;
        float step = row.Speed * dt;
        transform.rotation = Quaternion.LookRotation(dir);
        int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
        // The sweep covers exactly this tick's travel, with a radius of at least 0.2.
        if (Physics.SphereCast(from, Mathf.Max(0.2f, row.Radius), dir, out RaycastHit hit, step, mask, QueryTriggerInteraction.Ignore))
        {
            HurtBox hb = hit.collider.GetComponent<HurtBox>();
            bool enemy = hb && hb.healthComponent && hb.healthComponent.body
                && hb.healthComponent.body.teamComponent.teamIndex != owner.teamComponent.teamIndex;
            // A same-team hurtbox does not stop the card; it moves its full step through it.
            if (hb && !enemy) transform.position += dir * step;
            else
            {
                transform.position = hit.point;
                if (enemy) HitEnemy(hb, hit.point);
                else { Fx.Sound(row.Id, "end", hit.point); Vfx.Play(row.Vfx, "end", hit.point, row.Radius, null, null, (int)suit); Splash(hit.point, null); }
                Done();
                return;
            }
        }
        else transform.position += dir * step;
        // The lifetime is distance, not time: the card ends after flying Range in total.
        travelled += step;
        if (travelled > row.Range) { Vfx.Play(row.Vfx, "end", transform.position, row.Radius, null, null, (int)suit); Done(); }
    }

    void HitEnemy(HurtBox hb, Vector3 at)
    {
        CharacterBody b = hb.healthComponent.body;
        if (damage)
        {
            // DamagePct is on a 100 scale, so 250 becomes a 2.5 coefficient. The Crit suit forces
            // a crit and the weak-point colour.
            Fx.Hit(owner, hb, row.DamagePct / 100f, row.ProcCoefficient, at, default,
                suit == CardSuit.Crit ? DamageColorIndex.WeakPoint : DamageColorIndex.Default, null, suit == CardSuit.Crit);
            // Stacks are truncated with a floor of 1, so 0.5 gives 1 stack.
            int stacks = Mathf.Max(1, (int)row.BuffStacks);
            if (suit == CardSuit.Bleed) Buffs.Dot(owner, b, DotController.DotIndex.Bleed, row.DotTime, stacks);
            else if (suit == CardSuit.Burn) Buffs.Dot(owner, b, DotController.DotIndex.Burn, row.DotTime, stacks);
            else if (suit == CardSuit.Stun) Fx.Stun(hb.healthComponent, row.StunDuration);
            LorviroTest.Report("card:" + suit.ToString().ToLowerInvariant(), true, owner.baseNameToken);
            if (LorviroTest.Active) Log.Info($"card trick: {suit} on {b.name}");
        }
        Fx.Sound(row.Id, "hit", at);
        Vfx.Play(row.Vfx, "hit", b ? b.corePosition : at, row.Radius, null, null, (int)suit);
        // Passes the struck enemy's health so Splash does not apply the effect to it a second
        // time.
        Splash(at, hb.healthComponent);
    }

    // the trick jumps off whoever it lands on: every enemy within reach
    // takes the suit's effect too
    void Splash(Vector3 at, HealthComponent skip)
    {
        // A Reach of zero or less disables the splash entirely, including its effect.
        if (row.Reach <= 0f) return;
        // a second burst where the effect jumps: it reads as "this spread from here"
        Vfx.Play(row.Vfx, "splash", at, row.Reach, null, null, (int)suit);
        int hit = 0;
        // At most 64 enemies within Reach of the impact point.
        foreach (HurtBox mate in Fx.Enemies(owner, at, row.Reach, 64))
        {
            HealthComponent hp = mate.healthComponent;
            if (!hp || hp == skip || !hp.body || !hp.alive) continue;
            hit++;
            CharacterBody mb = hp.body;
            // a mark on every enemy the spread reaches
            Vfx.Play(row.Vfx, "mark", mb.corePosition, row.Radius,
                mb.coreTransform ? mb.coreTransform : mb.transform, null, (int)suit);
            // Cards without damage still mark every reached enemy but apply no effect.
            if (!damage) continue;
            int stacks = Mathf.Max(1, (int)row.BuffStacks);
            if (suit == CardSuit.Bleed) Buffs.Dot(owner, mb, DotController.DotIndex.Bleed, row.DotTime, stacks);
            else if (suit == CardSuit.Burn) Buffs.Dot(owner, mb, DotController.DotIndex.Burn, row.DotTime, stacks);
            else if (suit == CardSuit.Stun) Fx.Stun(hp, row.StunDuration);
            // crit stamps the row's debuff for the buff's own duration
            else if (suit == CardSuit.Crit && row.Debuff != "none")
                Buffs.AddTimed(mb, row.Debuff, Sheet.Buff(row.Debuff)?.Duration ?? 6f, 0);
        }
        if (damage && hit > 0) LorviroTest.Report("card-splash", true, owner.baseNameToken);
        if (damage && LorviroTest.Active) Log.Info($"card trick: {suit} splashed onto {hit} enemies within {row.Reach:F0} m");
    }

    bool done;
    void Done()
    {
        // Guards against repeat teardown, since several paths in FixedUpdate can call Done.
        if (done) return;
        done = true;
        DeadlockAudio.Stop(loop);
        Vfx.Stop(vfx, 0.4f);
        Destroy(gameObject);
    }
    /// <summary>
    /// Also stops the loop if the object is destroyed without going through Done.
    /// </summary>
    void OnDestroy() { DeadlockAudio.Stop(loop); }
}

}
