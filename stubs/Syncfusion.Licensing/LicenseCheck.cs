// Stand-in for the Syncfusion.Licensing package, which no registry here serves.
// The licence check stays in force: no key is known to this stand-in, so every control is
// reported unlicensed. It makes no key and accepts none.
namespace Syncfusion.Licensing
{
    public static class LicenseCheck
    {
        /// <summary>
        /// Validates the licence of a control. Always false: no key can be validated here.
        /// </summary>
        /// <param name="control">The control that asks.</param>
        /// <param name="showNotice">Whether an unlicensed notice is written.</param>
        public static bool ValidateLicense(this object control, bool showNotice)
        {
            if (showNotice)
            {
                System.Diagnostics.Debug.WriteLine($"{control?.GetType().Name}: no valid licence key.");
            }

            return false;
        }
    }
}
