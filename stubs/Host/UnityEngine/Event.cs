// Plain stand-in for the engine's immediate-mode GUI event (Event, EventType), with only the members the mod calls.
// Event.current is the event the GUI code is handling: the program that runs the GUI sets it (e.g. a KeyDown with its
// key) before calling the GUI code; each GUI.NextFrame starts over with a repaint event. Use() marks it used.
namespace UnityEngine
{
    public enum EventType { KeyDown = 4, Repaint = 7, Used = 12 }

    public sealed class Event
    {
        public Event() { }
        public Event(EventType type) { this.type = type; }
        public static Event current { get; set; } = new Event(EventType.Repaint);
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() => type = EventType.Used;
    }
}
