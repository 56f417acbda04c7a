/*
 * Holds one memory entry (year, titles and asset ids) for binding, and loads its cover from the
 * first asset's preview when Load is called.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core.Immich;
using PhotoDesk.Services;

namespace PhotoDesk.ViewModels;

public sealed partial class MemoryCard(int year, string title, string subtitle, IReadOnlyList<string> assetIds)
    : ObservableObject
{
    public int Year { get; } = year;
    public string Title { get; } = title;
    public string Subtitle { get; } = subtitle;
    public IReadOnlyList<string> AssetIds { get; } = assetIds;

    [ObservableProperty]
    private ImageSource _cover;

    public async void Load()
    {
        // AssetIds must hold at least one id before Load runs.
        var data = await AppServices.Media.GetAsync(AssetIds[0], MediaKind.Preview);
        Cover = await ImageLoader.FromBytesAsync(data, decodeWidth: 480);
    }
}
