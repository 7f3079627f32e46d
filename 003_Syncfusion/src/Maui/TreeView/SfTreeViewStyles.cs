using Microsoft.Maui.Controls;

namespace Syncfusion.Maui.TreeView
{
    /// <summary>
    /// The tree view's theme dictionary. It sets no keys, so the controls keep their default
    /// colours and sizes.
    /// </summary>
    internal class SfTreeViewStyles : ResourceDictionary
    {
    }
}
