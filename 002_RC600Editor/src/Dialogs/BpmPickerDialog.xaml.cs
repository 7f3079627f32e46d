using RC600_Editor.Classes;
using RC600_Editor.Services;
using RC600_Editor.ViewModels;
using Syncfusion.Maui.Buttons;
using Syncfusion.Maui.Inputs;
using Syncfusion.Maui.Popup;
using System.Runtime.CompilerServices;
#if MACCATALYST || IOS
using UIKit;
#endif

namespace RC600_Editor.Dialogs;

public partial class BpmPickerDialog : SfPopup
{
    public int BeatsInTheBar
    {
        get { return beatsInTheBar; }
        set
        {
            if (beatsInTheBar != value)
            {
                beatsInTheBar = value;
                FetchBpmSuggestions();
            }
            OnPropertyChanged();
        }
    }

    RC600_Editor.Classes.TimeSignature memoryTimeSignature;

    public TimeSignature MemoryTimeSignature
    {
        get { return memoryTimeSignature; }
        set
        {
            // A null value is ignored, but a change notification is still raised.
            if (value != null && memoryTimeSignature != value)
            {
                memoryTimeSignature = value;
                // Sets the field directly to skip the BeatsInTheBar setter, so suggestions are
                // fetched once here rather than twice.
                beatsInTheBar = memoryTimeSignature.Numerator;
                FetchBpmSuggestions();
            }
            OnPropertyChanged();
        }
    }

    object selectedItem;

    public object SelectedItem
    {
        get
        {
            return selectedItem;
        }
        set
        {
            selectedItem = value;
            if (selectedItem is BpmInfo b)
                SelectedItemInfo = b.Info;
            else
                SelectedItemInfo = null;
            OnPropertyChanged();
        }
    }

    string selectedItemInfo;

    public string SelectedItemInfo
    {
        get => selectedItemInfo;
        set
        {
            if (selectedItemInfo != value)
            {
                selectedItemInfo = value;
                OnPropertyChanged();
            }
        }
    }

    double manualBpm;

    public double ManualBpm
    {
        get { return manualBpm; }
        set
        {
            manualBpm = value;
            OnPropertyChanged();
        }
    }

    double tempo;
    public double Tempo
    {
        get { return tempo; }
        set
        {
            tempo = value;
            OnPropertyChanged();
        }
    }

    RC600_Editor.Classes.WavInfo wavInfo;

    public WavInfo WavInfo
    {
        get { return wavInfo; }
        set
        {
            wavInfo = value;
            OnPropertyChanged();
        }
    }

    bool showAcceptButton = true;

    public bool ShowAcceptButton
    {
        get => showAcceptButton;
        set
        {
            showAcceptButton = value;
            OnPropertyChanged();
        }
    }

    bool showDeclineButton = true;

    public bool ShowDeclineButton
    {
        get => showDeclineButton;
        set
        {
            showDeclineButton = value;
            OnPropertyChanged();
        }
    }

    Microsoft.Maui.Controls.Brush _backgroundBrush;

    public Microsoft.Maui.Controls.Brush BackgroundBrush
    {
        get => _backgroundBrush;
        set
        {
            _backgroundBrush = value;
            OnPropertyChanged();
        }
    }

    double _acceptButtonStrokeThickness;

    public double AcceptButtonStrokeThickness
    {
        get => _acceptButtonStrokeThickness;
        set
        {
            _acceptButtonStrokeThickness = value;
            OnPropertyChanged();
        }
    }

    double _declineButtonStrokeThickness;

    public double DeclineButtonStrokeThickness
    {
        get => _declineButtonStrokeThickness;
        set
        {
            _declineButtonStrokeThickness = value;
            OnPropertyChanged();
        }
    }

    int beatsInTheBar = 4;

    Syncfusion.Maui.Inputs.SfNumericEntry _promptEntry;

    public SfNumericEntry PromptEntry
    {
        get => _promptEntry;
        set
        {
            _promptEntry = value;
            OnPropertyChanged();
        }
    }

    Syncfusion.Maui.Buttons.SfButton _acceptButton;
    Syncfusion.Maui.Buttons.SfButton _declineButton;
    bool _focusOnAccept = false;
#if MACCATALYST || IOS
    KeyInterceptView _keyInterceptView;
#endif

