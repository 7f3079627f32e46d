/*
 * Hidden zero-size UIKit view that, as first responder, offers a space-bar key command titled Play
 * / Stop and calls the supplied action on each press.
 */
using Foundation;

using UIKit;

namespace RC600_Editor.RCDrummer.Views;

internal sealed class MacSpaceBarResponder : UIView {

    private readonly Action _onSpace;

    public MacSpaceBarResponder(Action onSpace) {
        _onSpace = onSpace;
        Frame = CoreGraphics.CGRect.Empty;
        Hidden = true;
        UserInteractionEnabled = true;
    }

    public override bool CanBecomeFirstResponder => true;

    public override UIKeyCommand[] KeyCommands => new[] {
        UIKeyCommand.Create("Play / Stop", null, new ObjCRuntime.Selector("handleSpace:"), " ", 0, null)
    };

    [Export("handleSpace:")]
    private void HandleSpace(UIKeyCommand command) {
        _onSpace();
    }
}
