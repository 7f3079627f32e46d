using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using System;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the KeyPressEventArgs.
    /// </summary>
    public class KeyPressEventArgs : EventArgs
    {
        #region Constructor
        
        /// <summary>
        /// Initializes a new instance of the <see cref="KeyPressEventArgs"/> class.
        /// </summary>
        /// <param name="key">The key pressed.</param>
        /// <param name="isShiftKeyPressed"> A value indicating whether the shift key is pressed or not.</param>
        /// <param name="isCtrlKeyPressed">A value indicating whether the ctrl key is pressed or not.</param>
        /// <param name="isAltKeyPressed">A value indicating whether the alt key is pressed or not.</param>
        /// <param name="isCommandKeyPressed">A value indicating whether the command key is pressed or not.</param>
        public KeyPressEventArgs(KeyboardKey key, bool isShiftKeyPressed, bool isCtrlKeyPressed, bool isAltKeyPressed, bool isCommandKeyPressed)
        {
            // Modifier states are captured once at construction and never change afterwards.
            this.key = key;
            this.isShiftKeyPressed = isShiftKeyPressed;
            this.isCtrlKeyPressed = isCtrlKeyPressed;
            this.isAltKeyPressed = isAltKeyPressed;
            this.isCommandKeyPressed = isCommandKeyPressed;
        }
        
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the handled.
        /// </summary>
        public bool Handled { get; set; }

        #endregion

        #region Private Fields

        private KeyboardKey key;
        private bool isShiftKeyPressed;
        private bool isCtrlKeyPressed;
        private bool isAltKeyPressed;
        private bool isCommandKeyPressed;
        #endregion
    }
}
