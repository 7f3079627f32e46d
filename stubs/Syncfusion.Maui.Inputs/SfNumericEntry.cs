// Stand-in for the numeric entry of the Syncfusion.Maui.Inputs package, written from the app's
// callers: a MAUI Entry whose typed text becomes Value when the entry is completed or loses focus
// (the one ValueChangeMode the app uses); setting Value shows it as the text.
using System.Globalization;

namespace Syncfusion.Maui.Inputs;

public class SfNumericEntry : Entry
{
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double?), typeof(SfNumericEntry), null, BindingMode.TwoWay,
        propertyChanged: (b, o, n) => ((SfNumericEntry)b).OnValueChanged((double?)n));

    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public ValueChangeMode ValueChangeMode { get; set; }

    public event EventHandler<NumericEntryValueChangedEventArgs>? ValueChanged;

    public SfNumericEntry()
    {
        Keyboard = Keyboard.Numeric;
        Completed += (_, _) => CommitText();
        Unfocused += (_, _) => CommitText();
    }

    void CommitText() =>
        Value = double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : null;

    void OnValueChanged(double? value)
    {
        var text = value?.ToString(CultureInfo.CurrentCulture);
        if (!double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var shown) || shown != value)
            Text = text;
        ValueChanged?.Invoke(this, new NumericEntryValueChangedEventArgs());
    }
}

/// <summary>When the typed text becomes Value.</summary>
public enum ValueChangeMode
{
    OnLostFocus
}

public class NumericEntryValueChangedEventArgs : EventArgs
{
}
