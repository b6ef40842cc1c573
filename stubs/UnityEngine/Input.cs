// A plain stand-in for Unity's Input System: the keyboard the game reads, driven by Host.Press and Host.Hold.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool _hold, _press;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void Step()
        {
            bool down = _hold || _press;
            wasPressedThisFrame = _press || (down && !isPressed);
            isPressed = down;
            _press = false;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        readonly Dictionary<string, ButtonControl> _keys = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Never null here, unlike Unity's Keyboard.current, which is null when no keyboard device
        /// is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>A key by its property name without "Key" ("e", "digit1", "leftShift"), any case.</summary>
        internal ButtonControl Key(string name)
        {
            if (!_keys.TryGetValue(name, out var k)) _keys[name] = k = new ButtonControl();
            return k;
        }

        internal void Step() { foreach (var k in _keys.Values) k.Step(); }
        internal void Clear() => _keys.Clear();

        public ButtonControl aKey => Key("a");
        public ButtonControl cKey => Key("c");
        public ButtonControl dKey => Key("d");
        public ButtonControl eKey => Key("e");
        public ButtonControl fKey => Key("f");
        public ButtonControl gKey => Key("g");
        public ButtonControl hKey => Key("h");
        public ButtonControl iKey => Key("i");
        public ButtonControl mKey => Key("m");
        public ButtonControl nKey => Key("n");
        public ButtonControl sKey => Key("s");
        public ButtonControl tKey => Key("t");
        public ButtonControl wKey => Key("w");
        public ButtonControl digit1Key => Key("digit1");
        public ButtonControl digit2Key => Key("digit2");
        public ButtonControl digit3Key => Key("digit3");
        public ButtonControl digit4Key => Key("digit4");
        public ButtonControl digit5Key => Key("digit5");
        public ButtonControl digit6Key => Key("digit6");
        public ButtonControl upArrowKey => Key("upArrow");
        public ButtonControl downArrowKey => Key("downArrow");
        public ButtonControl leftArrowKey => Key("leftArrow");
        public ButtonControl rightArrowKey => Key("rightArrow");
        public ButtonControl leftShiftKey => Key("leftShift");
        public ButtonControl rightShiftKey => Key("rightShift");
        public ButtonControl spaceKey => Key("space");
        public ButtonControl escapeKey => Key("escape");
    }
}