    /// <summary>
    /// Popup for picking a tempo for a WavInfo clip. Suggestions come from WavInfo for the current
    /// time signature, and a typed value counts only within 40..300. ManualBpm of -1 after closing
    /// means cancelled or invalid.
    /// </summary>
    public BpmPickerDialog()
	{
		InitializeComponent();

        var viewModel = CommonObjectService.ViewModel;
        BackgroundBrush = viewModel.BackgroundBrush;

        BindingContextChanged += BpmPopup_BindingContextChanged;
        Opened += Prompt_Opened;

        AcceptCommand = new Microsoft.Maui.Controls.Command(() => IsOpen = false);
        DeclineCommand = new Microsoft.Maui.Controls.Command(() =>
        {
            // Cancel clears ManualBpm to -1 and the selection, so the caller can tell a cancel
            // from an accept.
            ManualBpm = -1;
            SelectedItem = null;
            this.IsOpen = false;
        });

        PromptEntry = new SfNumericEntry();
        PromptEntry.ValueChanged += PromptEntry_ValueChanged;
        // With OnLostFocus, validation runs only when the entry loses focus, not on each
        // keystroke. Until then the accept button reflects the previous value.
        PromptEntry.ValueChangeMode = ValueChangeMode.OnLostFocus;

        if (this.Resources.TryGetValue("EntryStyle", out var style) && style is Style entryStyle)
            PromptEntry.Style = entryStyle;

        AcceptButtonText = "ACCEPT";
        DeclineButtonText = "Cancel";

        // Runs once with an empty entry, so ManualBpm starts at -1 and accept starts disabled.
        CheckIfValidBpm();
	}

    private void BpmPopup_BindingContextChanged(object sender, EventArgs e)
    {
        this.WavInfo = this.BindingContext as WavInfo;
        if (WavInfo == null)
            return;

        // Suggestions are seeded only when the clip has none. A clip that already has suggestions
        // keeps them and nothing is preselected here. The fixed 4 is the denominator, unlike
        // FetchBpmSuggestions, which uses MemoryTimeSignature.Denominator.
        if (WavInfo?.SuggestedBpms.Count == 0)
        {
            WavInfo.SetManualBpm(Tempo, BeatsInTheBar, 4);
            if (WavInfo?.SuggestedBpms.Count > 0)
            {
                SelectedItem = WavInfo.SuggestedBpms[0];
                SelectedItemInfo = WavInfo.SuggestedBpms[0].Info;
                PromptEntry.Value = WavInfo.SuggestedBpms[0].Bpm;
            }
        }
    }

    private void PromptEntry_ValueChanged(object sender, NumericEntryValueChangedEventArgs e)
    {
        CheckIfValidBpm();
    }

    void CheckIfValidBpm()
    {
        var valid = false;

        try
        {
            // Reset first, so a failed or out-of-range read leaves -1 rather than the last valid
            // tempo.
            this.ManualBpm = -1;

            var value = -1d;
            if (PromptEntry.Value.HasValue)
            {
                value = PromptEntry.Value.Value;
            }

            // Bounds are inclusive: 40 and 300 are accepted, 39.9 and 300.1 are not.
            if (value >= 40 && value <= 300)
            {
                this.ManualBpm = value;
                valid = true;
            }
        }
        catch(Exception ex)
        {
            var message = ex.Message;
        }

        this.ShowAcceptButton = valid;
        // The button may not be loaded yet. AcceptButton_Loaded applies ShowAcceptButton when it
        // arrives.
        if (_acceptButton != null)
            _acceptButton.IsEnabled = valid;
        this.InvalidateMeasure();
    }

    void Prompt_Opened(object sender, EventArgs e)
    {
        // Unsubscribes so focus moves to the entry only on the first open. Later opens keep
        // whatever focus the user left.
        Opened -= Prompt_Opened;
        // Raised again so a binding that read PromptEntry before the popup opened picks up the
        // instance created in the constructor.
        OnPropertyChanged(nameof(PromptEntry));
        PromptEntry.Focus();
    }

    void Button_Clicked(object sender, EventArgs e)
    {
        if ((sender as SfButton)?.BindingContext is BpmInfo bpmInfo)
        {
            SelectedItem = bpmInfo;
            SelectedItemInfo = bpmInfo.Info;
            PromptEntry.Value = bpmInfo.Bpm;
        }
    }

