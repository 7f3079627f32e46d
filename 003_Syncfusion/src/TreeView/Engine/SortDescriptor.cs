/*
 * Describes one sort criterion as a bindable object, so it can be set in XAML or through bindings:
 * the name of the property to sort by, the direction, and an optional comparer. Defaults are an
 * empty property name, Ascending, and no comparer. SortingHelper wraps each descriptor in a
 * TreeViewNodeComparerBase to order TreeViewNode collections.
 */
using System.Collections;
using Microsoft.Maui.Controls;
using Syncfusion.Maui.TreeView;

namespace Syncfusion.TreeView.Engine
{
    public class SortDescriptor : BindableObject
    {
        public static readonly BindableProperty PropertyNameProperty =
            BindableProperty.Create(
                nameof(PropertyName), typeof(string), typeof(SortDescriptor), string.Empty);

        public static readonly BindableProperty DirectionProperty =
            BindableProperty.Create(
                nameof(Direction), typeof(TreeViewSortDirection), typeof(SortDescriptor), TreeViewSortDirection.Ascending);

        public static readonly BindableProperty ComparerProperty =
            BindableProperty.Create(
                nameof(Comparer), typeof(IComparer<object>), typeof(SortDescriptor), null);

        public SortDescriptor()
        {
        }

        public string PropertyName
        {
            get => (string)GetValue(PropertyNameProperty);
            set => SetValue(PropertyNameProperty, value);
        }

        public TreeViewSortDirection Direction
        {
            get => (TreeViewSortDirection)GetValue(DirectionProperty);
            set => SetValue(DirectionProperty, value);
        }
        
        /// <summary>
        /// The bindable default is null, so this getter returns null until a comparer is assigned.
        /// </summary>
        public IComparer<object> Comparer
        {
            get => (IComparer<object>)GetValue(ComparerProperty);
            set => SetValue(ComparerProperty, value);
        }
    }
}
