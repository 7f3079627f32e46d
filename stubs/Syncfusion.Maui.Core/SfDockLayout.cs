// Stand-in for the dock layout of the Syncfusion.Maui.Core package, written from the app's
// callers: each child but the last is docked to the side its attached Dock names, in order; the
// last child fills what is left.
using Microsoft.Maui.Layouts;

namespace Syncfusion.Maui.Core;

public enum Dock
{
    Left,
    Top,
    Right,
    Bottom
}

public class SfDockLayout : Layout
{
    public static readonly BindableProperty DockProperty = BindableProperty.CreateAttached("Dock", typeof(Dock), typeof(SfDockLayout), Dock.Left);

    public static Dock GetDock(BindableObject view) => (Dock)view.GetValue(DockProperty);

    public static void SetDock(BindableObject view, Dock value) => view.SetValue(DockProperty, value);

    protected override ILayoutManager CreateLayoutManager() => new DockLayoutManager(this);

    sealed class DockLayoutManager(SfDockLayout layout) : LayoutManager(layout)
    {
        // Measures (arrange == false) or places the children in the given room; returns the size used.
        Size Place(Rect free, bool arrange)
        {
            var children = layout.Where(c => c.Visibility != Visibility.Collapsed).ToList();
            double usedW = 0, usedH = 0, width = 0, height = 0;
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                var size = arrange ? child.DesiredSize : child.Measure(Math.Max(0, free.Width), Math.Max(0, free.Height));
                var dock = i == children.Count - 1 ? (Dock?)null : GetDock((BindableObject)child);
                Rect at = free;
                switch (dock)
                {
                    case Dock.Top: at.Height = size.Height; free.Y += size.Height; free.Height -= size.Height; break;
                    case Dock.Bottom: at.Y = free.Bottom - size.Height; at.Height = size.Height; free.Height -= size.Height; break;
                    case Dock.Left: at.Width = size.Width; free.X += size.Width; free.Width -= size.Width; break;
                    case Dock.Right: at.X = free.Right - size.Width; at.Width = size.Width; free.Width -= size.Width; break;
                }
                if (arrange)
                    child.Arrange(at);
                width = Math.Max(width, usedW + (dock is Dock.Left or Dock.Right ? 0 : size.Width));
                height = Math.Max(height, usedH + (dock is Dock.Top or Dock.Bottom ? 0 : size.Height));
                if (dock is Dock.Left or Dock.Right) usedW += size.Width;
                if (dock is Dock.Top or Dock.Bottom) usedH += size.Height;
            }
            return new Size(Math.Max(width, usedW), Math.Max(height, usedH));
        }

        public override Size Measure(double widthConstraint, double heightConstraint) =>
            Place(new Rect(0, 0, widthConstraint, heightConstraint), false);

        public override Size ArrangeChildren(Rect bounds)
        {
            Place(bounds, true);
            return bounds.Size;
        }
    }
}
