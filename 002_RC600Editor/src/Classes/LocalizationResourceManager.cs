/*
 * One shared instance looks up localized resources from AppResources, using a single culture for
 * all lookups. SetCulture changes that culture and raises PropertyChanged with a null name, which
 * listeners take as all properties changed, so indexer bindings re-read their values.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using RC600_Editor.Resources.Languages;

namespace RC600_Editor.Classes;

public class LocalizationResourceManager : INotifyPropertyChanged
{
    public static LocalizationResourceManager Instance { get; } = new();
    private LocalizationResourceManager()
    {
        AppResources.Culture = CultureInfo.CurrentCulture;
    }

    public object this[string resourceKey]
    {
        get
        {
            // A missing key yields an empty byte array rather than null.
            return AppResources.ResourceManager.GetObject(resourceKey, AppResources.Culture) ?? Array.Empty<byte>(); 
        }
    }

    // this will replace "/r/n" in the resource string with system newline
    public string GetString(string resourceKey)
    {
        try
        {
            var stringValue = AppResources.ResourceManager.GetObject(resourceKey, AppResources.Culture);
            // Swaps the literal text "/r/n", with forward slashes, and a missing resource gives an
            // empty string.
            return Convert.ToString(stringValue)?.Replace("/r/n", Environment.NewLine) ?? string.Empty;
        }
        catch
        {
            // Any exception during lookup returns this message naming the key instead of throwing.
            return $"error getting resource '{resourceKey}'";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetCulture(CultureInfo culture)
    {
        AppResources.Culture = culture;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
