// Stand-in for UnityEngine.UI and UnityEngine.Events: the graphics, layout components and button the plugin touches.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { _calls.Add(call); }
        public void Invoke() { foreach (var call in _calls.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public bool fillCenter = true;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class LayoutGroup : Behaviour { }

    public class LayoutElement : Behaviour { }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        /// <summary>
        /// Clones start with no listeners, because Copy skips NonSerialized fields. Unity also
        /// drops listeners added by AddListener but keeps those set in the Inspector.
        /// </summary>
        [NonSerialized] public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}
