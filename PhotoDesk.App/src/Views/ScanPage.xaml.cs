using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using PhotoDesk.Controls;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Editing;
using PhotoDesk.Core.Scan;
using PhotoDesk.Services;
using static PhotoDesk.Core.Ru;

namespace PhotoDesk.Views;

/// <summary>
/// The scanning screen is one continuous process: the sheet, the frames on it and
/// the result all live on one page, and the three steps are revealed one by one as
/// you get there — nothing is navigated away from, so nothing is lost.
/// </summary>
public sealed partial class ScanPage : Page, IBackHandler
{
    private const int PreviewDpi = 100;
    private List<ScannerInfo> _scanners = [];
    private List<(string? Id, string Name)> _albums = [];

    private PixelImage? _preview;
    private readonly List<ScanResult> _results = [];
    private bool _busy;
    private string? _savedFolder;

    public ScanPage()
    {
        InitializeComponent();
        Editor.FramesChanged += UpdateFrames;
        // The editor leaves "add a frame" mode by itself once a frame is drawn, so
        // the toggle has to follow it instead of staying pressed.
        Editor.NewFrameModeChanged += () =>
        {
            // The toggle's state and label are taken from the editor, not from the click, so both
            // always agree.
            NewFrameButton.IsChecked = Editor.IsNewFrameMode;
            NewFrameText.Text = Editor.IsNewFrameMode ? "Обведите фото или щёлкните…" : "Новая рамка";
        };
        AutoEnhanceBox.IsChecked = AppServices.Settings.Current.ScanAutoEnhance;
        FolderText.Text = "Файлы сохраняются в папку " + ScanService.ScansFolder;
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        if (_scanners.Count == 0) await LoadScannersAsync();
        await LoadAlbumsAsync();
        // Demo mode goes straight to a preview, and on to the results if asked.
        if (DemoMode.StartPage is "scan" or "scan-results" && _preview is null)
        {
            Preview_Click(this, new RoutedEventArgs());
            while (_busy || _preview is null) await Task.Delay(200);
            if (DemoMode.StartPage == "scan-results") Scan_Click(this, new RoutedEventArgs());
        }
    }

    private async Task LoadScannersAsync()
    {
        try
        {
            _scanners = await WiaScanner.ListAsync();
        }
        catch (Exception e)
        {
            ShowMessage(InfoBarSeverity.Error, "Не удалось получить список сканеров: " + e.Message);
        }
        ScannerBox.ItemsSource = _scanners.Select(s => s.Name).ToList();
        // Prefer a LiDE scanner, otherwise the first one found.
        var preferred = _scanners.FindIndex(s => s.Name.Contains("LiDE", StringComparison.OrdinalIgnoreCase));
        // FindIndex gives -1 when no LiDE is present; Math.Max turns that into the first scanner.
        // With no scanners the box stays empty.
        ScannerBox.SelectedIndex = _scanners.Count == 0 ? -1 : Math.Max(0, preferred);
        if (_scanners.Count == 0)
            ShowMessage(InfoBarSeverity.Warning,
                "Сканеры не найдены. Проверьте, что сканер включён и подключён к компьютеру.");
        PreviewButton.IsEnabled = _scanners.Count > 0;
    }

    private async Task LoadAlbumsAsync()
    {
        // A server that fails to answer leaves only "Без альбома" in the list.
        List<PhotoDesk.Core.Immich.AlbumDto> items;
        try { items = await AppServices.Library.GetAlbumsAsync(); }
        catch (Exception) { items = []; }
        // The album chosen before the reload is remembered by id, not index, because the list is
        // rebuilt and its order can change. Index 0 is "no album", so it has no id.
        var selected = AlbumBox.SelectedIndex > 0 ? _albums[AlbumBox.SelectedIndex].Id : null;
        _albums = [(null, "Без альбома"), .. items.Where(a => !a.Shared)
            .OrderBy(a => a.AlbumName).Select(a => ((string?)a.Id, a.AlbumName))];
        AlbumBox.ItemsSource = _albums.Select(a => a.Name).ToList();
        // FindIndex gives -1 when the old album is gone or none was chosen. Clamping to 0 then
        // falls back to "no album".
        AlbumBox.SelectedIndex = Math.Max(0, _albums.FindIndex(a => a.Id == selected));
    }

