using System;
using System.Runtime.InteropServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching; // For IDispatcherTimer

namespace RC600_Editor.Classes;

/// <summary>
/// Shows text at full opacity, waits DelaySeconds, then fades to transparent over
/// FadeDurationSeconds; every FadeText change restarts this cycle.
/// </summary>
public class FadeLabel : Label, IDisposable
{
    // Define the FadeText BindableProperty
    public static readonly BindableProperty FadeTextProperty = BindableProperty.Create(
        nameof(FadeText),
        typeof(string),
        typeof(FadeLabel),
        default(string),
        BindingMode.TwoWay,
        propertyChanged: OnFadeTextChanged);

    // FadeText property to provide CLS-compliant access
    public string FadeText
    {
        get => (string)GetValue(FadeTextProperty);
        set => SetValue(FadeTextProperty, value);
    }

    // IDispatcherTimer runs its ticks on the UI thread
    private readonly IDispatcherTimer _fadeTimer;
    private readonly IDispatcherTimer _delayTimer;

    // Delay and fade duration (in seconds)
    private const double FadeDurationSeconds = 3.0;
    private const double DelaySeconds = 10.0;

    // Variables to track fade state
    private DateTime _fadeStartTime;
    private double _fadeStartOpacity;
    private double _fadeTargetOpacity;

    // Track disposal state to prevent COMException and ensure clean shutdown
    private bool _disposed;

    public FadeLabel()
    {
        TextColor = Colors.GhostWhite; // Set default text color
        // The timers are created from the application dispatcher, so a FadeLabel cannot be built
        // before Application.Current exists.
        var dispatcher = Application.Current?.Dispatcher ?? throw new InvalidOperationException("Application.Current or its Dispatcher is null.");
        _delayTimer = dispatcher.CreateTimer();
        _delayTimer.Interval = TimeSpan.FromSeconds(DelaySeconds);
        _delayTimer.Tick += OnDelayComplete!;
        _fadeTimer = dispatcher.CreateTimer();
        // At 50ms ticks a 3s fade takes about 60 opacity steps.
        _fadeTimer.Interval = TimeSpan.FromMilliseconds(50); // Update every 50ms for smooth fade
        _fadeTimer.Tick += OnFadeTick!;
    }

    // Stop the timers when the element loses its handler
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        if (Handler == null)
            StopTimers();
    }

    protected override void OnParentChanged()
    {
        base.OnParentChanged();
        if (Parent == null)
            StopTimers();
    }

    // Refresh override - will restart the delay for the next fade when this gets updated with a new text
    private static void OnFadeTextChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        try
        {
            if (bindable is FadeLabel label && !label._disposed)
            {
                // Text mirrors FadeText; setting Text directly does not restart the fade.
                label.Text = newValue?.ToString(); // Set the displayed text
                label.RestartFadeSequence(); // Restart the fade logic
            }
        }
        catch
        {
            // Suppress binding property change exceptions
        }
    }

    // Restart the fade sequence when new text is set
    private void RestartFadeSequence()
    {
        if (_disposed)
            return;
        try
        {
            // Both timers are stopped first so a fade already in progress cannot keep lowering the
            // opacity that is reset below.
            _delayTimer.Stop();
            _fadeTimer.Stop();
            Opacity = 1.0; // Ensure visible when new text is set
            _delayTimer.Start();
        }
        catch (COMException)
        {
            _delayTimer?.Stop();
            _fadeTimer?.Stop();
        }
    }

    private void OnDelayComplete(object sender, EventArgs e)
    {
        if (_disposed)
            return;
        // The delay timer repeats by default, so it is stopped to make the fade start only once
        // per text change.
        _delayTimer.Stop(); // Stop the delay timer
        StartFade(); // Begin the fade effect
    }

    private void StartFade()
    {
        if (_disposed)
            return;
        try
        {
            _fadeStartTime = DateTime.Now; // Record when fade starts
            _fadeStartOpacity = 1.0; // Start fully visible
            _fadeTargetOpacity = 0.0; // Fade to fully transparent
            Opacity = _fadeStartOpacity;
            _fadeTimer.Start(); // Start the fade timer
        }
        catch (COMException)
        {
            // Suppress exception if disposed
        }
    }

    private void StopTimers()
    {
        _delayTimer?.Stop();
        _fadeTimer?.Stop();
    }

    // Only allow animation when fully attached to a live visual tree
    private bool CanAnimate => !_disposed && Handler != null && Parent != null && Window != null;

    private void OnFadeTick(object sender, EventArgs e)
    {
        // Ticks stop once the label is detached or no window remains, so the timer does not touch
        // a torn-down native view.
        if (!CanAnimate || Application.Current?.Windows.Count == 0)
        {
            StopTimers();
            return;
        }
        try
        {
            TimeSpan elapsed = DateTime.Now - _fadeStartTime;
            // Progress is clamped to 1; e.g. 1.5s into a 3s fade gives 0.5, so opacity is 0.5.
            double progress = Math.Min(1.0, elapsed.TotalSeconds / FadeDurationSeconds);
            // Once opacity reaches 0 it is not written again.
            if (Opacity > 0)
                Opacity = _fadeStartOpacity + (progress * (_fadeTargetOpacity - _fadeStartOpacity));
            if (progress >= 1.0)
            {
                StopTimers(); // Stop the fade timer
            }
        }
        catch (COMException)
        {
            _fadeTimer?.Stop();
        }
    }

    // IDisposable implementation to properly clean up timers and prevent COMException
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;
        if (disposing)
        {
            try
            {
                _delayTimer?.Stop();
                _fadeTimer?.Stop();
                // Handlers are removed so the dispatcher's timers no longer reference this label.
                _delayTimer.Tick -= OnDelayComplete!;
                _fadeTimer.Tick -= OnFadeTick!;
            }
            catch (COMException)
            {
                // Suppress exception during disposal
            }
            catch (ObjectDisposedException)
            {
                // Suppress exception if already disposed
            }
        }
        // Set even when disposing is false, so later timer callbacks return early.
        _disposed = true;
    }

    ~FadeLabel()
    {
        Dispose(false);
    }
}
