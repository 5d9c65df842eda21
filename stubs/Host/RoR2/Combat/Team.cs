// Stand-in for the host game's teams: TeamIndex, TeamMask and TeamComponent (which keeps, per team, the list of
// its members that are enabled).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }

    public struct TeamMask
    {
        public byte a;
        public static readonly TeamMask none = default;
        public static TeamMask all => new TeamMask { a = (1 << (int)TeamIndex.Count) - 1 };
        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        public void AddTeam(TeamIndex teamIndex) { if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a |= (byte)(1 << (int)teamIndex); }
        public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex); }
        // Every team but the given one (neutral is no one's enemy here either way: it's a team like the others).
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex) { var m = all; m.RemoveTeam(teamIndex); return m; }
        public static TeamMask AllExcept(TeamIndex teamIndex) => GetEnemyTeams(teamIndex);
    }

    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent>[] members = NewLists();
        static readonly ReadOnlyCollection<TeamComponent>[] readOnlyMembers = ReadOnly();
        static readonly ReadOnlyCollection<TeamComponent> noMembers = new List<TeamComponent>().AsReadOnly();

        static List<TeamComponent>[] NewLists()
        {
            var l = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < l.Length; i++) l[i] = new List<TeamComponent>();
            return l;
        }
        static ReadOnlyCollection<TeamComponent>[] ReadOnly()
        {
            var r = new ReadOnlyCollection<TeamComponent>[members.Length];
            for (int i = 0; i < r.Length; i++) r[i] = members[i].AsReadOnly();
            return r;
        }

        TeamIndex team = TeamIndex.None;
        bool listed;
        public bool hideAllyCardDisplay;
        public CharacterBody body { get; private set; }

        public TeamIndex teamIndex
        {
            get => team;
            set
            {
                if (team == value) return;
                Unlist();
                team = value;
                if (isActiveAndEnabled) List();
            }
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
            => teamIndex >= 0 && teamIndex < TeamIndex.Count ? readOnlyMembers[(int)teamIndex] : noMembers;

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            var tc = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return tc ? tc.teamIndex : TeamIndex.None;
        }

        void Awake() => body = GetComponent<CharacterBody>();
        void OnEnable() => List();
        void OnDisable() => Unlist();
        void OnDestroy() => Unlist();

        void List()
        {
            if (listed || team < 0 || team >= TeamIndex.Count) return;
            members[(int)team].Add(this);
            listed = true;
        }
        void Unlist()
        {
            if (!listed) return;
            members[(int)team].Remove(this);
            listed = false;
        }
    }
}
