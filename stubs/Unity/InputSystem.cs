// Stand-in for the Input System's keyboard (UnityEngine.InputSystem): the keys down this frame are
// the ones the host pressed for it; a key was pressed this frame when it was up the frame before.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        /// <summary>
        /// The Input System's Key also has CapsLock, NumLock, the numpad keys and others between
        /// Delete and F1; this stub leaves them out, so the numbers of F1 to F12 differ from the
        /// real enum's.
        /// </summary>
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public partial class Keyboard
    {
        /// <summary>
        /// Always the same keyboard here; in the Input System, Keyboard.current is null while no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new();

        private HashSet<Key> _down = new(), _before = new(), _next = new();
        private readonly Dictionary<Key, Controls.KeyControl> _controls = new();

        public Controls.KeyControl this[Key key]
        {
            get
            {
                if (!_controls.TryGetValue(key, out var c)) _controls[key] = c = new Controls.KeyControl(this, key);
                return c;
            }
        }

        public Controls.KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public Controls.KeyControl rightCtrlKey => this[Key.RightCtrl];
        public Controls.KeyControl gKey => this[Key.G];
        public Controls.KeyControl f12Key => this[Key.F12];
        public Controls.KeyControl digit0Key => this[Key.Digit0];
        public Controls.KeyControl digit1Key => this[Key.Digit1];
        public Controls.KeyControl digit2Key => this[Key.Digit2];
        public Controls.KeyControl digit3Key => this[Key.Digit3];
        public Controls.KeyControl digit4Key => this[Key.Digit4];

        internal bool IsDown(Key key) => _down.Contains(key);
        internal bool WasDown(Key key) => _before.Contains(key);

        /// <summary>Holds the keys down during the next frame only.</summary>
        internal void Hold(IEnumerable<Key> keys) => _next.UnionWith(keys);

        internal void Advance()
        {
            (_before, _down, _next) = (_down, _next, _before);
            _next.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class KeyControl
    {
        private readonly Keyboard _keyboard;
        private readonly Key keyCode;

        internal KeyControl(Keyboard keyboard, Key key) { _keyboard = keyboard; keyCode = key; }

        public bool isPressed => _keyboard.IsDown(keyCode);
        public bool wasPressedThisFrame => _keyboard.IsDown(keyCode) && !_keyboard.WasDown(keyCode);
    }
}
