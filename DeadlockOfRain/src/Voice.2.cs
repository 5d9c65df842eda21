/*
 * A single persistent Voice object, made by Init, turns global body starts, teleporter finishes
 * and kills, plus skill activations on the local player's body, into voice lines picked from
 * VoiceRow.All by hero and trigger. Say picks a random matching row. Play gates it on recorded
 * audio, chance, the row's gap and whatever is already playing, then speaks one take or starts a
 * Chain coroutine. The fields lastLine, nextIdle, playing and chain are shared by all these paths,
 * and Update fires idle chatter on a random 120 to 300 s timer. DlrCard is a homing card moved by
 * sphere casts each physics step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DeadlockOfRain.Sheets;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace DeadlockOfRain
{
    /// <summary>Hero voice lines: stage start, skill callouts, multikills, idle chatter and leaving the stage.</summary>
    public sealed class Voice : MonoBehaviour
    {
        /// <summary>
        /// Kills more than 1.5 s apart start a new multikill count.
        /// </summary>
        private const float MultikillWindow = 1.5f;
        private const float IdleMin = 120f, IdleMax = 300f;

        /// <summary>
        /// Set once by Init. A second Init returns early, so the global events are subscribed only
        /// once.
        /// </summary>
        private static Voice instance;
        /// <summary>
        /// Counts every take spoken, so each take of a chain adds one.
        /// </summary>
        public static int Spoken;

        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// 0 means no take was started, which Play and Chain both treat as a failed play.
        /// </summary>
        private int playing;             // the take we started
        /// <summary>
        /// The -999 start lets the first line and first kill pass every gap and window check.
        /// </summary>
        private float lastLine = -999f;
        private float lastKill = -999f;
        private float nextIdle;
        private RoR2.Stage selectedOn;
        private RoR2.CharacterBody watched;
        /// <summary>
        /// burst counts kills in the current window. burstLevel is the highest threshold already
        /// voiced in it, so each multikill line fires once per burst.
        /// </summary>
        private int burst, burstLevel;   // multikill progress for the local player
        private Coroutine chain;
        /// <summary>
        /// Keyed by row Id, each queue holds the takes still left in that row's shuffled deck.
        /// </summary>
        private readonly Dictionary<string, Queue<int>> decks = new Dictionary<string, Queue<int>>();

        public static void Init()
        {
            if (instance) return;
            var go = new GameObject("DeadlockOfRainVoice");
            // The object survives stage loads, so the handlers subscribed below stay attached for
            // the whole session.
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<Voice>();
            RoR2.CharacterBody.onBodyStartGlobal += instance.OnBodyStart;
            RoR2.TeleporterInteraction.onTeleporterFinishGlobal += instance.OnTeleporterFinish;
            RoR2.GlobalEventManager.onCharacterDeathGlobal += instance.OnDeath;
        }

        private static string HeroOfBody(RoR2.CharacterBody b) => b ? Survivors.HeroOf(b) : null;
        private static bool IsLocalPlayer(RoR2.CharacterBody b) =>
            b && b.isPlayerControlled && b.hasEffectiveAuthority;

        private void OnBodyStart(RoR2.CharacterBody body)
        {
            if (!IsLocalPlayer(body)) return;
            // Unhooking the previous body keeps respawns from stacking skill handlers.
            if (watched) watched.onSkillActivatedAuthority -= OnSkill;
            watched = body;
            body.onSkillActivatedAuthority += OnSkill;

            var hero = HeroOfBody(body);
            // A non-hero body is still watched, but Update ignores it because its hero is null.
            if (hero == null) return;

            nextIdle = Time.time + UnityEngine.Random.Range(IdleMin, IdleMax);
            // selectedOn remembers the stage, so a second body start on the same stage, such as a
            // respawn, gets no select line.
            if (RoR2.Stage.instance && RoR2.Stage.instance != selectedOn)
            {
                selectedOn = RoR2.Stage.instance;
                StartCoroutine(After(2f, () => Say(hero, "select", important: true)));
            }
        }

        private void OnTeleporterFinish(RoR2.TeleporterInteraction tp)
        {
            // Every player master is checked, but only locally controlled bodies speak.
            foreach (var master in RoR2.PlayerCharacterMasterController.instances)
            {
                var body = master && master.master ? master.master.GetBody() : null;
                if (!IsLocalPlayer(body)) continue;
                var hero = HeroOfBody(body);
                if (hero != null) Say(hero, "unselect", important: true);
            }
        }

        private void OnSkill(RoR2.GenericSkill gs)
        {
            var row = Survivors.RowFor(gs);
            if (row != null) SkillLine(row);
        }

        /// <summary>A "quote the skill that's firing" line.</summary>
        public static void SkillLine(SkillRow row)
        {
            if (!instance || row == null) return;
            // Equipment lines are marked important, so they can cut in over a line that is
            // playing.
            instance.Say(row.Hero, "skill", row.Id, important: row.Slot == "equipment");
        }

        private void OnDeath(RoR2.DamageReport r)
        {
            var b = r?.attackerBody;
            if (!IsLocalPlayer(b)) return;
            var hero = HeroOfBody(b);
            if (hero == null) return;
            // Kills at 0, 1.0 and 2.0 s build burst to 3. A kill at 3.6 s, 1.6 s after the last,
            // resets it to 1.
            if (Time.time - lastKill > MultikillWindow) { burst = 0; burstLevel = 0; }
            lastKill = Time.time;
            burst++;
            // With multikill rows at 2 and 3 kills, the third quick kill has burst 3 and
            // burstLevel 2, so the 3-kill row is picked.
            var best = VoiceRow.All
                .Where(v => v.Hero == hero && v.Trigger == "multikill" && burst >= v.Kills && v.Kills > burstLevel)
                .OrderByDescending(v => v.Kills)
                .FirstOrDefault();
            if (best == null) return;
            // burstLevel rises even if Play later drops the line on chance or gap.
            burstLevel = (int)best.Kills;
            StartCoroutine(After(0.4f, () => Play(best, false)));
        }

        private void Update()
        {
            if (!watched) return;
            var hero = HeroOfBody(watched);
            if (hero == null || !watched.healthComponent || !watched.healthComponent.alive) return;
            // The timer is rescheduled each time it fires, but the line is skipped if anything was
            // said in the last 120 s.
            if (Time.time < nextIdle) return;
            nextIdle = Time.time + UnityEngine.Random.Range(IdleMin, IdleMax);
            if (Time.time - lastLine < IdleMin) return;          // spoke recently enough
            Say(hero, "idle");
        }

        private void Say(string hero, string trigger, string skill = null, int kills = 0, bool important = false)
        {
            // The skill filter applies only when a skill id is passed.
            var pool = VoiceRow.All.Where(v => v.Hero == hero && v.Trigger == trigger && (skill == null || v.Skill == skill)).ToList();
            if (pool.Count == 0) return;
            Play(pool[rng.Next(pool.Count)], important);
        }

        private void Play(VoiceRow v, bool important)
        {
            var ev = "vo:" + v.Group;
            if (!DeadlockAudio.Has(ev)) return;                  // no take recorded (or imported) for this line yet
            // NextDouble is in [0, 1), so a Chance of 0.3 passes about 30% of the time and a
            // Chance of 1 always passes.
            if (rng.NextDouble() > v.Chance) return;             // most skill lines don't fire on most casts
            if (Time.time - lastLine < v.Gap) return;            // not too soon after the last line
            // An important line stops the current take. An ordinary one gives way to it.
            if (DeadlockAudio.IsPlaying(playing) || chain != null)
            {
                if (!important) return;                          // select/unselect and equipment lines cut in
                DeadlockAudio.Stop(playing);
            }
            // A running chain is only reached here when the new line is important, and is ended
            // before the new one starts.
            if (chain != null) { StopCoroutine(chain); chain = null; }

            // StartCoroutine runs Chain up to its first yield at once. If the first take failed,
            // Chain has already finished and cleared chain, so a non-zero playing shows it is
            // still running.
            if (v.Chain > 0) { Coroutine c = StartCoroutine(Chain(v, ev)); if (playing != 0) chain = c; return; }

            playing = Speak(v, ev, NextTake(v, ev));
            if (playing == 0) return;
            lastLine = Time.time;
            // Speaking pushes the next idle line a fresh 120 to 300 s away.
            nextIdle = Time.time + UnityEngine.Random.Range(IdleMin, IdleMax);
            Spoken++;
            LorviroTest.Report("voice-lines", true, v.Id);
        }

        /// <summary>A line, with the hero's gain: the voice-overs come in quieter than the ability sounds.</summary>
        private static int Speak(VoiceRow v, string ev, int take) =>
            DeadlockAudio.Play(ev, null, false, 1.15f * (Sheet.Hero(v.Hero)?.VoiceGain ?? 1), take);

        /// <summary>Which take: -1 for single-take lines, else the next of a shuffled deck — they can't repeat back to back, which on a thing that fires this often would be the whole tell.</summary>
        private int NextTake(VoiceRow v, string ev)
        {
            // Rows without a chain or a skip list get -1, the single-take case.
            if (v.Chain <= 0 && v.SkipTakes == "none") return -1;
            if (!decks.TryGetValue(v.Id, out var deck) || deck.Count == 0)
            {
                // SkipTakes is a comma list such as "0, 2", which skips takes 0 and 2. Entries
                // that don't parse as integers are ignored.
                var skip = new HashSet<int>();
                if (v.SkipTakes != "none")
                    foreach (var s in v.SkipTakes.Split(','))
                        if (int.TryParse(s.Trim(), out var n)) skip.Add(n);
                // Negative takes are never dealt, and if every take is skipped the line falls back
                // to -1.
                var takes = DeadlockAudio.Takes(ev).Where(t => t >= 0 && !skip.Contains(t)).ToList();
                if (takes.Count == 0) return -1;
                // A Fisher-Yates shuffle, so each order of the takes is equally likely.
                for (int i = takes.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); (takes[i], takes[j]) = (takes[j], takes[i]); }
                decks[v.Id] = deck = new Queue<int>(takes);
            }
            // Each take is dealt once before the deck is rebuilt on the next call.
            return deck.Dequeue();
        }

        /// <summary>The run: takes one after another, 0.15 s apart, until <c>chain</c> time is up; a new line (<see cref="Play"/>) ends it at once.</summary>
        private IEnumerator Chain(VoiceRow v, string ev)
        {
            float end = Time.time + v.Chain;
            // Marking the start lets gap checks count from the chain's beginning.
            lastLine = Time.time;
            nextIdle = Time.time + UnityEngine.Random.Range(IdleMin, IdleMax);
            while (Time.time < end)
            {
                int take = NextTake(v, ev);
                playing = Speak(v, ev, take);
                // A take that fails to start ends the chain early.
                if (playing == 0) break;
                if (LorviroTest.Active)
                    Log.Info($"Lorviro test: voice chain {v.Id}: take {take} at {Time.time - (end - v.Chain):F1} s");
                Spoken++;
                LorviroTest.Report("voice-lines", true, v.Id);
                while (DeadlockAudio.IsPlaying(playing)) yield return null;
                lastLine = Time.time;
                // The end time is checked only after this pause, so a take starting just before it
                // can run past it.
                yield return new WaitForSeconds(0.15f);
            }
            // Only a natural end reaches here. When Play stops the coroutine, it clears chain
            // itself.
            chain = null;
        }

        private IEnumerator After(float s, Action a) { yield return new WaitForSeconds(s); a(); }
    }

    /// <summary>A homing card shot: it seeks the nearest enemy and applies its suit's effect on hit.</summary>
    public sealed class DlrCard : MonoBehaviour
    {
        /// <summary>
        /// With a 0.02 s step, that is 14.4 degrees of turn per step.
        /// </summary>
        private const float TurnRate = 720f;         // degrees a second — it comes after you, it doesn't snap

        /// <summary>The suit picks what the hit does; with <paramref name="damage"/> false the card is only for show.</summary>
        public static void Launch(RoR2.CharacterBody owner, SkillRow row, Vector3 from, Vector3 dir,
            RoR2.HurtBox target, CardSuit suit, bool damage)
        {
            var go = new GameObject("DlrCard_" + row.Id);
            go.transform.position = from;
            go.transform.rotation = Quaternion.LookRotation(dir);
            var c = go.AddComponent<DlrCard>();
            c.owner = owner;
            c.row = row;
            c.dir = dir.normalized;
            c.target = target;
            c.suit = suit;
            c.damage = damage;
            // The loop id is kept so Done and OnDestroy can stop the sound.
            c.loop = Fx.Loop(row.Id, from);
            c.vfx = Vfx.Play(row.Vfx, "loop", from, row.Radius, go.transform, suit: (int)suit);
        }

        private RoR2.CharacterBody owner;
        private SkillRow row;
        private Vector3 dir;
        private RoR2.HurtBox target;
        private CardSuit suit;
        private bool damage;
        private float travelled;
        private float nextLook;
        private int loop;
        private GameObject vfx;

        private bool Alive(RoR2.HurtBox hb) =>
            hb && hb.healthComponent && hb.healthComponent.alive && hb.healthComponent.body;

        private void FixedUpdate()
        {
            // Without an owner there is no team to compare, so the card removes itself.
            if (!owner) { Destroy(gameObject); return; }
            float dt = Time.fixedDeltaTime;
            var pos = transform.position;

            // While there is no live target, a new search runs at most every 0.1 s and takes the
            // first enemy Fx.Enemies returns within SeekRange.
            if (!Alive(target) && Time.time >= nextLook)
            {
                nextLook = Time.time + 0.1f;
                var near = Fx.Enemies(owner, pos, row.SeekRange, 1);
                target = near.Count > 0 ? near[0] : null;
            }
            if (Alive(target))
            {
                var want = (target.healthComponent.body.corePosition - pos).normalized;
                // A max magnitude change of 0 turns the direction without changing its length.
                dir = Vector3.RotateTowards(dir, want, TurnRate * Mathf.Deg2Rad * dt, 0f).normalized;
            }

            float step = row.Speed * dt;
            transform.rotation = Quaternion.LookRotation(dir);
            int mask = (int)RoR2.LayerIndex.world.mask | (int)RoR2.LayerIndex.entityPrecise.mask;
            // The cast spans this step's travel with a radius of at least 0.2, so a fast card
            // cannot skip past a thin collider between steps.
            if (Physics.SphereCast(pos, Mathf.Max(0.2f, row.Radius), dir, out var hit, step, mask,
                    QueryTriggerInteraction.Ignore))
            {
                var hb = hit.collider.GetComponent<RoR2.HurtBox>();
                bool enemy = hb && hb.healthComponent && hb.healthComponent.body &&
                             hb.healthComponent.body.teamComponent.teamIndex != owner.teamComponent.teamIndex;
                // A hit with no hurtbox is world geometry and goes to the else branch, which ends
                // the card there.
                if (hb && !enemy)
                {
                    // Passes through friendly bodies.
                    transform.position = pos + dir * step;
                }
                else
                {
                    transform.position = hit.point;
                    if (enemy) HitEnemy(hb, hit.point);
                    else { Fx.Sound(row.Id, "end", hit.point); Vfx.Play(row.Vfx, "end", hit.point, row.Radius, suit: (int)suit); }
                    Done();
                    return;
                }
            }
            else transform.position = pos + dir * step;

            // Friendly pass-throughs count toward range too. Once travelled exceeds Range, the
            // card ends where it is.
            travelled += step;
            if (travelled > row.Range) { Vfx.Play(row.Vfx, "end", transform.position, row.Radius, suit: (int)suit); Done(); }
        }

        private void HitEnemy(RoR2.HurtBox hb, Vector3 at)
        {
            var body = hb.healthComponent.body;
            if (damage)
            {
                // DamagePct is a percent, so 150 becomes 1.5. The Crit suit forces a crit with the
                // DeathMark colour.
                Fx.Hit(owner, hb, row.DamagePct / 100f, row.ProcCoefficient, at,
                    default(RoR2.DamageTypeCombo),
                    suit == CardSuit.Crit
                        ? RoR2.DamageColorIndex.DeathMark
                        : RoR2.DamageColorIndex.Default,
                    null, suit == CardSuit.Crit);
                // Whole stacks only, at least 1: a BuffStacks of 0.5 truncates to 0 and is raised
                // to 1.
                int stacks = Mathf.Max(1, (int)row.BuffStacks);
                // The default suit applies bleed.
                if (suit == default(CardSuit)) Buffs.Dot(owner, body, RoR2.DotController.DotIndex.Bleed, row.DotTime, stacks);
                else if (suit == CardSuit.Burn) Buffs.Dot(owner, body, RoR2.DotController.DotIndex.Burn, row.DotTime, stacks);
                else if (suit == CardSuit.Stun) Fx.Stun(hb.healthComponent, row.StunDuration);
                LorviroTest.Report("card:" + suit.ToString().ToLowerInvariant(), true, owner.baseNameToken);
                if (LorviroTest.Active) Log.Info($"card trick: {suit} on {body.name}");
            }
            // Sound and hit effect play even when damage is false.
            Fx.Sound(row.Id, "hit", at);
            Vfx.Play(row.Vfx, "hit", body ? body.corePosition : at, row.Radius, suit: (int)suit);
        }

        private void Done()
        {
            DeadlockAudio.Stop(loop);
            Vfx.Stop(vfx, 0.4f);
            Destroy(gameObject);
        }

        /// <summary>
        /// Also covers destruction by paths other than Done, such as losing the owner.
        /// </summary>
        private void OnDestroy() => DeadlockAudio.Stop(loop);
    }
}
