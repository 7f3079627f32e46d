using Syncfusion.Maui.Popup;

#if MACCATALYST
using CoreGraphics;
using UIKit;
#endif

namespace RC600_Editor.Dialogs;

public partial class ActionSheet : SfPopup
{
#if MACCATALYST
    /// <summary>
    /// An invisible view that can become first responder, so that Return, Space and Escape
    /// key presses reach the dialog and run its decline command.
    /// </summary>
    internal sealed class KeyInterceptView : UIView
    {
        private readonly ActionSheet _dialog;

        internal KeyInterceptView(ActionSheet dialog) : base(new CGRect(0, 0, 1, 1))
        {
            _dialog = dialog;
            Alpha = 0;
            UserInteractionEnabled = true;
        }

        public override bool CanBecomeFirstResponder => true;

        public override void PressesBegan(Foundation.NSSet<UIPress> presses, UIPressesEvent? evt)
        {
            foreach (var press in presses)
            {
                var chars = press.Key?.CharactersIgnoringModifiers ?? string.Empty;
                if (chars == "\r" || chars == " ")
                {
                    if (_dialog.DeclineCommand?.CanExecute(null) == true)
                        _dialog.DeclineCommand.Execute(null);
                    return;
                }

                if (chars == "\x1b")
                {
                    if (_dialog.DeclineCommand?.CanExecute(null) == true)
                        _dialog.DeclineCommand.Execute(null);
                    return;
                }
            }

            base.PressesBegan(presses, evt);
        }
    }
#endif
}
