namespace RC600_Editor.EventClasses;

/// <summary>
/// The arguments of a logged message; RcFile imports its static members.
/// </summary>
public class LogEventArgs : EventArgs
{
}
