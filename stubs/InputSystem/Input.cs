// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the keyboard and mouse.
// The host presses and releases keys and moves the mouse between frames; a press is
// wasPressedThisFrame during the frame in which it began.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Lists fewer keys than the Input System's Key enum, which also has keys such as LeftMeta,
    /// RightMeta and ContextMenu.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
        PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class ButtonControl
    {
        private bool _pressed;
        private int _pressFrame = -1;
        public bool isPressed => _pressed;
        public bool wasPressedThisFrame => _pressed && _pressFrame == Time.frameCount;

        /// <summary>Presses (from the next frame on) or releases the control.</summary>
        public void Set(bool down)
        {
            if (down && !_pressed) _pressFrame = Time.frameCount + 1;
            _pressed = down;
        }
    }

    public class KeyControl : ButtonControl { }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        private Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) _keys[k] = new KeyControl();
        }

        /// <summary>
        /// Always gives this one keyboard, while the Input System's Keyboard.current is null when
        /// no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : null;

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
    }

    public class Vector2Control
    {
        private Vector2 _value;
        private int _frame = -1;
        public Vector2 ReadValue() => _frame == Time.frameCount ? _value : Vector2.zero;

        /// <summary>Sets the value read during the next frame.</summary>
        public void SetNextFrame(Vector2 value) { _value = value; _frame = Time.frameCount + 1; }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
    }
}
