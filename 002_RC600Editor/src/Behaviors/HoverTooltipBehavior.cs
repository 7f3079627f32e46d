/*
 * Attached Enabled property. When it is set true on a view, a pointer recognizer is added that
 * passes the view's tooltip text to CommonObjectService.SetHoverTooltip each time the pointer
 * enters.
 */
using RC600_Editor.Services;

namespace RC600_Editor.Behaviors;

/// <summary>
/// Shows a view's tooltip text in the notification line while the pointer is over it.
/// </summary>
public static class HoverTooltipBehavior
{
    public static readonly BindableProperty EnabledProperty =
        BindableProperty.CreateAttached("Enabled", typeof(bool), typeof(HoverTooltipBehavior), false, propertyChanged: OnEnabledChanged);

    public static bool GetEnabled(BindableObject view) => (bool)view.GetValue(EnabledProperty);

    public static void SetEnabled(BindableObject view, bool value) => view.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Only a change to true on a View acts. Setting false leaves the recognizer, and each
        // later change to true adds another.
        if (bindable is not View view || newValue is not true) return;
        var pointer = new PointerGestureRecognizer();
        // The text is read on each entry, so a tooltip changed later is shown.
        pointer.PointerEntered += (_, _) => CommonObjectService.SetHoverTooltip(ToolTipProperties.GetText(view)?.ToString());
        view.GestureRecognizers.Add(pointer);
    }
}
