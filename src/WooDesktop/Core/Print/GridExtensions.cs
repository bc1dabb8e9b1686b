using System.Windows;
using System.Windows.Controls;

namespace WooDesktop.Core.Print;

/// <summary>کمکی برای قرار دادن عنصر در ستون گرید</summary>
internal static class GridExtensions
{
    /// <summary>
    /// Returns the element so column placement can be chained inline.
    /// </summary>
    public static T InCol<T>(this T el, int col) where T : UIElement
    {
        Grid.SetColumn(el, col);
        return el;
    }
}
