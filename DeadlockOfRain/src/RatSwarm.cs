using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using DeadlockOfRain.Sheets;

namespace DeadlockOfRain
{
    // A crowd of rats pours outward and circles along the floor, then spreads over the reachable
    // targets: least-loaded first, nearest among equals, never past the per-target cap.
    public sealed class RatSwarm : MonoBehaviour
    {
        private CharacterBody owner;
        private SkillRow row;
        private float start;
        private float nextPick;
        private float nextBiteSound;
        private float idleSince;
        private int loop;
        private bool home;
        private readonly List<SRat> rats = new List<SRat>();
        private readonly Dictionary<HealthComponent, int> onTarget = new Dictionary<HealthComponent, int>();
        private List<HurtBox> enemies = new List<HurtBox>();
        private enum S { Pour, Wait, Seek, Leap, Latched, Drop, Home, Gone }
        private sealed class SRat
        {
            public Rat R;
            public S State;
            public HealthComponent Target;
            public HurtBox Box;                   // the hurtbox chosen at pick time (owner may move on before the rat arrives)
            public Transform Anchor;
            public Vector3 Local;                 // latch point, in the anchor's space
            public Vector3 LocalNormal;
            public Vector3 From;                  // leap start / drop start
            public Vector3 To;
            public float T0;
            public float NextBite;
            public float Angle;
            public float Delay;
            public bool Spent;
        }

        public static int Bites, Spent;

        // Sheet-tunable: BuffStacks rats on the floor, how many latch per target, when they give
        // up, when they come back. A second cast while some are out pours only the shortfall.
        public static void Begin(CharacterBody owner, SkillRow row)
        {
            var sw = owner.GetComponent<RatSwarm>();
            if (sw && sw.home)
                sw = null;                         // home rats finish their run; the cast pours a fresh crowd
            if (!sw)
            {
                sw = owner.gameObject.AddComponent<RatSwarm>();
                sw.owner = owner;
                sw.row = row;
            }
            sw.start = Time.time;
            sw.idleSince = -1f;
            int want = Mathf.Max(1, (int)row.BuffStacks);
            int have = 0;
            foreach (var r in sw.rats)
                if (r.State != S.Gone) have++;
            int draw = Mathf.Max(0, want - have);
            foreach (var r in RatCrowd.Take(draw))
                sw.rats.Add(new SRat { R = r, State = S.Pour, Angle = Random.value * Mathf.PI * 2f, Delay = Random.value * 0.5f });
            if (sw.loop == 0)
                sw.loop = Fx.Loop(row.Id, owner.footPosition);
            Log.Info($"rat swarm: {draw} rats out for {owner.GetUserName()} (server {NetworkServer.active}), {Bites} bites so far");
            LorviroTest.Report("rat-swarm", true, owner.baseNameToken);
        }

        private Vector3 Home => owner ? owner.footPosition : (rats.Count > 0 ? rats[0].R.Pos : transform.position);

        private void GoHome()
        {
            if (home) return;
            home = true;
            foreach (var r in rats)
                if (r.State != S.Gone) { Release(r); r.State = S.Home; }
            DeadlockAudio.Stop(loop);
            loop = 0;
            if (row != null)
                Fx.Sound(row.Id, "end", Home);
        }

        private void Release(SRat r)
        {
            if (r.Target && onTarget.TryGetValue(r.Target, out int n)) onTarget[r.Target] = Mathf.Max(0, n - 1);
            r.Target = null; r.Box = null; r.Anchor = null;
        }

        // ---------- target choice ----------

