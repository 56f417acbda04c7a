/*
 * Builds and maintains the photo grid for the chosen folder and runs a one-photo-at-a-time triage
 * over undecided photos. ShowFolder turns the status/kind filter into tiles, either replacing the
 * collection or patching it in place on live updates. Thumbnails load only as containers appear,
 * with ThumbGate limiting how many load at once. Single taps wait on _tapTimer so that a double
 * tap can open the file instead, and both marking and triage write to _decisions and to
 * Store.Decide, where null means undecided. Triage keeps its own snapshot list, index, undo stack
 * and a version counter that drops stale full-size images.
 */
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PhotoDesk.Core;
using PhotoDesk.Core.Finder;
using PhotoDesk.Services;

namespace PhotoDesk.Views;

/// <summary>Найдено на других носителях.</summary>
public sealed partial class FinderPage : Page
{
    private void ShowFolder(FinderFolderRow row, List<FoundPhoto> filtered = null, bool live = false)
    {
        // Compared before _folder is overwritten, so it tells whether the grid already shows this
        // folder; only then is an in-place patch valid.
        var same = _folder.Equals(row.Path, StringComparison.OrdinalIgnoreCase);
        _folder = row.Path;
        // With no list passed in, the filter is recomputed, and when _lane is set only photos of
        // that lane stay.
        filtered ??= ByStatusAndKind().Where(f => _lane is not { } lane || LaneOf(f) == lane).ToList();
        // An empty path means all folders, so the filtered list is taken whole; otherwise photos
        // are matched to the folder ignoring case.
        var items = row.Path.Length == 0 ? filtered : filtered.Where(f => f.Folder.Equals(row.Path, StringComparison.OrdinalIgnoreCase)).ToList();
        FolderTitle.Text = row.Path.Length == 0 ? "Все папки" : row.Path;
        OpenFolderButton.Visibility = Ui.Visible(row.Path.Length > 0);

        // Patching needs all three: a live update, the same folder and existing tiles; any other
        // case falls through to a full rebuild.
        if (live && same && _tiles.Count > 0)
        {
            // Перестраивать тысячу плиток ради одной метки — вот и залипнет окно.
            var fresh = items.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            // Walking backwards keeps RemoveAt from shifting indices not yet visited; each matched
            // photo leaves fresh, so whatever remains afterwards is new.
            for (var i = _tiles.Count - 1; i >= 0; i--)
            {
                if (fresh.Remove(_tiles[i].Photo.Path, out var photo)) _tiles[i].Update(photo, AssessmentOf(photo), IsMarked(photo));
                else _tiles.RemoveAt(i);
            }
            // New photos are sorted only among themselves and appended after the kept tiles, which
            // keep their positions.
            foreach (var f in fresh.Values.OrderByDescending(f => AssessmentOf(f).Score).ThenByDescending(f => f.Taken ?? f.Modified))
                _tiles.Add(new FinderPhotoTile(f, AssessmentOf(f), IsMarked(f)));
            return;
        }
        // Highest score first, ties broken by newest Taken, or Modified when Taken is null; the
        // new collection is then bound to the grid.
        _tiles = new ObservableCollection<FinderPhotoTile>(
            items.OrderByDescending(f => AssessmentOf(f).Score).ThenByDescending(f => f.Taken ?? f.Modified)
                .Select(f => new FinderPhotoTile(f, AssessmentOf(f), IsMarked(f))));
        PhotoGrid.ItemsSource = _tiles;
    }

