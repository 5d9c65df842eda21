using HG;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
namespace DeadlockOfRain {
// Character voice: voice rows name sound groups and triggers. One voice
// speaks at a time, lines have a gap, and idle chatter never cuts in on the
// important lines (the hero select line, the unselect line, equipment skills)
public sealed class Voice : MonoBehaviour
{
    /// <summary>
    /// Created once by Init and kept across scene loads, so the event hooks are added only once.
    /// </summary>
    static Voice instance;
    public static int Spoken;

    const float MultikillWindow = 1.5f;
    const float IdleMin = 120f, IdleMax = 300f;

    static readonly System.Random rng = new System.Random();
    /// <summary>
    /// Starting far in the past lets the first line and the first kill pass the gap and
    /// streak-window checks.
    /// </summary>
    float lastLine = -999f, lastKill = -999f;
    int playing;
    float nextIdle;
    Stage selectedOn;     // the line plays once per stage
    CharacterBody watched;
    int burst, burstLevel;   // kills in the current streak, and the strongest line played in it
    // a line's takes play through in a shuffled deck: every take gets heard
    // before any repeats
    readonly Dictionary<string, Queue<int>> decks = new Dictionary<string, Queue<int>>();
    Coroutine chain;

    public static void Init()
    {
        if (instance) return;
        GameObject go = new GameObject("DeadlockOfRainVoice");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<Voice>();
        CharacterBody.onBodyStartGlobal += instance.OnBodyStart;
        TeleporterInteraction.onTeleporterFinishGlobal += instance.OnTeleporterFinish;
        GlobalEventManager.onCharacterDeathGlobal += instance.OnDeath;
    }

    static string HeroOfBody(CharacterBody b)
    {
        if (!b) return null;
        return Survivors.HeroOf(b);
    }
    static bool IsLocalPlayer(CharacterBody b) => b && b.isPlayerControlled && b.hasEffectiveAuthority;

    // your body spawning is a fresh start: watch it use its skills, and when the
    // stage is new a hero says hello. Respawns on the same stage are caught by
    // the stage check
    void OnBodyStart(CharacterBody body)
    {
        if (!IsLocalPlayer(body)) return;
        // Unhook the previous body first, or a respawn would leave the old body's skill events
        // calling OnSkill too.
        if (watched) watched.onSkillActivatedAuthority -= OnSkill;
        watched = body;
        body.onSkillActivatedAuthority += OnSkill;
        string hero = HeroOfBody(body);
        if (hero == null) return;
        nextIdle = Time.time + UnityEngine.Random.Range(IdleMin, IdleMax);
        // A respawn on the same stage finds selectedOn already set to it and stays silent.
        if (Stage.instance && Stage.instance != selectedOn)
        {
            selectedOn = Stage.instance;
            StartCoroutine(After(2f, () => Say(hero, "select", null, 0, true)));
        }
    }

    // unselect line when the teleporter finishes
    void OnTeleporterFinish(TeleporterInteraction tp)
    {
        foreach (PlayerCharacterMasterController pm in PlayerCharacterMasterController.instances)
        {
            CharacterBody b = pm && pm.master ? pm.master.GetBody() : null;
            if (!IsLocalPlayer(b)) continue;
            string hero = HeroOfBody(b);
            if (hero != null) Say(hero, "unselect", null, 0, true);
        }
    }

    void OnSkill(GenericSkill gs)
    {
        Sheets.SkillRow row = Survivors.RowFor(gs);
        if (row != null) SkillLine(row);
    }

    // public entry for skill barks, so other casts can speak a skill's own line too
    public static void SkillLine(Sheets.SkillRow row)
    {
        if (!instance || row == null) return;
        // Equipment skills count as important, so they can cut off a line already playing.
        instance.Say(row.Hero, "skill", row.Id, 0, row.Slot == "equipment");
    }

    // kills get their call from the killer's voice, and a burst of kills plays
    // the strongest line the burst has reached, once per level
    void OnDeath(DamageReport r)
    {
        if (!(r?.attackerBody is CharacterBody attacker) || !IsLocalPlayer(attacker)) return;
        string hero = HeroOfBody(attacker);
        if (hero == null) return;
        // More than 1.5 s since the last kill starts a new streak. Kills at 0, 1.2 and 2.4 s all
        // count as one streak of 3.
        if (Time.time - lastKill > MultikillWindow) { burst = 0; burstLevel = 0; }
        lastKill = Time.time;
        burst++;
        Sheets.VoiceRow best = null;
        // Takes the highest Kills row the streak has reached that is above the level already
        // played. With rows at 2, 3 and 5 kills, kill 3 plays the 3 line, kill 4 plays nothing,
        // and kill 5 plays the 5 line.
        foreach (Sheets.VoiceRow v in Sheets.VoiceRow.All.Where(v =>
            v.Hero == hero && v.Trigger == "multikill" && burst >= v.Kills && v.Kills > burstLevel)
            .OrderByDescending(v => v.Kills))
            { best = v; break; }
        if (best == null) return;
        burstLevel = (int)best.Kills;
        StartCoroutine(After(0.4f, () => Play(best, false)));
    }

