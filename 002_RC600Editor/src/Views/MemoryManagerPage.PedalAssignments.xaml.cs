
/*
 * Builds, in code rather than XAML, the pedal-assignment part of the memory manager page: rows of
 * check boxes and toggle-all buttons whose state lives entirely in bindings to
 * MemoryManagerSettings properties and commands. BuildPedalAssignmentSection composes the layout
 * from two static factories, so no control is kept in a field and every binding resolves against
 * the BindingContext the returned view inherits. The Play and Undo rows sit in a panel shown only
 * while Is505 is true.
 */
using RC600_Editor.Classes;

using System.Runtime.CompilerServices;

namespace RC600_Editor.Views;

public partial class MemoryManagerPage : ContentView, IHostedView
{
    /// <summary>
    /// Returns a new control tree on each call, and the order of items in each collection
    /// initializer is the order they appear on screen, top to bottom or left to right.
    /// </summary>
    private View BuildPedalAssignmentSection()
    {
        var mode3ToggleAllButton = new Button();
        // nameof keeps the path checked against MemoryManagerSettings at compile time, but the
        // binding only resolves if the inherited BindingContext exposes a command with that name.
        mode3ToggleAllButton.SetBinding(Button.CommandProperty, nameof(MemoryManagerSettings.ToggleAllmode3PedalsCommand));

        var extPedalsRow = new HorizontalStackLayout
        {
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Ext_Pedal1)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Ext_Pedal2)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Ext_Pedal3)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Ext_Pedal4)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Ext_ExpPedal1)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Ext_ExpPedal2))
        };

        var extToggleAllButton = new Button();
        extToggleAllButton.SetBinding(Button.CommandProperty, nameof(MemoryManagerSettings.ToggleAllextPedalsCommand));

        var playPedalsRow = new HorizontalStackLayout
        {
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_Pedal1)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_Pedal2)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_Pedal3)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_Pedal4)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_Pedal5)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_FxPedal1)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_FxPedal2)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_FxPedal3)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_FxPedal4)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Play_FxPedal5))
        };

        var playToggleAllButton = new Button();
        playToggleAllButton.SetBinding(Button.CommandProperty, nameof(MemoryManagerSettings.ToggleAll505PlayPedalsCommand));

        var undoPedalsRow = new HorizontalStackLayout
        {
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_Pedal1)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_Pedal2)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_Pedal3)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_Pedal4)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_Pedal5)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_FxPedal1)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_FxPedal2)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_FxPedal3)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_FxPedal4)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Undo_FxPedal5))
        };

        var undoToggleAllButton = new Button();
        undoToggleAllButton.SetBinding(Button.CommandProperty, nameof(MemoryManagerSettings.ToggleAll505UndoPedalsCommand));

        var panel505 = new VerticalStackLayout
        {
            CreateHeaderLabel(),
            CreateHeaderLabel(),
            CreateHeaderLabel(),
            playPedalsRow,
            playToggleAllButton,
            undoPedalsRow,
            undoToggleAllButton
        };
        // When Is505 is false, the whole panel is hidden as one unit: its three header labels,
        // both pedal rows and both toggle-all buttons.
        panel505.SetBinding(IsVisibleProperty, nameof(MemoryManagerSettings.Is505));

        // New check boxes are created because a control can have only one parent. Both pairs bind
        // two-way to the same Ext_Pedal1 and Ext_Pedal2, so ticking either copy updates the
        // property, and the other copy follows if the property raises change notification.
        var secondExtPedalsRow = new HorizontalStackLayout
        {
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Ext_Pedal1)),
            CreatePedalCheckBox(nameof(MemoryManagerSettings.Ext_Pedal2))
        };

        return new VerticalStackLayout
        {
            mode3ToggleAllButton,
            extPedalsRow,
            extToggleAllButton,
            panel505,
            secondExtPedalsRow
        };
    }

    /// <summary>
    /// Two-way mode writes each tick back to the named settings property and also picks up later
    /// changes to it, such as those a toggle-all command makes, when the property notifies.
    /// </summary>
    private static CheckBox CreatePedalCheckBox(string path)
    {
        var checkBox = new CheckBox();
        checkBox.SetBinding(CheckBox.IsCheckedProperty, path, BindingMode.TwoWay);
        return checkBox;
    }

    /// <summary>
    /// Only the text color is bound, to LabelTextColor, so changing that property recolors every
    /// header label created here.
    /// </summary>
    private static Label CreateHeaderLabel()
    {
        var label = new Label();
        label.SetBinding(Label.TextColorProperty, nameof(MemoryManagerSettings.LabelTextColor));
        return label;
    }
}
