namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// The information about a realized row of the tree view.
    /// </summary>
    public interface ITreeItemView
    {
    }
}
