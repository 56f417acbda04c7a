/*
 * Builds a birthday card. On first navigation it loads the people who have a birth date, ordered
 * by the next birthday. Choosing a person guesses the addressee type, fills a poem with the first
 * name and age, and loads up to six faces through CardService. After each await, face loads
 * compare the selected birthday and drop their results if it changed meanwhile. Tapping a face
 * swaps it for another frame, and the finished card is rendered to pixels and then copied to the
 * clipboard or uploaded.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Core;
using PhotoDesk.Core.Cards;
using PhotoDesk.Services;

namespace PhotoDesk.Views;

/// <summary>
/// Открытка ко дню рождения: человек с датой рождения, стихи под того, кому она адресована, и его
/// лица за разные годы жизни. Готовую открытку копируют в буфер или кладут в альбом «Открытки».
/// </summary>
public sealed partial class BirthdayCardPage : Page
{
    /// <summary>Сколько лиц в открытке: сетка 3×2.</summary>
    private const int FaceCount = 6;

    /// <summary>
    /// Empty until a load finds someone. OnNavigatedTo uses its count to decide whether to load at
    /// all.
    /// </summary>
    private List<UpcomingBirthday> _birthdays = [];
    private UpcomingBirthday? _birthday;
    private readonly List<CardFace> _faces = [];

    /// <summary>Уже показанные кадры: замена лица их не повторяет.</summary>
    private readonly HashSet<string> _shown = [];
    /// <summary>
    /// Reset to zero for every newly selected person, so the first face set for a person always
    /// uses seed 0.
    /// </summary>
    private int _seed;
    /// <summary>
    /// Position of the current poem in the list for the selected addressee, so NextPoem_Click can
    /// step to the next one.
    /// </summary>
    private int _poemIndex;

    public BirthdayCardPage()
    {
        InitializeComponent();
        AddresseeBox.ItemsSource = Poems.Addressees.Select(a => a.Text).ToList();
    }

    /// <summary>
    /// Nothing awaits this handler, which is why the people load is wrapped in its own try/catch.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Список — один раз: возврат на страницу оставляет собранную открытку.
        if (_birthdays.Count > 0) return;
        try
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            // Все, у кого указана дата рождения, — ближайшие первыми.
            _birthdays = Birthdays.Upcoming(await AppServices.Library.GetPeopleAsync(), today, Birthdays.DaysAhead(today, 12));
        }
        catch (Exception ex)
        {
            Show(InfoBarSeverity.Error, "Не удалось загрузить людей: " + ex.Message);
            return;
        }
        // When nobody has a birth date the list stays empty, so the next visit to the page tries
        // loading again.
        if (_birthdays.Count == 0)
        {
            Show(InfoBarSeverity.Informational,
                "Ни у кого из людей не указана дата рождения. Её можно задать в Immich на странице человека.");
            return;
        }
        PersonBox.ItemsSource = _birthdays.Select(b => $"{b.Person.Name} — {Birthdays.Describe(b)}").ToList();
        // Setting the index raises PersonBox_SelectionChanged, which fills in the title, poem and
        // faces.
        PersonBox.SelectedIndex = 0;
    }

    /// <summary>Возраст для стихов; ноль (родился в этом году) — без числа.</summary>
    private int? Age => _birthday is { Age: > 0 } b ? b.Age : null;

    private async void PersonBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and that case is ignored.
        if (PersonBox.SelectedIndex < 0) return;
        _birthday = _birthdays[PersonBox.SelectedIndex];
        CardTitle.Text = $"С днём рождения, {Poems.FirstName(_birthday.Person.Name)}!";
        // Обращение угадываем по имени и возрасту; его можно сменить, стихи подберутся заново.
        var guess = Poems.Guess(_birthday.Person.Name, Age);
        // Example: if the guess matches the second addressee, index is 1. If nothing matches,
        // FindIndex gives -1, the addressee box loses its selection and ShowPoem stops at its own
        // check.
        int index = Poems.Addressees.ToList().FindIndex(a => a.Addressee == guess);
        // Assigning the index the box already has raises no SelectionChanged, so the poem is
        // refreshed here for the new person.
        if (AddresseeBox.SelectedIndex == index) ShowPoem(0);
        else AddresseeBox.SelectedIndex = index;
        _seed = 0;
        await LoadFacesAsync();
    }

    private void AddresseeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowPoem(0);

    private void NextPoem_Click(object sender, RoutedEventArgs e) => ShowPoem(_poemIndex + 1);

    private void ShowPoem(int index)
    {
        if (_birthday is null || AddresseeBox.SelectedIndex < 0) return;
        var poems = Poems.For(Poems.Addressees[AddresseeBox.SelectedIndex].Addressee);
        if (poems.Count == 0) return;
        // The modulo makes the next-poem button wrap around: with three poems, index 3 shows poem
        // 0 again.
        _poemIndex = index % poems.Count;
        PoemBox.Text = Poems.Fill(poems[_poemIndex], Poems.FirstName(_birthday.Person.Name), Age);
    }

    /// <summary>Стихи правятся в поле — открытка повторяет их.</summary>
    private void PoemBox_TextChanged(object sender, TextChangedEventArgs e) => CardPoem.Text = PoemBox.Text;

    // ---------- лица ----------

    private async void OtherFaces_Click(object sender, RoutedEventArgs e)
    {
        // Ненулевое зерно сдвигает выбор внутри каждого отрезка лет.
        _seed++;
        await LoadFacesAsync();
    }

    private async Task LoadFacesAsync()
    {
        // The birthday is captured so the check after the await can tell whether another person
        // was selected meanwhile.
        if (_birthday is not { } birthday) return;
        Busy.IsActive = true;
        OtherFacesButton.IsEnabled = false;
        try
        {
            var faces = await CardService.PickFacesAsync(birthday.Person.Id, FaceCount, _seed);
            // Пока лица подбирались, могли выбрать другого человека.
            if (_birthday != birthday) return;
            _faces.Clear();
            _faces.AddRange(faces);
            // The shown set restarts with the new batch, so replacements only avoid frames from
            // this batch and from later swaps.
            _shown.Clear();
            foreach (var face in faces)
                if (face.AssetId is { } id) _shown.Add(id);
            await ShowFacesAsync();
            // Runs after ShowFacesAsync has cleared the grid, so an empty result leaves no faces
            // from the previous person.
            if (faces.Count == 0)
                Show(InfoBarSeverity.Informational, $"Фото с лицом «{birthday.Person.Name}» не нашлось — открытка будет только со стихами.");
        }
        finally
        {
            Busy.IsActive = false;
            OtherFacesButton.IsEnabled = true;
        }
    }

    private async Task ShowFacesAsync()
    {
        // Cells are added in face order so that a child's index equals its face index, which
        // ReplaceFaceAsync relies on when it swaps a cell.
        FacesGrid.Children.Clear();
        for (int i = 0; i < _faces.Count; i++)
            FacesGrid.Children.Add(await BuildFaceAsync(i));
    }

    /// <summary>Лицо с годом снимка; нажатие меняет его на кадр тех же лет.</summary>
    private async Task<FrameworkElement> BuildFaceAsync(int index)
    {
        var face = _faces[index];
        var cell = new Grid { CornerRadius = new CornerRadius(24), Background = new SolidColorBrush(Colors.White) };
        if (face.Image is { } image)
            cell.Children.Add(new Image { Source = await ScanService.ToImageSourceAsync(image), Stretch = Stretch.UniformToFill });
        if (face.Year is { } year)
            cell.Children.Add(new Border
            {
                Background = new SolidColorBrush(ColorHelper.FromArgb(160, 0, 0, 0)),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 4, 14, 6), Margin = new Thickness(14),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
                Child = new TextBlock { Text = year.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 30, Foreground = new SolidColorBrush(Colors.White) },
            });
        // Faces 0–2 fill the first row and 3–5 the second. For example, index 4 goes to column 1
        // of row 1.
        Grid.SetColumn(cell, index % 3);
        Grid.SetRow(cell, index / 3);
        // The handler captures the position, not the face, so later taps replace whichever face is
        // now at that position.
        cell.Tapped += async (_, _) => await ReplaceFaceAsync(index);
        return cell;
    }

    private async Task ReplaceFaceAsync(int index)
    {
        // A tap can still arrive after a reload brought fewer faces, hence the bounds check.
        if (_birthday is not { } birthday || index >= _faces.Count) return;
        Busy.IsActive = true;
        try
        {
            var next = await CardService.NearFaceAsync(birthday.Person.Id, _faces[index], _shown);
            // Same guard as in LoadFacesAsync: if another person was selected during the await,
            // this result is dropped.
            if (_birthday != birthday) return;
            if (next is null)
            {
                Show(InfoBarSeverity.Informational, "Других фото с этим лицом больше нет.");
                return;
            }
            _faces[index] = next;
            // Клетки лежат в сетке в том же порядке, что и лица.
            FacesGrid.Children[index] = await BuildFaceAsync(index);
        }
        finally
        {
            Busy.IsActive = false;
        }
    }

    // ---------- готовая открытка ----------

    private async void Copy_Click(object sender, RoutedEventArgs e) =>
        await RunAsync("Открытка скопирована — вставьте её в мессенджер (Ctrl+V).", CardService.CopyToClipboardAsync);

    /// <summary>
    /// The local time in the file name gives each upload a distinct name, down to the second.
    /// </summary>
    private async void Upload_Click(object sender, RoutedEventArgs e) =>
        await RunAsync($"Открытка загружена в Immich, альбом «{CardService.CardsAlbum}».",
            image => CardService.UploadAsync(image, $"Открытка {DateTime.Now:yyyy-MM-dd HH-mm-ss}.jpg"));

    /// <summary>Растрирует открытку в её настоящем размере и передаёт пиксели дальше.</summary>
    private async Task RunAsync(string successMessage, Func<(byte[] Bgra, int Width, int Height), Task> action)
    {
        // Both buttons are disabled together, so a copy and an upload never render at the same
        // time.
        CopyButton.IsEnabled = UploadButton.IsEnabled = false;
        try
        {
            // The card is rendered at its declared Width and Height, so the image size does not
            // depend on how the window lays it out.
            await action(await CardService.RenderAsync(CardRoot, (int)CardRoot.Width, (int)CardRoot.Height));
            Show(InfoBarSeverity.Success, successMessage);
        }
        catch (Exception ex)
        {
            Show(InfoBarSeverity.Error, "Не получилось: " + ex.Message);
        }
        finally
        {
            CopyButton.IsEnabled = UploadButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// All messages go to the single result bar, and each call replaces the previous one.
    /// </summary>
    private void Show(InfoBarSeverity severity, string text)
    {
        ResultBar.Severity = severity;
        ResultBar.Message = text;
        ResultBar.IsOpen = true;
    }
}
