/*
 * Shows a title and a hint line held in two string dependency properties, so markup can set or
 * bind them; each defaults to an empty string.
 */
using System.Windows;
using System.Windows.Controls;

namespace WooDesktop.Pages;

/// <summary>
/// Generic placeholder page with a title + hint text.
/// </summary>
public partial class PlaceholderPage : UserControl
{
    /// <summary>
    /// As a dependency property, the title can take bindings, styles and change notification, which
    /// a plain field would not support.
    /// </summary>
    public static readonly DependencyProperty TitleTextProperty =
        DependencyProperty.Register(nameof(TitleText), typeof(string), typeof(PlaceholderPage), new PropertyMetadata(""));

    public static readonly DependencyProperty HintTextProperty =
        DependencyProperty.Register(nameof(HintText), typeof(string), typeof(PlaceholderPage), new PropertyMetadata(""));

    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    public string HintText
    {
        get => (string)GetValue(HintTextProperty);
        set => SetValue(HintTextProperty, value);
    }

    public PlaceholderPage()
    {
        InitializeComponent();
    }
}
