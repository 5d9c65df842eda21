using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DeadlockOfRain
{
    /// <summary>
    /// Answers for things by the strings they carry. The strings all come out of the sheets, which is
    /// the point of having generated them.
    /// </summary>
    public static class Sheet
    {
        public static Sheets.HeroRow Hero(string id) => id != null ? Sheets.HeroRow.All.FirstOrDefault(h => h.Id == id) : null;
        public static Sheets.StatRow Stats(string hero) => Sheets.StatRow.All.First(s => s.Hero == hero);
        public static Sheets.AnimRow Anims(string hero) => Sheets.AnimRow.All.First(a => a.Hero == hero);

        public static System.Collections.Generic.IEnumerable<Sheets.SkillRow> SkillsOf(string hero)
            => Sheets.SkillRow.All.Where(s => s.Hero == hero);
        public static Sheets.SkillRow SkillOf(string hero, string slot)
            => Sheets.SkillRow.All.First(s => s.Hero == hero && s.Slot == slot);

        // The thing that is fired and the table that describes it can know each other by name, so a skill
        // never has a number typed into it.
        private static System.Collections.Generic.Dictionary<string, Sheets.SkillRow> skills;
        public static Sheets.SkillRow Skill(string id)
        {
            if (skills == null) skills = Sheets.SkillRow.All.ToDictionary(s => s.Id);
            return id != null && skills.TryGetValue(id, out var s) ? s : null;
        }

        private static System.Collections.Generic.Dictionary<string, Sheets.BuffRow> buffs;
        public static Sheets.BuffRow Buff(string id)
        {
            if (buffs == null) buffs = Sheets.BuffRow.All.ToDictionary(s => s.Id);
            return id != null && buffs.TryGetValue(id, out var s) ? s : null;
        }

        private static System.Collections.Generic.Dictionary<string, Sheets.EffectRow> effects;
        public static Sheets.EffectRow Effect(string id)
        {
            if (effects == null) effects = Sheets.EffectRow.All.ToDictionary(s => s.Id);
            return id != null && effects.TryGetValue(id, out var s) ? s : null;
        }

        private static System.Collections.Generic.Dictionary<string, Sheets.SoundRow> sounds;
        public static Sheets.SoundRow Sound(string skill)
        {
            if (sounds == null) sounds = Sheets.SoundRow.All.ToDictionary(x => x.Skill);
            return skill != null && sounds.TryGetValue(skill, out var s) ? s : null;
        }

        /// <summary>Sheets hand colours out as hex; Unity wants a struct.</summary>
        public static Color Color(string hex) => ColorUtility.TryParseHtmlString(hex, out var c) ? c : UnityEngine.Color.white;

        /// <summary>The language token for a kind of thing and its id, in upper case.</summary>
        public static string Token(string kind, string id) => $"DLR_{kind}_{id}".ToUpperInvariant();
    }

    /// <summary>
    /// Verlet chains along a bone hierarchy: each bone keeps the place it was in last frame, carries on
    /// where it was going, is pulled back toward where the animation put it - so a hit flings it back
    /// and it returns bouncing - and is held to the bone's own length.
    ///
    /// The capsules that keep the chains out of the body are sized as shares of the height it is given.
    /// </summary>
    public sealed class SpringBones : MonoBehaviour
    {
        public string[] Roots;
        public float Stiffness;
        public float Damping;
        public float Gravity;
        public float Height;

        private sealed class Chain
        {
            public Transform[] Bones;
            public Vector3[] Pos, Prev, Target;
            public Quaternion[] Rest, Written;
            public float[] Length;
        }

        private readonly System.Collections.Generic.List<Chain> chains = new();
        private readonly System.Collections.Generic.List<(Transform a, Transform b, float r)> capsules = new();
        private float groundY = float.NegativeInfinity;
        private float nextGround;
        private Vector3 lastRoot;
        private bool primed, built;
        private DeadlockAnimator anim;

        /// <summary>
        /// The furthest, in degrees, a bone may swing away from the direction the animation gives it.
        /// </summary>
        private const float MaxBend = 75f;

        public static SpringBones Add(GameObject model, Sheets.AnimRow rows, float height)
        {
            if (rows.SpringRoots.Length == 0 || rows.SpringRoots[0] == "none") return null;
            var c = model.AddComponent<SpringBones>();
            c.Roots = rows.SpringRoots;
            c.Stiffness = rows.SpringStiffness;
            c.Damping = rows.SpringDamping;
            c.Gravity = rows.SpringGravity;
            c.Height = height;
            return c;
        }

        private void Build()
        {
            built = true;
            var bones = GetComponentsInChildren<Transform>(true);
            Transform Find(string o)
            {
                foreach (var t in bones) if (t.name == o) return t;
                return null;
            }
            // A chain runs from its root down to a leaf, at each bone following the child with the most
            // bones under it.
            foreach (var root in Roots ?? new string[0])
            {
                var start = Find(root);
                if (!start)
                {
                    Log.Warn($"springs: no bone {root}");
                    continue;
                }
                var list = new System.Collections.Generic.List<Transform> { start };
                for (var t = start; t.childCount > 0;)
                {
                    Transform best = null;
                    int most = -1;
                    foreach (Transform c in t)
                    {
                        int n = c.GetComponentsInChildren<Transform>(true).Length;
                        if (n > most) { most = n; best = c; }
                    }
                    list.Add(best);
                    t = best;
                }
                if (list.Count < 2) continue;
                var ch = new Chain { Bones = list.ToArray() };
                int count = ch.Bones.Length;
                ch.Pos = new Vector3[count]; ch.Prev = new Vector3[count]; ch.Target = new Vector3[count];
                ch.Rest = new Quaternion[count]; ch.Written = new Quaternion[count]; ch.Length = new float[count];
                for (int i = 0; i < count; i++)
                {
                    ch.Rest[i] = ch.Bones[i].localRotation;
                    ch.Written[i] = new Quaternion(0, 0, 0, 0);
                }
                chains.Add(ch);
            }

            // What it is pushed out of: a capsule along each limb, and up the middle, so the chains do not
            // swing through the body.
            void Cap(string a, string b, float share)
            {
                var A = Find(a); var B = Find(b);
                if (A && B) capsules.Add((A, B, share * Height));
            }
            Cap("pelvis", "spine_3", 0.11f);
            Cap("spine_3", "head", 0.08f);
            Cap("leg_upper_L", "leg_lower_L", 0.05f);
            Cap("leg_upper_R", "leg_lower_R", 0.05f);
            Cap("arm_upper_L", "arm_lower_L", 0.035f);
            Cap("arm_upper_R", "arm_lower_R", 0.035f);
        }

        /// <summary>A teleport or a reposition: start again at wherever things are.</summary>
        public void Reset() => primed = false;

        private void LateUpdate()
        {
            if (!anim) anim = GetComponent<DeadlockAnimator>();
            if (!anim || !anim.isActiveAndEnabled) Step(Time.deltaTime); // A corpse - or any model without the animator - still swings.
        }

        /// <summary>
        /// Move the hair and the swinging parts, once per displayed frame.
        ///
        /// A bone's rotation is put back to its rest only if it is still what this chain last wrote,
        /// so anything else that has set it since is left alone.
        /// </summary>
        public void Step(float dt)
        {
            if (!built) Build();
            if (dt <= 0f || chains.Count == 0) return;
            dt = Mathf.Min(dt, 0.033333335f);

            var root = transform.position;
            if (primed && (root - lastRoot).sqrMagnitude > 25f)
            {
                primed = false;
            }
            lastRoot = root;

            if (Time.time >= nextGround)
            {
                nextGround = Time.time + 0.2f;
                groundY = Physics.Raycast(root + Vector3.up * 1.5f, Vector3.down, out var rayHit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? rayHit.point.y : float.NegativeInfinity;
            }

            float keep = 1f - Damping;
            float pull = 1f - Mathf.Pow(1f - Mathf.Clamp01(Stiffness), dt * 60f);
            var down = Vector3.down * Gravity * dt * dt;

            foreach (var ch in chains)
            {
                int count = ch.Bones.Length;
                for (int i = 0; i < count; i++)
                {
                    var b = ch.Bones[i];
                    if (!b) return; // The bone set was swapped.
                    // Put it back only if it is still what this chain last put there.
                    if (b.localRotation == ch.Written[i]) b.localRotation = ch.Rest[i];
                }
                for (int i = 0; i < count; i++) ch.Target[i] = ch.Bones[i].position;
                for (int i = 1; i < count; i++) ch.Length[i] = Vector3.Distance(ch.Target[i], ch.Target[i - 1]);

                if (!primed)
                {
                    for (int i = 0; i < count; i++) { ch.Pos[i] = ch.Target[i]; ch.Prev[i] = ch.Target[i]; }
                    continue;
                }

                ch.Pos[0] = ch.Target[0]; // A hair or a tail takes its first bone's place exactly.
                for (int i = 1; i < count; i++)
                {
                    var p = ch.Pos[i];
                    var carried = (p - ch.Prev[i]) * keep;  // Carry on
                    ch.Prev[i] = p;
                    p += carried + down;
                    float share = i / (float)(count - 1);
                    p += (ch.Target[i] - p) * pull * Mathf.Lerp(1.8f, 0.45f, share); // Return - looser toward the end, where the whip comes from

                    // Hold it the length the bone really is, and never let it swing further than MaxBend
                    // from where the animation points it.
                    var parent = ch.Pos[i - 1];
                    var dir = p - parent;
                    var rest = ch.Target[i] - ch.Target[i - 1];
                    if (dir.sqrMagnitude < 1e-8f) dir = rest;
                    if (rest.sqrMagnitude > 1e-8f && Vector3.Angle(dir, rest) > MaxBend)
                    {
                        dir = Vector3.RotateTowards(rest, dir, MaxBend * Mathf.Deg2Rad, 0f);
                    }
                    p = parent + dir.normalized * ch.Length[i];

                    // From the third bone on, keep it out of the body's capsules.
                    if (i >= 2)
                    {
                        foreach (var (ca, cb, cr) in capsules) p = PushOut(p, ca.position, cb.position, cr);
                    }

                    // Keep it just above the ground.
                    if (p.y < groundY + 0.04f) p.y = groundY + 0.04f;
                    ch.Pos[i] = p;
                }

                for (int i = 0; i < count - 1; i++)
                {
                    // Each bone turns onto its child's new place.
                    var bone = ch.Bones[i];
                    var was = ch.Bones[i + 1].position - bone.position;
                    var now = ch.Pos[i + 1] - ch.Pos[i];
                    if (was.sqrMagnitude > 1e-8f && now.sqrMagnitude > 1e-8f)
                    {
                        bone.rotation = Quaternion.FromToRotation(was, now) * bone.rotation;
                    }
                }
                for (int i = 0; i < count; i++) ch.Written[i] = ch.Bones[i].localRotation;
            }
            primed = true;
        }

        /// <summary>
        /// Where a point sits once a capsule - the segment from a to b, with radius r - has been kept out of it.
        /// </summary>
        private static Vector3 PushOut(Vector3 p, Vector3 a, Vector3 b, float r)
        {
            var d = b - a;
            var t = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
            var on = a + d * t;
            var from = p - on;
            float mag = from.magnitude;
            if (mag >= r || mag < 1e-5f) return p;
            return on + from / mag * r;
        }
    }
}
