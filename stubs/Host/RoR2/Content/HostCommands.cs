// Plain stand-in for the host game's console commands that start a game, which the mod submits by name (gamemode,
// host): the game mode is kept for the next game; host starts the server (listening for other players unless its
// argument is 0) with a network user for each local user, and opens the lobby (PreGameController).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    internal static class HostCommands
    {
        internal static string gameMode = "";

        [ConCommand("gamemode")]
        static void CCGameMode(IReadOnlyList<string> args) { if (args.Count > 0) gameMode = args[0]; }

        [ConCommand("host")]
        static void CCHost(IReadOnlyList<string> args)
        {
            var manager = Networking.NetworkManagerSystem.singleton;
            if (!manager || NetworkServer.active) return;
            NetworkServer.dontListen = args.Count > 0 && args[0] == "0";
            manager.StartHost();
            foreach (var localUser in LocalUserManager.readOnlyLocalUsersList)
            {
                var go = new GameObject("NetworkUser");
                go.SetActive(false);
                go.AddComponent<NetworkIdentity>().isLocalPlayer = true;
                var user = go.AddComponent<NetworkUser>();
                user.localUser = localUser;
                user.userName = localUser.userProfile?.name ?? "";
                go.SetActive(true);
                NetworkServer.Spawn(go);
            }
            new GameObject("PreGameController").AddComponent<PreGameController>();
        }
    }
}
