namespace RC600_Editor.Behaviors;

public enum CursorIcon
{
    Arrow,
    Hand
}

/// <summary>
/// The mouse cursor a view asks for while the pointer is over it, kept on the view as an attached
/// value.
/// </summary>
public static class CursorBehavior
{
    public static readonly BindableProperty CursorProperty =
        BindableProperty.CreateAttached("Cursor", typeof(CursorIcon), typeof(CursorBehavior), CursorIcon.Arrow);

    public static CursorIcon GetCursor(BindableObject view) => (CursorIcon)view.GetValue(CursorProperty);

    public static void SetCursor(BindableObject view, CursorIcon value) => view.SetValue(CursorProperty, value);
}
