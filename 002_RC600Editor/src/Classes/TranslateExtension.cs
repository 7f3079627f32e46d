namespace RC600_Editor.Classes;

/// <summary>
/// XAML markup for localized text: a binding to LocalizationResourceManager's text for the key in
/// Name, so the text follows a culture change.
/// </summary>
[ContentProperty(nameof(Name))]
public class TranslateExtension : IMarkupExtension<BindingBase>
{
    public string Name { get; set; } = string.Empty;

    public BindingBase ProvideValue(IServiceProvider? serviceProvider) => new Binding
    {
        Mode = BindingMode.OneWay,
        Path = $"[{Name}]",
        Source = LocalizationResourceManager.Instance
    };

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
