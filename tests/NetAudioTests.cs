using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DeadlockOfRain;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The mod's network messages, its audio and its voice lines, as the host reaches them on the started mod.
[Collection("start")]
public class NetAudioTests
{
    private readonly Started start;
    public NetAudioTests(Started start) => this.start = start;

    // Events the tests play, each with one short clip (16-bit mono at 44.1 kHz).
    static readonly string[] Events = { "Haze.Finesse.Dagger.Cast", "Haze.Finesse.Dagger.Projectile.Hit", "vo:haze/haze_select" };
    static readonly object gate = new object();
    static bool audio;

    // The cache's sounds (sounds/sounds.json and its WAV files), then the mixer started as Plugin.Awake starts it.
    private void Audio()
    {
        lock (gate)
        {
            if (audio) return;
            audio = true;
            var dir = Path.Combine(DeadlockCache.Dir, "sounds");
            Directory.CreateDirectory(dir);
            var index = new StringBuilder("{\n");
            for (int i = 0; i < Events.Length; i++)
            {
                File.WriteAllBytes(Path.Combine(dir, "clip_" + i + ".wav"), Wav(0.1f));
                index.Append($"  \"{Events[i]}\": {{ \"volume\": 1, \"files\": [\"clip_{i}.wav\"] }},\n");
            }
            File.WriteAllText(Path.Combine(dir, "sounds.json"), index.Append("}\n").ToString());
            DeadlockAudio.Init();
            for (int i = 0; i < 200 && !DeadlockAudio.Loaded; i++) Thread.Sleep(10);
            Assert.True(DeadlockAudio.Loaded);
        }
    }

    static byte[] Wav(float seconds)
    {
        int frames = (int)(44100 * seconds);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(44100 * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 2);
        for (int f = 0; f < frames; f++) w.Write((short)(8000 * Math.Sin(f * 2 * Math.PI * 440 / 44100)));
        return ms.ToArray();
    }

    // A copy of a hero's body, started, played by the local player.
    private static CharacterBody Body(string hero)
    {
        var body = UnityEngine.Object.Instantiate(Survivors.Bodies[hero]).GetComponent<CharacterBody>();
        body.isPlayerControlled = true;
        Loop.Step();
        return body;
    }

    [Fact]
    public void Relay_SoundSent_IsReceivedAndPlaysTheRowsEvent()
    {
        Audio();
        Assert.Contains("lorviro.deadlockofrain;" + Net.CoopVersion + ";haze,", string.Join("|", NetworkModCompatibilityHelper.networkModList));
        int received = Relay.Received, played = DeadlockAudio.Played;
        Relay.Sound("haze_sleep_dagger", "hit", Vector3.zero);
        Loop.Step();
        Assert.Equal(received + 1, Relay.Received);
        Assert.Equal(played + 1, DeadlockAudio.Played);
    }

    // On a hosted game the relay goes over the wire: the shot reaches the host's client as a message and, resolved to
    // the spawned shooter by its id, breaks the shooter's smoke.
    [Fact]
    public void Relay_ShotOnAHostedGame_ArrivesAsAMessageAndBreaksTheShootersSmoke()
    {
        var network = new GameObject("network").AddComponent<RoR2.Networking.NetworkManagerSystem>();
        network.StartHost();
        try
        {
            var body = Body("haze");
            NetworkServer.Spawn(body.gameObject);
            Buffs.AddTimed(body, "smoke", 5f);
            Assert.Equal(1, Buffs.Count(body, "smoke"));
            int received = Relay.Received;
            Relay.Shot(body, false);
            Loop.Step();
            Assert.Equal(received + 1, Relay.Received);
            Assert.Equal(0, Buffs.Count(body, "smoke"));
        }
        finally
        {
            network.StopHost();
            UnityEngine.Object.Destroy(network.gameObject);
        }
    }

    [Fact]
    public void Skill_CastPlaysItsSoundRowsEvent()
    {
        Audio();
        var body = Body("haze");
        int played = DeadlockAudio.Played;
        Assert.True(body.skillLocator.secondary.ExecuteIfReady());
        Assert.Equal(played + 1, DeadlockAudio.Played);
    }

    // The select line waits 2 s after the player's body starts on a new stage; a respawn on the same stage is silent.
    [Fact]
    public void Voice_SelectLinePlaysOncePerStage_WhenThePlayersBodyStarts()
    {
        Audio();
        var stage = new GameObject("stage").AddComponent<Stage>();
        try
        {
            int spoken = Voice.Spoken;
            Body("haze");
            Loop.Step(1f);
            Assert.Equal(spoken, Voice.Spoken);
            Loop.Step(1.5f);
            Assert.Equal(spoken + 1, Voice.Spoken);
            Body("haze");
            Loop.Step(3f);
            Assert.Equal(spoken + 1, Voice.Spoken);
        }
        finally { UnityEngine.Object.Destroy(stage.gameObject); }
    }
}
