/*
 * Drives a map view through MapHost, sends it the library's photo points and handles the JSON
 * messages the map posts back. OnNavigatedTo initializes the host once per map key and starts a
 * 12-second timeout. The map's "ready" message enables point sending, and later "area" and "open"
 * messages fill the side photo list and open the viewer. Two counters, one per initialization
 * attempt and one per area request, let late async results tell that a newer attempt has replaced
 * them.
 */
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using PhotoDesk.Controls;
using PhotoDesk.Core;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;

namespace PhotoDesk.Views;

public sealed partial class MapPage : Page
{
    string? _mapKey; // какая карта уже подготовлена
    /// <summary>
    /// Stamp of the latest initialization attempt; the delayed not-loaded check at the end of
    /// OnNavigatedTo acts only if no newer attempt has started since.
    /// </summary>
    int _openVersion;
    /// <summary>
    /// Set by the "ready" message and cleared when a new initialization begins; it gates point
    /// resending and the visible-area count text.
    /// </summary>
    bool _mapReady;
    /// <summary>
    /// Photo ids of the visible-area list in the order they are shown, so an "open" message can
    /// become an index into this list.
    /// </summary>
    List<string> _areaIds = [];
    /// <summary>
    /// Stamp of the latest area request; an older ShowAreaAsync call that finishes later discards
    /// its result.
    /// </summary>
    int _areaVersion;

    public MapPage()
    {
        InitializeComponent();
    }

    // Новая выгрузка библиотеки — новые точки.
    void OnLibraryChanged() { if (_mapReady) _ = SendPointsAsync(); }

    // The subscription lives while the page is shown, so a page left behind is not kept alive by the service.
    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e) => AppServices.Library.LibraryChanged -= OnLibraryChanged;

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        AppServices.Library.LibraryChanged += OnLibraryChanged;
        if (!AppServices.Library.HasData)
        {
            ShowMessage("Карта станет доступна после первой синхронизации библиотеки.");
            return;
        }
        // Returning here leaves the existing map, its points and _mapReady untouched, after the
        // subscription above has been added.
        if (_mapKey == MapHost.Key)
            return; // карта уже подготовлена — не пересоздаём
        int version = ++_openVersion;
        _mapReady = false;
        MapBusy.IsActive = true;
        MapMessage.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        string? error = await MapHost.InitAsync(MapView, OnMapMessage);
        if (error != null)
        {
            ShowMessage(error);
            return;
        }
        _mapKey = MapHost.Key;
        // Gives the map 12 seconds to post "ready"; if it has not and this is still the latest
        // attempt, a not-loaded message replaces the spinner.
        await Task.Delay(TimeSpan.FromSeconds(12));
        if (!_mapReady && version == _openVersion)
            ShowMessage(MapHost.NotLoadedText);
    }

    async void OnMapMessage(JsonElement root)
    {
        switch (root.GetProperty("type").GetString())
        {
            case "ready":
                _mapReady = true;
                MapBusy.IsActive = false;
                MapMessage.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                await SendPointsAsync();
                break;
            case "error":
                ShowMessage(MapHost.ErrorText(root));
                break;
            case "area":
                var ids = root.GetProperty("ids").EnumerateArray()
                    .Select(e => e.GetString()!).ToList();
                await ShowAreaAsync(ids);
                break;
            case "open":
                string openId = root.GetProperty("id").GetString()!;
                // With _areaIds [a, b, c] and id b, the viewer gets the whole list at index 1; an
                // id not in the list opens alone as a one-item list at index 0.
                int i = _areaIds.IndexOf(openId);
                Frame.Navigate(typeof(ViewerPage), i < 0
                    ? new ViewerArgs([openId], 0)
                    : new ViewerArgs(_areaIds, i));
                break;
        }
    }

    async Task SendPointsAsync()
    {
        int count = await MapHost.SendPointsAsync(MapView);
        AreaText.Text = count == 0
            ? "Ни у одного фото нет координат."
            : $"На карте {Ru.Photos(count)} с координатами. Двигайте и приближайте карту — справа фото из видимой области.";
    }

    async Task ShowAreaAsync(List<string> ids)
    {
        int version = ++_areaVersion;
        var assets = (await AppServices.Library.GetAssetsAsync(ids))
            .OrderByDescending(a => a.LocalDateTime, StringComparer.Ordinal).ToList();
        if (version != _areaVersion)
            return; // пользователь успел сдвинуть карту
        _areaIds = assets.Select(a => a.Id).ToList();
        AreaPhotos.ShowAssets(assets);
    }

    void AreaPhotos_StateChanged(object? sender, TimelineState state)
    {
        if (_mapReady)
            AreaText.Text = $"В видимой области: {Ru.Photos(state.Total)}";
    }

    void AreaPhotos_PhotoInvoked(object sender, ViewerArgs args) => Frame.Navigate(typeof(ViewerPage), args);

    void ShowMessage(string text)
    {
        MapBusy.IsActive = false;
        MapMessageText.Text = text;
        MapMessage.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }
}
