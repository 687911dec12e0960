// Stand-in for Unity's UI, events, input system and TextMeshPro: plain widgets that raise their events on a user change.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in _listeners.ToArray()) a(arg); }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Click invokes this even when interactable is false; a Unity button ignores clicks while
        /// not interactable.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new();

        /// <summary>A user's click.</summary>
        public void Click() => onClick.Invoke();
    }

    public class Toggle : Selectable
    {
        public sealed class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged { get; set; } = new();
        private bool _isOn;

        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public class Slider : Selectable
    {
        public sealed class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; set; } = new();
        /// <summary>
        /// Changing minValue or maxValue here does not re-clamp value, which Unity's slider does.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        private float _value;

        public float value
        {
            get => _value;
            set
            {
                float v = Math.Clamp(wholeNumbers ? MathF.Round(value) : value, minValue, maxValue);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        /// <summary>
        /// Unlike the value setter, this skips rounding for wholeNumbers; Unity's version rounds
        /// too.
        /// </summary>
        public void SetValueWithoutNotify(float value) => _value = Math.Clamp(value, minValue, maxValue);
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
    }

    public sealed class RectOffset
    {
        public int top, bottom;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
    }

    /// <summary>
    /// Layout groups here only hold their settings and never size or place children.
    /// </summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        /// <summary>Set by the host for the one frame a key goes down in.</summary>
        public bool wasPressedThisFrame { get; set; }
        public bool isPressed { get; set; }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; } = new();

        public readonly KeyControl f6Key = new(), f7Key = new(), f8Key = new(), f9Key = new(), f10Key = new(), f11Key = new(),
            qKey = new(), eKey = new(), pageUpKey = new(), pageDownKey = new(),
            upArrowKey = new(), downArrowKey = new(), leftArrowKey = new(), rightArrowKey = new(),
            leftShiftKey = new(), rightShiftKey = new(), backspaceKey = new(), deleteKey = new(),
            enterKey = new(), numpadEnterKey = new(), insertKey = new(), homeKey = new(), endKey = new();
    }

    public sealed class InputActionMap
    {
        /// <summary>
        /// Writable here; Unity's enabled is read-only and changed through Enable and Disable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }
}

namespace Il2CppTMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }
}
