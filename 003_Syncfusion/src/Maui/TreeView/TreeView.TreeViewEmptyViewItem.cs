using Syncfusion.Maui.Core;
using Syncfusion.TreeView.Engine;
using Microsoft.Maui.Controls;
using Syncfusion.Maui.Core.Internals;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// Item view for the empty-view slot; layout creates it through the item generator when the
    /// requested item type is EmptyView.
    /// </summary>
    internal class TreeViewEmptyViewItem : TreeViewItem
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="TreeViewEmptyViewItem" /> class.
        /// </summary>
        public TreeViewEmptyViewItem() : base()
        {
        }
        #endregion
    }
}
