// Stand-in for the host game's input library (Rewired, Rewired.Data): actions with ids and names, controller maps
// holding element maps (action -> element), a player's maps per controller type, and the input data whose
// action list is indexed when it starts. Keyboard bindings and button reads are in Keys.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick, Custom }
    public enum AxisRange { Full, Positive, Negative }
    public enum Pole { Positive, Negative }

    [Flags]
    public enum ModifierKeyFlags { None = 0, LeftControl = 1, RightControl = 2, LeftAlt = 4, RightAlt = 8, LeftShift = 16, RightShift = 32 }

    public class InputAction
    {
        int _id = -1;
        string _name = "";
        string _descriptiveName = "";
        bool _userAssignable = true;

        public InputAction() { }

        // An action of the input data, as the game's settings list it.
        public InputAction(int id, string name, string descriptiveName = "")
        {
            _id = id;
            _name = name ?? "";
            _descriptiveName = descriptiveName ?? "";
        }

        // A copy of another action's settings.
        public InputAction(InputAction source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            _id = source._id;
            _name = source._name;
            _descriptiveName = source._descriptiveName;
            _userAssignable = source._userAssignable;
        }

        public int id => _id;
        public string name => _name;
        public string descriptiveName => _descriptiveName;
        public bool userAssignable => _userAssignable;
    }

    public partial class ActionElementMap
    {
        public int actionId { get; internal set; }
        public Pole axisContribution { get; internal set; }
        public ModifierKeyFlags modifierKeyFlags { get; internal set; }
        public string elementIdentifierName { get; internal set; } = "";
        public ControllerMap controllerMap { get; internal set; }
    }

    public partial class ControllerMap
    {
        internal readonly List<ActionElementMap> maps = new List<ActionElementMap>();

        public ControllerType controllerType { get; internal set; }
        public int controllerId { get; internal set; }
        public int categoryId { get; set; }
        public int layoutId { get; set; }
        public bool enabled { get; set; } = true;

        public IList<ActionElementMap> AllMaps => maps.AsReadOnly();

        public ActionElementMap GetFirstElementMapWithAction(int actionId) => maps.FirstOrDefault(m => m.actionId == actionId);

        // True when at least one element map was removed.
        public bool DeleteElementMapsWithAction(int actionId) => maps.RemoveAll(m => m.actionId == actionId) > 0;

        internal ActionElementMap Add(ActionElementMap map)
        {
            map.controllerMap = this;
            maps.Add(map);
            return map;
        }
    }

    public partial class KeyboardMap : ControllerMap
    {
        public KeyboardMap() { controllerType = ControllerType.Keyboard; }
    }

    public class MouseMap : ControllerMap
    {
        public MouseMap() { controllerType = ControllerType.Mouse; }
    }

    public partial class Player
    {
        public int id { get; }
        public string name { get; }
        public ControllerHelper controllers { get; }

        public Player(int id, string name)
        {
            this.id = id;
            this.name = name;
            controllers = new ControllerHelper();
        }

        public sealed class ControllerHelper
        {
            public MapHelper maps { get; } = new MapHelper();

            public sealed class MapHelper
            {
                readonly List<ControllerMap> all = new List<ControllerMap>();

                public void AddMap(ControllerType controllerType, int controllerId, ControllerMap map)
                {
                    if (map == null) throw new ArgumentNullException(nameof(map));
                    map.controllerType = controllerType;
                    map.controllerId = controllerId;
                    all.Add(map);
                }

                public IEnumerable<ControllerMap> GetAllMaps(ControllerType controllerType) => all.Where(m => m.controllerType == controllerType);

                public ControllerMap GetFirstMapInCategory(ControllerType controllerType, int controllerId, int categoryId) =>
                    all.FirstOrDefault(m => m.controllerType == controllerType && m.controllerId == controllerId && m.categoryId == categoryId);

                public ActionElementMap GetFirstElementMapWithAction(ControllerType controllerType, int actionId, bool skipDisabledMaps)
                {
                    foreach (var m in all)
                    {
                        if (m.controllerType != controllerType || (skipDisabledMaps && !m.enabled)) continue;
                        var e = m.GetFirstElementMapWithAction(actionId);
                        if (e != null) return e;
                    }
                    return null;
                }
            }
        }
    }
}

namespace Rewired.Data
{
    // The input settings: the action list, indexed by id when the data starts.
    public class UserData
    {
        List<InputAction> actions = new List<InputAction>();
        readonly Dictionary<int, InputAction> byId = new Dictionary<int, InputAction>();

        public UserData() { }
        public UserData(IEnumerable<InputAction> actions) { this.actions = new List<InputAction>(actions); }

        // Start-up: every action in the list is indexed by its id (the first of a repeated id wins).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void gLOOAxUFAvrvUufkVjaYyZoeLbLE()
        {
            byId.Clear();
            foreach (var a in actions)
                if (a != null && !byId.ContainsKey(a.id)) byId[a.id] = a;
        }

        public InputAction GetActionById(int actionId) => byId.TryGetValue(actionId, out var a) ? a : null;
        public int GetActionCount() => actions.Count;
    }
}