        // The hurtbox's foot on the floor, and whether the rat can route there at all: a flying
        // target counts only with a floor under it inside Reach below its core.
        private bool Reachable(HurtBox hb, out Vector3 foot)
        {
            var body = hb.healthComponent.body;
            foot = body ? body.footPosition : hb.transform.position;
            if (body && body.isFlying)
            {
                if (!Physics.Raycast(body.corePosition, Vector3.down, out var hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    return false;
                if (body.corePosition.y - hit.point.y > row.Reach) return false;
                foot = hit.point;
            }
            return true;
        }

        private int Cap(HurtBox hb)
        {
            var body = hb.healthComponent.body;
            return Mathf.RoundToInt(row.ChainCount * (body && body.isChampion && row.BossMult > 0f ? row.BossMult : 1f));
        }

        private void Pick()
        {
            enemies = owner ? Fx.Enemies(owner, owner.corePosition, row.SeekRange > 0f ? row.SeekRange : row.Range, 64) : new List<HurtBox>();
            enemies.RemoveAll(h => !Reachable(h, out _));
            foreach (var r in rats)
            {
                if (r.State != S.Wait) continue;
                HurtBox best = null;
                int bestLoad = int.MaxValue;
                float bestDist = float.MaxValue;
                foreach (var hb in enemies)
                {
                    onTarget.TryGetValue(hb.healthComponent, out int n);
                    if (n >= Cap(hb)) continue;
                    float d = (hb.transform.position - r.R.Pos).sqrMagnitude;
                    if (n < bestLoad || (n == bestLoad && d < bestDist))
                    {
                        best = hb; bestLoad = n; bestDist = d;
                    }
                }
                if (best)
                {
                    r.Target = best.healthComponent;
                    r.Box = best;
                    r.State = S.Seek;
                    onTarget.TryGetValue(best.healthComponent, out int n);
                    onTarget[best.healthComponent] = n + 1;
                }
            }
        }

        // ---------- behaviour ----------

        private void Update()
        {
            float age = Time.time - start;
            float dt = Time.deltaTime;
            if (!home && (!owner || !owner.healthComponent || !owner.healthComponent.alive))
                GoHome();
            if (!home && Time.time >= nextPick)
            {
                nextPick = Time.time + 0.25f;
                Pick();
            }
            Vector3 homeAt = Home;
            int live = 0;
            int chewing = 0;
            foreach (var r in rats)
            {
                if (r.State == S.Gone || r.R == null || !r.R.Go) continue;
                live++;
                var rat = r.R;
                // A rat on a target that died or vanished drops off and is spent instead of
                // clinging to its last bone until the cast times out.
                if ((r.State == S.Leap || r.State == S.Latched) && (!r.Target || !r.Target.alive))
                {
                    Release(r);
                    r.Spent = true;
                    r.State = S.Drop; r.T0 = Time.time; r.From = rat.Pos;
                }
                // A seeking rat tracks its hurtbox as the owner walks off and gives up past 1.5x
                // the pick's window, going back to circling; a leaping or latched rat that loses
                // its target drops.
                if ((r.State == S.Seek || r.State == S.Leap || r.State == S.Latched)
                    && (!r.Target || !r.Target.alive || !r.Box || (r.State == S.Seek && owner
                        && ((r.Box.transform.position - owner.corePosition).sqrMagnitude
                            > Sq(1.5f * (row.SeekRange > 0f ? row.SeekRange : row.Range))))))
                {
                    Release(r);
                    r.State = r.State == S.Seek ? S.Wait : S.Drop; r.T0 = Time.time; r.From = rat.Pos;
                }
                if (r.State == S.Seek || r.State == S.Leap || r.State == S.Latched) chewing++;
                switch (r.State)
                {
                    case S.Pour:
                    {
                        float k = Mathf.Clamp01((age - r.Delay) / 0.35f);
                        if (age < r.Delay) { rat.Show(false); break; }
                        var d = new Vector3(Mathf.Cos(r.Angle), 0f, Mathf.Sin(r.Angle));
                        rat.Run(homeAt + d * (0.3f + 2.2f * k), d, 9f, homeAt.y + 0.5f);
                        if (k >= 1f) r.State = S.Wait;
                        break;
                    }
                    case S.Wait:
                        r.Angle += dt * (6f / 2.5f);
                        var c = new Vector3(Mathf.Cos(r.Angle), 0f, Mathf.Sin(r.Angle));
                        rat.Run(homeAt + c * 2.5f, new Vector3(-c.z, 0f, c.x), 6f, homeAt.y + 0.5f);
                        break;
                    case S.Seek:
                    {
                        Reachable(r.Box, out var foot);
                        var to = foot - rat.Pos;
                        to.y = 0f;
                        float band = r.Target.body ? r.Target.body.radius : 0.5f;
                        if (to.magnitude < 2f + band)
                        {
                            r.State = S.Leap; r.T0 = Time.time; r.From = rat.Pos; rat.Phase = 0f;
                            var col = r.Box.collider;
                            var center = r.Target.body ? r.Target.body.corePosition : r.Box.transform.position;
                            var b = col ? col.bounds : new Bounds(center, Vector3.one);
                            // A point on the boundary facing back at the rat, jittered over the
                            // face, so rats on small bodies don't pile onto one shared point.
                            var outward = rat.Pos - center; outward.y = 0f;
                            outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward;
                            var probe = center + outward * (b.extents.magnitude + 1f)
                                + Vector3.up * Random.Range(-0.3f, 0.45f) * b.size.y;
                            var latch = col ? col.ClosestPoint(probe) : center + outward * band;
                            r.Anchor = r.Box.transform;
                            r.Local = r.Anchor.InverseTransformPoint(latch);
                            r.LocalNormal = r.Anchor.InverseTransformDirection(outward);
                        }
                        else
                            rat.Run(rat.Pos + to.normalized * Mathf.Min(to.magnitude, row.Speed * dt), to, row.Speed, rat.Pos.y + 0.5f);
                        break;
                    }
                    case S.Leap:
                    {
                        float f = Mathf.Clamp01((Time.time - r.T0) / 0.3f);
                        Vector3 to = r.Anchor ? r.Anchor.TransformPoint(r.Local) : r.From;
                        Vector3 pos = Vector3.Lerp(r.From, to, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 1.2f;
                        Vector3 ahead = to - r.From;
                        rat.Pose(pos, Quaternion.LookRotation(ahead.sqrMagnitude > 0.0001f ? ahead : Vector3.forward), 1, 1.6f);
                        if (f >= 1f)
                        {
                            r.State = S.Latched;
                            r.NextBite = Time.time + row.Interval * Random.Range(0.2f, 1f);
                        }
                        break;
                    }
                    case S.Latched:
                    {
                        var at = r.Anchor.TransformPoint(r.Local);
                        var normal = r.Anchor.TransformDirection(r.LocalNormal);
                        rat.Pose(at, Quaternion.LookRotation(-normal, Vector3.up), 0, 2.4f);
                        if (Time.time >= r.NextBite)
                        {
                            r.NextBite += row.Interval;
                            Bite(r, at);
                        }
                        break;
                    }
                    case S.Drop:
                    {
                        float age2 = Time.time - r.T0;
                        var p = r.From + Vector3.down * 0.5f * 30f * age2 * age2;
                        bool settled = false;
                        if (Physics.Raycast(r.From + Vector3.up, Vector3.down, out var hit, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && p.y <= hit.point.y)
                        {
                            p.y = hit.point.y;
                            settled = true;
                        }
                        else if (age2 > 1f) settled = true;   // no floor: gravity loses patience
                        rat.Pose(p, rat.Go.transform.rotation, 1, 1f);
                        if (settled)
                        {
                            if (r.Spent)
                            {
                                Vfx.Play(row.Vfx, "hit", p, 0.6f);
                                Gone(r);
                                Spent++;
                            }
                            else
                                r.State = home ? S.Home : S.Wait;   // released rats go back to circling
                        }
                        break;
                    }
                    case S.Home:
                    {
                        var to = homeAt - rat.Pos;
                        to.y = 0f;
                        if (to.magnitude < 0.8f || !owner)
                            Gone(r);
                        else
                            rat.Run(rat.Pos + to.normalized * Mathf.Min(to.magnitude, 14f * dt), to, 14f, rat.Pos.y + 0.5f);
                        break;
                    }
                }
            }
            // The loop is swarm noise; it follows actual chewing, not raw presence, so a crowd
            // that is only circling falls quiet after a moment.
            if (chewing > 0)
            {
                idleSince = -1f;
                if (loop == 0 && !home) loop = Fx.Loop(row.Id, homeAt);
            }
            else if (loop != 0)
            {
                if (idleSince < 0f) idleSince = Time.time;
                else if (Time.time - idleSince > 1.5f) { DeadlockAudio.Stop(loop); loop = 0; }
            }
            if (live == 0 && age > 1f) Destroy(this);
        }

        private static float Sq(float x) => x * x;

        private void Gone(SRat r)
        {
            r.State = S.Gone;
            if (r.R != null) { r.R.Show(false); RatCrowd.Give(new[] { r.R }); r.R = null; }
        }

        // Each bite flashes at the latch point and, on the server, damages the hurtbox; the bite
        // sound plays at most every 0.2 s.
        private void Bite(SRat r, Vector3 at)
        {
            Vfx.Play(row.Vfx, "hit", at);
            if (Time.time >= nextBiteSound)
            {
                nextBiteSound = Time.time + 0.2f;
                Fx.Sound(row.Id, "tick", at);
            }
            if (NetworkServer.active && owner && r.Box)
            {
                Fx.Hit(owner, r.Box, row.DamagePct / 100f, row.ProcCoefficient, at);
                Bites++;
            }
        }

        private void OnDestroy()
        {
            DeadlockAudio.Stop(loop);
            var back = new List<Rat>();
            foreach (var r in rats)
                if (r.R != null) back.Add(r.R);
            RatCrowd.Give(back);
        }
    }

    // A burst of rats: they leap out around a point, sprint off along the radius, then sink away.
    public sealed class RatBurst : MonoBehaviour
    {
        private List<Rat> rats;
        private Vector3[] at;
        private Vector3[] dir;
        private float start;
        private Vector3 center;

        public static void Play(Vector3 center, float radius, int count = 12)
        {
            var b = new GameObject("DeadlockRatBurst").AddComponent<RatBurst>();
            b.center = center;
            b.start = Time.time;
            b.rats = RatCrowd.Take(count);
            b.at = new Vector3[count];
            b.dir = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                float a = (i + Random.value * 0.6f) * Mathf.PI * 2f / count;
                b.dir[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                b.at[i] = center + b.dir[i] * radius * Random.Range(0.35f, 0.9f);
                b.rats[i].Phase = 0f;                      // revving
            }
        }

        private void Update()
        {
            float age = Time.time - start;
            for (int i = 0; i < rats.Count; i++)
            {
                var r = rats[i];
                if (r == null || !r.Go) continue;
                if (age < 0.35f)
                {
                    float f = age / 0.35f;
                    var p = at[i] + dir[i] * f * 1.2f + Vector3.up * (Mathf.Sin(f * Mathf.PI) * 1.4f - 0.3f * (1f - f));
                    r.Pose(p, Quaternion.LookRotation(dir[i] + Vector3.up * (1f - 2f * f)), 1, 1.2f);
                }
                else if (age < 1.3f)
                {
                    // off along the radius
                    r.Run(at[i] + dir[i] * (1.2f + (age - 0.35f) * 8f), dir[i], 8f, center.y + 0.5f);
                }
                else
                    r.Pose(r.Pos + Vector3.down * 1.2f * Time.deltaTime, r.Go.transform.rotation, 0, 2f);
            }
            if (age > 1.8f) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (rats != null) RatCrowd.Give(rats);
        }
    }

#if DLR_LEGACY_COPY
    // A lesser copy of RatBanner; the fuller one in RatBanner.cs is built (README, "Left out of the build").
    // A planted banner: it rises from the ground (Deploy), idles (Idle), and on the timer it
    // sinks back in (Undeploy).
    public sealed class RatBanner : MonoBehaviour
    {
        private float until;
        private float sinkFrom;
        private Animation anim;
        private string idle;

        public static void Plant(SkillRow row, Vector3 at, Vector3 facing)
        {
            facing.y = 0f;
            var rot = Quaternion.LookRotation(facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward);
            var built = PropModels.Build(row.Extra);
            var go = built != null ? built.Root : StandIn();
            var banner = go.AddComponent<RatBanner>();
            go.transform.SetPositionAndRotation(at, rot);
            go.transform.localScale = Vector3.one * ModelBuilder.GlobalScale;
            banner.until = Time.time + Mathf.Max(1f, row.ChainCount);
            var clips = Sheet.Effect(row.Extra)?.Clips ?? new string[0];
            if (built != null && built.Anim && clips.Length > 0 && clips[0] != "none")
            {
                banner.anim = built.Anim;
                string deploy = clips[0];
                banner.idle = clips.Length > 1 ? clips[1] : null;
                if (banner.anim[deploy]) { banner.anim[deploy].wrapMode = WrapMode.Once; banner.anim.Play(deploy); }
                if (banner.idle != null && banner.anim[banner.idle])
                {
                    banner.anim[banner.idle].wrapMode = WrapMode.Loop;
                    banner.anim.PlayQueued(banner.idle);
                }
            }
            Vfx.Play(row.Vfx, "banner", at, row.Reach, go.transform);
        }

        // A plain pole and cloth stand in when no model is built.
        private static GameObject StandIn()
        {
            var b = new GameObject("DeadlockBannerStandIn");
            var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(pole.GetComponent<Collider>());
            pole.transform.SetParent(b.transform, false);
            pole.transform.localScale = new Vector3(0.12f, 3.5f, 0.12f);
            pole.transform.localPosition = Vector3.up * 3.5f;
            pole.GetComponent<MeshRenderer>().sharedMaterial = new Material(ModelBuilder.Template) { color = new Color(0.35f, 0.25f, 0.15f) };
            var cloth = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(cloth.GetComponent<Collider>());
            cloth.transform.SetParent(b.transform, false);
            cloth.transform.localScale = new Vector3(0.05f, 1.6f, 2.2f);
            cloth.transform.localPosition = new Vector3(0f, 6f, 1.15f);
            cloth.GetComponent<MeshRenderer>().sharedMaterial = new Material(ModelBuilder.Template) { color = new Color(0.79f, 0.64f, 0.15f) };
            return b;
        }

        private void Update()
        {
            if (Time.time < until) return;
            if (sinkFrom == 0f) sinkFrom = Time.time;  // Undeploy: sink over 1.2 s
            transform.position += Vector3.down * Time.deltaTime * 6f * ModelBuilder.GlobalScale;
            if (Time.time - sinkFrom > 1.2f) Destroy(gameObject);
        }
    }
#endif
}
