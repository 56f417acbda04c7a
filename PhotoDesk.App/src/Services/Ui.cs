using PhotoDesk.Core.Library;

using Visibility = Microsoft.UI.Xaml.Visibility;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace PhotoDesk.Services;

// Пересечения с UI, общие для нескольких окон: видимость по условию в однострочнике
// x:Bind и оформление выделенной ячейки нужны и галерее, и просмотру фото.
public static class Ui
{
    public static Visibility Visible(this bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    public static Visibility Collapsed(bool value) => value ? Visibility.Collapsed : Visibility.Visible;

    // Выделенная ячейка получает окантовку в 3 px.
    public static Thickness SelectionBorder(bool selected) => new(selected ? 3 : 0);
    public static double SelectionDim(bool selected) => selected ? 0.8 : 1;

    /// <summary>Непрозрачность отметки выделения: видна только у выделенной ячейки.</summary>
    public static double SelectionOpacity(bool selected) => selected ? 1 : 0;

    /// <summary>Кисть темы по ключу ресурса.</summary>
    public static Microsoft.UI.Xaml.Media.Brush Brush(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>Подсказка в окне: мелкий вторичный текст с переносом.</summary>
    public static Microsoft.UI.Xaml.Controls.TextBlock Hint(string text) => new()
    {
        Text = text,
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        FontSize = 12,
        Foreground = Brush("TextFillColorSecondaryBrush"),
    };

    public static string SuggestionGlyph(SuggestionKind kind) => kind switch
    {
        SuggestionKind.Person         => "\uE77B",     // людей
        SuggestionKind.Place          => "\uE707",     // место
        _                             => "\uE8F1",     // месяц
    };
}
