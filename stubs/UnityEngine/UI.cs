// Stand-in for the Unity engine (UnityEngine), written for this project: only the members the scripts call.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Header, Tooltip and Range drop their arguments here, while Unity's versions keep them in
    /// public fields (header, tooltip, min and max).
    /// </summary>
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public sealed class SerializeField : Attribute { }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    public sealed class RequireComponent : Attribute { public RequireComponent(Type requiredComponent) { } }
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        // Copied by Instantiate, with listeners on objects inside the copied hierarchy pointed at the copies.
        internal readonly List<Delegate> _calls = new();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.RemoveAll(d => d.Equals(call));

        public void Invoke()
        {
            foreach (UnityAction call in _calls.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.RemoveAll(d => d.Equals(call));

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in _calls.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour { }

    public class Button : Behaviour
    {
        public UnityEvent onClick = new UnityEvent();
        public bool interactable = true;
    }

    public class Toggle : Behaviour
    {
        public bool isOn = true;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public class TMP_Text : Graphic
    {
        public string text = "";
    }

    public class TMP_InputField : Behaviour
    {
        [SerializeField] string _text = "";
        public UnityEvent<string> onValueChanged = new(), onSubmit = new(), onEndEdit = new();
        public int caretPosition;
        public Graphic placeholder;

        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text) return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
