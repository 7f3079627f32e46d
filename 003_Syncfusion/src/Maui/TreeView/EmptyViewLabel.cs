using Microsoft.Maui.Controls;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Shows a plain empty-view value as text in the empty-view row.
    /// </summary>
    internal class EmptyViewLabel : Label
    {
        public EmptyViewLabel(TreeViewItem item)
        {
            this.HorizontalTextAlignment = TextAlignment.Center;
            this.VerticalTextAlignment = TextAlignment.Center;
        }
    }
}
