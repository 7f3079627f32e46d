namespace RC600_Editor.Views;

/// <summary>
/// The What's New screen: what this version brings.
/// </summary>
public partial class WhatsNew : ContentView
{
    public WhatsNew()
    {
        InitializeComponent();
    }
}
