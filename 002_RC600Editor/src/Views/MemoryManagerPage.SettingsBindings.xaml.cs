/*
 * Wires the memory manager header, its option checkboxes and three rows of nine pedal checkboxes
 * to properties named on MemoryManagerSettings. Each binding gives only a property name, so it is
 * resolved against the element's BindingContext at runtime. nameof keeps those names in step with
 * the settings class when it is renamed, but it does not fix which object the bindings read from.
 */
using RC600_Editor.Classes;
using Syncfusion.Maui.Buttons;


namespace RC600_Editor.Views;

public partial class MemoryManagerPage : ContentView, IHostedView
{
    /// <summary>
    /// Call this once the named controls exist, since each SetBinding touches a field the XAML
    /// creates. Calling it again replaces each binding on the same property rather than stacking a
    /// second one. A name that the BindingContext lacks leaves that control unbound without
    /// throwing.
    /// </summary>
    private void SetMemoryManagerSettingsBindings()
    {
        CopyAllSettingsCheckBox.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.CopyAllSettings));
        // The header grid takes its fill from a brush on the settings object, so the settings
        // object controls the header colour.
        HeaderGrid.SetBinding(VisualElement.BackgroundProperty, nameof(MemoryManagerSettings.BackgroundBrush));
        Is600.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Is600));

        // One colour property feeds all four labels, so changing LabelTextColor recolours them
        // together.
        HeaderLabel.SetBinding(Label.TextColorProperty, nameof(MemoryManagerSettings.LabelTextColor));
        Is600Label.SetBinding(Label.TextColorProperty, nameof(MemoryManagerSettings.LabelTextColor));
        CopyAllSettingsLabel.SetBinding(Label.TextColorProperty, nameof(MemoryManagerSettings.LabelTextColor));
        Allmode1pedalsLabel.SetBinding(Label.TextColorProperty, nameof(MemoryManagerSettings.LabelTextColor));

        // The number in each control name matches its pedal number in the property name. For
        // example, PedalCheckBox3 maps to Mode1_Pedal3.
        PedalCheckBox1.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode1_Pedal1));
        PedalCheckBox2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode1_Pedal2));
        PedalCheckBox3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode1_Pedal3));
        PedalCheckBox4.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode1_Pedal4));
        PedalCheckBox5.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode1_Pedal5));
        PedalCheckBox6.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode1_Pedal6));
        PedalCheckBox7.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode1_Pedal7));
        PedalCheckBox8.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode1_Pedal8));
        PedalCheckBox9.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode1_Pedal9));
        // Only the command is bound here, so the settings object decides what "toggle all" does.
        // The nine boxes above show the result only if the setters raise change notifications.
        ToggleAllCommandModePedals1.SetBinding(Button.CommandProperty, nameof(MemoryManagerSettings.ToggleAllmode1PedalsCommand));

        // The M2 suffix marks the mode 2 row. For example, PedalCheckBox4M2 maps to Mode2_Pedal4.
        PedalCheckBox1M2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode2_Pedal1));
        PedalCheckBox2M2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode2_Pedal2));
        PedalCheckBox3M2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode2_Pedal3));
        PedalCheckBox4M2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode2_Pedal4));
        PedalCheckBox5M2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode2_Pedal5));
        PedalCheckBox6M2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode2_Pedal6));
        PedalCheckBox7M2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode2_Pedal7));
        PedalCheckBox8M2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode2_Pedal8));
        PedalCheckBox9M2.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode2_Pedal9));
        ToggleAllCommandModePedals2.SetBinding(Button.CommandProperty, nameof(MemoryManagerSettings.ToggleAllmode2PedalsCommand));

        // The M3 suffix marks the mode 3 row, which follows the same pattern. For example,
        // PedalCheckBox9M3 maps to Mode3_Pedal9.
        PedalCheckBox1M3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode3_Pedal1));
        PedalCheckBox2M3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode3_Pedal2));
        PedalCheckBox3M3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode3_Pedal3));
        PedalCheckBox4M3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode3_Pedal4));
        PedalCheckBox5M3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode3_Pedal5));
        PedalCheckBox6M3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode3_Pedal6));
        PedalCheckBox7M3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode3_Pedal7));
        PedalCheckBox8M3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode3_Pedal8));
        PedalCheckBox9M3.SetBinding(SfCheckBox.IsCheckedProperty, nameof(MemoryManagerSettings.Mode3_Pedal9));
        // This command acts on the mode 3 row, just as the earlier commands act on modes 1 and 2.
        ToggleAllCommandModePedals3.SetBinding(Button.CommandProperty, nameof(MemoryManagerSettings.ToggleAllmode3PedalsCommand));
    }
}
