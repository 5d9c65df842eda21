// Plain stand-in for the host game's players and profiles (LocalUser, LocalUserManager, NetworkUser, UserProfile),
// its network manager (RoR2.Networking.NetworkManagerSystem) and its platform client and lobby (SteamworksClientManager,
// PlatformSystems.lobbyManager), with only the members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class UserProfile
    {
        public string name = "";
        public Rewired.KeyboardMap keyboardMap;
        public Rewired.MouseMap mouseMap;
        public SurvivorDef survivorPreference { get; private set; }
        public int saveRequests { get; private set; }
        readonly HashSet<UnlockableDef> unlockables = new HashSet<UnlockableDef>();

        public void SetSurvivorPreference(SurvivorDef survivorDef) { if (survivorDef) survivorPreference = survivorDef; }
        public void RequestEventualSave() => saveRequests++;
        public void GrantUnlockable(UnlockableDef unlockableDef) { if (unlockableDef) unlockables.Add(unlockableDef); }
        public bool HasUnlockable(UnlockableDef unlockableDef) => !unlockableDef || unlockables.Contains(unlockableDef);

        /// <summary>A survivor needing no unlockable, or whose unlockable this profile holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasSurvivorUnlocked(SurvivorIndex survivorIndex)
        {
            var def = SurvivorCatalog.GetSurvivorDef(survivorIndex);
            return def && HasUnlockable(def.unlockableDef);
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public Rewired.Player inputPlayer;
        public NetworkUser currentNetworkUser;
        public bool isUIFocused;
        public UI.MPEventSystem eventSystem;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public int appliedBindings { get; private set; }

        /// <summary>Hands the profile's key maps to the Rewired player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyUserProfileBindingsToRewiredPlayer()
        {
            if (inputPlayer == null || userProfile == null) return;
            var maps = inputPlayer.controllers.maps;
            if (userProfile.keyboardMap != null && !maps.GetAllMaps(Rewired.ControllerType.Keyboard).Contains(userProfile.keyboardMap))
                maps.AddMap(Rewired.ControllerType.Keyboard, 0, userProfile.keyboardMap);
            if (userProfile.mouseMap != null && !maps.GetAllMaps(Rewired.ControllerType.Mouse).Contains(userProfile.mouseMap))
                maps.AddMap(Rewired.ControllerType.Mouse, 0, userProfile.mouseMap);
            appliedBindings++;
        }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users;
        public static event Action<LocalUser> onUserSignIn;

        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        /// <summary>Signs a local user in with the profile and input player, and applies its bindings.</summary>
        public static LocalUser AddUser(UserProfile profile, Rewired.Player inputPlayer = null)
        {
            var user = new LocalUser { userProfile = profile, inputPlayer = inputPlayer };
            users.Add(user);
            user.ApplyUserProfileBindingsToRewiredPlayer();
            onUserSignIn?.Invoke(user);
            return user;
        }

        public static void RemoveUser(LocalUser user) => users.Remove(user);
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => instances;
        public static event Action<NetworkUser> onNetworkUserDiscovered;
        public static event Action<NetworkUser> onNetworkUserLost;

        public LocalUser localUser;
        public CharacterMaster master;
        public string userName = "";

        void OnEnable()
        {
            if (instances.Contains(this)) return;
            instances.Add(this);
            if (localUser != null) localUser.currentNetworkUser = this;
            onNetworkUserDiscovered?.Invoke(this);
        }

        void OnDisable()
        {
            if (!instances.Remove(this)) return;
            if (localUser != null && localUser.currentNetworkUser == this) localUser.currentNetworkUser = null;
            onNetworkUserLost?.Invoke(this);
        }

        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;
    }

    /// <summary>The platform's lobby this player is in: none until one is entered.</summary>
    public class LobbyManager
    {
        public bool isInLobby { get; internal set; }
        public bool ownsLobby { get; internal set; }
        internal ulong lobbyId;
        public ulong GetLobbyID() => isInLobby ? lobbyId : 0UL;
    }

    public static class PlatformSystems
    {
        public static LobbyManager lobbyManager { get; internal set; } = new LobbyManager();
    }

    public class SteamworksClientManager : IDisposable
    {
        public static SteamworksClientManager instance { get; private set; }
        public bool disposed { get; private set; }

        public SteamworksClientManager() { instance ??= this; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (instance == this) instance = null;
        }
    }
}

namespace RoR2.Networking
{
    public class NetworkManagerSystem : NetworkManager
    {
        public static new NetworkManagerSystem singleton { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            if (!singleton) singleton = this;
        }
    }
}
