#if MACCATALYST || IOS
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using UIKit;
#endif
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Syncfusion.Maui.Popup;

namespace RC600_Editor.Dialogs
{
    public partial class Alert : SfPopup
    {
#if MACCATALYST || IOS
        /// <summary>
        /// Invisible 1x1 view that becomes first responder so hardware key presses reach the alert;
        /// Alpha 0 hides it while it still accepts interaction.
        /// </summary>
        internal sealed class KeyInterceptView : UIView
        {
            readonly Alert _alert;

            internal KeyInterceptView(Alert alert)
            : base(new CGRect(0, 0, 1, 1))
            {
                _alert = alert;
                Alpha = 0;
                UserInteractionEnabled = true;
            }

            /// <summary>
            /// Without this override the view could not take first responder status and
            /// PressesBegan would never be called.
            /// </summary>
            public override bool CanBecomeFirstResponder { get => true; }

            public override void PressesBegan(NSSet<UIPress> presses, UIPressesEvent evt)
            {
                foreach (UIPress press in presses)
                {
                    var key = press.Key?.CharactersIgnoringModifiers ?? string.Empty;

                    // Tab only moves focus when both buttons are shown; with one button it is
                    // still consumed, so focus never leaves the dialog.
                    if (key == "\t")
                    {
                        if (_alert.ShowDeclineButton && _alert.ShowAcceptButton)
                            _alert.CycleFocus();
                        return;
                    }
                    if (key == "\r" || key == " ")
                    {
                        _alert.ActivateFocusedButton();
                        return;
                    }
                    if (key == "\u001b")
                    {
                        _alert.EscapeAction();
                        return;
                    }
                }
                // Only reached when no press matched, so unhandled keys pass up the responder
                // chain.
                base.PressesBegan(presses, evt);
            }
        }
#endif
    }
}
