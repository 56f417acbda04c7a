/*
 * Builds the finder page's filter controls and counters from the found-photo list `_all`.
 * `ShowResults` is the central redraw: it writes the summary line, rebuilds the status and kind
 * chips, passes the status-and-kind filtered set to `RefreshCounts` for the lane buttons and
 * upload counter, and then fills the folder list and hands the chosen folder to `ShowFolder`. The
 * filter state lives in the `_status`, `_kinds`, `_lane` and `_folder` fields. Chip and lane
 * clicks change one of those fields and call `ShowResults` again, so every count is recomputed
 * from `_all` on each redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using PhotoDesk.Core;
using PhotoDesk.Core.Finder;

namespace PhotoDesk.Views;

/// <summary>
/// Поиск фотографий — найти фотографии компьютера, ещё не в
/// библиотеке, показать — и загрузить отмеченные.
/// </summary>
public sealed partial class FinderPage : Page
{
    /// <summary>
    /// Expects photos already filtered by status and kind, so each lane button counts only within
    /// the current chip selection; the trailing null lane counts every photo in that set.
    /// </summary>
    private void RefreshCounts(List<FoundPhoto> byStatusAndKind)
    {
        LanePanel.Children.Clear();
        foreach (var lane in new FinderLane?[] { FinderLane.Personal, FinderLane.Question, FinderLane.Spam, null })
        {
            int n = byStatusAndKind.Count(f => lane == null || LaneOf(f) == lane);
            var b = new ToggleButton
            {
                Content = $"{LaneName(lane)} · {n.ToString("N0", Lang.Culture)}",
                IsChecked = _lane == lane,
                CornerRadius = new CornerRadius(14),
            };
            // C# gives each foreach iteration its own `lane` variable, so every button's handler
            // sets the lane it was built for.
            b.Click += (_, _) => { _lane = lane; ShowResults(); };
            LanePanel.Children.Add(b);
        }

        // Counts only photos still awaiting a decision in the Question lane, so the button shows how
        // much is left to sort.
        int sortCount = byStatusAndKind.Count(f => Selectable(f) && !_decisions.ContainsKey(f.Path) && LaneOf(f) == FinderLane.Question);
        TriageText.Text = sortCount > 0 ? $"Разобрать · {sortCount.ToString("N0", Lang.Culture)}" : "Разобрать";

        // Counted over `_all`, not the filtered list, so the upload count and enabled state
        // include marked photos hidden by the current filters.
        int marked = _all.Count(IsMarked);
        UploadText.Text = $"Загрузить отмеченные · {marked.ToString("N0", Lang.Culture)}";
        UploadButton.IsEnabled = marked > 0;
    }

    /// <summary>Всё найденное, что подходит под выбранный фильтр и вид.</summary>
    private List<FoundPhoto> ByStatusAndKind() => _all
        .Where(f => (_status == null || f.Status == _status) && _kinds.Contains(f.Kind))
        .ToList();

    private void StrictSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Snaps the slider to an integer, e.g. 3.6 becomes 4. The equality check then stops a drag
        // within the same integer from saving and redrawing again.
        int value = (int)Math.Round(e.NewValue);
        // Also returns while `StrictText` is still null, which covers any `ValueChanged` raised
        // before that control exists.
        if (StrictText is null || value == _strictness) return;
        _strictness = value;
        StrictText.Text = value.ToString(CultureInfo.InvariantCulture);
        Settings.FinderStrictness = value;
        SaveSettings();
        if (_all.Count > 0) ShowResults();
    }

    /// <summary>
    /// With `brief` set it returns the short lowercase form; `Junk` and any other unlisted kind
    /// fall to the last arm.
    /// </summary>
    internal static string KindName(FoundKind kind, bool brief = false) => kind switch
    {
        FoundKind.Camera => brief ? "с камеры" : "С камеры и телефона",
        FoundKind.Messenger => brief ? "мессенджер" : "Из мессенджеров",
        FoundKind.Screenshot => brief ? "скриншот" : "Скриншоты",
        FoundKind.Scan => brief ? "скан" : "Сканы",
        FoundKind.Picture => brief ? "картинка" : "Другие картинки",
        _ => brief ? "мусор" : "Значки и мусор",
    };

    /// <summary>Название статуса для чипа отбора (null — «Все»).</summary>
    private static string StatusName(FoundStatus? status) => status switch
    {
        FoundStatus.New => "Нет в библиотеке",
        FoundStatus.InLibrary => "Уже в библиотеке",
        FoundStatus.Unchecked => "Не проверены",
        FoundStatus.Checking => "Ещё не сверены",
        _ => "Все",
    };

    /// <summary>Показать найденное под выбранный фильтр: чипы отбора, папки и счётчики.</summary>
    private void ShowResults(bool live = false)
    {
        // Junk is left out of the summary counts and reported as the remainder: e.g. 120 found
        // with 20 junk gives 100 counted photos and a junk figure of 20.
        var nonJunk = _all.Where(f => f.Kind != FoundKind.Junk).ToList();
        int notInLib = nonJunk.Count(f => f.Status == FoundStatus.New);
        int inLib = nonJunk.Count(f => f.Status == FoundStatus.InLibrary);
        int unverified = nonJunk.Count(f => f.Status is FoundStatus.Unchecked or FoundStatus.Checking);
        int junk = _all.Count - nonJunk.Count;

        // The status text is only touched while `_cts` is null, that is, when no search is
        // running. It tells apart "never searched" (`_searchedAt` null) from "nothing found".
        if (_all.Count == 0)
        {
            if (_cts is null) StatusText.Text = _searchedAt is null ? "Нажмите «Искать фото»." : "Фотографий не найдено.";
            FilterPanel.Visibility = Visibility.Collapsed;
            ResultsGrid.Visibility = Visibility.Collapsed;
            return;
        }

        int phone = nonJunk.Count(f => f.Status == FoundStatus.New && f.Kind == FoundKind.Camera);
        // The camera figure, the unverified figure, the junk sentence and the search time each
        // appear only when they are non-zero or set.
        if (_cts is null) StatusText.Text = $"Найдено {Ru.Photos(nonJunk.Count)}: нет в библиотеке — {notInLib.ToString("N0", Lang.Culture)}{(phone > 0 ? $" (с камеры и телефона — {phone.ToString("N0", Lang.Culture)})" : "")}, уже есть — {inLib.ToString("N0", Lang.Culture)}{(unverified > 0 ? $", не проверено — {unverified.ToString("N0", Lang.Culture)}" : "")}{(junk > 0 ? $". Значков и прочего мусора: {junk.ToString("N0", Lang.Culture)}." : ".")}{(_searchedAt is { } u ? $" Поиск от {u.ToLocalTime().ToString("d MMMM, HH:mm", CultureInfo.GetCultureInfo("ru-RU"))}." : "")}";
        if (_cts is null) CurrentText.Text = "";

        // — Панель: отбор по статусу (Нет в библиотеке / Уже в библиотеке / Ещё не сверены / Не проверены / Все).
        var byKind = _all.Where(f => _kinds.Contains(f.Kind)).ToList();
        StatusPanel.Children.Clear();
        // Chip counts use the kind filter but ignore the status filter, so each chip shows what
        // selecting it would yield; the null entry is the "Все" chip.
        foreach (var status in new FoundStatus?[] { FoundStatus.New, FoundStatus.InLibrary, FoundStatus.Checking, FoundStatus.Unchecked, null })
        {
            int n = byKind.Count(f => status == null || f.Status == status);
            bool unverifiedChip = status is FoundStatus.Checking or FoundStatus.Unchecked;
            // Empty unverified chips are hidden unless currently selected, so the active filter
            // never vanishes from the panel.
            if (unverifiedChip && n == 0 && _status != status) continue;
            var b = new ToggleButton
            {
                Content = $"{StatusName(status)} · {n.ToString("N0", Lang.Culture)}",
                IsChecked = _status == status,
                CornerRadius = new CornerRadius(14),
            };
            b.Click += (_, _) => { _status = status; ShowResults(); };
            StatusPanel.Children.Add(b);
        }

        var withStatus = _all.Where(f => _status == null || f.Status == _status).ToList();
        KindPanel.Children.Clear();
        foreach (var kind in Kinds)
        {
            int n = withStatus.Count(f => f.Kind == kind);
            // Kind counts mirror the status chips: they respect the chosen status, and zero-count
            // kinds are hidden unless already selected.
            if (n == 0 && !_kinds.Contains(kind)) continue;
            var b = new ToggleButton
            {
                Content = $"{KindName(kind)} · {n.ToString("N0", Lang.Culture)}",
                IsChecked = _kinds.Contains(kind),
                CornerRadius = new CornerRadius(14),
            };
            if (kind == FoundKind.Junk)
                ToolTipService.SetToolTip(b, "Мелкие картинки, значки, миниатюры из кэшей, стикеры, картинки программ и игр");
            // Toggles the kind: `Remove` returns false when the kind was absent, and then it is
            // added.
            b.Click += (_, _) => { if (!_kinds.Remove(kind)) _kinds.Add(kind); ShowResults(); };
            KindPanel.Children.Add(b);
        }

        FilterPanel.Visibility = Visibility.Visible;
        ResultsGrid.Visibility = Visibility.Visible;

        var shown = withStatus.Where(f => _kinds.Contains(f.Kind)).ToList();
        // Счётчики дорожек — по отобранным статусу и видам.
        RefreshCounts(shown);

        // — Папки: сверху всегда «Все», дальше — по убыванию.
        var inLane = shown.Where(f => _lane == null || LaneOf(f) == _lane).ToList();
        int searchedRoots = CheckedRoots().Count;
        var rows = new List<FinderFolderRow>
        {
            new("", "Все папки", $"{searchedRoots} {Ru.Plural(searchedRoots, "место", "места", "мест")} поиска", Ru.Photos(inLane.Count)),
        };
        // Grouping ignores case. Groups are ordered by size descending, then by path, and they
        // follow the "Все папки" row added above.
        foreach (var folder in inLane.GroupBy(f => f.Folder, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).ThenBy(g => g.Key))
        {
            // `GetFileName` of a drive root such as `C:\` is empty, so the full path is used as
            // the name.
            string name = Path.GetFileName(folder.Key); if (name is null or "") name = folder.Key;
            string parent = Path.GetDirectoryName(folder.Key) ?? "";
            int cam = folder.Count(f => f.Kind == FoundKind.Camera);
            // The camera count is appended only for mixed folders: 10 photos with 4 from the
            // camera adds the suffix, while 10 of 10 or 0 of 10 does not.
            rows.Add(new(folder.Key, name, parent, Ru.Photos(folder.Count()) + (cam > 0 && cam < folder.Count() ? $", с камеры — {cam}" : "")));
        }

        // Detached so that setting `SelectedItem` below does not run the selection handler.
        FolderList.SelectionChanged -= FolderList_SelectionChanged;
        // In live mode, existing rows are matched by path ignoring case and only their counts are
        // updated; new paths are appended after the existing rows.
        if (live && _folderRows.Count > 0)
        {
            // В наличии — обновить числа, не пересобирать (иначе ряд дрожит).
            var have = _folderRows.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                if (have.TryGetValue(r.Path, out var cur)) cur.Counts = r.Counts;
                else _folderRows.Add(r);
            }
        }
        else
        {
            _folderRows.Clear();
            foreach (var r in rows) _folderRows.Add(r);
        }
        // Falls back to the first row when `_folder` matches no row.
        var sel = _folderRows.FirstOrDefault(x => x.Path.Equals(_folder, StringComparison.OrdinalIgnoreCase)) ?? _folderRows[0];
        FolderList.SelectedItem = sel;
        FolderList.SelectionChanged += FolderList_SelectionChanged;
        // Passes the lane-filtered photos and the live flag on, so the folder view sees the same
        // filtered set.
        ShowFolder(sel, inLane, live);
    }
}
