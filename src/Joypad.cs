using UnityEngine;

namespace NesEmu
{
    /// <summary>Controller 1 at $4016: a strobe latches the buttons, each read shifts one out.</summary>
    public class Joypad
    {
        // Shift order: A, B, Select, Start, Up, Down, Left, Right.
        static readonly KeyCode[] keys = { KeyCode.X, KeyCode.Z, KeyCode.RightShift, KeyCode.Return,
            KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow };
        // Poll runs on the main thread.
        volatile int buttons;
        int shift;
        bool strobe;

        public void Poll()
        {
            int b = 0;
            for (int i = 0; i < 8; i++) if (Input.GetKey(keys[i])) b |= 1 << i;
            buttons = b;
        }

        public void Write(byte value)
        {
            strobe = (value & 1) != 0;
            shift = buttons;
        }

        public byte Read()
        {
            if (strobe) shift = buttons;
            int r = shift & 1;
            shift = shift >> 1 | 0x80;
            return (byte)r;
        }
    }
}