    private ScannerInfo? Scanner => ScannerBox.SelectedIndex < 0 || ScannerBox.SelectedIndex >= _scanners.Count
        ? null : _scanners[ScannerBox.SelectedIndex];

    private ScanColor Color => ColorBox.SelectedIndex == 1 ? ScanColor.Gray : ScanColor.Color;

    // --- Sheet preview --------------------------------------------------------

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        var scanner = Scanner;
        if (scanner is null || _busy) return;
        await RunAsync("Предпросмотр… сканер проходит по всему стеклу, это 10–20 секунд.", async () =>
        {
            SheetBusy.IsActive = true;
            _preview = await ScanService.ScanAsync(scanner.Id, PreviewDpi, Color, "preview");
            Editor.SetSheet(await ScanService.ToImageSourceAsync(_preview, 1400),
                _preview.Width / (double)PreviewDpi, _preview.Height / (double)PreviewDpi);
            EmptySheet.Visibility = Visibility.Collapsed;
            // The field is copied to a local so the background detection works on the image just
            // scanned, even if `_preview` is replaced later.
            var preview = _preview;
            var detected = await Task.Run(() => PhotoDetector.Detect(preview));
            Editor.SetFrames(detected);
            StatusText.Text = Editor.Frames.Count == 0
                ? "Фото на стекле не найдены. Если они есть — обведите их мышью." : "";
        });
        SheetBusy.IsActive = false;
    }

    private async void Redetect_Click(object sender, RoutedEventArgs e)
    {
        var preview = _preview;
        if (preview is null) return;
        Editor.SetFrames(await Task.Run(() => PhotoDetector.Detect(preview)));
    }

    private void RemoveFrame_Click(object sender, RoutedEventArgs e) => Editor.RemoveSelected();

    private void NewFrame_Click(object sender, RoutedEventArgs e)
    {
        if (NewFrameButton.IsChecked == true) Editor.StartNewFrame();
        else Editor.CancelNewFrame();
    }

    private void UpdateFrames()
    {
        var count = Editor.Frames.Count;
        FramesCard.Visibility = Ui.Visible(_preview is not null);
        FramesText.Text = count == 0 ? "Фото не найдены" : $"Найдено фото: {count}";
        RemoveFrameButton.IsEnabled = Editor.SelectedIndex >= 0;
        // Scanning needs at least one frame and no operation in progress. RunAsync calls this
        // again when it finishes.
        ScanButton.IsEnabled = count > 0 && !_busy;
        ScanButtonText.Text = count > 1 ? $"Сканировать {count} фото" : "Сканировать";
    }

    // --- Result ---------------------------------------------------------------

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        var scanner = Scanner;
        if (scanner is null || Editor.Frames.Count == 0 || _busy) return;
        // Dpis follows the order of the DpiBox items (300, 600, 1200). An unselected box (-1)
        // falls back to the first one.
        var dpi = Dpis[Math.Max(0, DpiBox.SelectedIndex)];
        // The frames are copied so edits in the editor during the long scan don't change the list
        // being cut out.
        var frames = Editor.Frames.ToList();
        await RunAsync($"Сканирование {dpi} dpi… при 600 dpi это около минуты, при 1200 — несколько минут.", async () =>
        {
            // The page gets scanned once; every photo on it is then cut out of that
            // same pass with a small margin.
            var page = await ScanService.ScanAsync(scanner.Id, dpi, Color, "page");
            StatusText.Text = "Вырезаем и выравниваем фото…";
            _results.Clear();
            for (var i = 0; i < frames.Count; i++)
            {
                var frame = frames[i];
                // 0.03 is the margin kept around each frame when it is cut out of the
                // full-resolution page.
                var image = await Task.Run(() => PhotoExtractor.Extract(page, frame, 0.03));
                // Numbers start at 1 and keep their value after other photos are removed. They are
                // used in titles, messages and file names.
                _results.Add(new ScanResult(this, image, i + 1, AutoEnhanceBox.IsChecked == true));
            }
            ShowResults();
            // The cards are shown first and their previews rendered afterwards, one after another.
            foreach (var result in _results.ToList()) await result.RefreshAsync();

            // Read dates printed on the photos so they do not have to be typed in by hand.
            StatusText.Text = "Ищем даты на фото…";
            var found = 0;
            foreach (var result in _results.ToList())
            {
                // The date is read from the full-size photo, without the card's turns or
                // enhancement.
                var read = await ScanService.ReadDateAsync(result.Photo);
                if (read is not null)
                {
                    result.SetFoundDate(read.Value.Date, read.Value.Text);
                    found++;
                }
            }
            StatusText.Text = found == 0
                ? "Дат на фото не найдено — укажите дату вручную, если знаете."
                : $"Дата прочитана на {Photos(found)}. Проверьте её на карточках.";
        });
    }

    private void ShowResults()
    {
        SheetArea.Visibility = Visibility.Collapsed;
        SheetPanel.Visibility = Visibility.Collapsed;
        ResultsArea.Visibility = Visibility.Visible;
        ResultsPanel.Visibility = Visibility.Visible;
        StepText.Text = "Шаг 3 из 3 · фото";
        ResultsList.ItemsSource = _results.Select(r => r.Card).ToList();
    }

    private void BackToSheet_Click(object sender, RoutedEventArgs e) => ShowSheet();

    // ==== IBackHandler =====================================================

    /// <summary>
    /// Alt+← and the mouse back button step back from the results to the sheet, then
    /// stop adding a frame, then leave the page entirely.
    /// </summary>
    public bool TryGoBack()
    {
        // While an operation runs, the back gesture is swallowed, so the page can't be left
        // mid-scan or mid-save.
        if (_busy) return true;
        // Each press undoes one level: results first, then new-frame mode. Only when neither
        // applies does the page let navigation happen.
        if (ResultsArea.Visibility == Visibility.Visible) { ShowSheet(); return true; }
        if (Editor.IsNewFrameMode) { Editor.CancelNewFrame(); return true; }
        return false;
    }

    private void ShowSheet()
    {
        SheetArea.Visibility = Visibility.Visible;
        SheetPanel.Visibility = Visibility.Visible;
        ResultsArea.Visibility = Visibility.Collapsed;
        ResultsPanel.Visibility = Visibility.Collapsed;
        // Without a preview there are no frames to go back to, so the step shown depends on
        // whether the glass has been previewed.
        StepText.Text = _preview is null ? "Шаг 1 из 3 · лист" : "Шаг 2 из 3 · рамки";
    }

    /// <summary>A photo was discarded in the middle of the batch.</summary>
    internal void Remove(ScanResult result)
    {
        _results.Remove(result);
        ResultsList.ItemsSource = _results.Select(r => r.Card).ToList();
        // When the last photo is discarded there is nothing left to save, so the page returns to
        // the sheet.
        if (_results.Count == 0) ShowSheet();
    }

    private void BatchDate_Click(object sender, RoutedEventArgs e)
    {
        if (ApproxDate.TryParseInput(BatchDateBox.Text) is null)
        {
            ShowMessage(InfoBarSeverity.Warning,
                "Не понял дату. Примеры: 1987, 06.1987, 15.06.1987, «июнь 1987».");
            return;
        }
        // Only photos with an empty date box get the batch date; dates already typed or found are
        // kept. The text is stored as typed and is parsed again on save.
        foreach (var result in _results.Where(r => string.IsNullOrWhiteSpace(r.DateBox.Text)))
            result.DateBox.Text = BatchDateBox.Text.Trim();
    }

    /// <summary>
    /// The switch is remembered as the default for new scans and is applied to the
    /// photos already shown; each photo can still be toggled on its own.
    /// </summary>
    private async void AutoEnhance_Click(object sender, RoutedEventArgs e)
    {
        var on = AutoEnhanceBox.IsChecked == true;
        AppServices.Settings.Current.ScanAutoEnhance = on;
        AppServices.Settings.Save();
        // The cards are updated one by one; each refresh is awaited before the next starts.
        foreach (var result in _results.ToList()) await result.SetEnhancedAsync(on);
    }

    private void BatchCaption_Click(object sender, RoutedEventArgs e)
    {
        var caption = BatchCaptionBox.Text.Trim();
        foreach (var result in _results) result.CaptionBox.Text = caption;
    }

    // --- Saving ---------------------------------------------------------------

    private async void SaveUpload_Click(object sender, RoutedEventArgs e) => await SaveAsync(upload: true);
    private async void SaveOnly_Click(object sender, RoutedEventArgs e) => await SaveAsync(upload: false);

    private async Task SaveAsync(bool upload)
    {
        if (_results.Count == 0 || _busy) return;
        // Every date is checked before anything is written, so a bad date on one photo stops the
        // whole save rather than leaving a half-saved batch.
        foreach (var result in _results)
            if (!result.Validate())
            {
                ShowMessage(InfoBarSeverity.Warning,
                    $"Фото {result.Number}: не понял дату «{result.DateBox.Text}». Примеры: 1987, 06.1987, 15.06.1987.");
                return;
            }

        // The album is read once here; changes made to the box during the save don't affect it.
        var albumId = AlbumBox.SelectedIndex > 0 ? _albums[AlbumBox.SelectedIndex].Id : null;
        var albumName = albumId is null ? null : _albums[AlbumBox.SelectedIndex].Name;
        var dated = _results.Count(r => r.Date is not null);
        var enhanced = _results.Count(r => r.Enhanced);

        await RunAsync("Сохраняем фото…", async () =>
        {
            // One timestamp serves the whole batch. All files share the day folder and the time in
            // their name, and differ only by the two-digit photo number, e.g. "… 01.jpg", "…
            // 02.jpg".
            var stamp = DateTime.Now;
            var folder = Path.Combine(ScanService.ScansFolder, stamp.ToString("yyyy-MM-dd"));
            var saved = new List<(string Path, string Caption)>();
            SavedCard.Visibility = Visibility.Collapsed;

            foreach (var result in _results.ToList())
            {
                // A photo discarded while the batch is being saved is left out.
                if (!_results.Contains(result)) continue;
                var path = Path.Combine(folder, $"Скан {stamp:yyyy-MM-dd HH-mm-ss} {result.Number:D2}.jpg");
                // Everything read from the card's controls is copied to locals here, because the
                // work below runs off the UI thread.
                var caption = result.CaptionBox.Text.Trim();
                var taken = result.Date?.ToDateTime();
                var turns = result.Turns;
                var photo = result.Photo;
                // The settings shown on the preview, applied to the photo at its full size.
                var enhancement = result.Enhanced ? result.Settings : null;
                StatusText.Text = enhancement is null
                    ? $"Сохраняем фото {result.Number}…"
                    : $"Улучшаем и сохраняем фото {result.Number}…";
                await Task.Run(async () =>
                {
                    if (enhancement is not null)
                    {
                        // The scanner's own file stays next to it, unmarked: if the
                        // automatic correction went the wrong way it can always be redone.
                        var original = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + " (оригинал).jpg");
                        // The original is turned the same way as the result but saved without the
                        // correction. It gets the same date and caption.
                        await ScanService.SaveJpegAsync(PhotoExtractor.Rotate(photo, turns), original, taken, caption);
                        // Only the local copy is replaced; the card's Photo stays unenhanced.
                        photo = PhotoEnhancer.Apply(photo, enhancement);
                    }
                    await ScanService.SaveJpegAsync(PhotoExtractor.Rotate(photo, turns), path, taken, caption);
                });
                saved.Add((path, caption));
            }

            if (upload)
            {
                // Captions are remembered only for files queued for upload.
                ScanService.RememberCaptions(saved);
                await AppServices.Upload.AddScansAsync(saved.Select(s => s.Path), albumId);
            }
            // The summary is built before the results are cleared, because it relies on counts
            // taken earlier.
            await ShowSavedAsync(saved, folder, upload, albumName, dated, enhanced);

            // Everything from this pass is saved — ready for the next photos.
            _results.Clear();
            ResultsList.ItemsSource = null;
            ShowSheet();
            StatusText.Text = "Можно класть следующие фото и снова нажать «Предпросмотр».";
        });
    }

    private async Task ShowSavedAsync(List<(string Path, string Caption)> saved, string folder,
        bool upload, string? albumName, int dated, int enhanced)
    {
        _savedFolder = folder;
        SavedTitle.Text = upload ? "Готово: " + Photos(saved.Count) : "Сохранено: " + Photos(saved.Count);
        SavedTime.Text = "Сегодня в " + DateTime.Now.ToString("HH:mm");

        SavedSteps.Children.Clear();
        SavedSteps.Children.Add(Step("\uE74E", "Сохранено на компьютер: " + Photos(saved.Count)
            + (enhanced > 0 ? " (рядом — оригиналы сканов до улучшения)" : "")));
        if (upload)
            SavedSteps.Children.Add(Step("\uE898",
                "Поставлено в очередь на загрузку в Immich" + (albumName is null ? "" : ", в альбом «" + albumName + "»") + " — загрузка идёт сама, в фоне", accent: true));
        if (enhanced > 0)
            SavedSteps.Children.Add(Step("\uE790", $"Улучшено автоматически: {enhanced} из {saved.Count}"));
        SavedSteps.Children.Add(Step("\uE787", dated > 0
            ? $"Дата съёмки записана в {dated} из {saved.Count}"
            : "Без даты съёмки — фото встанут в ленту на сегодняшний день"));
        // Captions were trimmed when saved, so a caption of only spaces doesn't count.
        var captioned = saved.Count(s => s.Caption.Length > 0);
        if (captioned > 0) SavedSteps.Children.Add(Step("\uE8D2", $"Подписи: {captioned} из {saved.Count}"));

        GoUploadButton.Visibility = upload ? Visibility.Visible : Visibility.Collapsed;

        SavedFiles.Children.Clear();
        foreach (var (path, caption) in saved) SavedFiles.Children.Add(await FileLinkAsync(path, caption));
        SavedCard.Visibility = Visibility.Visible;
    }

    private static UIElement Step(string glyph, string text, bool accent = false)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new FontIcon
        {
            Glyph = glyph, FontSize = 14, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0),
            Foreground = (Brush)Application.Current.Resources[accent ? "AccentTextFillColorPrimaryBrush" : "SystemFillColorSuccessBrush"],
        });
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>A preview plus a link that opens the file itself (not just its folder).</summary>
    private static async Task<UIElement> FileLinkAsync(string path, string caption)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        image.Source = await ImageLoader.FromBytesAsync(await File.ReadAllBytesAsync(path), 88);
        grid.Children.Add(new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(6),
            Background = (Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"],
            Child = image,
        });

        var link = new HyperlinkButton { Content = Path.GetFileName(path), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left };
        ToolTipService.SetToolTip(link, path);
        link.Click += (_, _) => Open(path);
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        stack.Children.Add(link);
        if (caption.Length > 0)
            stack.Children.Add(new TextBlock { Text = caption, TextTrimming = TextTrimming.CharacterEllipsis, Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        return grid;
    }

    /// <summary>
    /// Opens a file with its own program; if Windows has nothing to do with it, the
    /// file is shown selected in Explorer instead.
    /// </summary>
    private static void Open(string path)
    {
        try
        {
            // UseShellExecute is needed for a file path to open in its associated program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // If opening fails, Explorer shows the file selected; the quotes keep paths with
            // spaces in one argument.
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }
    }

    private void OpenSavedFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_savedFolder is not null)
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _savedFolder + "\"") { UseShellExecute = true });
    }

    private void GoUpload_Click(object sender, RoutedEventArgs e) => App.Window?.Navigate(typeof(UploadPage), null);

    private void CloseSaved_Click(object sender, RoutedEventArgs e) => SavedCard.Visibility = Visibility.Collapsed;

    /// <summary>Locks the controls while one of the slow operations runs.</summary>
    private async Task RunAsync(string status, Func<Task> work)
    {
        _busy = true;
        // All starting buttons are locked together, so two scans or saves can never overlap. The
        // `_busy` checks in the handlers back this up.
        PreviewButton.IsEnabled = ScanButton.IsEnabled = SaveButton.IsEnabled = SaveOnlyButton.IsEnabled = false;
        Busy.IsActive = true;
        StatusText.Text = status;
        Message.IsOpen = false;
        try
        {
            await work();
        }
        catch (Exception e)
        {
            StatusText.Text = "";
            // Some exceptions have an empty message; the type, HRESULT and step name then give the
            // user something to report.
            ShowMessage(InfoBarSeverity.Error, string.IsNullOrWhiteSpace(e.Message)
                ? $"Ошибка {e.GetType().Name} (0x{e.HResult:X8}) на шаге «{status.TrimEnd('…', '.')}»."
                : e.Message);
            // A log write that fails with an IOException is ignored, so the original error is
            // still shown instead of being replaced by the logging failure.
            try { File.AppendAllText(App.CrashLogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Scan: {status}{Environment.NewLine}{e}{Environment.NewLine}{Environment.NewLine}"); } catch (IOException) { }
        }
        finally
        {
            _busy = false;
            Busy.IsActive = false;
            // Preview is re-enabled only when a scanner exists. The save buttons always come back.
            PreviewButton.IsEnabled = _scanners.Count > 0;
            SaveButton.IsEnabled = SaveOnlyButton.IsEnabled = true;
            UpdateFrames();
        }
    }

    private void ShowMessage(InfoBarSeverity severity, string text)
    {
        Message.Severity = severity;
        Message.Message = text;
        Message.IsOpen = true;
    }

    /// <summary>The dpi options offered for the result scan.</summary>
    private static readonly int[] Dpis = [300, 600, 1200];

    /// <summary>
    /// One scanned photo: a small preview with direction and delete controls, plus
    /// the date and caption that are written into its file.
    /// </summary>
    internal sealed class ScanResult
    {
        private readonly ScanPage _page;
        private readonly PixelImage _preview;
        private readonly Image _image = new() { Height = 220, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        private readonly ToggleButton _enhanceToggle = new();
        private readonly TextBlock _found = new()
        {
            FontSize = 11, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
            MinHeight = 16, Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"],
        };
        private int _refreshVersion;

        public ScanResult(ScanPage page, PixelImage photo, int number, bool enhanced)
        {
            _page = page;
            Photo = photo;
            Number = number;
            Enhanced = enhanced;
            // A small copy for the card, so turning and correcting the preview stays quick.
            _preview = PhotoExtractor.Downscale(photo, 900);
            DateBox = new TextBox { Header = "Дата", PlaceholderText = "1987, 06.1987 или 15.06.1987" };
            CaptionBox = new TextBox { Header = "Подпись", PlaceholderText = "Необязательно", TextWrapping = TextWrapping.Wrap };
            Card = BuildCard();
        }

        /// <summary>The extracted photo, at the scan's resolution.</summary>
        public PixelImage Photo { get; }

        public int Number { get; }

        /// <summary>Clockwise quarter turns applied when showing and saving.</summary>
        public int Turns { get; private set; }

        public TextBox DateBox { get; }

        public TextBox CaptionBox { get; }

        /// <summary>The date parsed by <see cref="Validate"/>; null when the box is empty.</summary>
        public ApproxDate? Date { get; private set; }

        public UIElement Card { get; }

        /// <summary>Whether the correction is applied; each photo can be switched on its own.</summary>
        public bool Enhanced { get; private set; }

        /// <summary>Re-renders the preview after a turn or an enhancement switch.</summary>
        public async Task RefreshAsync()
        {
            // Each refresh takes a new version number, and its result is shown only if no later
            // refresh started meanwhile. Rapid turns or slider changes can't leave an older,
            // slower render on screen.
            var version = ++_refreshVersion;
            // The state is copied before leaving the UI thread, so the background render uses the
            // values from the moment it was asked for.
            var enhanced = Enhanced;
            var settings = Settings;
            var turns = Turns;
            // Turning and correcting the preview runs off the UI thread; only the
            // latest refresh gets to show its result.
            var result = await Task.Run(() =>
                PhotoExtractor.Rotate(enhanced ? PhotoEnhancer.Apply(_preview, settings) : _preview, turns));
            if (version == _refreshVersion) _image.Source = await ScanService.ToImageSourceAsync(result);
        }

        /// <summary>Turns the correction on or off and redraws the preview.</summary>
        public async Task SetEnhancedAsync(bool on)
        {
            Enhanced = on;
            _enhanceToggle.IsChecked = on;
            await RefreshAsync();
        }

        /// <summary>
        /// The correction values, starting at the automatic ones and tuned behind "Настроить…".
        /// </summary>
        public Enhancement Settings { get; private set; } = Enhancement.Auto;

        /// <summary>
        /// Fills the date from the one found on the photo — only when nothing has been
        /// typed over it — and marks the card, so it can be checked and corrected by hand.
        /// </summary>
        public void SetFoundDate(ApproxDate date, string text)
        {
            // A date already in the box is never overwritten; the found text is still shown so the
            // two can be compared.
            if (string.IsNullOrWhiteSpace(DateBox.Text)) DateBox.Text = Format(date);
            var shown = text.Replace('\n', ' ');
            // Line breaks in the read text are flattened and the text is cut to 40 characters plus
            // an ellipsis, so it fits the one-line hint.
            _found.Text = "📷 найдено на фото: «" + (shown.Length > 40 ? shown[..40] + "…" : shown) + "»";
        }

        public bool Validate()
        {
            var text = DateBox.Text.Trim();
            // An empty box is valid and means "no date"; only non-empty text that fails to parse
            // is rejected.
            Date = text.Length == 0 ? null : ApproxDate.TryParseInput(text);
            return text.Length == 0 || Date is not null;
        }

        /// <summary>All the correction controls behind one button, in a scrollable flyout.</summary>
        private Flyout BuildTuneFlyout()
        {
            // Every change restarts one short timer, so the preview is re-rendered once
            // the values settle rather than on each step of a slider.
            var refresh = DispatcherQueue.GetForCurrentThread().CreateTimer();
            refresh.Interval = TimeSpan.FromMilliseconds(120);
            refresh.IsRepeating = false;
            refresh.Tick += async (_, _) => await RefreshAsync();

            void OnChanged(Enhancement settings)
            {
                Settings = settings;
                // Settings that change nothing switch the correction off, so the toggle matches
                // what the photo shows.
                Enhanced = !settings.IsIdentity;
                _enhanceToggle.IsChecked = Enhanced;
                // Stopping before starting restarts the 120 ms wait, so a quick run of slider
                // changes ends in a single refresh.
                refresh.Stop();
                refresh.Start();
            }

            var controls = new EnhanceControls(Settings, OnChanged);
            var panel = new StackPanel { Width = 300, Children = { controls.View } };
            return new Flyout { Content = new ScrollViewer { Content = panel, MaxHeight = 640 } };
        }

        /// <summary>
        /// Shows only the parts the date has: "15.06.1987", "06.1987" or "1987", in the same forms
        /// the input accepts.
        /// </summary>
        private static string Format(ApproxDate d) => d.Day is { } day
            ? $"{day:D2}.{d.Month:D2}.{d.Year}"
            : d.Month is { } month ? $"{month:D2}.{d.Year}" : d.Year.ToString();

        private UIElement BuildCard()
        {
            // The same rotate glyph is mirrored horizontally to make the left-turn icon.
            var rotateLeft = new Button { Content = new FontIcon { Glyph = "\uE7AD", FontSize = 14, RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5), RenderTransform = new ScaleTransform { ScaleX = -1 } } };
            var rotateRight = new Button { Content = new FontIcon { Glyph = "\uE7AD", FontSize = 14 } };
            var remove = new Button { Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 } };
            ToolTipService.SetToolTip(rotateLeft, "Повернуть влево");
            ToolTipService.SetToolTip(rotateRight, "Повернуть вправо");
            ToolTipService.SetToolTip(remove, "Не сохранять это фото");
            // Adding 3 modulo 4 is one counter-clockwise turn and keeps Turns between 0 and 3;
            // e.g. 0 becomes 3.
            rotateLeft.Click += async (_, _) => { Turns = (Turns + 3) % 4; await RefreshAsync(); };
            rotateRight.Click += async (_, _) => { Turns = (Turns + 1) % 4; await RefreshAsync(); };
            remove.Click += (_, _) => _page.Remove(this);

            var header = new Grid();
            header.Children.Add(new TextBlock { Text = $"Фото {Number}", VerticalAlignment = VerticalAlignment.Center, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(rotateLeft);
            buttons.Children.Add(rotateRight);
            buttons.Children.Add(remove);
            header.Children.Add(buttons);

            // A toggle to compare the photo with the original; the corrections
            // themselves are behind "Настроить…".
            _enhanceToggle.Content = "✨ Улучшено";
            _enhanceToggle.IsChecked = Enhanced;
            ToolTipService.SetToolTip(_enhanceToggle, "Цвет, контраст и пыль поправлены. Нажмите, чтобы сравнить с оригиналом.");
            _enhanceToggle.Click += async (_, _) => { Enhanced = _enhanceToggle.IsChecked == true; await RefreshAsync(); };
            var tuneButton = new Button { Content = "Настроить…", Flyout = BuildTuneFlyout() };
            var tuneRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            tuneRow.Children.Add(_enhanceToggle);
            tuneRow.Children.Add(tuneButton);

            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(new Border
            {
                Child = _image,
                CornerRadius = new CornerRadius(8),
                Background = (Brush)Application.Current.Resources["SubtleFillColorSecondaryBrush"],
            });
            stack.Children.Add(header);
            stack.Children.Add(tuneRow);
            stack.Children.Add(DateBox);
            stack.Children.Add(_found);
            stack.Children.Add(CaptionBox);

            return new Border
            {
                Style = (Style)Application.Current.Resources["CardStyle"],
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 12, 12),
                Child = stack,
            };
        }
    }
}
