/*
 * Defines the flat item types of the timeline list. A date header can be selected and may point at
 * its group, and a row holds sized photo tiles. A template selector picks the header template for
 * headers and the row template for everything else.
 */
using System.Collections.Generic;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PhotoDesk.ViewModels;

/// <summary>
/// Строка ленты: заголовок даты или ряд плиток.
/// </summary>
public abstract class TimelineRow;

public sealed class HeaderRow(string title, string subtitle, PhotoGroup group = null) : TimelineRow, INotifyPropertyChanged
{
    public string Title { get; } = title;
    public string Subtitle { get; } = subtitle;
    public PhotoGroup Group { get; } = group;
    /// <summary>
    /// The selection check is shown only for headers tied to a group.
    /// </summary>
    public Visibility CheckVisibility => Group is not null ? Visibility.Visible : Visibility.Collapsed;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value raises no change event.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}

public sealed class PhotoRow(IReadOnlyList<PhotoTile> tiles, double height) : TimelineRow
{
    public IReadOnlyList<PhotoTile> Tiles { get; } = tiles;
    public double Height { get; } = height;
}

public sealed class PhotoTile(PhotoItem item, double width, double height)
{
    public PhotoItem Item { get; } = item;
    public double Width { get; } = width;
    public double Height { get; } = height;
}

public sealed class TimelineRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate HeaderTemplate { get; set; } = null!;
    public DataTemplate RowTemplate { get; set; } = null!;

    protected override DataTemplate SelectTemplateCore(object item) =>
        item is HeaderRow ? HeaderTemplate : RowTemplate;

    /// <summary>
    /// The container overload defers to the item-only one, so both paths choose the same template.
    /// </summary>
    protected override DataTemplate SelectTemplateCore(object item, DependencyObject container) =>
        SelectTemplateCore(item);
}
