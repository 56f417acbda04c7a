/*
 * Shows the drives and folders to search as checkbox cards, saves which are checked, and runs a
 * PhotoFinder over the checked roots with pause and stop. _cts doubles as the running flag:
 * RunAsync sets it before its first await and clears it in finally, and both RunAsync and
 * RemoveFolder do nothing while it is set. Batches from the finder's Found event only go into
 * _incoming; TakeIncomingAsync merges them into _all and rescores. _all and _index must stay in
 * step: SetAll rebuilds the index, and Merge updates both together. Scores and explicit decisions
 * are computed off the UI thread by RescoreAsync and read through AssessmentOf and LaneOf.
 */
using System.Collections;
using System.Collections.Concurrent;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using PhotoDesk.Core;
using PhotoDesk.Core.Backup;
using PhotoDesk.Core.Demo;
using PhotoDesk.Core.Finder;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;
using PhotoDesk.Core.Settings;
using PhotoDesk.Services;
using Windows.Storage.Pickers;

namespace PhotoDesk.Views
{
    public sealed partial class FinderPage : Page
    {
        #region Папки

        /// <summary>
        /// Builds one card: a checkbox whose Tag is the path, with title, caption, a status line
        /// and a hidden progress bar. The status line and bar are registered in _placeViews under
        /// the path so they can be updated later; building the same path again overwrites that
        /// entry.
        /// </summary>
        Border Place(string path, string title, string caption, HashSet<string> chosen, bool removable)
        {
            var status = new TextBlock { MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"] };
            var bar = new ProgressBar { Maximum = 100, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            _placeViews[path] = (status, bar);

            var check = new CheckBox { Tag = path, IsChecked = chosen.Contains(path), MinWidth = 0,
                Content = new StackPanel { MinWidth = 180, Children =
                {
                    new TextBlock { Text = title, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] },
                    new TextBlock { Text = caption, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
                        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] },
                    status, bar
                } } };
            ToolTipService.SetToolTip(check, path);
            // Each click saves the whole checked set, not just this box.
            check.Click += (_, _) => { SaveChecked(); UpdateStartButton(); };

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { check } };
            if (removable)
            {
                var remove = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 11 },
                    Padding = new Thickness(6), VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0) };
                ToolTipService.SetToolTip(remove, "Убрать папку из списка (найденное в ней забудется)");
                AutomationProperties.SetName(remove, "Убрать папку " + title);
                remove.Click += (_, _) => RemoveFolder(path);
                row.Children.Add(remove);
            }
            return new Border
            {
                Child = row, Padding = new Thickness(12, 6, removable ? 4 : 12, 6), CornerRadius = new CornerRadius(8),
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Relies on the exact Border &gt; StackPanel &gt; CheckBox shape that Place creates;
        /// children of any other shape are skipped.
        /// </summary>
        IEnumerable<CheckBox> PlaceChecks() => PlacesPanel.Children.OfType<Border>().Select(card => card.Child).OfType<StackPanel>().SelectMany(row => row.Children.OfType<CheckBox>());

        List<string> CheckedRoots()
        {
            // The trailing backslash stops a prefix match between siblings: "C:\Photos\" is not a
            // prefix of "C:\PhotosOld\". A drive root such as "C:\" stays as it is.
            static string Dir(string p) => p.TrimEnd('\\') + "\\";

            var all = PlaceChecks().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
            // Drops any root that lies inside another checked root; with "C:\" and "C:\Users\Pics"
            // both checked, only "C:\" is searched.
            return all.Where(r => !all.Any(o => o != r && Dir(r).StartsWith(Dir(o), StringComparison.OrdinalIgnoreCase))).ToList();   // вложенное не считаем дважды
        }

        /// <summary>
        /// Saves every checked path, nested ones included; nesting is only filtered out when a
        /// search starts.
        /// </summary>
        void SaveChecked() { Settings.FinderChecked = PlaceChecks().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList(); SaveSettings(); }

        async void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = await PhotoDesk.Services.Files.Dialogs.PickFolderAsync(PickerLocationId.PicturesLibrary);
            if (folder is null) return;
            // The folder list gets no case-insensitive duplicate, and a newly added folder starts
            // out checked.
            if (!Settings.FinderFolders.Any(f => f.Equals(folder, StringComparison.OrdinalIgnoreCase))) Settings.FinderFolders.Add(folder);
            Settings.FinderChecked.Add(folder);
            SaveSettings();
            BuildPlaces();
        }

        void RemoveFolder(string path)
        {
            if (_cts is not null) return;   // идёт поиск — список мест тогда свой у него, не наш
            Settings.FinderFolders.RemoveAll(f => f.Equals(path, StringComparison.OrdinalIgnoreCase));
            Settings.FinderChecked.RemoveAll(f => f.Equals(path, StringComparison.OrdinalIgnoreCase));
            SaveSettings();
            // A failure to forget is ignored; the settings saved above stay changed either way.
            try { Store.Forget(path); }
            catch (Exception) { }
            // Drops results under the removed folder, matching with a trailing backslash so a
            // sibling folder with the same prefix keeps its results.
            SetAll(_all.Where(f => !f.Path.StartsWith(path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)).ToList());
            BuildPlaces();
            ShowResults(false);
        }

        #endregion

        #region Поиск

        void AllDrives_Click(object sender, RoutedEventArgs e)
        {
            // Three characters or fewer matches drive roots such as "C:\", so only drive cards are
            // checked.
            foreach (var check in PlaceChecks().Where(c => ((string)c.Tag).Length <= 3)) check.IsChecked = true;
            SaveChecked();
            UpdateStartButton();
        }

        /// <summary>
        /// The task is not awaited; RunAsync catches its own errors and reports them in StatusText.
        /// </summary>
        void Start_Click(object sender, RoutedEventArgs e) => _ = RunAsync(FinderMode.Changed);
        void Full_Click(object sender, RoutedEventArgs e) => _ = RunAsync(FinderMode.Full);

        async Task RunAsync(FinderMode mode)
        {
            if (_cts is not null) return;
            var roots = CheckedRoots();
            if (roots.Count == 0) { StatusText.Text = "Отметьте хотя бы один диск или папку."; return; }
            _cts = new CancellationTokenSource();   // занимаем сразу, до первого await

            // sizes stays null when the library has no data yet.
            var sizes = AppServices.Library.HasData ? await AppServices.Library.GetFileSizesAsync() : null;
            // In demo mode there is no server client, which later leads to the note about
            // unchecked files.
            var client = DemoMode.IsOn ? null : AppServices.Connection.Client;
            var finder = new PhotoFinder(Store, client, sizes);
            // Папку для резервных копий из поиска исключаем: это наши собственные снимки, не «потерянное фото».
            if (Settings.BackupFolder is { Length: > 0 } backupFolder) finder.Excluded.Add(backupFolder);
            // The handler only queues the batch; merging into _all happens in TakeIncomingAsync.
            finder.Found += batch => _incoming.Enqueue(batch);
            // A fresh pause gate and progress object for each run; Pause_Click and ShowProgress
            // read these fields.
            _pause = new PauseGate();
            _progress = new FinderProgress();
            _runRoots = roots;
            _runStarted = DateTime.UtcNow;

            // Сразу видно уже найденное за прошлые поиски.
            var earlier = await Task.Run(() => Store.Load(roots));
            await SetResultsAsync(earlier);
            ShowResults(false);
            SetRunning(true);
            _timer.Start();

            string? message = null;
            try
            {
                // Runs on the thread pool so the UI stays responsive; cancellation surfaces as
                // OperationCanceledException.
                await Task.Run(() => finder.RunAsync(roots, mode, _progress, _pause, _cts.Token));
                _searchedAt = DateTime.UtcNow;
                // The leading space marks this message to be appended to the current status
                // instead of replacing it.
                if (client is null && Store.Load(roots).Any(f => f.Status == FoundStatus.Unchecked))
                    message = " Сервер Immich недоступен — файлы того же размера, что и фото в библиотеке, сверятся при следующем поиске.";
            }
            catch (OperationCanceledException)
            {
                // A marker value checked below, not shown to the user.
                message = "stopped";
            }
            catch (Exception ex)
            {
                message = "Поиск не удался: " + ex.Message;
            }
            finally
            {
                // Runs even on failure or cancellation, so the buttons come back and a new search
                // can start.
                _timer.Stop();
                _cts.Dispose();
                _cts = null;
                SetRunning(false);
            }

            _incoming.Clear();      // после этого поиск уже не придёт ничего
            // The final results are read fresh from the store, so the batches cleared above are
            // not needed.
            var found = await Task.Run(() => Store.Load(roots));
            await SetResultsAsync(found);
            ShowResults(false);
            UpdatePlaces();

            // Stopping gets its own text, a leading-space note is appended, and any other message
            // replaces the status.
            if (message == "stopped") StatusText.Text = "Поиск остановлен. Всё найденное сохранено — «Продолжить поиск» продолжит с этого места.";
            else if (message?.StartsWith(' ') == true) StatusText.Text += message;
            else if (message is not null) StatusText.Text = message;
        }

        async Task TakeIncomingAsync()
        {
            if (_rescoring) return;     // предыдущий пересчёт ещё идёт
            var any = false;
            // Drains the whole queue before a single rescore, so many small batches cost one pass.
            while (_incoming.TryDequeue(out var batch)) { Merge(batch); any = true; }
            if (!any) return;

            _rescoring = true;
            // The flag is reset in finally so a failed rescore does not block later ones.
            try { await RescoreAsync(false); ShowResults(live: true); }
            finally { _rescoring = false; }
        }

        /// Пока поиск работает, кнопки запуска недоступны — иначе по второму клику запустился бы ещё один.
        void SetRunning(bool running)
        {
            StartButton.IsEnabled = !running;
            FullButton.IsEnabled = !running;
            AddFolderButton.IsEnabled = !running;
            AllDrivesButton.IsEnabled = !running;
            // Turning off hit testing keeps the place checkboxes and remove buttons out of reach
            // during a run.
            PlacesPanel.IsHitTestVisible = !running;
            PauseButton.Visibility = StopButton.Visibility = running.Visible();
            Progress.Visibility = running.Visible();
            // Starts indeterminate; ShowProgress switches to a measured bar once only library
            // checks remain.
            Progress.IsIndeterminate = true;
            CurrentText.Visibility = running.Visible();
            PauseText.Text = "Пауза";
            PauseIcon.Glyph = "\uE769";
        }

        void Pause_Click(object sender, RoutedEventArgs e)
        {
            // Null when no search has been started yet.
            if (_pause is null) return;
            if (_pause.IsPaused)
            {
                _pause.Resume(); PauseText.Text = "Пауза"; PauseIcon.Glyph = "\uE769";
            }
            else
            {
                _pause.Pause(); PauseText.Text = "Продолжить"; PauseIcon.Glyph = "\uE768";
            }
            ShowProgress();
        }

        void Stop_Click(object sender, RoutedEventArgs e)
        {
            _pause?.Resume();           // иначе поиск, стоящий на паузе, не заметит остановки
            _cts?.Cancel();
            StatusText.Text = "Останавливаем: дописываем найденное…";
        }

        /// Поиск длится долго: видно, что идёт и до какого места дошло.
        void ShowProgress()
        {
            // Skips updates while stopping, so the stopping message stays on screen.
            if (_progress is not { } p || _cts?.IsCancellationRequested == true) return;
            // The Russian culture gives the N0 format its thousands grouping.
            var ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

            string text;
            // While folders are still being listed or candidates probed, counts are shown; once
            // only library checks remain, a measured bar; otherwise the found photos are being
            // sorted out.
            if (p.Listing || p.Probed < p.Candidates)
            {
                // Junk is not counted as found photos here, as in the header totals.
                var shown = _all.Count(f => f.Kind != FoundKind.Junk);
                text = $"Найдено {Ru.Photos(shown)} · просмотрено папок: {p.Folders.ToString("N0", ru)}, файлов: {p.Files.ToString("N0", ru)}"
                    + (p.SkippedFolders > 0 ? $" (без изменений: {p.SkippedFolders.ToString("N0", ru)})" : "")
                    + (p.ToCheck > 0 ? $" · сверено с библиотекой {p.Checked.ToString("N0", ru)} из {p.ToCheck.ToString("N0", ru)}" : "");
                CurrentText.Text = p.CurrentFolder;
                Progress.IsIndeterminate = true;
            }
            else if (p.ToCheck > 0)
            {
                text = $"Сверяем с библиотекой: {p.Checked.ToString("N0", ru)} из {p.ToCheck.ToString("N0", ru)} (у этих файлов тот же размер, что у фото в библиотеке)";
                CurrentText.Text = "";
                Progress.IsIndeterminate = false;
                // With Checked 30 and ToCheck 120 the bar stands a quarter full.
                Progress.Maximum = p.ToCheck;
                Progress.Value = p.Checked;
            }
            else
            {
                text = "Разбираем найденное: " + Ru.Photos(p.Photos) + "…";
                CurrentText.Text = "";
            }
            if (p.CloudOnly > 0)
                text += " · только в облаке, пропущено: " + p.CloudOnly.ToString("N0", ru);
            // The pause is stated first so it is seen even when the line is cut off.
            if (_pause?.IsPaused == true) text = "Пауза. " + text;

            StatusText.Text = text;
            UpdatePlaces();
        }

        /// <summary>
        /// Replaces the results and rescores them, rereading the explicit decisions from the store.
        /// </summary>
        async Task SetResultsAsync(List<FoundPhoto> found)
        {
            SetAll(found);
            await RescoreAsync(true);
        }

        void SetAll(List<FoundPhoto> found)
        {
            _all = found;
            _index.Clear();
            // If a path appears twice, the index keeps the later position.
            for (var i = 0; i < _all.Count; i++) _index[_all[i].Path] = i;
        }

        /// Пришедшее за время пересчёта: то, что уже есть, обновляем на месте, остальное — в конец.
        void Merge(IEnumerable<FoundPhoto> photos)
        {
            foreach (var photo in photos)
                if (_index.TryGetValue(photo.Path, out var at)) _all[at] = photo;
                else { _index[photo.Path] = _all.Count; _all.Add(photo); }
        }

        /// reloadDecisions — перечитать ли явные решения из Store.
        async Task RescoreAsync(bool reloadDecisions)
        {
            // Scoring works on a copy, so merges made meanwhile do not change the list under it.
            var snapshot = _all.ToList();
            var (assessments, decisions) = await Task.Run(() =>
            {
                // The context is built from the whole set, so each photo's score can depend on the
                // others.
                var context = new PersonalScore.Context(snapshot);
                var byPath = new Dictionary<string, PersonalAssessment>(StringComparer.OrdinalIgnoreCase);
                foreach (var photo in snapshot) byPath[photo.Path] = PersonalScore.Assess(photo, context);
                // Decisions are read only when asked for; otherwise the ones already held are
                // kept.
                return (byPath, reloadDecisions ? Store.Decisions() : null);
            });

            _assessments = assessments;
            if (decisions is not null) _decisions = decisions;
        }

        /// <summary>
        /// Photos merged since the last rescore have no assessment yet and get a neutral 50 with no
        /// reasons.
        /// </summary>
        PersonalAssessment AssessmentOf(FoundPhoto f)
            => _assessments.TryGetValue(f.Path, out var a) ? a : new PersonalAssessment(50, Array.Empty<ScoreReason>());

        /// <summary>
        /// An explicit decision overrides the score: kept goes to Personal, rejected to Spam;
        /// without one, the lane comes from the score and _strictness.
        /// </summary>
        FinderLane LaneOf(FoundPhoto f)
            => _decisions.TryGetValue(f.Path, out var kept) ? (kept ? FinderLane.Personal : FinderLane.Spam)
               : PersonalScore.Lane(AssessmentOf(f).Score, _strictness);

        /// <summary>
        /// Junk and photos already in the library can never be selected, as on the tiles; IsMarked relies on this as
        /// well.
        /// </summary>
        static bool Selectable(FoundPhoto f) => f.Kind != FoundKind.Junk && f.Status != FoundStatus.InLibrary;

        /// <summary>
        /// A photo is marked only when it is selectable and its decision is kept; no decision or a
        /// rejection leaves it unmarked.
        /// </summary>
        bool IsMarked(FoundPhoto f) => Selectable(f) && _decisions.TryGetValue(f.Path, out var kept) && kept;

        /// <summary>
        /// Null or any unlisted lane shows as the full list.
        /// </summary>
        static string LaneName(FinderLane? lane) => lane switch
        {
            FinderLane.Personal => "Личные",
            FinderLane.Question => "Под вопросом",
            FinderLane.Spam => "Скорее спам",
            _ => "Все"
        };

        #endregion
    }
}
