// Stand-in for the Input System's low-level state structs: KeyboardState and MouseState as queued by QueueStateEvent.
namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo
    {
        int format { get; }
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    // One bit a key (the Key value), in two 64-bit words; default has every key up.
    public struct KeyboardState : IInputStateTypeInfo
    {
        private ulong _low, _high;

        public KeyboardState(params Key[] pressedKeys)
        {
            _low = _high = 0;
            if (pressedKeys != null)
                foreach (Key key in pressedKeys) Set(key, true);
        }

        public int format => 0x4B455953; // 'KEYS'

        public void Set(Key key, bool state)
        {
            int bit = (int)key;
            ulong mask = 1UL << (bit & 63);
            if (bit < 64) _low = state ? _low | mask : _low & ~mask;
            else _high = state ? _high | mask : _high & ~mask;
        }

        public bool Get(Key key)
        {
            int bit = (int)key;
            return ((bit < 64 ? _low : _high) & (1UL << (bit & 63))) != 0;
        }
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public int format => 0x4D4F5553; // 'MOUS'

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            int mask = 1 << (int)button;
            buttons = (ushort)(state ? buttons | mask : buttons & ~mask);
            return this;
        }
    }
}
