// Stand-in for the Syncfusion.Maui.Themes package, which no registry here serves.
using Microsoft.Maui.Controls;

namespace Syncfusion.Maui.Themes
{
    /// <summary>
    /// A control that reacts to theme changes.
    /// </summary>
    public interface IThemeElement
    {
        void OnControlThemeChanged(string oldValue, string newValue);

        void OnCommonThemeChanged(string oldValue, string newValue);
    }

    /// <summary>
    /// A control that brings its own theme dictionary.
    /// </summary>
    public interface IParentThemeElement : IThemeElement
    {
        ResourceDictionary GetThemeDictionary();
    }

    public static class ThemeElement
    {
        /// <summary>
        /// Merges the control's theme dictionary into its resources, so its dynamic resource keys resolve.
        /// </summary>
        public static void InitializeThemeResources(VisualElement element, string controlKey)
        {
            if (element is IParentThemeElement parent)
            {
                element.Resources.MergedDictionaries.Add(parent.GetThemeDictionary());
            }
        }
    }
}
