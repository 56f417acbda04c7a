/*
 * Each click handler moves the hosting Frame to a separate tool page, which pushes this page onto
 * the Frame's back stack so the user can return here.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;

namespace PhotoDesk.Views;

/// <summary>
/// Carries a read-only list of file paths as a single value.
/// </summary>
public sealed record UploadArgs(IReadOnlyList<string> Paths);

public sealed partial class UtilitiesPage : Page
{
    public UtilitiesPage()
    {
        InitializeComponent();
    }

    private void BirthdayCard_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(BirthdayCardPage));

    private void DateFix_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(DateFixPage));

    private void Duplicates_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(DuplicatesPage));

    private void Finder_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(FinderPage));

    private void GiftAlbum_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(GiftAlbumPage));

    /// <summary>
    /// Opens the same page as DateFix_Click but passes StampsMode as the navigation parameter,
    /// which DateFixPage receives in its navigation event arguments.
    /// </summary>
    private void StampDates_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => Frame.Navigate(typeof(DateFixPage), DateFixPage.StampsMode);
}
