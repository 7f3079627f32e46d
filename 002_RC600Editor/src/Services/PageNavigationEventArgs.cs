namespace RC600_Editor.Services;

/// <summary>
/// Contains cargo information for page navigation
/// </summary>
public class PageNavigationEventArgs : EventArgs
{
    /// <summary>
    /// Navigate to page route
    /// </summary>
    public string ToRoute { get; set; } = string.Empty;

    /// <summary>
    /// Route Information 
    /// </summary>
    public string? FromRoute { get; set; }

    /// <summary>
    /// Section name for navigation
    /// </summary>
    public string Section { get; set; } = string.Empty;
}
