using System.ComponentModel;
using Syncfusion.Maui.Data;

namespace Syncfusion.TreeView.Engine
{
    /// <summary>
    /// Orders nodes by the descriptor's comparer, or (without one, or when custom sorting is ignored)
    /// by the property it names, read from the node's data item for a bound tree and from the node
    /// itself otherwise.
    /// </summary>
    internal class TreeViewNodeComparerBase : IComparer<TreeViewNode>
    {
        private readonly SortDescriptor descriptor;

        private readonly bool isBound;

        private readonly bool ignoreCustomSorting;

        public TreeViewNodeComparerBase(SortDescriptor descriptor, bool isBound = false, bool ignoreCustomSorting = false)
        {
            this.descriptor = descriptor;
            this.isBound = isBound;
            this.ignoreCustomSorting = ignoreCustomSorting;
        }

        public int Compare(TreeViewNode? x, TreeViewNode? y)
        {
            object? first = this.isBound ? x?.Content : x;
            object? second = this.isBound ? y?.Content : y;
            int result;
            if (this.descriptor.Comparer != null && !this.ignoreCustomSorting)
            {
                result = this.descriptor.Comparer.Compare(first!, second!);
            }
            else
            {
                result = Comparer<object>.Default.Compare(this.GetValue(first)!, this.GetValue(second)!);
            }

            return this.descriptor.Direction == TreeViewSortDirection.Descending ? -result : result;
        }

        private object? GetValue(object? item)
        {
            if (item == null || string.IsNullOrEmpty(this.descriptor.PropertyName))
            {
                return item;
            }

            return TypeDescriptor.GetProperties(item).GetValue(item, this.descriptor.PropertyName);
        }
    }
}
