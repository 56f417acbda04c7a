/*
 * Shows the people list and a second tab of likely-duplicate person pairs. The people tab loads on
 * each navigation and keeps only non-hidden people with photos. ApplyFilter narrows that cached
 * list by text and the unnamed toggle whenever either changes. The duplicates tab starts a
 * cancellable pair search the first time it is shown, reloads only on refresh, and fills in faces
 * and sample thumbnails as list containers appear. Each pair is settled by marking it different or
 * by merging through a dialog, after which the affected pairs are dropped and the people list
 * reloads.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;

namespace PhotoDesk.Views;

public sealed partial class PeoplePage : Page
{
    /// <summary>
    /// Navigation parameter that opens the page straight on the duplicates tab.
    /// </summary>
    public const string DuplicatesTab = "duplicates";
    /// <summary>
    /// Used for birth-date text here and in PersonSide.
    /// </summary>
    public static readonly System.Globalization.CultureInfo RuCulture = new("ru-RU");
    /// <summary>
    /// Set before the first await of a pair search, so a repeated tab switch does not start
    /// another; cleared when a search is cancelled, so the next showing of the tab starts again.
    /// </summary>
    private bool _pairsLoaded;
    /// <summary>
    /// Cancels the running pair search when the page is left or a new search begins.
    /// </summary>
    private CancellationTokenSource? _cts;
    private List<PersonTile> _people = [];
    private List<PairView> _pairs = [];

    public PeoplePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fallback display text for an empty name; the merge dialog and the pair sides use it too.
    /// </summary>
    public static string NameOf(PersonInfo p) => p.Name.Length > 0 ? p.Name : "Без имени";

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        await LoadPeopleAsync();
        if (e.Parameter is string tab && tab == DuplicatesTab)
        {
            DupTab.IsSelected = true;
            await ShowTabAsync(true);
        }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) => _cts?.Cancel();

    private async Task LoadPeopleAsync()
    {
        var people = await PeopleService.GetPeopleAsync();
        // Named people come first because true sorts above false in a descending order, then by
        // photo count: Anna 5, an unnamed 50 and Boris 20 become Boris 20, Anna 5, unnamed 50.
        _people = people
            .Where(p => p.Photos > 0 && !p.IsHidden)
            .OrderByDescending(p => p.Name.Length > 0)
            .ThenByDescending(p => p.Photos)
            .Select(p => new PersonTile(p))
            .ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Filters the cached list without a new fetch; an empty text matches everyone, and unnamed
        // people pass only while the toggle is on.
        var text = FilterBox.Text.Trim();
        var filtered = _people
            .Where(p => UnnamedToggle.IsOn || p.Person.Name.Length > 0)
            .Where(p => text.Length == 0 || p.Person.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        PeopleGrid.ItemsSource = filtered;
        // N0 formats the count with the current culture's digit grouping and no decimals.
        CountText.Text = $"Людей: {filtered.Count:N0}";
    }

    private void FilterBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args) => ApplyFilter();

    private void UnnamedToggle_Toggled(object sender, RoutedEventArgs e) => ApplyFilter();

    private void PeopleGrid_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not PersonTile tile) return;
        Frame.Navigate(typeof(SearchPage),
            new SearchArgs(new SearchFilter { PersonIds = [tile.Person.Id] }));
    }

    private async void EditPerson_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PersonTile tile) return;
        var person = tile.Person;
        var result = await PersonEditor.ShowAsync(XamlRoot, person.Id, person.Name, person.BirthDate, tile.Face);
        // A null result leaves the tile as it was; otherwise the record copy replaces Person on
        // the tile itself, so the list is neither re-sorted nor re-filtered.
        if (result is not null)
            tile.Person = person with { Name = result.Value.Name, BirthDate = result.Value.BirthDate };
    }

    private async void PeopleGrid_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Requested is set before the await, so a container recycled and reused for the same tile
        // does not fetch the face again.
        if (args.InRecycleQueue || args.Item is not PersonTile tile || tile.Requested) return;
        tile.Requested = true;
        tile.Face = await FaceAsync(tile.Person.Id);
    }

    private async void Tabs_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args) =>
        await ShowTabAsync(Tabs.SelectedItem == DupTab);

    private async Task ShowTabAsync(bool dup)
    {
        AllBar.Visibility = PeopleGrid.Visibility = dup ? Visibility.Collapsed : Visibility.Visible;
        DupBar.Visibility = PairList.Visibility = dup ? Visibility.Visible : Visibility.Collapsed;
        // Only the first showing, or the first after a cancelled search, loads pairs; later
        // switches just toggle visibility.
        if (dup && !_pairsLoaded) await LoadPairsAsync();
    }

    private async Task LoadPairsAsync()
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _pairsLoaded = true;
        DupBusy.Visibility = Visibility.Visible;
        DupRefresh.IsEnabled = false;
        DupSummary.Text = "Ищем похожих людей…";
        // Progress<T> posts reports to the context it was created on, here the UI thread, so the
        // callback can touch controls; Maximum stays at least 1, so a Total of 0 still gives a
        // valid bar.
        var progress = new Progress<(int Done, int Total)>(p =>
        {
            DupProgress.Visibility = Visibility.Visible;
            DupProgress.Maximum = Math.Max(1, p.Total);
            DupProgress.Value = p.Done;
            DupSummary.Text = $"Сравниваем лица: {p.Done} из {p.Total}…";
        });
        try
        {
            var pairs = await PeopleService.FindPairsAsync(progress, _cts.Token);
            _pairs = pairs.Select(p => new PairView(p)).ToList();
            PairList.ItemsSource = _pairs;
        }
        catch (OperationCanceledException)
        {
            // Clearing the flag lets the next showing of the tab start again; the return skips the
            // summary, while finally still hides the busy indicators.
            _pairsLoaded = false;
            return;
        }
        finally
        {
            DupBusy.Visibility = DupProgress.Visibility = Visibility.Collapsed;
            DupRefresh.IsEnabled = true;
        }
        UpdatePairSummary();
    }

    private void UpdatePairSummary() =>
        DupSummary.Text = _pairs.Count == 0 ? "Похожих людей не найдено." : $"Пар для проверки: {_pairs.Count}";

    private async void DupRefresh_Click(object sender, RoutedEventArgs e) => await LoadPairsAsync();

    private async void PairList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue || args.Item is not PairView pair) return;
        // Each side loads only once: first its face, then the sample ids GetPhotosAsync returns
        // for a count of 3, then each sample's thumbnail, all awaited one after another.
        foreach (var side in new[] { pair.A, pair.B }.Where(s => !s.Requested))
        {
            side.Requested = true;
            side.Face = await FaceAsync(side.Person.Id);
            foreach (var assetId in await PeopleService.GetPhotosAsync(side.Person.Id, 3))
                side.Samples.Add(new SampleView(assetId));
            foreach (var sample in side.Samples)
                sample.Image = await ImageLoader.FromBytesAsync(
                    await AppServices.Media.GetAsync(sample.AssetId, MediaKind.Thumbnail), 188);
        }
    }

    private void Different_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PairView pair) return;
        PeopleService.MarkDifferent(pair.Pair);
        Remove(pair);
    }

    private async void Same_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PairView pair) return;
        // Side A is always kept and B is folded into it; the dialog only chooses the surviving
        // name and birth date.
        var keep = pair.Pair.A;
        var merged = pair.Pair.B;
        // Name options put the non-hidden person first, then the one with more photos, and drop
        // empty and repeated names: a hidden "Anna" with 10 photos and a visible "Anya" with 3
        // give Anya, Anna.
        List<string> names = [.. new[] { keep, merged }
            .OrderByDescending(p => p.IsHidden is false).ThenByDescending(p => p.Photos)
            .Select(p => p.Name).Where(n => n.Length > 0).Distinct()];
        var nameChoice = new RadioButtons { Header = "Имя" };
        foreach (var name in names) nameChoice.Items.Add(name);
        // The free-text option is always last, at index names.Count; with no names it is the only
        // item, so index 0 selects it and the text box starts visible.
        nameChoice.Items.Add("Другое имя");
        nameChoice.SelectedIndex = 0;
        var otherName = new TextBox { PlaceholderText = "Имя", Visibility = names.Count == 0 ? Visibility.Visible : Visibility.Collapsed };
        nameChoice.SelectionChanged += (_, _) =>
            otherName.Visibility = nameChoice.SelectedIndex == names.Count ? Visibility.Visible : Visibility.Collapsed;
        if (names.Count == 0) nameChoice.Visibility = Visibility.Collapsed;

        // Only distinct known birth dates are offered, and the choice appears only when the two
        // differ; a single date is used without asking.
        List<DateOnly?> births = [.. new[] { keep.BirthDate, merged.BirthDate }.Where(b => b.HasValue).Distinct()];
        var birthChoice = new RadioButtons
        {
            Header = "День рождения",
            Visibility = births.Count > 1 ? Visibility.Visible : Visibility.Collapsed,
        };
        foreach (var b in births) birthChoice.Items.Add(b.Value.ToString("d MMMM yyyy", RuCulture));
        birthChoice.SelectedIndex = 0;
        var error = new TextBlock
        {
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            Visibility = Visibility.Collapsed,
        };

        var box = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Объединить в одного человека?",
            Content = new StackPanel
            {
                Spacing = 14,
                MinWidth = 380,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"Все лица «{NameOf(merged)}» ({Core.Ru.Photos(merged.Photos)}) перейдут к «{NameOf(keep)}» ({Core.Ru.Photos(keep.Photos)}), " +
                               $"запись «{NameOf(merged)}» удалится. В Immich это не отменяется целиком: " +
                               "разделить обратно можно только вручную, по одному лицу.",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    nameChoice,
                    otherName,
                    birthChoice,
                    error,
                },
            },
            PrimaryButtonText = "Объединить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
        };
        // Runs before the dialog closes: an empty name or a failed merge sets Cancel, so the
        // dialog stays open with the error, and the deferral keeps it waiting while the merge is
        // awaited.
        box.PrimaryButtonClick += async (_, args) =>
        {
            var name = nameChoice.SelectedIndex < names.Count && names.Count > 0
                ? names[nameChoice.SelectedIndex] : otherName.Text.Trim();
            if (name.Length == 0)
            {
                error.Text = "Введите имя.";
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            // Math.Max turns a SelectedIndex of -1 into the first date.
            var birth = births.Count == 0 ? null : births[Math.Max(0, birthChoice.SelectedIndex)];
            var deferral = args.GetDeferral();
            try { await AppServices.Library.MergePeopleAsync(keep.Id, [merged.Id], name, birth); }
            catch (Exception e) { error.Text = "Не удалось объединить: " + e.Message; error.Visibility = Visibility.Visible; args.Cancel = true; }
            finally { deferral.Complete(); }
        };
        if (await box.ShowAsync() != ContentDialogResult.Primary) return;

        DupResult.Severity = InfoBarSeverity.Success;
        DupResult.Message = $"Объединено: «{NameOf(merged)}» теперь часть «{NameOf(keep)}».";
        DupResult.IsOpen = true;
        // Every pair that mentions the merged person is dropped because that person no longer
        // exists; ToList copies the matches first because Remove changes _pairs during the loop.
        foreach (var p in _pairs.Where(p => p.Pair.A.Id == merged.Id || p.Pair.B.Id == merged.Id).ToList())
            Remove(p);
        await LoadPeopleAsync();
    }

    private void Remove(PairView pair)
    {
        _pairs.Remove(pair);
        // List<T> raises no change notifications, so the source is cleared and reassigned to make
        // the list show its current contents.
        PairList.ItemsSource = null;
        PairList.ItemsSource = _pairs;
        UpdatePairSummary();
    }

    private static async Task<Microsoft.UI.Xaml.Media.ImageSource?> FaceAsync(string personId) =>
        await ImageLoader.FromBytesAsync(await AppServices.Media.GetAsync(personId, MediaKind.PersonFace), 192);
}
