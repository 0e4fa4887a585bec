/*
 * Static helpers ask the Win32 GetKeyState call about one key and turn its short result into down
 * and toggled flags.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace GalnoBex.IO
{
    public abstract class KeyboardState
    {
        [Flags]
        enum KeyStates
        {
            None = 0,
            Down = 1,
            Toggled = 2
        }


        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        private static extern short GetKeyState(int keyCode);

        private static KeyStates GetKeyState(Keys key)
        {
            KeyStates state = KeyStates.None;

            short retVal = GetKeyState((int)key);

            //If the high-order bit is 1, the key is down
            //otherwise, it is up.
            if ((retVal & 0x8000) == 0x8000)
                state |= KeyStates.Down;

            //If the low-order bit is 1, the key is toggled.
            if ((retVal & 1) == 1)
                state |= KeyStates.Toggled;

            return state;
        }

        public static bool IsKeyDown(Keys key)
        {
            // Masking with Down before comparing ignores the toggled bit, so a key counts as down
            // whether or not it is toggled.
            return KeyStates.Down == (GetKeyState(key) & KeyStates.Down);
        }

        public static bool IsKeyToggled(Keys key)
        {
            // The low bit tracks keys such as Caps Lock, and for them true means the toggle is on.
            return KeyStates.Toggled == (GetKeyState(key) & KeyStates.Toggled);
        } 
    }
}
