/*
 * Underlined blue text span that hands its Url to the platform launcher on tap, reading Url at tap
 * time.
 */
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace RC600_Editor.Classes;

public class HyperlinkSpan : Span
{
    public static readonly BindableProperty UrlProperty =
        BindableProperty.Create(
            nameof(Url),
            typeof(string),
            typeof(HyperlinkSpan),
            propertyChanged: null);

    public string Url
    {
        get => (string)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public HyperlinkSpan()
    {
        TextDecorations = TextDecorations.Underline;
        TextColor = Colors.Blue;
        GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command((Action)(() => LaunchUrl(Url)))
        });
    }

    private static void LaunchUrl(string url)
    {
        // The returned task is not awaited, so the command returns as soon as the launch starts.
        Launcher.OpenAsync(url);
    }
}
