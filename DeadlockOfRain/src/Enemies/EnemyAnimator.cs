/*
 * Plays an enemy model's legacy Animation clips. Setup adds the clips, and Init, run lazily on
 * first use, puts looping locomotion clips on layer 0 and one-shot clips on layer 1. Each
 * LateUpdate picks idle, airborne or one of four directional run clips from the body's flattened
 * motor velocity. Gesture cross-fades a one-shot clip over that and records when it should end, so
 * finished layer-1 states get switched off. Has and Length let attack states query clips before
 * touching them.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Animation = UnityEngine.Animation;

namespace DeadlockOfRain.Enemies;

/// <summary>
/// Deadlock's legacy Animation driving a body model. Locomotion: pick the idle or one of the
/// four 8-way run clips from horizontal velocity, blend in speed. Gestures (the attack clips)
/// override on a higher layer for their length then fall back.
/// </summary>
public sealed class EnemyAnimator : MonoBehaviour
{
    public string ModelId;
    public string RowId;

    Animation anim;
    Sheets.EnemyRow row;
    CharacterBody body;
    string current;
    float gestureUntil;

    public void Setup(string modelId, Sheets.EnemyRow r, HeroAsset asset, Transform[] bones)
    {
        ModelId = modelId;
        RowId   = r.Id;
        Animation a = gameObject.AddComponent<Animation>();
        a.playAutomatically = false;
        a.cullingType       = AnimationCullingType.AlwaysAnimate;
        foreach (KeyValuePair<string, AnimationClip> c in DeadlockAnimator.BuildClips(modelId, asset, bones, transform))
            a.AddClip(c.Value, c.Key);
    }

    void Init()
    {
        // Init runs from Start, Has and Describe; this check makes repeat calls free and lets Has
        // work even before Start.
        if (anim) return;
        anim = GetComponent<Animation>();
        row  = Sheet.Enemy(RowId);
        foreach (AnimationState s in anim)
        {
            bool loop = row != null
                        && (s.name == row.Idle || s.name == row.RunN || s.name == row.RunS || s.name == row.RunE || s.name == row.RunW || s.name == row.JumpAir);
            // Only the row's idle, four run and jump clips loop on the base layer; every other
            // clip is a one-shot gesture on layer 1, and with no row found every clip takes that
            // path.
            s.layer            = loop ? 0 : 1;
            s.wrapMode         = loop ? WrapMode.Loop : WrapMode.Once;
        }
    }

    void Start()
    {
        Init();
        body = GetComponentInParent<CharacterModel>()?.body;
    }

    public bool Has(string clip)
    {
        Init();
        // "none" is the sheet's marker for no clip.
        return anim && clip != "none" && anim[clip] != null;
    }

    public void Gesture(string clip, float speed = 1f)
    {
        if (!Has(clip)) return;
        AnimationState s = anim[clip];
        s.speed = speed;
        anim.Stop(clip);
        anim.CrossFade(clip, 0.15f);
        // The end time subtracts the fade, e.g. a 1.2 s clip at speed 2 ends 1.2/2 - 0.15 = 0.45 s
        // from now; the 0.05 floor keeps a zero speed from dividing.
        gestureUntil = Time.time + s.length / Mathf.Max(0.05f, speed) - 0.15f;
    }

    public float Length(string clip) => Has(clip) ? anim[clip].length : 0f;

    /// <summary>What's actually playing right now.</summary>
    public string Describe()
    {
        Init();
        if (!anim) return "no animation";
        List<string> p = new();
        foreach (AnimationState s in anim)
            if (s.enabled) p.Add($"{s.name} L{s.layer} w{s.weight:F2} t{s.normalizedTime:F2}");
        return p.Count > 0 ? string.Join(" | ", p) : "nothing playing";
    }

    void LateUpdate()
    {
        if (!anim || row == null) return;
        if (!body) body = GetComponentInParent<CharacterModel>()?.body;
        CharacterMotor motor = body ? body.characterMotor : null;
        Vector3 vel = motor ? motor.velocity : Vector3.zero;
        vel.y = 0f;
        float spd = vel.magnitude;

        string desired = row.Idle;
        float rate     = 1f;
        if (motor && !motor.isGrounded)
            desired = row.JumpAir;
        else if (spd > 0.6f)
        {
            Vector3 local = transform.InverseTransformDirection(vel / spd);
            // Ties favour forward/back, e.g. a local direction of (0.7, 0, -0.7) picks RunS.
            if (Mathf.Abs(local.z) >= Mathf.Abs(local.x)) desired = local.z >= 0f ? row.RunN : row.RunS;
            else                                          desired = local.x >= 0f ? row.RunE : row.RunW;
            // E.g. 10 m/s gives 2, clamped to 1.8; 2 m/s gives 0.4, raised to 0.6.
            rate = Mathf.Clamp(spd / 5f /* Deadlock run is 5 m/s-ish */, 0.6f, 1.8f);
        }
        if (!Has(desired)) desired = row.Idle;
        if (!Has(desired)) return;

        anim[desired].speed = rate;
        // Re-fade only on a change or when the clip has stopped, so a steady run is not restarted
        // every frame.
        if (desired != current || !anim.IsPlaying(desired))
        {
            anim.CrossFade(desired, 0.2f);
            current = desired;
        }

        // End finished gestures.
        if (Time.time > gestureUntil)
            foreach (AnimationState s in anim)
                if (s.layer == 1 && s.enabled && s.normalizedTime >= 1f) s.enabled = false;
    }
}
