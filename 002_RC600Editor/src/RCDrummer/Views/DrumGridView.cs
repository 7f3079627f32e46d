using RC600_Editor.RCDrummer.Classes;

namespace RC600_Editor.RCDrummer.Views;

public partial class DrumGridView : ContentView
{
    // instrument row template: visibility follows the row, the row itself is handed on as parameter
    private static void BindInstrumentRow(BindableObject target, BindableProperty rowProperty) {
        // Binds to IsVisible on the inherited BindingContext, so each templated row shows or hides
        // itself from its own row state.
        target.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(RcInstrumentRow.IsVisible)));
        // SelfPath hands on the BindingContext itself, so rowProperty receives the row object
        // rather than one of its members.
        target.SetBinding(rowProperty, new Binding(Binding.SelfPath));
    }
}