    void Update()
    {
        if (!watched) return;
        string hero = HeroOfBody(watched);
        if (hero == null || !watched.healthComponent || !watched.healthComponent.alive) return;
        if (Time.time < nextIdle) return;
        // Rescheduled before the recent-line check, so a skipped idle waits another 120–300 s
        // instead of retrying every frame.
        nextIdle = Time.time + UnityEngine.Random.Range(IdleMin, IdleMax);
        if (Time.time - lastLine < IdleMin) return; // a call or another voice spoke recently
        Say(hero, "idle", null, 0, false);
    }

    void Say(string hero, string trigger, string skill, int kills, bool important)
    {
        List<Sheets.VoiceRow> pool = Sheets.VoiceRow.All.Where(v =>
            v.Hero == hero && v.Trigger == trigger && (skill == null || v.Skill == skill)).ToList();
        if (pool.Count == 0) return;
        Play(pool[rng.Next(pool.Count)], important);
    }

    // one voice speaks at a time: others wait their gap out
    void Play(Sheets.VoiceRow v, bool important)
    {
        string ev = "vo:" + v.Group;
        if (!DeadlockAudio.Has(ev)) return; // voice not authored yet
        // Chance is read as a probability. NextDouble is below 1, so a Chance of 1 or more always
        // passes.
        if (rng.NextDouble() > v.Chance) return;
        // The gap applies to important lines too. Only a line already playing can be interrupted.
        if (Time.time - lastLine < v.Gap) return;
        // A running chain counts as busy even while it waits between takes.
        if (DeadlockAudio.IsPlaying(playing) || chain != null)
        {
            if (!important) return;
            DeadlockAudio.Stop(playing); // the important line interrupts small talk
        }
        if (chain != null) { StopCoroutine(chain); chain = null; }
        // A chain sets lastLine and counts its own takes, so it returns here.
        if (v.Chain > 0f) { Coroutine c = StartCoroutine(Chain(v, ev)); if (playing != 0) chain = c; return; }
        playing = Speak(v, ev, NextTake(v, ev));
        // Zero means nothing started. lastLine stays unchanged, so the failed line does not hold
        // back the next one.
        if (playing == 0) return;
        lastLine = Time.time;
        nextIdle = Time.time + UnityEngine.Random.Range(IdleMin, IdleMax);
        Spoken++;
        LorviroTest.Report("voice-lines", true, v.Id);
    }

    static int Speak(Sheets.VoiceRow v, string ev, int take)
    {
        // Voice lines get 1.15 times the hero's VoiceGain, or 1.15 when the hero has no entry.
        return DeadlockAudio.Play(ev, null, false, 1.15f * (Sheet.Hero(v.Hero)?.VoiceGain ?? 1f), take);
    }

    // line owns its deck: every take of the group plays before any repeats
    // (minus the takes the line's SkipTakes column names)
    int NextTake(Sheets.VoiceRow v, string ev)
    {
        // -1 means no particular take is requested.
        if (v.Chain <= 0f && v.SkipTakes == "none") return -1; // event names need no take resolution
        // Each row has its own deck, rebuilt from every take when it runs empty.
        if (!decks.TryGetValue(v.Id, out Queue<int> deck) || deck.Count == 0)
        {
            HashSet<int> skip = new HashSet<int>();
            if (v.SkipTakes != "none")
                foreach (string s in v.SkipTakes.Split(','))
                    if (int.TryParse(s.Trim(), out int n)) skip.Add(n);
            List<int> all = DeadlockAudio.Takes(ev).Where(t => t >= 0 && !skip.Contains(t)).ToList();
            // When every take is skipped or negative, no deck is stored, and the next call tries
            // again.
            if (all.Count == 0) return -1;
            // Fisher–Yates shuffle, so every order of takes is equally likely.
            for (int i = all.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (all[i], all[j]) = (all[j], all[i]);
            }
            decks[v.Id] = deck = new Queue<int>(all);
        }
        return deck.Dequeue();
    }

    // a chain line speaks once, then again after each take has played out,
    // until the chain time is up
    IEnumerator Chain(Sheets.VoiceRow v, string ev)
    {
        float end = Time.time + v.Chain;
        // Set before the first take so idle chatter and gaps treat the voice as busy from the
        // start.
        lastLine = Time.time; // the chain holds the voice
        nextIdle = Time.time + UnityEngine.Random.Range(IdleMin, IdleMax);
        while (Time.time < end)
        {
            int take = NextTake(v, ev);
            playing = Speak(v, ev, take);
            if (playing == 0) break;
            if (LorviroTest.Active)
                Log.Info($"Lorviro test: voice chain {v.Id}: take {take} at {Time.time - (end - v.Chain):F1} s");
            Spoken++;
            LorviroTest.Report("voice-lines", true, v.Id);
            // every take plays out, whatever its span: a chain that cut a take
            // short would speak lines the player never hears finished
            while (DeadlockAudio.IsPlaying(playing)) yield return null;
            lastLine = Time.time;
            // A short breath between takes, after which the end time is checked again.
            yield return new WaitForSeconds(0.15f);
        }
        // Clearing this lets Play treat the voice as free again. When a chain is cut off, Play
        // clears it instead.
        chain = null;
    }

    IEnumerator After(float s, Action a) { yield return new WaitForSeconds(s); a(); }
}

}
