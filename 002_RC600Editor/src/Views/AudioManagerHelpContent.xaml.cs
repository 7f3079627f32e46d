/*
 * Code-behind for a help-content grid whose layout is built from its XAML.
 */
using Microsoft.Maui.Controls;

namespace RC600_Editor.Views;

public partial class AudioManagerHelpContent : Grid
{
    public AudioManagerHelpContent()
    {
        InitializeComponent();
    }
}
