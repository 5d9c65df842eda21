// Stand-in for the host game's input library (Rewired), the keyboard part: a keyboard element map binds an action to
// a key (with modifier keys), and a player's button for an action goes down on the frame one of its bound keys is
// pressed (read from the engine's Input) while that map's modifiers are held.
using UnityEngine;

namespace Rewired
{
    public partial class ActionElementMap
    {
        public KeyCode keyCode { get; internal set; }
    }

    public partial class ControllerMap
    {
        // Binds the action to the key; no key (KeyCode.None) binds nothing.
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyboardKey, ModifierKeyFlags modifierKeyFlags)
        {
            if (keyboardKey == KeyCode.None) return false;
            Add(new ActionElementMap
            {
                actionId = actionId,
                axisContribution = axisContribution,
                keyCode = keyboardKey,
                modifierKeyFlags = modifierKeyFlags,
                elementIdentifierName = keyboardKey.ToString(),
            });
            return true;
        }
    }

    public partial class Player
    {
        // True on the frame a key bound to the action in one of the player's enabled keyboard maps is pressed.
        public bool GetButtonDown(int actionId)
        {
            foreach (var map in controllers.maps.GetAllMaps(ControllerType.Keyboard))
            {
                if (!map.enabled) continue;
                foreach (var element in map.AllMaps)
                    if (element.actionId == actionId && Input.GetKeyDown(element.keyCode) && ModifiersHeld(element.modifierKeyFlags))
                        return true;
            }
            return false;
        }

        static bool ModifiersHeld(ModifierKeyFlags flags)
        {
            return Held(flags, ModifierKeyFlags.LeftControl, KeyCode.LeftControl)
                && Held(flags, ModifierKeyFlags.RightControl, KeyCode.RightControl)
                && Held(flags, ModifierKeyFlags.LeftAlt, KeyCode.LeftAlt)
                && Held(flags, ModifierKeyFlags.RightAlt, KeyCode.RightAlt)
                && Held(flags, ModifierKeyFlags.LeftShift, KeyCode.LeftShift)
                && Held(flags, ModifierKeyFlags.RightShift, KeyCode.RightShift);
        }

        static bool Held(ModifierKeyFlags flags, ModifierKeyFlags flag, KeyCode key) => (flags & flag) == 0 || Input.GetKey(key);
    }
}
