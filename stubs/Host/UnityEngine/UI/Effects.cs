// Plain stand-ins for the engine's UI Outline effect and RectMask2D, with only the members the mod calls: the outline
// keeps its colour and offset, the mask is a marker component (nothing is drawn or clipped).
namespace UnityEngine.UI
{
    public class Outline : EventSystems.UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class RectMask2D : EventSystems.UIBehaviour { }
}
