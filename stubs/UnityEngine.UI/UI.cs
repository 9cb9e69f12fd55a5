// Stand-in for Unity's UnityEngine.UI assembly: Graphic, Image, Selectable, Button and the event system's input.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    /// <summary>
    /// Empty here: none of Unity's navigation, interactable state or selection handling exists in
    /// this stub.
    /// </summary>
    public class Selectable : UIBehaviour { }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class BaseInput : UIBehaviour
    {
        public virtual bool GetButtonDown(string buttonName) { return Input.GetButtonDown(buttonName); }
        public virtual float GetAxisRaw(string axisName) { return Input.GetAxisRaw(axisName); }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public BaseInput inputOverride { get; set; }
    }

    public class StandaloneInputModule : BaseInputModule { }
}
