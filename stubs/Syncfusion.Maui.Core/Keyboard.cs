// Stand-in for the Syncfusion.Maui.Core package, which no registry here serves.
using Microsoft.Maui.Controls;

namespace Syncfusion.Maui.Core
{
    /// <summary>
    /// The keys a control reacts to.
    /// </summary>
    public enum KeyboardKey
    {
        A,
        Tab,
        Space,
        Left,
        Right,
        Up,
        Down,
        PageUp,
        PageDown,
        Home,
        End,
        Shift,
        Ctrl,
        Command,
    }

    /// <summary>
    /// A key press or release, with the modifier keys held.
    /// </summary>
    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(KeyboardKey key)
        {
            this.Key = key;
        }

        public KeyboardKey Key { get; }

        public bool IsShiftKeyPressed { get; set; }

        public bool IsCtrlKeyPressed { get; set; }

        public bool IsAltKeyPressed { get; set; }

        public bool IsCommandKeyPressed { get; set; }

        public bool Handled { get; set; }
    }

    /// <summary>
    /// A view that takes key presses.
    /// </summary>
    public interface IKeyboardListener
    {
        bool CanBecomeFirstResponder { get; }

        void OnKeyDown(KeyEventArgs e);

        void OnKeyUp(KeyEventArgs e);
    }

    public static class KeyboardListenerExtensions
    {
        /// <summary>
        /// Registers a key listener for a view. With no platform keyboard here, keys reach the
        /// listener only through its own OnKeyDown and OnKeyUp.
        /// </summary>
        public static void AddKeyboardListener(this View view, IKeyboardListener listener)
        {
        }
    }
}
