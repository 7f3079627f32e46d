// Stand-in for the button base of the Syncfusion.Maui.Buttons package, written from the app's
// callers: a MAUI Button with the corner and stroke members the app styles.
namespace Syncfusion.Maui.Buttons;

public class ButtonBase : Button
{
    public static new readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(CornerRadius), typeof(ButtonBase), default(CornerRadius),
        propertyChanged: (b, _, n) => ((Button)b).SetValue(Button.CornerRadiusProperty, (int)((CornerRadius)n).TopLeft));

    public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Brush), typeof(ButtonBase), null,
        propertyChanged: (b, _, n) => ((Button)b).BorderColor = (n as SolidColorBrush)?.Color);

    public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create(nameof(StrokeThickness), typeof(double), typeof(ButtonBase), 0d,
        propertyChanged: (b, _, n) => ((Button)b).BorderWidth = (double)n);

    public new CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
}
