// Plain stand-in for the host game's survivor and unlockable definitions and its survivor catalog (SurvivorDef, SurvivorCatalog, UnlockableDef).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum SurvivorIndex { None = -1 }

    public class UnlockableDef : ScriptableObject
    {
        // The lines the game shows for a locked and an unlocked entry.
        public Func<string> getHowToUnlockString;
        public Func<string> getUnlockedString;
        public string cachedName = "";
        public string nameToken = "";
        public bool hidden;
        public Sprite achievementIcon;
        public int index = -1;
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName = "";
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public string displayNameToken = "";
        public string descriptionToken = "";
        public string outroFlavorToken = "";
        public string mainEndingEscapeFailureFlavorToken = "";
        public string loreToken = "";
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
        public SurvivorIndex survivorIndex { get; internal set; } = SurvivorIndex.None;
    }

    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> defs = new List<SurvivorDef>();

        internal static void Register(SurvivorDef def)
        {
            if (defs.Contains(def)) return;
            def.survivorIndex = (SurvivorIndex)defs.Count;
            defs.Add(def);
        }

        public static IEnumerable<SurvivorDef> orderedSurvivorDefs
        {
            get { var l = new List<SurvivorDef>(defs); l.Sort((a, b) => a.desiredSortPosition.CompareTo(b.desiredSortPosition)); return l; }
        }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;

        public static SurvivorDef FindSurvivorDefFromBody(GameObject body)
        {
            foreach (var d in defs) if (d.bodyPrefab && d.bodyPrefab == body) return d;
            return null;
        }
    }
}
