// Stand-in for the Syncfusion.Maui.Core package, which no registry here serves.
using Microsoft.Maui.Graphics;

namespace Syncfusion.Maui.Core.Internals
{
    /// <summary>
    /// A tap at a point of a view.
    /// </summary>
    public class TapEventArgs : EventArgs
    {
        public TapEventArgs(Point tapPoint)
        {
            this.TapPoint = tapPoint;
        }

        public Point TapPoint { get; }
    }

    /// <summary>
    /// A long press at a point of a view.
    /// </summary>
    public class LongPressEventArgs : EventArgs
    {
        public LongPressEventArgs(Point touchPoint)
        {
            this.TouchPoint = touchPoint;
        }

        public Point TouchPoint { get; }
    }

    /// <summary>
    /// The stages of a pointer's contact with a view.
    /// </summary>
    public enum PointerActions
    {
        Pressed,
        Moved,
        Released,
        Cancelled,
        Entered,
        Exited,
    }

    /// <summary>
    /// A pointer action at a point of a view.
    /// </summary>
    public class PointerEventArgs : EventArgs
    {
        public PointerEventArgs(PointerActions action, Point touchPoint)
        {
            this.Action = action;
            this.TouchPoint = touchPoint;
        }

        public PointerActions Action { get; }

        public Point TouchPoint { get; }
    }
}
