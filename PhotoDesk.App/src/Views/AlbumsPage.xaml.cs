/*
 * Shows the library's albums as a grid and opens a timeline for an album when one is clicked. Each
 * navigation to the page loads the albums through the shared library service and sorts them. Each
 * album is wrapped for display before its load is started. A missing client with no library data,
 * or a failed load, shows in the error bar.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Services;
using PhotoDesk.ViewModels;

namespace PhotoDesk.Views;

/// <summary>Library albums in a cover grid; tap one to open its photos.</summary>
public sealed partial class AlbumsPage : Page
{
    public AlbumsPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Proceeds without a client as long as the library reports data.
        if (AppServices.Connection.Client is null && !AppServices.Library.HasData)
        {
            Busy.IsActive = false;
            ShowError("Нет подключения к серверу. Проверьте настройки.");
            return;
        }

        Busy.IsActive = true;
        try
        {
            // Albums with neither timestamp fall back to DateTime.MinValue, so they sort last.
            var albums = (await AppServices.Library.GetAlbumsAsync())
                .OrderByDescending(a => a.LastModifiedAssetTimestamp ?? a.UpdatedAt ?? DateTime.MinValue)
                .Select(a => new AlbumItem(a))
                .ToList();
            AlbumGrid.ItemsSource = albums;
            CountText.Text = albums.Count.ToString();
            CountPill.Visibility = Visibility.Visible;
            foreach (var a in albums)
                a.Load();
        }
        catch (Exception ex)
        {
            ShowError($"Не удалось загрузить альбомы: {ex.Message}");
        }
        finally
        {
            Busy.IsActive = false;
        }
    }

    private void AlbumGrid_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicks on items of any other type are ignored.
        if (e.ClickedItem is AlbumItem item)
            Frame.Navigate(typeof(TimelinePage), TimelineArgs.ForAlbum(item.Album));
    }

    private void ShowError(string message)
    {
        ErrorBar.Message = message;
        ErrorBar.IsOpen = true;
    }
}
