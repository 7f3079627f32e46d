using System.Windows.Input;
using Syncfusion.Maui.Popup;
#if IOS || MACCATALYST
using Foundation;
using UIKit;
using CoreGraphics;
#endif

namespace RC600_Editor.Dialogs;

public partial class ConnectionHistoryDialog : SfPopup
{
#if IOS || MACCATALYST
    /// <summary>
    /// Invisible UIView that captures hardware keyboard events on iPad.
    /// Becomes first responder when the popup opens so Return/Escape are
    /// caught directly, bypassing SF Popup's broken key forwarding.
    /// </summary>
    internal sealed class KeyInterceptView : UIView
    {
        readonly ConnectionHistoryDialog _dialog;

        internal KeyInterceptView(ConnectionHistoryDialog dialog) : base(new CGRect(0, 0, 1, 1))
        {
            _dialog = dialog;
            Alpha = 0;
            UserInteractionEnabled = true;
        }

        public override bool CanBecomeFirstResponder => true;

        public override void PressesBegan(NSSet<UIPress> presses, UIPressesEvent? evt)
        {
            foreach (var press in presses)
            {
                var key = press.Key?.CharactersIgnoringModifiers ?? string.Empty;
                if (key == "\r" || key == " " || key == "\x1b")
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
