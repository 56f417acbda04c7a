/*
 * Turns the search controls into a SearchFilter and back, runs the library search, and shows
 * either the results or, when the filter is empty, an explore panel with people, places and a
 * mini-map. On each navigation, OnNavigatedTo fills the explore lists through EnsureExploreAsync
 * and loads the mini-map. Unless the user came back, it then applies the passed or empty filter
 * with ApplyFilterToUi and runs RunSearchAsync. _updatingUi makes selection handlers ignore
 * changes the code itself makes. _searchVersion and _miniMapVersion let only the newest search or
 * mini-map start touch the page. Saved searches live in the settings store and are replaced by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Core.Library;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;

namespace PhotoDesk.Views;

/// <summary>Search: a UI over the library search, with explore rows, a mini-map and saved searches.</summary>
public sealed partial class SearchPage
{
    // The first item of each list means: no filter on it.
    const string Any = "Любая";
    /// <summary>
    /// The model list gets its own first item, so ReadFilterFromUi and Select must pass this
    /// constant, not Any, for ModelBox.
    /// </summary>
    const string AnyModel = "Любая модель";

    /// <summary>
    /// Used for the photo-count badge and for the dates in the chip text.
    /// </summary>
    static readonly System.Globalization.CultureInfo RuCulture = new("ru-RU");

    /// <summary>
    /// Set before the first await in EnsureExploreAsync, so a second navigation during loading does
    /// not fill the lists twice. LibraryChanged clears it, so the next OnNavigatedTo refills them.
    /// </summary>
    bool _exploreLoaded;
    /// <summary>
    /// Key of the last mini-map start. StartMiniMap skips the work when MapHost.Key still equals
    /// it.
    /// </summary>
    string _miniMapKey;
    int _miniMapVersion;                   // a newer mini-map start makes an older wait stale
    bool _miniMapReady;                    // the page reported ready: points can be sent
    /// <summary>
    /// True while the code itself sets controls. The picker, country and make handlers return at
    /// once while it is set.
    /// </summary>
    bool _updatingUi;
    /// <summary>
    /// Name of the saved search on screen, or null for a plain search. Save_Click replaces the
    /// stored entry under this name.
    /// </summary>
    string _savedName;
    int _searchVersion;                      // a stale search result must not repaint the page
    /// <summary>
    /// Keeps the chosen people even when the text filter hides them from the picker. PersonIds is
    /// read from here, not from PeoplePicker.SelectedItems.
    /// </summary>
    readonly HashSet<string> _selectedPeople = new();
    List<BirthdayItem> _allPeople = new();  // the full list, with faces: the picker filters it
    List<string> _miniMapArea = new();      // the photos under the last area pick on the mini-map

    public SearchPage()
    {
        InitializeComponent();
        // PeoplePicker_SelectionChanged keeps _selectedPeople in step with the picker.
        PeoplePicker.SelectionChanged += PeoplePicker_SelectionChanged;
        // When the library changes somewhere, the person / place lists must be refilled.
        AppServices.Library.LibraryChanged += () => _exploreLoaded = false;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Must come before ApplyFilterToUi, because Select only picks values in combo boxes whose
        // lists are already filled.
        await EnsureExploreAsync();
        // Starts the mini-map only when the library had data; an empty library leaves the explore
        // lists and the map unloaded.
        if (_exploreLoaded) StartMiniMap();
        if (e.NavigationMode == NavigationMode.Back) return;   // coming back keeps the result

        // A missing parameter, or one of another type, gives null here, so the page gets the plain
        // title and an empty filter.
        var args = e.Parameter as SearchArgs;
        _savedName = args?.SavedName;
        TitleText.Text = _savedName ?? "Поиск";
        DeleteSavedButton.Visibility = Ui.Visible(_savedName != null);

        // A parameter (smart filter / saved search) fills in the filter, otherwise it is empty.
        ApplyFilterToUi(args?.Filter ?? new SearchFilter());
        // An empty filter only shows the explore panel and clears the results.
        await RunSearchAsync();
    }

    async Task EnsureExploreAsync()
    {
        // Leaves at once when the lists are loaded or the library has no data. The flag is set
        // before any await.
        if (_exploreLoaded || !AppServices.Library.HasData) return;
        _exploreLoaded = true;

        // People: a wide list; the picker filters it, the row shows the first ones.
        var people = await AppServices.Library.GetPeopleSummaryAsync(2000);
        _allPeople = people.Select(p => new BirthdayItem(p.Id, p.Name,
            PhotoCountText(p.PhotoCount), false) { BirthDate = p.BirthDate }).ToList();
        // The row shows the first 48 people, while the picker can show the whole list. Row items
        // load now; picker items load later in PeoplePicker_ContainerContentChanging.
        var row = _allPeople.Take(48).ToList();
        PeopleRow.ItemsSource = row;
        foreach (var item in row) item.Load();
        FillPeoplePicker("");

        var places = (await AppServices.Library.GetPlacesAsync(24))
            .Select(p => new PlaceItem(p)).ToList();
        PlacesRow.ItemsSource = places;
        foreach (var p in places) p.Load();

        // If the map page is already ready, the points are resent now that library data exist.
        // Otherwise StartMiniMap runs, and it returns at once when its key has not changed.
        if (_miniMapReady) await MapHost.SendPointsAsync(MiniMap);
        else StartMiniMap();

        // Filter lists: cascading comboboxes.
        _updatingUi = true;
        // Each list starts with its "no filter" item, which Selected turns into null.
        CountryBox.ItemsSource = new[] { Any }.Concat(await AppServices.Library.GetDistinctAsync("country")).ToList();
        CityBox.ItemsSource = new[] { Any }.Concat(await AppServices.Library.GetDistinctAsync("city")).ToList();
        MakeBox.ItemsSource = new[] { Any }.Concat(await AppServices.Library.GetDistinctAsync("make")).ToList();
        ModelBox.ItemsSource = new[] { AnyModel }.Concat(await AppServices.Library.GetDistinctAsync("model")).ToList();
        // All four boxes go back to "no filter" while _updatingUi is set, so the country and make
        // handlers do not reload the city and model lists.
        CountryBox.SelectedIndex = CityBox.SelectedIndex = MakeBox.SelectedIndex = ModelBox.SelectedIndex = 0;
        _updatingUi = false;
    }

    /// <summary>
    /// Matches the trimmed text anywhere in a name, with the current culture and ignoring case.
    /// Blank text shows everyone.
    /// </summary>
    void FillPeoplePicker(string text)
    {
        _updatingUi = true;
        var shown = string.IsNullOrWhiteSpace(text)
            ? _allPeople
            : _allPeople.Where(p => p.Name.Contains(text.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList();
        PeoplePicker.ItemsSource = shown;
        // Clearing and re-adding happens under _updatingUi, so hidden people stay in
        // _selectedPeople and only the shown ones are marked.
        PeoplePicker.SelectedItems.Clear();
        foreach (var p in shown.Where(p => _selectedPeople.Contains(p.PersonId)))
            PeoplePicker.SelectedItems.Add(p);
        _updatingUi = false;
    }

    void PeopleFilterBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) => FillPeoplePicker(PeopleFilterBox.Text);

    void PeoplePicker_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (_updatingUi) return;
        // Only changes made by the user get here; picks made by the code are skipped by the check
        // above.
        foreach (var p in e.AddedItems.OfType<BirthdayItem>()) _selectedPeople.Add(p.PersonId);
        foreach (var p in e.RemovedItems.OfType<BirthdayItem>()) _selectedPeople.Remove(p.PersonId);
    }

    void PeoplePicker_ContainerContentChanging(Microsoft.UI.Xaml.Controls.ListViewBase sender,
        Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
    {
        // Loads a person's photo only when a picker row is shown and no photo is there yet, so the
        // long list is loaded lazily.
        if (!args.InRecycleQueue && args.Item is BirthdayItem item && item.Photo == null) item.Load();
    }

    async void CountryBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (_updatingUi) return;
        var country = Selected(CountryBox, Any);
        // The city list is narrowed to the chosen country, and the city goes back to its "no
        // filter" item.
        CityBox.ItemsSource = new[] { Any }.Concat(await AppServices.Library.GetDistinctAsync("city", "country", country)).ToList();
        CityBox.SelectedIndex = 0;
    }

    async void MakeBox_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (_updatingUi) return;
        var make = Selected(MakeBox, Any);
        // Same cascade as the country: models of the chosen make, then back to "no filter".
        ModelBox.ItemsSource = new[] { AnyModel }.Concat(await AppServices.Library.GetDistinctAsync("model", "make", make)).ToList();
        ModelBox.SelectedIndex = 0;
    }

    void ThisYear_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => SetYear(DateTime.Today.Year);
    void LastYear_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => SetYear(DateTime.Today.Year - 1);

    /// <summary>
    /// Covers one whole calendar year, for example 2024 gives 1 Jan 2024 to 31 Dec 2024.
    /// </summary>
    void SetYear(int year)
    {
        FromPicker.Date = new DateTimeOffset(new DateTime(year, 1, 1));
        ToPicker.Date = new DateTimeOffset(new DateTime(year, 12, 31));
    }

    /// <summary>
    /// Null dates become null From and To in ReadFilterFromUi, which means no date limit.
    /// </summary>
    void ClearDates_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        FromPicker.Date = null;
        ToPicker.Date = null;
    }

    // -------------------------------------------------------------- search

    SearchFilter ReadFilterFromUi() => new()
    {
        Text = string.IsNullOrWhiteSpace(QueryBox.Text) ? null : QueryBox.Text.Trim(),
        PersonIds = _selectedPeople.ToList(),
        From = FromPicker.Date is { } f ? DateOnly.FromDateTime(f.Date) : null,
        To = ToPicker.Date is { } t ? DateOnly.FromDateTime(t.Date) : null,
        Country = Selected(CountryBox, Any),
        City = Selected(CityBox, Any),
        Make = Selected(MakeBox, Any),
        Model = Selected(ModelBox, AnyModel),
        IsVideo = TypeRadios.SelectedIndex switch { 1 => false, 2 => true, _ => null },
        FavoritesOnly = FavoritesCheck.IsChecked == true,
        NotInAlbum = NotInAlbumCheck.IsChecked == true,
        RejectedOnly = RejectedCheck.IsChecked == true,
        MinRating = RatingPicker.Value >= 1 ? (int)RatingPicker.Value : null,
    };

    /// <summary>
    /// Writes a filter into the controls, the reverse of ReadFilterFromUi.
    /// </summary>
    void ApplyFilterToUi(SearchFilter f)
    {
        _updatingUi = true;
        QueryBox.Text = f.Text ?? "";
        _selectedPeople.Clear();
        foreach (var id in f.PersonIds) _selectedPeople.Add(id);
        FillPeoplePicker("");          // also highlights the chosen people in the list
        PeopleFilterBox.Text = "";

        // A DateOnly becomes midnight of that day; ReadFilterFromUi takes back only the date part.
        FromPicker.Date = f.From is { } from ? new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue)) : null;
        ToPicker.Date = f.To is { } to ? new DateTimeOffset(to.ToDateTime(TimeOnly.MinValue)) : null;
        Select(CountryBox, f.Country);
        Select(CityBox, f.City);
        Select(MakeBox, f.Make);
        Select(ModelBox, f.Model);
        // Same index mapping as ReadFilterFromUi: 0 is any type, 1 is photos (IsVideo false), 2 is
        // videos (IsVideo true).
        TypeRadios.SelectedIndex = f.IsVideo is null ? 0 : f.IsVideo == false ? 1 : 2;
        FavoritesCheck.IsChecked = f.FavoritesOnly;
        NotInAlbumCheck.IsChecked = f.NotInAlbum;
        RejectedCheck.IsChecked = f.RejectedOnly;
        // -1 means no rating; ReadFilterFromUi turns any value below 1 into a null MinRating.
        RatingPicker.Value = f.MinRating ?? -1;
        _updatingUi = false;
        // The chips are built from the filter passed in, not read back from the controls.
        UpdateChips(f);
    }

    void UpdateChips(SearchFilter f)
    {
        // Uses the first word of each chosen person's name. Ids missing from _allPeople add no
        // name.
        var peopleNames = _allPeople.Where(p => f.PersonIds.Contains(p.PersonId))
            .Select(p => p.Name.Split(' ')[0]).ToList();
        // Two names at most, then a count: four people give "A, B +2".
        SetChip(PeopleChip, "Люди", peopleNames.Count == 0 ? null
            : string.Join(", ", peopleNames.Take(2)) + (peopleNames.Count > 2 ? $" +{peopleNames.Count - 2}" : ""));

        // An open end shows as "…", for example a start date alone gives "1.01.2024 – …".
        SetChip(DatesChip, "Даты",
            f.From is not null || f.To is not null
                ? $"{f.From?.ToString("d.MM.yyyy", RuCulture) ?? "…"} – {f.To?.ToString("d.MM.yyyy", RuCulture) ?? "…"}"
                : null);
        // The city wins over the country, just as the model wins over the make below.
        SetChip(PlaceChip, "Место", f.City ?? f.Country);
        SetChip(CameraChip, "Камера", f.Model ?? f.Make);
        SetChip(TypeChip, "Тип", f.IsVideo == true ? "Видео" : f.IsVideo == false ? "Фото" : null);

        var more = new[]
        {
            f.FavoritesOnly ? "избранное" : null,
            f.NotInAlbum ? "не в альбоме" : null,
            f.RejectedOnly ? "отклонённые" : null,
            f.MinRating is { } s ? $"от {s}★" : null,
        }.Where(s => s != null).ToList();
        SetChip(MoreChip, "Ещё", more.Count == 0 ? null : string.Join(", ", more));

        // Reset and Save appear only when some filter is set.
        ResetButton.Visibility = Ui.Visible(!f.IsEmpty);
        SaveButton.Visibility = Ui.Visible(!f.IsEmpty);
    }

    /// <summary>
    /// A null value shows the bare label in normal weight with the default border. A value shows
    /// "label: value" in semibold with the accent border.
    /// </summary>
    static void SetChip(Microsoft.UI.Xaml.Controls.DropDownButton chip, string label, string value)
    {
        chip.Content = value == null ? label : label + ": " + value;
        chip.FontWeight = value == null ? Microsoft.UI.Text.FontWeights.Normal : Microsoft.UI.Text.FontWeights.SemiBold;
        chip.BorderBrush = value == null
            ? (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["ControlElevationBorderBrush"]
            : (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"];
    }

    /// <summary>
    /// Gives null both for the "no filter" item and for no selection at all.
    /// </summary>
    static string Selected(Microsoft.UI.Xaml.Controls.ComboBox box, string any)
        => box.SelectedItem is string s && s != any ? s : null;

    static void Select(Microsoft.UI.Xaml.Controls.ComboBox box, string value)
    {
        // Does nothing until the box has a string list, for example before EnsureExploreAsync
        // filled it.
        if (box.ItemsSource is not IList<string> list) return;
        // Null selects the "no filter" item at index 0.
        var i = value == null ? 0 : list.IndexOf(value);
        if (i < 0 && value != null)     // the saved search has a value the list does not have yet
        {
            // A filter value missing from the list is appended and selected. For example, a saved
            // city that is not in the current list becomes its last item. The box gets a new list
            // rather than a changed one.
            var grown = list.ToList();
            grown.Add(value);
            box.ItemsSource = grown;
            i = grown.Count - 1;
        }
        box.SelectedIndex = Math.Max(0, i);
    }

    /// <summary>
    /// Closing the filter flyout always searches again with whatever is set in it.
    /// </summary>
    async void FilterFlyout_Closed(object sender, object e) => await RunSearchAsync();     // closed filter: search
    async void QueryBox_QuerySubmitted(Microsoft.UI.Xaml.Controls.AutoSuggestBox sender,
        Microsoft.UI.Xaml.Controls.AutoSuggestBoxQuerySubmittedEventArgs args) => await RunSearchAsync();

    async System.Threading.Tasks.Task RunSearchAsync()
    {
        var filter = ReadFilterFromUi();
        UpdateChips(filter);
        SearchError.IsOpen = false;
        // Each search and each mini-map area pick takes a new number. A result that comes back
        // under an older number is dropped.
        var version = ++_searchVersion;

        if (filter.IsEmpty)
        {
            // Nothing chosen: the page is the explore start page.
            ExplorePanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ResultsHeader.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            Results.Clear();
            return;
        }

        ExplorePanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ResultsHeader.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        ResultsTitle.Text = filter.Text is { } text ? "«" + text + "»" : "Найдено";
        // The edit button appears only for exactly one chosen person who is also in the loaded
        // list.
        PersonEditButton.Visibility = Ui.Visible(filter.PersonIds.Count == 1
            && _allPeople.Any(p => p.PersonId == filter.PersonIds[0]));
        // Hidden while searching. Results_StateChanged shows it again once Busy is off.
        CountPill.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        Busy.IsActive = true;

        try
        {
            var assets = await AppServices.Library.SearchAsync(filter);
            if (version != _searchVersion) return;      // a newer search is already running
            Results.ShowAssets(assets, filter.Text != null ? "Самые подходящие сверху" : null);
        }
        catch (Exception ex)
        {
            if (version != _searchVersion) return;
            Results.Clear();
            // An InvalidOperationException message is shown as it is; other errors get the "search
            // failed" prefix.
            SearchError.Message = ex is InvalidOperationException
                ? ex.Message
                : "Поиск не удался: " + ex.Message;
            SearchError.IsOpen = true;
        }
        finally
        {
            // Only the newest search stops the spinner, so an older one that finishes cannot hide
            // a newer one's busy state.
            if (version == _searchVersion) Busy.IsActive = false;
        }
    }

    void Results_StateChanged(object sender, Controls.TimelineState state)
    {
        CountText.Text = Core.Ru.Photos(state.Total);
        // The count is shown only in results mode and while no search is running.
        CountPill.Visibility = Ui.Visible(ResultsHeader.Visibility == Microsoft.UI.Xaml.Visibility.Visible && !Busy.IsActive);
        CullButton.Visibility = Ui.Visible(state.Total > 0);
        SelectAllButton.Visibility = Ui.Visible(state.Total > 0);
        // The total may have changed, so the select-all label is updated too.
        Results_SelectionChanged(null, EventArgs.Empty);
    }

    void SelectAll_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (Results.AllSelected) Results.UnselectAll();
        else Results.SelectAll();
    }

    void Results_SelectionChanged(object sender, EventArgs e)
        => SelectAllText.Text = Results.AllSelected ? "Снять выбор" : "Выбрать все";

    /// <summary>
    /// The cull page gets every result id and the current title.
    /// </summary>
    void Cull_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(CullPage), new CullArgs(Results.AllIds, ResultsTitle.Text));

    void Results_PhotoInvoked(object sender, ViewerArgs args) => Frame.Navigate(typeof(ViewerPage), args);

    async void PeopleRow_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        if (e.ClickedItem is not BirthdayItem item) return;
        // Clicking a person replaces the whole filter with that one person.
        ApplyFilterToUi(new SearchFilter { PersonIds = [item.PersonId] });
        await RunSearchAsync();
    }

    async void PersonEdit_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_selectedPeople.Count != 1) return;
        // Leaves when the chosen person is not in the loaded list.
        if (_allPeople.FirstOrDefault(p => _selectedPeople.Contains(p.PersonId)) is not { } person) return;
        if (await PersonEditor.ShowAsync(XamlRoot, person.PersonId, person.Name, person.BirthDate, person.Photo) is {} edited)
        {
            person.Name = edited.Name;
            person.BirthDate = edited.BirthDate;
            // A new name changes the people chip, so the chips are rebuilt from the controls.
            UpdateChips(ReadFilterFromUi());
        }
    }

    async void Birthday_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The person comes from the DataContext of the clicked element.
        if ((sender as Microsoft.UI.Xaml.FrameworkElement)?.DataContext is not BirthdayItem person) return;
        if (await PersonEditor.ShowAsync(XamlRoot, person.PersonId, person.Name, person.BirthDate, person.Photo) is {} edited)
        {
            person.Name = edited.Name;
            person.BirthDate = edited.BirthDate;
        }
    }

    //  ----------------------------------------------------------------------- MINI MAP

    /// <summary>Loads the mini-map, unless it is already loaded or loading with the same key.</summary>
    async void StartMiniMap()
    {
        if (_miniMapKey == MapHost.Key) return;     // the same key: already loaded / loading
        _miniMapKey = MapHost.Key;
        // A newer start makes the 12-second wait of an older one do nothing. The ready flag stays
        // false until the map sends "ready".
        var version = ++_miniMapVersion;
        _miniMapReady = false;
        MiniMapBusy.IsActive = true;
        MiniMapMessage.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        var message = await MapHost.InitAsync(MiniMap, OnMiniMapMessage);
        // A non-null result is shown as the reason the map did not start.
        if (message != null)
        {
            ShowMiniMapMessage(message);
            return;
        }

        // A loader page can hang without showing anything: a small note after 12 seconds.
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(12));
        // The note shows only if this is still the newest start and no "ready" came.
        if (!_miniMapReady && version == _miniMapVersion)
            ShowMiniMapMessage(MapHost.NotLoadedText);
    }

    async void OnMiniMapMessage(JsonElement root)
    {
        // Sorts the messages from the map page by their "type" field. Other types are ignored.
        switch (root.GetProperty("type").GetString())
        {
            case "ready":
                _miniMapReady = true;
                MiniMapBusy.IsActive = false;
                MiniMapMessage.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                // The points are sent only after "ready". A count of zero means no photo has
                // coordinates.
                if (await MapHost.SendPointsAsync(MiniMap) == 0)
                    ShowMiniMapMessage("Ни у одного фото нет координат.");
                break;

            case "error":
                ShowMiniMapMessage(MapHost.ErrorText(root));
                break;

            case "area":
                // Keeps the ids of the photos in the picked area, for the area button and for
                // "open".
                _miniMapArea = root.GetProperty("ids").EnumerateArray()
                    .Select(e => e.GetString()).ToList();
                MiniMapAreaText.Text = "Показать " + Core.Ru.Photos(_miniMapArea.Count) + " в этой области";
                MiniMapAreaButton.Visibility = Ui.Visible(_miniMapArea.Count > 0);
                break;

            case "open":                             // a click on a map marker
                var id = root.GetProperty("id").GetString();
                // When the marker is in the last area pick, the viewer can move through all of
                // that area's photos; otherwise it opens this one photo alone.
                var i = _miniMapArea.IndexOf(id);    // open among the area's photos when it is one of them
                Frame.Navigate(typeof(ViewerPage), i >= 0
                    ? new ViewerArgs(_miniMapArea, i)
                    : new ViewerArgs([id], 0));
                break;
        }
    }

    void ShowMiniMapMessage(string text)
    {
        MiniMapBusy.IsActive = false;
        MiniMapMessage.Text = text;
        MiniMapMessage.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    async void MiniMapArea_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Takes a new search number, so a text search still running cannot overwrite these map
        // results.
        var version = ++_searchVersion;
        var assets = (await AppServices.Library.GetAssetsAsync(_miniMapArea))
            .OrderByDescending(a => a.LocalDateTime, StringComparer.Ordinal).ToList();
        if (version != _searchVersion) return;
        // The running search's finally block will not stop the spinner now that its number is
        // stale, so it is stopped here.
        Busy.IsActive = false;
        ExplorePanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ResultsHeader.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        ResultsTitle.Text = "На карте";
        // Reset is shown even when the filter is empty, so the user can go back to the explore
        // panel.
        ResetButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        Results.ShowAssets(assets, null);
    }

    void OpenMap_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => Frame.Navigate(typeof(MapPage));

    async void PlacesRow_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        if (e.ClickedItem is not PlaceItem place) return;
        // A place click filters by its city only.
        ApplyFilterToUi(new SearchFilter { City = place.City });
        await RunSearchAsync();
    }

    async void Reset_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        ApplyFilterToUi(new SearchFilter());
        await RunSearchAsync();
    }

    private async void Save_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var box = new Microsoft.UI.Xaml.Controls.TextBox { PlaceholderText = "Например: «Мама и папа на даче»", Text = _savedName ?? "" };
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Сохранить поиск",
            Content = box,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        };
        if (await dialog.ShowAsync() != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary
            || string.IsNullOrWhiteSpace(box.Text)) return;
        var name = box.Text.Trim();
        var store = AppServices.Settings;
        // Removes both an entry with the new name and the entry under the old name. Saving "B"
        // while "A" is open leaves only "B".
        store.Current.SavedSearches.RemoveAll(s => s.Name == name || s.Name == _savedName);
        store.Current.SavedSearches.Add(new SavedSearch(name, ReadFilterFromUi()));
        store.Save();
        _savedName = name;
        TitleText.Text = name;
        DeleteSavedButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        // Asks the main window to rebuild its saved-search list, using the key "saved:" plus the
        // name.
        App.Window?.RefreshSavedSearches("saved:" + name);
    }

    private async void DeleteSaved_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_savedName == null) return;
        var store = AppServices.Settings;
        // The controls keep the current filter. The search below runs again with it as an unsaved
        // search.
        store.Current.SavedSearches.RemoveAll(s => s.Name == _savedName);
        store.Save();
        _savedName = null;
        TitleText.Text = "Поиск";
        DeleteSavedButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        App.Window?.RefreshSavedSearches("search");
        await RunSearchAsync();
    }

    /// <summary>
    /// Below 10000 the count is written in full with ru-RU digit grouping, for example 9876. From
    /// 10000 on, whole thousands are used, rounded down: 12345 gives "12 тыс.".
    /// </summary>
    static string PhotoCountText(int photos) => photos < 10000
        ? photos.ToString("N0", RuCulture)
        : $"{photos / 1000} тыс.";
}
