// Stand-in for Unity's Input System (UnityEngine.InputSystem) and Unity UI (UnityEngine.UI): a keyboard
// whose keys the host presses for one frame, and a RawImage that holds a texture. No devices are read.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Escape, Backspace, Delete, Insert, Home, End, PageUp, PageDown,
        LeftArrow, RightArrow, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        readonly Keyboard keyboard;
        readonly Key key;
        internal KeyControl(Keyboard keyboard, Key key) { this.keyboard = keyboard; this.key = key; }
        public bool wasPressedThisFrame => keyboard.thisFrame.Contains(key);
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();
        readonly HashSet<Key> nextFrame = new HashSet<Key>();
        internal HashSet<Key> thisFrame = new HashSet<Key>();

        public KeyControl this[Key key] => new KeyControl(this, key);

        /// <summary>The host's key press: the key reads as pressed during the next frame only.</summary>
        public void Press(Key key) => nextFrame.Add(key);

        internal void BeginFrame()
        {
            thisFrame = new HashSet<Key>(nextFrame);
            nextFrame.Clear();
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture;
    }
}
