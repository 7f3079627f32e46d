using Microsoft.Maui.Controls.Shapes;
using Syncfusion.Maui.Buttons;
using Syncfusion.Maui.Popup;
using System.Collections.ObjectModel;
#if MACCATALYST
using UIKit;
#endif

namespace RC600_Editor.Dialogs
{
    public partial class ActionSheet : SfPopup
    {
        private bool _showDeclineButton = true;
        private bool _showMessage = true;
        private Brush _backgroundBrush;
        private string _result;
        private ObservableCollection<string> _buttons = new();
        private double _declineButtonStrokeThickness;
        private SfButton _declineButton;
#if MACCATALYST
        private KeyInterceptView _keyInterceptView;
#endif

        public ActionSheet()
        {
            InitializeComponent();
            Opened += Prompt_Opened;
            DeclineCommand = new Command(() =>
            {
                // Declining sets Result to the decline button's label, not null, so callers
                // compare against DeclineButtonText.
                Result = DeclineButtonText;
                IsOpen = false;
            });
        }

        public string Result
        {
            get => _result;
            set
            {
                _result = value;
                OnPropertyChanged(nameof(Result));
            }
        }

        public bool ShowDeclineButton
        {
            get => _showDeclineButton;
            set
            {
                _showDeclineButton = value;
                OnPropertyChanged(nameof(ShowDeclineButton));
            }
        }

        public bool ShowMessage
        {
            get => _showMessage;
            set
            {
                _showMessage = value;
                OnPropertyChanged(nameof(ShowMessage));
            }
        }

        public Brush BackgroundBrush
        {
            get => _backgroundBrush;
            set
            {
                _backgroundBrush = value;
                OnPropertyChanged(nameof(BackgroundBrush));
            }
        }

        public double DeclineButtonStrokeThickness
        {
            get => _declineButtonStrokeThickness;
            set
            {
                _declineButtonStrokeThickness = value;
                OnPropertyChanged(nameof(DeclineButtonStrokeThickness));
            }
        }

        public ObservableCollection<string> Buttons
        {
            get => _buttons;
            set
            {
                _buttons = value;
                OnPropertyChanged(nameof(Buttons));
            }
        }

        private void Prompt_Opened(object sender, EventArgs e)
        {
            // Unsubscribes at once, so the extra Buttons notification fires only on the first open
            // and not on later reopenings.
            Opened -= Prompt_Opened;
            OnPropertyChanged(nameof(Buttons));
        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            // The clicked button's label becomes Result, so two choices with the same text cannot
            // be told apart.
            Result = (sender as SfButton)!.Text;
            IsOpen = false;
        }

        private void DeclineButton_Loaded(object sender, EventArgs e)
        {
            _declineButton = sender as SfButton;
            // Only focuses the decline button when it is visible, so a hidden button never takes
            // keyboard focus.
            if (ShowDeclineButton) _declineButton?.Focus();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // IsOpen changes arrive through this override, so key capture starts on every open and
            // is torn down on every close.
            if (propertyName == nameof(IsOpen))
            {
                if (IsOpen) AttachWindowKeyHandler();
                else DetachWindowKeyHandler();
            }
        }

        private void AttachWindowKeyHandler()
        {
            DeclineButtonStrokeThickness = ShowDeclineButton ? 3 : 0;
#if MACCATALYST
            if (Application.Current?.Windows is { Count: > 0 } && 
                Application.Current.Windows[0].Handler?.PlatformView is UIView uiView)
            {
                // A fresh intercept view per open; it is added to the first window's native view
                // and made first responder so key presses reach this sheet. With no window or no
                // UIView, nothing is captured.
                _keyInterceptView = new KeyInterceptView(this);
                uiView.AddSubview(_keyInterceptView);
                _keyInterceptView.BecomeFirstResponder();
            }
#endif
        }

        private void DetachWindowKeyHandler()
        {
            DeclineButtonStrokeThickness = 0;
            // Resigns first responder before removal so focus leaves the view; null checks keep a
            // repeated close or a close without a prior attach harmless.
#if MACCATALYST
            if (_keyInterceptView != null)
            {
                _keyInterceptView.ResignFirstResponder();
                _keyInterceptView.RemoveFromSuperview();
                _keyInterceptView.Dispose();
                _keyInterceptView = null;
            }
#endif
        }

        private void DeclineButton_Focused(object sender, FocusEventArgs e)
        {
            DeclineButtonStrokeThickness = 3;
        }

        private void DeclineButton_Unfocused(object sender, FocusEventArgs e)
        {
            DeclineButtonStrokeThickness = 0;
        }
    }
}
