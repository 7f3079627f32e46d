/*
 * Carries whether an activity indicator is on and an optional message for listeners.
 */
using System;

namespace RC600_Editor.Services;

public class ActivityIndicatorEventArgs : EventArgs
{
    public bool IsActive { get; }
    public string Message { get; }

    public ActivityIndicatorEventArgs(bool isActive, string message = null)
    {
        IsActive = isActive;
        Message = message;
    }
}
