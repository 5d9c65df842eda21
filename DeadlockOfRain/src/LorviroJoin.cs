using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace DeadlockOfRain;

/// <summary>
/// Lorviro's play-together contract (HookRow lorviro_join). Started by Lorviro (its
/// lorviro.properties is there), the title screen opens a Steam lobby, and a Singleplayer run
/// closes it again; the lobby this player owns goes in lorviro.log as its join address, and the
/// log is emptied when it closes. A join= line in lorviro.properties joins that game from the title
/// screen instead, and the player waits in the host's lobby until the host starts.
/// </summary>
public sealed class LorviroJoin : MonoBehaviour
{
    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DeadlockOfRain");
    static string LogFile => Path.Combine(Dir, "lorviro.log");
    static string PropertiesFile => Path.Combine(Dir, "lorviro.properties");

    /// <summary>The game to join from the title screen (lorviro.properties' join= line), or "".</summary>
    public static string JoinAddress { get; private set; } = "";

    static bool started;   // lorviro.properties was found
    bool asked;            // the title screen's join or lobby was asked for
    bool leftSolo;         // the lobby was closed for a Singleplayer run
    string written;        // what lorviro.log holds now
    float next;

    /// <summary>Reads lorviro.properties and, when Lorviro started the game, keeps the poller.</summary>
    public static void Init()
    {
        try
        {
            if (!File.Exists(PropertiesFile)) return;
            started = true;
            foreach (string line in File.ReadAllLines(PropertiesFile))
            {
                string l = line.Trim();
                if (l.StartsWith("join=", StringComparison.Ordinal)) JoinAddress = l.Substring(5).Trim();
            }
            var go = new GameObject("DeadlockOfRainLorviroJoin");
            DontDestroyOnLoad(go);
            go.AddComponent<LorviroJoin>();
            Log.Info("Lorviro: started by Lorviro" + (JoinAddress != "" ? ", joining " + JoinAddress : ""));
        }
        catch (Exception e) { Log.Warn("Lorviro join: " + e.Message); }
    }

    /// <summary>A game reached directly on this PC (the co-op test host's port) goes in the log as
    /// its join address.</summary>
    public static void AnnounceDirect(int port) => Write("127.0.0.1:" + port);

    static void Write(string address)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(LogFile, address ?? "");
            var join = instance;
            if (join) join.written = address ?? "";
        }
        catch (Exception e) { Log.Warn("Lorviro join: " + e.Message); }
    }

    static LorviroJoin instance;

    void Awake() { instance = this; }

    void Update()
    {
        if (!started || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        var console = RoR2.Console.instance;
        if (!console) return;
        bool title = SceneManager.GetActiveScene().name == "title";
        if (title && !asked)
        {
            asked = true;
            if (JoinAddress != "")
                // a lobby id is all digits; anything else is an address to connect to
                console.SubmitCmd(null, (JoinAddress.All(char.IsDigit) ? "steam_lobby_join " : "connect ") + JoinAddress, false);
            else
                console.SubmitCmd(null, "steam_lobby_create_if_none", false);
        }
        var lobby = PlatformSystems.lobbyManager;
        // A run that nobody can join (a Singleplayer run) closes the lobby.
        if (Run.instance && NetworkServer.active && NetworkServer.dontListen && lobby != null && lobby.isInLobby && !leftSolo)
        {
            leftSolo = true;
            console.SubmitCmd(null, "steam_lobby_leave", false);
        }
        if (!Run.instance) leftSolo = false;
        // The lobby this player owns is its join address; none empties the log.
        string own = lobby != null && lobby.isInLobby && lobby.ownsLobby ? lobby.GetLobbyID().ToString() : "";
        if (own != written && !(own == "" && written != null && written.StartsWith("127.0.0.1:", StringComparison.Ordinal)))
            Write(own);
    }
}
