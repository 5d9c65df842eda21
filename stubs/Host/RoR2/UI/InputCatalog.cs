// Plain stand-in for the host game's input catalog (InputCatalog), with only the members the mod and the Controls rows
// use: the label token of each input action, by action name and axis range.
using System;
using System.Collections.Generic;
using Rewired;

namespace RoR2
{
    public static class InputCatalog
    {
        private struct ActionAxisPair : IEquatable<ActionAxisPair>
        {
            public readonly string actionName;
            public readonly AxisRange axisRange;
            public ActionAxisPair(string actionName, AxisRange axisRange) { this.actionName = actionName; this.axisRange = axisRange; }
            public bool Equals(ActionAxisPair other) => actionName == other.actionName && axisRange == other.axisRange;
            public override bool Equals(object obj) => obj is ActionAxisPair p && Equals(p);
            public override int GetHashCode() => (actionName?.GetHashCode() ?? 0) * 3 + (int)axisRange;
        }

        private static readonly Dictionary<ActionAxisPair, string> actionToToken = new Dictionary<ActionAxisPair, string>();

        /// <summary>The label token of the action in that range, or "" when it has none.</summary>
        public static string GetActionNameToken(string actionName, AxisRange axisRange = AxisRange.Full)
            => actionToToken.TryGetValue(new ActionAxisPair(actionName, axisRange), out var token) ? token : "";
    }
}