    private void FolderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection that is not a folder row, such as a cleared selection, is ignored.
        if (FolderList.SelectedItem is FinderFolderRow folder) ShowFolder(folder);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Opens only when a specific folder is shown and it still exists on disk.
        if (_folder.Length > 0 && Directory.Exists(_folder))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{_folder}\"") { UseShellExecute = true });
    }

    /// <summary>Тянем превью, только когда ячейка вошла в область видимости, и ровно по одному разу на плитку.</summary>
    private void PhotoGrid_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycle-queue callbacks are skipped, and the flag is set before loading starts, so a
        // tile scrolled back into view never loads twice.
        if (args.InRecycleQueue || args.Item is not FinderPhotoTile tile || tile.ThumbRequested) return;
        tile.ThumbRequested = true;
        _ = LoadThumbAsync(tile);
    }

    private static async Task LoadThumbAsync(FinderPhotoTile tile)
    {
        // The gate is released in finally, so a failed load still frees its slot for the next
        // tile.
        await ThumbGate.WaitAsync();
        try { tile.Thumb = await LoadPictureAsync(tile.Photo.Path, 220); }
        finally { ThumbGate.Release(); }
    }

    /// <summary>
    /// Returns null when the sender is not an element or its DataContext is not a tile.
    /// </summary>
    private static FinderPhotoTile TileOf(object sender) => (sender as FrameworkElement)?.DataContext as FinderPhotoTile;

    /// <summary>Одинарный отметку сразу не трогает: следом может прийти двойной.</summary>
    private void Photo_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (TileOf(sender) is not { Selectable: true } tile) return;
        _tapped = tile;
        // Stopping and then starting restarts the countdown, so the delay is measured from the
        // latest tap.
        _tapTimer.Stop();
        _tapTimer.Start();
    }

    private void ToggleTapped()
    {
        // The pending tile is taken and cleared in one step, so a second call does nothing.
        var tile = _tapped;
        _tapped = null;
        if (tile is not null) Mark([tile], !tile.IsSelected);
    }

    private void Mark(IReadOnlyList<FinderPhotoTile> tiles, bool keep)
    {
        // Only selectable tiles whose state really differs change; marking all with 3 of 10
        // already marked touches 7.
        var changed = tiles.Where(t => t.Selectable && t.IsSelected != keep).ToList();
        if (changed.Count == 0) return;
        foreach (var tile in changed)
        {
            tile.IsSelected = keep;
            // Unmarking removes the entry instead of storing false, so triage sees the photo as
            // undecided again.
            if (keep) _decisions[tile.Photo.Path] = true; else _decisions.Remove(tile.Photo.Path);
        }
        try { Store.Decide(changed.Select(t => t.Photo.Path), keep ? true : null); } // снятая отметка — «не решено»
        catch (Exception) { }
        // Counts are recomputed from the full filter, not from the tiles alone.
        RefreshCounts(ByStatusAndKind());
    }

    /// <summary>
    /// Acts on the tiles now shown, that is, the current folder view.
    /// </summary>
    private void MarkAll_Click(object sender, RoutedEventArgs e) => Mark(_tiles, true);
    private void UnmarkAll_Click(object sender, RoutedEventArgs e) => Mark(_tiles, false);

    private void Photo_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        _tapTimer.Stop(); // это второй клик, а не отмеченный одиночный
        _tapped = null;
        if (TileOf(sender) is { } tile) OpenFile(tile.Photo.Path);
    }

    private void Photo_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (TileOf(sender) is not { } tile || sender is not FrameworkElement element) return;
        // Marked handled so that no other context menu opens for the same click.
        e.Handled = true;
        string path = tile.Photo.Path;

        var menu = new MenuFlyout();
        // Local helper that adds a menu item whose click runs the given action.
        void Item(string text, string icon, Action act)
        {
            var it = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = icon } };
            it.Click += (_, _) => act();
            menu.Items.Add(it);
        }
        Item("Открыть", "\uE8A7", () => OpenFile(path));
        // A failure to start Explorer is passed to Trace instead of escaping the click.
        Item("Показать в папке", "\uE838", () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); } catch (Exception ex) { Trace(ex, "открытие папки файла"); } });

        Item("Скопировать путь", "\uE8C8", () =>
        {
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(path);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        });
        // Opens at the pointer position relative to the tile element.
        menu.ShowAt(element, e.GetPosition(element));
    }

    // ── Быстрый разбор ─────────────────────────────────────────────
    private void Triage_Click(object sender, RoutedEventArgs e)
    {
        // The triage list is a snapshot of undecided "Question" photos, highest score first.
        // Decisions made later do not shrink it; they are looked up in _decisions.
        _triage = ByStatusAndKind().Where(f => Selectable(f) && !_decisions.ContainsKey(f.Path) && LaneOf(f) == FinderLane.Question)
            .OrderByDescending(f => AssessmentOf(f).Score).ToList();
        // With nothing to triage, the overlay stays closed and only the status line changes.
        if (_triage.Count == 0) { StatusText.Text = "В «Под вопросом» нечего разбирать: всё уже решено."; return; }
        // Undo is cleared per session, since stored indices refer to the old snapshot.
        _triageUndo.Clear();
        Triage.Visibility = Visibility.Visible;
        TriageShow(0);
        TriageScroller.Focus(FocusState.Programmatic);
    }

    private async void TriageShow(int index)
    {
        if (_triage.Count == 0) return;
        // Clamped into range: index 5 with 3 photos shows index 2.
        index = Math.Clamp(index, 0, _triage.Count - 1);
        _triageIndex = index;
        var photo = _triage[index];
        var assessment = AssessmentOf(photo);
        var ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        // Counted over the snapshot, which held only undecided photos when triage opened.
        var decided = _triage.Count(x => _decisions.ContainsKey(x.Path));

        TriageCounter.Text = $"{index + 1} из {_triage.Count} · решено {decided}";
        TriageName.Text = photo.Name;
        // Four lines: folder; dimensions, size, format and kind; shooting or file date; score.
        // Size uses 1048576 bytes per MB, so 3145728 bytes shows 3.0, and a width of 0 drops the
        // dimensions.
        TriageInfo.Text = string.Join("\n",
            photo.Folder,
            string.Join(" · ", new[] { photo.Width > 0 ? $"{photo.Width}×{photo.Height}" : null, $"{photo.Size / 1048576.0:0.0} МБ", photo.Format, KindName(photo.Kind, true) }.Where(s => s is not null)),
            photo.Taken is { } taken ? $"снято {taken.ToString("d MMMM yyyy, HH:mm", ru)}" : $"файл от {photo.Modified.ToLocalTime().ToString("d MMMM yyyy", ru)}",
            $"похоже на личное фото: {assessment.Score} из 100");
        TriageGood.Text = string.Join(" · ", assessment.Reasons.Where(x => x.Good).Select(x => "+ " + x.Text));
        TriageBad.Text = string.Join(" · ", assessment.Reasons.Where(x => !x.Good).Select(x => "− " + x.Text));
        // Blank when the photo is undecided.
        TriageState.Text = _decisions.TryGetValue(photo.Path, out var decision) ? decision ? "Решено: оставить" : "Решено: спам" : "";

        // Самый новый кадр важнее: кадр предыдущего файла не должен показаться на этом.
        var version = ++_triageVersion;
        // Cleared first, so the previous photo is not shown while this one loads.
        TriageImage.Source = null;
        var picture = await LoadPictureAsync(photo.Path, 1600);
        // A later TriageShow call has bumped the version, so this picture is dropped.
        if (version == _triageVersion) TriageImage.Source = picture;
    }

    private void TriageDecide(bool keep)
    {
        if (_triage.Count == 0) return;
        var photo = _triage[_triageIndex];
        _decisions[photo.Path] = keep;
        try { Store.Decide([photo.Path], keep); }
        catch (Exception) { }
        _triageUndo.Push((_triageIndex, photo.Path));
        // The search wraps around: with 5 photos at index 3 it checks 4, 0, 1, 2, and gives -1
        // when all are decided.
        var next = Enumerable.Range(_triageIndex + 1, _triage.Count - _triageIndex - 1)
            .Concat(Enumerable.Range(0, _triageIndex)).FirstOrDefault(i => !_decisions.ContainsKey(_triage[i].Path), -1);
        if (next >= 0) TriageShow(next);
        else { CloseTriage(); StatusText.Text = "Разобрано: " + Ru.Photos(_triage.Count) + ". Оставленные отмечены к загрузке."; }
    }

    private void TriageUndo()
    {
        // Pops the last decision, makes it undecided again in memory and in Store, and returns to
        // its index.
        if (!_triageUndo.TryPop(out var step)) return;
        _decisions.Remove(step.Path);
        try { Store.Decide([step.Path], null); }
        catch (Exception) { }
        TriageShow(step.Index);
    }

    private void CloseTriage()
    {
        // Guard so that closing twice does not call ShowResults again.
        if (Triage.Visibility != Visibility.Visible) return;
        Triage.Visibility = Visibility.Collapsed;
        TriageImage.Source = null;
        ShowResults(false);
    }

    private void TriageClose_Click(object sender, RoutedEventArgs e) => CloseTriage();

    private void TriageKeep_Click(object sender, RoutedEventArgs e) => TriageDecide(true);

    private void TriageSpam_Click(object sender, RoutedEventArgs e) => TriageDecide(false);

    /// <summary>Гигабайт только когда их действительно достаточно: «0,0 ГБ» по сотне мегабайт — цифра, которой не верят.</summary>
    private static string SizeText(long bytes) => bytes < 1_000_000_000 ? $"{Math.Max(1, bytes / 1_000_000)} МБ" : $"{bytes / 1e9:0.0} ГБ";

    /// <summary>Имя альбома — имя папки, только если оно что-то говорит.</summary>
    private static string AlbumNameFor(string folder)
    {
        // The trailing backslash is trimmed so that GetFileName returns the last folder name, not
        // an empty string.
        var name = Path.GetFileName(folder.TrimEnd('\\'));
        // Null when the name is blank, listed in NoAlbumFolders or matched by NoAlbumName.
        return !string.IsNullOrWhiteSpace(name) && !NoAlbumFolders.Contains(name) && !NoAlbumName.IsMatch(name) ? name : null;
    }

    // ── Открыть ────────────────────────────────────────────────────
    private static void OpenFile(string path)
    {
        // Opens the file with its associated app; if that throws, Explorer is started with the
        // file selected.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
    }
}
