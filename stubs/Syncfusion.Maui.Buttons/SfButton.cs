// Stand-in for the button of the Syncfusion.Maui.Buttons package: a ButtonBase, so Clicked and
// Command fire as a MAUI Button's do.
namespace Syncfusion.Maui.Buttons;

public class SfButton : ButtonBase
{
}
