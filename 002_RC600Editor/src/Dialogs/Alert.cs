using Microsoft.Maui.Controls;

namespace RC600_Editor.Dialogs;

public partial class Alert : Syncfusion.Maui.Popup.SfPopup
{
    /// <summary>
    /// Gets or sets the result of the dialog.
    /// true if the Accept button was pressed, false if the Decline button was pressed.
    /// </summary>
    public bool Result { get; set; } = false;

    /// <summary>
    /// Gets or sets whether the accept button is visible
    /// </summary>
    public bool ShowAcceptButton
    {
        get => _showAcceptButton;
        set
        {
            _showAcceptButton = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets whether the decline button is visible
    /// </summary>
    public bool ShowDeclineButton
    {
        get => _showDeclineButton;
        set
        {
            _showDeclineButton = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets whether the Accept Button is the default control
    /// </summary>
    public bool AcceptButtonIsDefault { get; set; } = true;

    // Background Brush bindable property
    Brush? _backgroundBrush;
    public Brush? BackgroundBrush
    {
        get => _backgroundBrush;
        set
        {
            _backgroundBrush = value;
            OnPropertyChanged();
        }
    }

    // Button focus visual bindable properties
    double _acceptButtonStrokeThickness = 0;
    public double AcceptButtonStrokeThickness
    {
        get => _acceptButtonStrokeThickness;
        set
        {
            _acceptButtonStrokeThickness = value;
            OnPropertyChanged();
        }
    }

    double _declineButtonStrokeThickness = 0;
    public double DeclineButtonStrokeThickness
    {
        get => _declineButtonStrokeThickness;
        set
        {
            _declineButtonStrokeThickness = value;
            OnPropertyChanged();
        }
    }

    bool _showAcceptButton = true;
    bool _showDeclineButton = true;
    bool _focusOnAccept = true;
    Syncfusion.Maui.Buttons.SfButton? _acceptButton = null;
    Syncfusion.Maui.Buttons.SfButton? _declineButton = null;
#if MACCATALYST || IOS
    KeyInterceptView? _keyInterceptView = null;
#endif

    public Alert()
    {
        InitializeComponent();

        // Both commands set Result before closing so handlers of the close see the final value.
        AcceptCommand = new Command(() =>
        {
            Result = true;
            IsOpen = false;
        });

        DeclineCommand = new Command(() =>
        {
            Result = false;
            IsOpen = false;
        });
    }

    void AcceptButton_Loaded(object sender, EventArgs e)
    {
        _acceptButton = sender as Syncfusion.Maui.Buttons.SfButton;
        if (AcceptButtonIsDefault)
            _acceptButton?.Focus();
    }

    void DeclineButton_Loaded(object sender, EventArgs e)
    {
        _declineButton = sender as Syncfusion.Maui.Buttons.SfButton;
        if (!AcceptButtonIsDefault)
            _declineButton?.Focus();
    }

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);

        // IsOpen drives the keyboard hookup: opening attaches the interceptor and closing, from
        // either command, detaches it.
        if (propertyName == nameof(IsOpen))
        {
            if (IsOpen)
                AttachWindowKeyHandler();
            else
                DetachWindowKeyHandler();
        }
    }

    void AttachWindowKeyHandler()
    {
        // Keyboard focus is reset on every open, so each showing starts on the default button and
        // not the last choice.
        _focusOnAccept = AcceptButtonIsDefault;
        UpdateFocusVisuals();

#if MACCATALYST || IOS
        // Only the first window gets the key interceptor; with no window or no UIView handler the
        // popup opens without keyboard handling.
        if (Microsoft.Maui.Controls.Application.Current?.Windows is { Count: > 0 }
            && Microsoft.Maui.Controls.Application.Current.Windows[0].Handler?.PlatformView is UIKit.UIView window)
        {
            _keyInterceptView = new KeyInterceptView(this);
            window.AddSubview(_keyInterceptView);
            // The intercept view must become first responder so key presses reach it instead of
            // the buttons or the page beneath.
            _keyInterceptView.BecomeFirstResponder();
        }
#endif
    }

    void DetachWindowKeyHandler()
    {
        // Clear both highlights on close so a reopened popup does not show a stale focus ring
        // before UpdateFocusVisuals runs.
        AcceptButtonStrokeThickness = 0;
        DeclineButtonStrokeThickness = 0;

#if MACCATALYST || IOS
        if (_keyInterceptView is not null)
        {
            // Resign before removing so the responder chain does not keep pointing at a detached
            // view, then dispose and clear it so the next open creates a fresh one.
            _keyInterceptView.ResignFirstResponder();
            _keyInterceptView.RemoveFromSuperview();
            _keyInterceptView.Dispose();
            _keyInterceptView = null;
        }
#endif
    }

    void CycleFocus()
    {
        // Only two buttons exist, so cycling is a toggle.
        _focusOnAccept = !_focusOnAccept;
        UpdateFocusVisuals();
    }

    /// <summary>
    /// Acts on the tracked choice, not on real control focus, so it matches the highlighted button.
    /// </summary>
    void ActivateFocusedButton()
    {
        if (_focusOnAccept)
        {
            if (AcceptCommand?.CanExecute(null) == true)
                AcceptCommand.Execute(null);
        }
        else
        {
            if (DeclineCommand?.CanExecute(null) == true)
                DeclineCommand.Execute(null);
        }
    }

    /// <summary>
    /// Escape prefers declining; when decline cannot run it falls back to accepting, so the popup
    /// can still be closed.
    /// </summary>
    void EscapeAction()
    {
        if (DeclineCommand?.CanExecute(null) == true)
            DeclineCommand.Execute(null);
        else if (AcceptCommand?.CanExecute(null) == true)
            AcceptCommand.Execute(null);
    }

    void UpdateFocusVisuals()
    {
        // Exactly one button is highlighted at a time, with a 3-unit stroke on the chosen one and
        // 0 on the other.
        AcceptButtonStrokeThickness = _focusOnAccept ? 3 : 0;
        DeclineButtonStrokeThickness = _focusOnAccept ? 0 : 3;
    }

    void AcceptButton_Focused(object sender, FocusEventArgs e)
    {
        AcceptButtonStrokeThickness = 3;
    }

    void AcceptButton_Unfocused(object sender, FocusEventArgs e)
    {
        AcceptButtonStrokeThickness = 0;
    }

    void DeclineButton_Focused(object sender, FocusEventArgs e)
    {
        DeclineButtonStrokeThickness = 3;
    }

    void DeclineButton_Unfocused(object sender, FocusEventArgs e)
    {
        DeclineButtonStrokeThickness = 0;
    }
}
