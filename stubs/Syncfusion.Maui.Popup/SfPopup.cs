// Stand-in for the popup control of the Syncfusion.Maui.Popup package, written from the app's
// callers. Shown, it is a modal page pushed over the window's page: the header (HeaderTemplate, or
// HeaderTitle), the content (ContentTemplate, or Message) and, when ShowFooter, the footer
// (FooterTemplate, or accept and decline buttons that run their commands and then close).
using System.Windows.Input;
using Microsoft.Maui.Controls.Shapes;

namespace Syncfusion.Maui.Popup;

public class SfPopup : View
{
    static BindableProperty Create<T>(string name, T defaultValue = default!, BindableProperty.BindingPropertyChangedDelegate? changed = null) =>
        BindableProperty.Create(name, typeof(T), typeof(SfPopup), defaultValue, propertyChanged: changed);

    public static readonly BindableProperty IsOpenProperty = Create(nameof(IsOpen), false, (b, _, n) => ((SfPopup)b).OnIsOpenChanged((bool)n));
    public static readonly BindableProperty HeaderTitleProperty = Create<string?>(nameof(HeaderTitle));
    public static readonly BindableProperty MessageProperty = Create<string?>(nameof(Message));
    public static readonly BindableProperty ShowHeaderProperty = Create(nameof(ShowHeader), true);
    public static readonly BindableProperty ShowFooterProperty = Create(nameof(ShowFooter), true);
    public static readonly BindableProperty ShowCloseButtonProperty = Create(nameof(ShowCloseButton), false);
    public static readonly BindableProperty FooterHeightProperty = Create(nameof(FooterHeight), -1d);
    public static readonly BindableProperty AcceptButtonTextProperty = Create(nameof(AcceptButtonText), "ACCEPT");
    public static readonly BindableProperty DeclineButtonTextProperty = Create(nameof(DeclineButtonText), "DECLINE");
    public static readonly BindableProperty AcceptCommandProperty = Create<ICommand?>(nameof(AcceptCommand));
    public static readonly BindableProperty DeclineCommandProperty = Create<ICommand?>(nameof(DeclineCommand));
    public static readonly BindableProperty HeaderTemplateProperty = Create<DataTemplate?>(nameof(HeaderTemplate));
    public static readonly BindableProperty ContentTemplateProperty = Create<DataTemplate?>(nameof(ContentTemplate));
    public static readonly BindableProperty FooterTemplateProperty = Create<DataTemplate?>(nameof(FooterTemplate));
    public static readonly BindableProperty PopupStyleProperty = Create<PopupStyle?>(nameof(PopupStyle));

    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public string? HeaderTitle { get => (string?)GetValue(HeaderTitleProperty); set => SetValue(HeaderTitleProperty, value); }
    public string? Message { get => (string?)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public bool ShowHeader { get => (bool)GetValue(ShowHeaderProperty); set => SetValue(ShowHeaderProperty, value); }
    public bool ShowFooter { get => (bool)GetValue(ShowFooterProperty); set => SetValue(ShowFooterProperty, value); }
    public bool ShowCloseButton { get => (bool)GetValue(ShowCloseButtonProperty); set => SetValue(ShowCloseButtonProperty, value); }
    public double FooterHeight { get => (double)GetValue(FooterHeightProperty); set => SetValue(FooterHeightProperty, value); }
    public string AcceptButtonText { get => (string)GetValue(AcceptButtonTextProperty); set => SetValue(AcceptButtonTextProperty, value); }
    public string DeclineButtonText { get => (string)GetValue(DeclineButtonTextProperty); set => SetValue(DeclineButtonTextProperty, value); }
    public ICommand? AcceptCommand { get => (ICommand?)GetValue(AcceptCommandProperty); set => SetValue(AcceptCommandProperty, value); }
    public ICommand? DeclineCommand { get => (ICommand?)GetValue(DeclineCommandProperty); set => SetValue(DeclineCommandProperty, value); }
    public DataTemplate? HeaderTemplate { get => (DataTemplate?)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
    public DataTemplate? ContentTemplate { get => (DataTemplate?)GetValue(ContentTemplateProperty); set => SetValue(ContentTemplateProperty, value); }
    public DataTemplate? FooterTemplate { get => (DataTemplate?)GetValue(FooterTemplateProperty); set => SetValue(FooterTemplateProperty, value); }
    public PopupStyle? PopupStyle { get => (PopupStyle?)GetValue(PopupStyleProperty); set => SetValue(PopupStyleProperty, value); }

    public event EventHandler? Opened;
    public event EventHandler? Closed;

    ContentPage? _page;
    bool _isFullScreen;

    /// <summary>Opens the popup; a full-screen popup fills the page instead of sitting centred.</summary>
    public void Show(bool isFullScreen = false)
    {
        _isFullScreen = isFullScreen;
        IsOpen = true;
    }

    async void OnIsOpenChanged(bool open)
    {
        // The package draws its popup over the current page. This stub instead pushes a page onto
        // the modal stack of the first window's page; with no window, only the Opened event is
        // raised.
        var navigation = Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;
        if (open)
        {
            _page = BuildPage();
            if (navigation != null)
                await navigation.PushModalAsync(_page, false);
            Opened?.Invoke(this, EventArgs.Empty);
        }
        else if (_page != null)
        {
            var page = _page;
            _page = null;
            if (navigation?.ModalStack.LastOrDefault() == page)
                await navigation.PopModalAsync(false);
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    ContentPage BuildPage()
    {
        var stack = new VerticalStackLayout { Spacing = 8, Padding = 12 };
        if (ShowHeader)
        {
            stack.Add(HeaderTemplate?.CreateContent() as View ?? Bound(new Label { FontAttributes = FontAttributes.Bold }, Label.TextProperty, nameof(HeaderTitle)));
            if (ShowCloseButton)
                stack.Add(new Button { Text = "Close", AutomationId = "PopupClose", Command = new Command(() => IsOpen = false) });
        }
        stack.Add(ContentTemplate?.CreateContent() as View ?? Bound(new Label(), Label.TextProperty, nameof(Message)));
        if (ShowFooter)
        {
            var footer = FooterTemplate?.CreateContent() as View ?? new HorizontalStackLayout
            {
                Spacing = 8,
                Children = { FooterButton(nameof(AcceptButtonText), "PopupAccept", () => AcceptCommand), FooterButton(nameof(DeclineButtonText), "PopupDecline", () => DeclineCommand) }
            };
            if (FooterHeight > 0)
                footer.HeightRequest = FooterHeight;
            stack.Add(footer);
        }

        var style = PopupStyle ?? new PopupStyle();
        var page = new ContentPage
        {
            BindingContext = BindingContext ?? this,
            Content = new Border
            {
                Content = stack,
                Background = Background,
                StrokeThickness = style.StrokeThickness,
                StrokeShape = new RoundRectangle { CornerRadius = style.CornerRadius },
                Shadow = style.HasShadow ? new Shadow() : null,
                WidthRequest = _isFullScreen ? -1 : WidthRequest,
                HeightRequest = _isFullScreen ? -1 : HeightRequest,
                HorizontalOptions = _isFullScreen ? LayoutOptions.Fill : LayoutOptions.Center,
                VerticalOptions = _isFullScreen ? LayoutOptions.Fill : LayoutOptions.Center,
            }
        };
        // Resources the popup carries (styles, converters) stay reachable from its templates.
        page.Resources.MergedDictionaries.Add(Resources);
        return page;
    }

    T Bound<T>(T view, BindableProperty property, string path) where T : View
    {
        view.SetBinding(property, new Binding(path, source: this));
        return view;
    }

    Button FooterButton(string textPath, string automationId, Func<ICommand?> command) => Bound(new Button
    {
        AutomationId = automationId,
        Command = new Command(() =>
        {
            var c = command();
            if (c?.CanExecute(null) == true)
                c.Execute(null);
            IsOpen = false;
        })
    }, Button.TextProperty, textPath);
}

/// <summary>The look of the popup's frame.</summary>
public class PopupStyle
{
    public bool HasShadow { get; set; } = true;
    public CornerRadius CornerRadius { get; set; } = 4;
    public double StrokeThickness { get; set; } = 1;
}
