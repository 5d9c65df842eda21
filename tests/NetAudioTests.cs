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
public class NetAudioTests : IDisposable
{
    private readonly Started start;
    private readonly System.Collections.Generic.List<GameObject> made = new System.Collections.Generic.List<GameObject>();
    public NetAudioTests(Started start) => this.start = start;

    // The bodies a test made leave the world with it.
    public void Dispose() { foreach (var o in made) UnityEngine.Object.Destroy(o); }

    // Events the tests play, each with one short clip (16-bit mono at 44.1 kHz).
    static readonly string[] Events = { "Haze.Finesse.Dagger.Cast", "Haze.Finesse.Dagger.Projectile.Hit", "vo:haze/haze_select", "vo:haze/haze_killstreak_start" };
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
            // A bank whose clip is missing, one whose clip is 8-bit, one whose clip has an odd-sized chunk, and one whose clips name their takes.
            File.WriteAllBytes(Path.Combine(dir, "eight.wav"), Wav(0.1f, 8));
            File.WriteAllBytes(Path.Combine(dir, "odd.wav"), Wav(0.1f, odd: true));
            foreach (var take in new[] { "vo_x_04.wav", "vo_x_07.wav", "vo_x_last.wav" }) File.WriteAllBytes(Path.Combine(dir, take), Wav(0.1f));
            index.Append("  \"Bank.Missing\": { \"files\": [\"missing.wav\"] },\n  \"Bank.EightBit\": { \"files\": [\"eight.wav\"] },\n");
            index.Append("  \"Bank.Odd\": { \"files\": [\"odd.wav\"] },\n");
            index.Append("  \"Bank.Takes\": { \"volume\": 0.5, \"files\": [\"vo_x_04.wav\", \"vo_x_07.wav\", \"vo_x_last.wav\"] }\n");
            File.WriteAllText(Path.Combine(dir, "sounds.json"), index.Append("}\n").ToString());
            DeadlockAudio.Init();
            for (int i = 0; i < 200 && !DeadlockAudio.Loaded; i++) Thread.Sleep(10);
            Assert.True(DeadlockAudio.Loaded);
        }
    }

    // odd puts a 3-byte LIST chunk, with its pad byte, between the fmt and data chunks.
    static byte[] Wav(float seconds, short bits = 16, bool odd = false)
    {
        int frames = (int)(44100 * seconds);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 2 + (odd ? 12 : 0)); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(44100 * 2); w.Write((short)2); w.Write(bits);
        if (odd) { w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(Encoding.ASCII.GetBytes("abc\0")); }
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 2);
        for (int f = 0; f < frames; f++) w.Write((short)(8000 * Math.Sin(f * 2 * Math.PI * 440 / 44100)));
        return ms.ToArray();
    }

    // A copy of a hero's body, started, played by the local player.
    private CharacterBody Body(string hero)
    {
        var body = UnityEngine.Object.Instantiate(Survivors.Bodies[hero]).GetComponent<CharacterBody>();
        made.Add(body.gameObject);
        body.isPlayerControlled = true;
        Loop.Step();
        return body;
    }

    // The content load's end puts the mod in the network mod list: its version and the heroes built (pocket failed), once.
    [Fact]
    public void Net_ModListEntry_NamesTheBuiltHeroes_Once()
    {
        Net.RegisterModList();
        var entry = Assert.Single(NetworkModCompatibilityHelper.networkModList, e => e.StartsWith("lorviro.deadlockofrain;"));
        var heroes = entry.Split(';')[2].Split(',');
        Assert.Equal(new[] { "lorviro.deadlockofrain", Net.CoopVersion }, entry.Split(';')[..2]);
        Assert.Contains("haze", heroes);
        Assert.DoesNotContain("pocket", heroes);
    }

    // Offline the relay comes back at once as its effect, and its handler plays the sound row's event.
    [Fact]
    public void Relay_SoundSent_IsReceivedAndPlaysTheRowsEvent()
    {
        Audio();
        int played = DeadlockAudio.Played;
        Relay.Sound("haze_sleep_dagger", "hit", Vector3.zero);
        Loop.Step();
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
            Relay.Shot(body, false);
            Loop.Step();
            Assert.Equal(0, Buffs.Count(body, "smoke"));
        }
        finally
        {
            network.StopHost();
            UnityEngine.Object.Destroy(network.gameObject);
        }
    }

    // The cache's sound index: an event plays only with a readable 16-bit clip; its takes are the numbers closing the
    // clips' file names (-1 for none), in the index's order.
    [Fact]
    public void Audio_IndexKeepsReadableClips_WithTheirTakes()
    {
        Audio();
        Assert.True(DeadlockAudio.Has("Haze.Finesse.Dagger.Cast"));
        Assert.False(DeadlockAudio.Has("Bank.Missing"));
        Assert.False(DeadlockAudio.Has("Bank.EightBit"));
        Assert.False(DeadlockAudio.Has("none"));
        Assert.Equal(new[] { 4, 7, -1 }, DeadlockAudio.Takes("Bank.Takes"));
    }

    // A clip with an odd-sized chunk before its data skips the chunk's pad byte and still loads.
    [Fact]
    public void Audio_ClipWithAnOddSizedChunk_Loads()
    {
        Audio();
        Assert.True(DeadlockAudio.Has("Bank.Odd"));
    }

    [Fact]
    public void Skill_CastPlaysItsSoundRowsEvent()
    {
        Assert.Contains("no Deadlock sounds in cache", start.Log.ToString()); // the start's cache had none
        Audio();
        var body = Body("haze");
        int played = DeadlockAudio.Played;
        body.inputBank.skill2.PushState(true);
        Loop.Step();
        body.inputBank.skill2.PushState(false);
        Assert.Equal(0, body.skillLocator.secondary.stock);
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

    // Kills less than 1.5 s apart make one streak, and the streak's fourth kill plays its line 0.4 s later; a slower
    // kill starts the count over.
    [Fact]
    public void Voice_StreakLinePlaysOnTheFourthQuickKill()
    {
        Audio();
        bool server = NetworkServer.active;
        if (!server) NetworkServer.Listen(7777);
        try
        {
            var hero = Body("haze");
            void Kills(int n)
            {
                for (int i = 0; i < n; i++)
                {
                    var victim = UnityEngine.Object.Instantiate(Survivors.Bodies["abrams"]).GetComponent<CharacterBody>();
                    made.Add(victim.gameObject);
                    victim.healthComponent.health = 100f;
                    victim.healthComponent.Suicide(hero.gameObject);
                }
            }
            Loop.Step(3f); // a select line a stage may ask for is said first
            Thread.Sleep(500); // a line still playing holds the streak's line back: the last one has played out
            int spoken = Voice.Spoken;
            Kills(3);
            Loop.Step(2f);
            Kills(3);
            Loop.Step(1f);
            Assert.Equal(spoken, Voice.Spoken);
            Kills(1);
            Loop.Step(0.5f);
            Assert.Equal(spoken + 1, Voice.Spoken);
        }
        finally { if (!server) NetworkServer.Shutdown(); }
    }

    // Started by Lorviro (its lorviro.properties is there), the title screen opens a lobby of this player's own and
    // lorviro.log holds its id as the join address.
    [Fact]
    public void LorviroJoin_TitleScreenOpensALobby_AndLogsItsId()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        var dir = Directory.CreateTempSubdirectory("join").FullName;
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            var mine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain");
            Directory.CreateDirectory(mine);
            File.WriteAllText(Path.Combine(mine, "lorviro.properties"), "# started by Lorviro\n");
            if (!RoR2.Console.instance) new GameObject("Console").AddComponent<RoR2.Console>();
            Net.Init();
            UnityEngine.SceneManagement.SceneManager.LoadScene("title");
            Loop.Step(1f);
            var lobby = PlatformSystems.lobbyManager;
            Assert.True(lobby.isInLobby && lobby.ownsLobby);
            Assert.Equal(lobby.GetLobbyID().ToString(), File.ReadAllText(Path.Combine(mine, "lorviro.log")));
        }
        finally
        {
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<LorviroJoin>()?.gameObject);
            RoR2.Console.instance.SubmitCmd(null, "steam_lobby_leave");
            UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Directory.Delete(dir, true);
        }
    }
}
