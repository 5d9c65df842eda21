// Plain stand-in for the host game's console commands of the platform lobby that the mod submits by name
// (steam_lobby_create_if_none, steam_lobby_leave): the player opens a lobby of its own when in none, and leaves it.
using System.Threading;

namespace RoR2
{
    internal static class LobbyCommands
    {
        static long lastId = 109775240000000000L;

        [ConCommand("steam_lobby_create_if_none")]
        static void CreateIfNone()
        {
            var lobby = PlatformSystems.lobbyManager;
            if (lobby.isInLobby) return;
            lobby.lobbyId = (ulong)Interlocked.Increment(ref lastId);
            lobby.isInLobby = true;
            lobby.ownsLobby = true;
        }

        [ConCommand("steam_lobby_leave")]
        static void Leave()
        {
            var lobby = PlatformSystems.lobbyManager;
            lobby.isInLobby = false;
            lobby.ownsLobby = false;
            lobby.lobbyId = 0;
        }
    }
}
