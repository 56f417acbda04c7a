using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.ViewModels;

namespace PhotoDesk.Views;

/// <summary>
/// Заготовка раздела, который появится в следующих версиях (шеринг, утилиты, личная папка).
/// Текст приходит в навигацию — одна страница на все временные разделы.
/// </summary>
public sealed partial class PlaceholderPage : Page
{
    public PlaceholderPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Any other parameter leaves the page blank, so every navigation here must pass a
        // PlaceholderArgs.
        if (e.Parameter is not PlaceholderArgs args)
            return;

        Glyph.Glyph = args.Glyph;
        TitleText.Text = args.Title;
        BodyText.Text = args.Text;
    }
}

/// <summary>Текст заглушек, переиспользуемые из нескольких мест.</summary>
public static class Placeholders
{
    /// <summary>
    /// One shared instance per section, built once and reused by each caller.
    /// </summary>
    public static PlaceholderArgs Sharing { get; } = new(
        "sharing", "\uE716", "Общие",
        "Общие альбомы, партнёры и ссылки, которыми вы поделились.");

    public static PlaceholderArgs Utilities { get; } = new(
        "utilities", "\uE90F", "Утилиты",
        "Поиск дубликатов, фото без даты и большие файлы.");

    public static PlaceholderArgs Locked { get; } = new(
        "locked", "\uE72E", "Личная папка",
        "Фото, скрытые PIN-кодом. Для доступа понадобится ввод PIN-кода Immich.");
}
