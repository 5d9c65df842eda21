namespace DeadlockOfRain.States;

using System.Linq;
using EntityStates;
using DeadlockOfRain.Sheets;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

// Shared base for every Deadlock skill state. Numbers are read from the sheet row.
public abstract class DlrState: BaseState, ISkillState
{
    // When set, it wins; otherwise the state resolves its row from its skill slot
    // or its [Kind] on enter.
    public SkillRow RowOverride;

    protected SkillRow row;
    protected HeroRuntime rt;
    protected DeadlockAnimator anim;
    protected float dur;
    CharacterMotor.WalkSpeedPenaltyModifier slow;

    // Lock-on target and owner aim ride the state over the network so every peer
    // aims the same way.
    protected HurtBox LockTarget;
    protected Vector3 OwnerAim;

    public GenericSkill activatorSkillSlot { get; set; }

    public override void OnEnter()
    {
        base.OnEnter();
        // Explicit override first, then the skill slot, then the [Kind] fallback.
        row = RowOverride ?? Survivors.RowFor(activatorSkillSlot) ?? FallbackRow();
        rt = characterBody ? characterBody.GetComponent<HeroRuntime>() : null;
        anim = DeadlockAnimator.Of(characterBody);
        if (isAuthority) OwnerAim = GetAimRay().direction;
        if (row != null) LorviroTest.Report("skill:" + row.Id, detail: characterBody ? characterBody.baseNameToken : "");
    }

    // Resolves the row by matching this state's [Kind] against the owner hero's
    // skills sheet.
    SkillRow FallbackRow()
    {
        string hero = Survivors.HeroOf(characterBody);
        var kindAttr = (KindAttribute)System.Attribute.GetCustomAttribute(GetType(), typeof(KindAttribute));
        if (hero == null || kindAttr == null) return null;
        foreach (var candidate in Sheet.SkillsOf(hero))
            if (candidate.Kind == kindAttr.Kind) return candidate;
        return null;
    }

    // Authority aims fresh; other peers replay the owner direction the state
    // arrived with.
    protected Vector3 ThrowDir => isAuthority || OwnerAim == Vector3.zero
        ? GetAimRay().direction
        : OwnerAim;

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(RowOverride?.Id ?? "");
        writer.Write(HurtBoxReference.FromHurtBox(LockTarget));
        writer.Write(OwnerAim);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        string id = reader.ReadString();
        // An empty id means no override.
        if (!string.IsNullOrEmpty(id)) RowOverride = Sheet.Skill(id);
        LockTarget = reader.ReadHurtBoxReference().ResolveHurtBox();
        OwnerAim = reader.ReadVector3();
    }

    // The owner picks the target; other peers use the one it sent. Null when no
    // living target is held — callers keep their plain-throw path.
    protected HurtBox LockOn(float range)
    {
        if (isAuthority) LockTarget = AimTarget(range);
        if (LorviroTest.Active)
            Log.Info("lock-on " + row?.Id + " (" + (isAuthority ? "owner" : "") + (Server ? " server" : "") + "): " +
                (LockTarget && LockTarget.healthComponent ? LockTarget.healthComponent.name : "no target"));
        return !LockTarget || !LockTarget.healthComponent || !LockTarget.healthComponent.alive
            || !LockTarget.healthComponent.body ? null : LockTarget;
    }

    Vector3 lastMotionPos;

    // Travel direction: the owner keeps the given direction; everyone else follows
    // the way their body is actually moving, unless it is standing still.
    protected Vector3 MotionDir(Vector3 current)
    {
        Vector3 pos = transform.position;
        Vector3 delta = pos - lastMotionPos; // measured since last call, ours or theirs
        delta.y = 0f;
        bool first = lastMotionPos == Vector3.zero;
        lastMotionPos = pos;
        return isAuthority || first || delta.sqrMagnitude < 0.0025f ? current : delta.normalized;
    }

    protected void SlowWhileActive(float mult)
    {
        if (mult < 1f && characterMotor && slow == null)
            slow = characterMotor.AddWalkSpeedPenalty(1f - mult);
    }

    public override void OnExit()
    {
        if (slow != null && characterMotor) characterMotor.RemoveWalkSpeedPenalty(slow);
        slow = null;
        base.OnExit();
    }

    protected Vector3 MuzzlePos(bool left = false)
    {
        Transform t = Fx.Muzzle(characterBody, left);
        return t ? t.position : GetAimRay().origin;
    }

    // Cone search along the firing ray. Smallest angular offset wins.
    protected HurtBox AimTarget(float range, float angle = 15f)
    {
        return AimTargetOf(characterBody, range, angle);
    }

    public static HurtBox AimTargetOf(CharacterBody body, float range, float angle = 15f)
    {
        if (!body || !body.inputBank) return null;
        Ray ray = body.inputBank.GetAimRay();
        var search = new BullseyeSearch
        {
            teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
            filterByLoS = true,
            searchOrigin = ray.origin,
            searchDirection = ray.direction,
            maxDistanceFilter = range,
            maxAngleFilter = angle,
            sortMode = BullseyeSearch.SortMode.Angle,
        };
        search.RefreshCandidates();
        search.FilterOutGameObject(body.gameObject);
        return search.GetResults().FirstOrDefault(h =>
            h && h.healthComponent && h.healthComponent.alive && h.healthComponent.body);
    }

    // Swaps every slot to the disabled skill while on; unsetting hands each slot
    // back to its own skill.
    protected void LockSkills(bool on)
    {
        var disabled = CharacterBody.CommonAssets.disabledSkill;
        if (!isAuthority || !skillLocator || !disabled) return;
        foreach (var slot in new[] { skillLocator.primary, skillLocator.secondary, skillLocator.utility, skillLocator.special })
        {
            if (!slot) continue;
            if (on) slot.SetSkillOverride(this, disabled, GenericSkill.SkillOverridePriority.Contextual);
            else slot.UnsetSkillOverride(this, disabled, GenericSkill.SkillOverridePriority.Contextual);
        }
    }

    // Gives the activating slot one stock back (authority only).
    protected void RefundStock()
    {
        if (isAuthority && activatorSkillSlot) activatorSkillSlot.AddOneStock();
    }

    protected int Sound(string moment) => Fx.Sound(row?.Id, moment, transform.position);

    protected bool Server => NetworkServer.active;

    protected float Coef => row.DamagePct / 100f;

    public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
}
