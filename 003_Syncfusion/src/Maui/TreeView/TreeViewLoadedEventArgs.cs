using System;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Represents the TreeViewLoadedEventArgs.
    /// </summary>
    public class TreeViewLoadedEventArgs : EventArgs
    {
    }
}
