// Stand-in for the engine's Input System package (UnityEngine.InputSystem): actions fired by code, devices whose controls tests set.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }
    public enum InputActionPhase { Disabled = 0, Waiting = 1, Started = 2, Performed = 3, Canceled = 4 }

    public class InputAction
    {
        public struct CallbackContext
        {
            internal InputAction m_Action;
            internal InputActionPhase m_Phase;
            internal object m_Value;
            public InputAction action => m_Action;
            public InputActionPhase phase => m_Phase;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;
            public T ReadValue<T>() where T : struct => Convert<T>(m_Value);
        }

        object m_Value;
        int m_PerformedFrame = -1;
        public string name { get; }
        public InputActionType type { get; }
        public string binding { get; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; }
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name ?? ""; this.type = type; this.binding = binding;
        }
        public void Enable() { if (!enabled) { enabled = true; phase = InputActionPhase.Waiting; } }
        public void Disable() { if (enabled) { enabled = false; phase = InputActionPhase.Disabled; } }

        internal static T Convert<T>(object v) where T : struct
        {
            if (v is T t) return t;
            if (typeof(T) == typeof(float))
            {
                if (v is bool b) return (T)(object)(b ? 1f : 0f);
                // A Vector2 read as a float gives its length here, and a type with no match below
                // gives default; the real Input System throws InvalidOperationException when the
                // requested type differs from the control's value type.
                if (v is Vector2 v2) return (T)(object)v2.magnitude;
                if (v is IConvertible) return (T)(object)System.Convert.ToSingle(v);
            }
            if (typeof(T) == typeof(bool) && v is float f) return (T)(object)(f >= 0.5f);
            return default;
        }
        public T ReadValue<T>() where T : struct => enabled ? Convert<T>(m_Value) : default;
        public bool IsPressed() => enabled && Convert<float>(m_Value) >= 0.5f;
        public bool WasPressedThisFrame() => enabled && m_PerformedFrame == Time.frameCount;

        // Pressed between two steps counts for the next frame.
        static int Frame => Time.frameCount + (StandIn.InStep ? 0 : 1);
        CallbackContext Ctx(InputActionPhase p) => new CallbackContext { m_Action = this, m_Phase = p, m_Value = m_Value };
        // Stand-in: drives the action the way a device would (a button press, a stick moved, a scroll step).
        public void Perform(object value = null)
        {
            if (!enabled) return;
            m_Value = value ?? 1f;
            m_PerformedFrame = Frame;
            if (phase != InputActionPhase.Started && phase != InputActionPhase.Performed)
            {
                phase = InputActionPhase.Started;
                started?.Invoke(Ctx(InputActionPhase.Started));
            }
            phase = InputActionPhase.Performed;
            performed?.Invoke(Ctx(InputActionPhase.Performed));
        }
        // Stand-in: the control goes back to rest.
        public void Cancel()
        {
            if (!enabled) return;
            phase = InputActionPhase.Canceled;
            canceled?.Invoke(Ctx(InputActionPhase.Canceled));
            m_Value = null;
            phase = InputActionPhase.Waiting;
        }
        // Stand-in: holds a value without firing events (a stick held).
        public void SetValue(object value) { m_Value = value; }
        public override string ToString() => name;
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();
        // The game's asset (PlayerInput's) has every action the game looks up; here they are made on first lookup.
        public bool CreateOnLookup { get; set; }
        public IReadOnlyList<InputAction> actions => m_Actions;
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Everything up to the first slash is dropped, so a "map/action" path matches by
            // action name alone in any map, unlike the real asset, which also requires the map
            // name to match.
            string actionName = actionNameOrId.Substring(actionNameOrId.IndexOf('/') + 1);
            var a = m_Actions.FirstOrDefault(x => string.Equals(x.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (a == null && CreateOnLookup)
            {
                a = new InputAction(actionName, actionName == "Move" || actionName == "Look" ? InputActionType.Value : InputActionType.Button);
                a.Enable();
                m_Actions.Add(a);
            }
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}'");
            return a;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        InputActionAsset m_Actions;
        public InputActionAsset actions
        {
            // Never null in this stub, which builds an asset that makes actions on lookup; the
            // real PlayerInput returns null when no actions asset is assigned.
            get => m_Actions ?? (m_Actions = new InputActionAsset { name = "PlayerActions", CreateOnLookup = true });
            set => m_Actions = value;
        }
    }

    public abstract class InputControl
    {
        public string name { get; set; } = "";
        public override string ToString() => "/" + name;
    }
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
    public class InputDevice : InputControl { }

    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard : InputDevice
    {
        static Keyboard s_Current;
        /// <summary>
        /// Created on first read in this stub, so it is never null; the real Keyboard.current is
        /// null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get => s_Current ?? (s_Current = new Keyboard()); set => s_Current = value; }
        static Keyboard() { StandIn.OnReset += () => s_Current = null; }
        readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();
        public event Action<char> onTextInput;
        // Stand-in: types text as the keyboard would.
        public void TypeText(string text) { foreach (char c in text) onTextInput?.Invoke(c); }
        public KeyControl this[Key key] { get { if (!m_Keys.TryGetValue(key, out var k)) m_Keys[key] = k = new KeyControl(key) { name = key.ToString() }; return k; } }
        // Either shift key.
        class EitherKey : ButtonControl
        {
            readonly KeyControl m_A, m_B;
            public EitherKey(KeyControl a, KeyControl b) { m_A = a; m_B = b; }
            public override bool isPressed => base.isPressed || m_A.isPressed || m_B.isPressed;
            public override bool wasPressedThisFrame => base.wasPressedThisFrame || m_A.wasPressedThisFrame || m_B.wasPressedThisFrame;
        }
        ButtonControl m_Shift;
        public ButtonControl shiftKey => m_Shift ?? (m_Shift = new EitherKey(this[Key.LeftShift], this[Key.RightShift]) { name = "shift" });
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl eKey => this[Key.E];
    }

    public class Mouse : InputDevice
    {
        static Mouse s_Current;
        /// <summary>
        /// As with the keyboard, this stub always gives a device; the real Mouse.current is null
        /// when no mouse is present.
        /// </summary>
        public static Mouse current { get => s_Current ?? (s_Current = new Mouse()); set => s_Current = value; }
        static Mouse() { StandIn.OnReset += () => s_Current = null; }
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll" };
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        float m_Value;
        public override float ReadValue() => m_Value;
        // Stand-in: sets the axis value.
        public void Set(float v) => m_Value = v;
    }
    public class ButtonControl : AxisControl
    {
        bool m_Pressed;
        int m_PressedFrame = -1, m_ReleasedFrame = -1;
        static int Frame => Time.frameCount + (StandIn.InStep ? 0 : 1);
        public virtual bool isPressed => m_Pressed;
        public virtual bool wasPressedThisFrame => m_PressedFrame == Time.frameCount;
        public virtual bool wasReleasedThisFrame => m_ReleasedFrame == Time.frameCount;
        // Stand-in: holds the button down; it counts as pressed this frame (the next one when called between steps).
        public void Press() { if (!m_Pressed) { m_Pressed = true; m_PressedFrame = Frame; Set(1f); } }
        public void Release() { if (m_Pressed) { m_Pressed = false; m_ReleasedFrame = Frame; Set(0f); } }
    }
    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) { keyCode = key; }
        public Key keyCode { get; }
    }
    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl { name = "x" };
        public AxisControl y { get; } = new AxisControl { name = "y" };
        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        // Stand-in: sets both axes.
        public void Set(Vector2 v) { x.Set(v.x); y.Set(v.y); }
    }
}
