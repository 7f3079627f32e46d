namespace RC600_Editor.Classes;

/// <summary>
/// A clock in milliseconds with waits finer than Task.Delay; MidiHelper times its events with it.
/// </summary>
public interface IHighResolutionTimer
{
    bool IsHighResolution { get; }
    double GetCurrentTimeMs();
    Task DelayAsync(double delayMs);
    Task DelayUntilAsync(double targetTimeMs, double currentTimeMs);
}
