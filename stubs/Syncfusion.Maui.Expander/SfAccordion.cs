// Stand-in for the accordion of the Syncfusion.Maui.Expander package (namespace
// Syncfusion.Maui.Accordion), written from the app's callers: a plain vertical stack of items.
namespace Syncfusion.Maui.Accordion;

public class SfAccordion : VerticalStackLayout
{
    public static readonly BindableProperty ItemSpacingProperty = BindableProperty.Create(nameof(ItemSpacing), typeof(double), typeof(SfAccordion), 0d,
        propertyChanged: (b, _, n) => ((SfAccordion)b).Spacing = (double)n);

    public double ItemSpacing { get => (double)GetValue(ItemSpacingProperty); set => SetValue(ItemSpacingProperty, value); }

    /// <summary>Any number of items may be open at once, the only mode the app uses.</summary>
    public AccordionExpandMode ExpandMode { get; set; }
}

public enum AccordionExpandMode
{
    MultipleOrNone
}

/// <summary>A header, and below it the content while the item is expanded; tapping the header toggles it.</summary>
public class AccordionItem : VerticalStackLayout
{
    public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(View), typeof(AccordionItem), null, propertyChanged: Rebuild);
    public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(AccordionItem), null, propertyChanged: Rebuild);
    public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(AccordionItem), false, BindingMode.TwoWay, propertyChanged: Rebuild);

    public View? Header { get => (View?)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }

    readonly TapGestureRecognizer _headerTap;

    public AccordionItem() => _headerTap = new TapGestureRecognizer { Command = new Command(() => IsExpanded = !IsExpanded) };

    static void Rebuild(BindableObject bindable, object oldValue, object newValue)
    {
        var item = (AccordionItem)bindable;
        if (oldValue is View { } oldHeader && oldHeader.GestureRecognizers.Contains(item._headerTap))
            oldHeader.GestureRecognizers.Remove(item._headerTap);
        item.Children.Clear();
        if (item.Header is { } header)
        {
            if (!header.GestureRecognizers.Contains(item._headerTap))
                header.GestureRecognizers.Add(item._headerTap);
            item.Children.Add(header);
        }
        if (item.IsExpanded && item.Content is { } content)
            item.Children.Add(content);
    }
}
