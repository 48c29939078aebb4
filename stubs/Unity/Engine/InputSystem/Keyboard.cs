// Stand-in for UnityEngine.InputSystem: Keyboard.current with per-key ButtonControls, fed by the player's `key` command.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key { None = 0, Space = 1, Enter = 2, Tab = 3, Backspace = 65, Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64 }

    public class Keyboard
    {
        readonly Dictionary<Key, ButtonControl> keys = new Dictionary<Key, ButtonControl>();

        public static Keyboard current { get; set; } = new Keyboard();

        public ButtonControl this[Key key] => keys.TryGetValue(key, out var c) ? c : keys[key] = new ButtonControl();
        public ButtonControl escapeKey => this[Key.Escape];
        public ButtonControl enterKey => this[Key.Enter];
        public ButtonControl spaceKey => this[Key.Space];
        public ButtonControl backspaceKey => this[Key.Backspace];
        public ButtonControl tabKey => this[Key.Tab];

        /// <summary>Presses and releases a key: it reads as pressed during the next frame.</summary>
        public void Press(Key key) => this[key].Press();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        int pressedFrame = -1;
        internal void Press() => pressedFrame = Time.frameCount + 1;
        public bool wasPressedThisFrame => Time.frameCount == pressedFrame;
        /// <summary>
        /// All three properties are true only in the frame after Press, whereas the Input System
        /// reports a release on a later frame than the press.
        /// </summary>
        public bool wasReleasedThisFrame => Time.frameCount == pressedFrame;
        public bool isPressed => Time.frameCount == pressedFrame;
    }
}