    void FetchBpmSuggestions()
    {
        if (WavInfo != null && MemoryTimeSignature != null)
        {
            // Suggestions are recomputed for the beats in the bar and the time signature's beat
            // unit. If none result, a single entry is built from Tempo.
            WavInfo.GetBpmSuggestions(BeatsInTheBar, MemoryTimeSignature.Denominator);

            if (WavInfo.SuggestedBpms.Count == 0)
                WavInfo.SetManualBpm(Tempo, BeatsInTheBar, MemoryTimeSignature.Denominator);

            if (WavInfo?.SuggestedBpms.Count > 0)
            {
                // Select the item that matches the original BPM (stored in Tempo field)
                foreach (var bpmInfo in WavInfo.SuggestedBpms)
                {
                    // Exact double comparison. A suggestion differing from Tempo only by rounding
                    // is not preselected, and the previous selection stays.
                    if (bpmInfo.Bpm == Tempo)
                    {
                        SelectedItem = bpmInfo;
                        SelectedItemInfo = bpmInfo.Info;
                        PromptEntry.Value = bpmInfo.Bpm;
                        break;
                    }
                }
            }
        }
    }

    private void AcceptButton_Loaded(object sender, EventArgs e)
    {
        _acceptButton = sender as Syncfusion.Maui.Buttons.SfButton;
        if (_acceptButton != null)
            _acceptButton.IsEnabled = ShowAcceptButton;
    }

    private void DeclineButton_Loaded(object sender, EventArgs e)
    {
        _declineButton = sender as Syncfusion.Maui.Buttons.SfButton;
    }

    /// <summary>
    /// IsOpen changes arrive through this override, so the native key interceptor is attached on
    /// every open and removed on every close. Without the detach, the intercept view would stay in
    /// the window and keep first responder after the popup is gone.
    /// </summary>
    protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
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
        _focusOnAccept = false;
        UpdateFocusVisuals();

#if MACCATALYST || IOS
        // Add a native view to the top of the window's view hierarchy to intercept key events.
        var nsWindow = Microsoft.Maui.Controls.Application.Current?.Windows is { Count: > 0 } windows
            ? windows[0].Handler?.PlatformView as UIView
            : null;
        if (nsWindow is not null)
        {
            _keyInterceptView = new KeyInterceptView(this);
            nsWindow.AddSubview(_keyInterceptView);
            // The intercept view must become first responder, or key presses keep going to
            // whatever control had focus.
            _keyInterceptView.BecomeFirstResponder();
        }
#endif
    }

    void DetachWindowKeyHandler()
    {
        AcceptButtonStrokeThickness = 0;
        DeclineButtonStrokeThickness = 0;
#if MACCATALYST || IOS
        if (_keyInterceptView is not null)
        {
            // Resign first, then remove and dispose, so the window does not hold a responder that
            // has already been released.
            _keyInterceptView.ResignFirstResponder();
            _keyInterceptView.RemoveFromSuperview();
            _keyInterceptView.Dispose();
            _keyInterceptView = null;
        }
#endif
    }

    void CycleFocus()
    {
        // Only two targets exist, so toggling the flag alternates between accept and decline. The
        // first toggle after opening lands on accept, because opening resets focus to decline.
        _focusOnAccept = !_focusOnAccept;

        UpdateFocusVisuals();
    }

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
    /// Escape prefers cancel and falls back to accept only when cancel cannot run.
    /// </summary>
    void EscapeAction()
    {
        // Invokes the Decline command if available, otherwise Accept
        if (DeclineCommand?.CanExecute(null) == true)
            DeclineCommand.Execute(null);
        else if (AcceptCommand?.CanExecute(null) == true)
            AcceptCommand.Execute(null);
    }

    void UpdateFocusVisuals()
    {
        // Exactly one button shows the 3-unit focus stroke at a time.
        AcceptButtonStrokeThickness = _focusOnAccept ? 3 : 0;
        DeclineButtonStrokeThickness = _focusOnAccept ? 0 : 3;
    }

    private void AcceptButton_Focused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
    {
        AcceptButtonStrokeThickness = 3;
    }

    private void AcceptButton_Unfocused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
    {
        AcceptButtonStrokeThickness = 0;
    }

    private void DeclineButton_Focused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
    {
        DeclineButtonStrokeThickness = 3;
    }

    private void DeclineButton_Unfocused(object sender, Microsoft.Maui.Controls.FocusEventArgs e)
    {
        DeclineButtonStrokeThickness = 0;
    }
}
