// Stand-in for Unity's Input System: Keyboard.current with key states set by the host (Press/Release).
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        internal bool m_down;
        internal int m_pressFrame = -1, m_releaseFrame = -1;
        public Key keyCode { get; internal set; }
        public bool isPressed => m_down;
        public bool wasPressedThisFrame => m_pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_releaseFrame == Time.frameCount;
    }

    public class Keyboard
    {
        /// <summary>
        /// Always the same instance in this stub, while the Input System's Keyboard.current is null
        /// when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> m_keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key]
        {
            get
            {
                if (!m_keys.TryGetValue(key, out var k)) m_keys[key] = k = new KeyControl { keyCode = key };
                return k;
            }
        }
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public void Press(Key key) { var k = this[key]; if (!k.m_down) { k.m_down = true; k.m_pressFrame = Time.frameCount + 1; } }
        public void Release(Key key) { var k = this[key]; if (k.m_down) { k.m_down = false; k.m_releaseFrame = Time.frameCount + 1; } }
    }

    public class InputAction
    {
        /// <summary>
        /// Empty in this stub; the Input System's CallbackContext carries the action's phase,
        /// control and value.
        /// </summary>
        public struct CallbackContext { }
    }
}
