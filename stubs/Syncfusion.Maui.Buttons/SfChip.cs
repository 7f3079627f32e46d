// Stand-in for the chip of the Syncfusion.Maui.Buttons package: a ButtonBase with the selection
// indicator colour the app styles.
namespace Syncfusion.Maui.Buttons;

public class SfChip : ButtonBase
{
    public static readonly BindableProperty SelectionIndicatorColorProperty = BindableProperty.Create(nameof(SelectionIndicatorColor), typeof(Color), typeof(SfChip), null);

    public Color? SelectionIndicatorColor { get => (Color?)GetValue(SelectionIndicatorColorProperty); set => SetValue(SelectionIndicatorColorProperty, value); }
}
