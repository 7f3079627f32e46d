// Stand-in for the check box of the Syncfusion.Maui.Buttons package: the app binds IsChecked and
// finds it as a MAUI CheckBox, so it is one.
namespace Syncfusion.Maui.Buttons;

public class SfCheckBox : CheckBox
{
}
