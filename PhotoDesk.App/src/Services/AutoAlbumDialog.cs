/*
 * Shows a modal dialog that turns an album into an auto album, or edits or turns off its existing
 * rule, and returns whether anything was saved or removed. The person grid, the rule options and a
 * live count preview all read and write a few locals shared inside ShowAsync. The main one is the
 * selected set, which keeps person ids across filter changes. BuildQuery turns the current
 * controls into a query used both for previews and for the saved rule. The dialog's buttons either
 * save through AutoAlbumService, with the dialog held open until the save finishes, or remove the
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core;
using PhotoDesk.Core.Immich;
using PhotoDesk.Core.Library;

namespace PhotoDesk.Services;

/// <summary>
/// Окно автоальбома: альбом наполняется по распознанным людям.
/// </summary>
public static class AutoAlbumDialog
{
    /// <summary>
    /// Caps how many person cells the grid builds per fill. Selected people sort first, so they
    /// stay visible unless more than 60 are selected or the name filter hides them.
    /// </summary>
    private const int ShownPeople = 60;

    /// <summary>true — условие изменилось.</summary>
    public static async Task<bool> ShowAsync(XamlRoot root, AlbumDto album)
    {
        // A null rule means the album is not an auto album yet. That choice decides the button
        // texts, whether the existing-photos section appears, and how the save is called.
        var rule = AutoAlbumService.Get(album.Id);

        StackPanel stack = new() { Spacing = 12 };
        stack.Children.Add(new TextBlock
        {
            Text = "Альбом наполняется сам — из распознанных лиц. Когда выполнятся условия, фото попадают в него сразу; снимаете их из альбома — не добавятся снова. Фото, которые его удалили, удаляются и из альбома.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        });

        Brush secondary = Ui.Brush("TextFillColorSecondaryBrush");
        TextBlock hint = Ui.Hint("Выберите хотя бы одного. Появятся, когда машина разберёт лица.");
        AutoSuggestBox filter = new()
        {
            PlaceholderText = "Фильтр по имени",
            Text = ""
        };
        // The template wraps 96×108 cells into at most five columns, and each 92-wide cell fits
        // inside its slot.
        GridView list = new()
        {
            SelectionMode = ListViewSelectionMode.Multiple,
            ItemsPanel = (ItemsPanelTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><WrapGrid Orientation='Horizontal' MaximumRowsOrColumns='5' HorizontalAlignment='Stretch' ItemHeight='108' ItemWidth='96'/></ItemsPanelTemplate>"),
            IsItemClickEnabled = false
        };

        List<PersonSummary> people = [];
        // Seeded from the saved rule, this set is the source of truth for the selection. Grid
        // selection only mirrors it, so people hidden by the filter stay selected.
        HashSet<string> selected = rule == null
            ? []
            : [.. rule.PersonIds];
        // Caches face images per person id for the whole dialog, including null results, so
        // refiltering never fetches the same face twice.
        Dictionary<string, ImageSource?> faces = [];
        // While true, the SelectionChanged handler ignores events, so clearing and re-adding cells
        // neither drops ids from the selected set nor starts a preview.
        bool filling = false;

        // Rebuilds the grid in two passes: cells first, with PersonPicture showing initials from
        // DisplayName, then faces loaded one by one.
        async void Fill()
        {
            filling = true;
            string text = filter.Text.Trim();
            // OrderByDescending on a bool puts true first, so selected matches lead the list
            // before Take cuts it to ShownPeople.
            var shown = people
                .Where(p => text.Length == 0 || p.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase))
                .OrderByDescending(p => selected.Contains(p.Id))
                .Take(ShownPeople)
                .ToList();
            list.Items.Clear();

            List<(PersonPicture Picture, string Id)> pictures = [];
            foreach (PersonSummary person in shown)
            {
                PersonPicture picture = new() { Width = 56, Height = 56, DisplayName = person.Name };
                StackPanel cell = new() { Width = 92, Spacing = 4, Padding = new Thickness(0, 6, 0, 6), Tag = person.Id };
                cell.Children.Add(picture);
                cell.Children.Add(new TextBlock { Text = person.Name, FontSize = 12, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                cell.Children.Add(new TextBlock { Text = Ru.Photos(person.PhotoCount), FontSize = 11, TextAlignment = TextAlignment.Center, Foreground = secondary });
                list.Items.Add(cell);
                if (selected.Contains(person.Id))
                {
                    list.SelectedItems.Add(cell);
                }

                pictures.Add((picture, person.Id));
            }

            // Cleared before the slow image loads, so the user can change the selection while
            // faces are still arriving.
            filling = false;
            foreach ((PersonPicture picture, string id) in pictures)
            {
                if (!faces.TryGetValue(id, out ImageSource? source))
                {
                    // Face bytes come from the media service and are decoded with 64 passed to the
                    // loader; the result is stored even when it is null.
                    faces[id] = source = await ImageLoader.FromBytesAsync(await AppServices.Media.GetAsync(id, MediaKind.PersonFace), 64);
                }

                picture.ProfilePicture = source;
            }
        }

        TextBlock existingInfo = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        RadioButton addExisting = new()
        {
            GroupName = "AutoFill",
            Content = "Добавить и их"
        };
        CheckBox restore = new()
        {
            Content = "Вернуть фото, убранные из альбома вручную",
            Visibility = Visibility.Collapsed
        };
        RadioButton any = new() { GroupName = "Who", Content = "Любой из выбранных" };
        RadioButton all = new() { GroupName = "Who", Content = "Все выбранные вместе" };
        int version = 0;

        // Refreshes the photo counts for the current query. Each call takes a new version number,
        // and a result is applied only if no later call has started since.
        async void Preview()
        {
            // Incremented before the empty check as well, so clearing the selection also discards
            // any preview still in flight.
            int mine = ++version;
            if (selected.Count == 0)
            {
                existingInfo.Text = "Выберите одного или нескольких людей.";
                addExisting.Content = "Добавить и их";
                restore.Visibility = Visibility.Collapsed;

                return;
            }

            // The rule is passed so the service can report Removed counts against the saved state.
            AutoAlbumPreview preview = await AutoAlbumService.PreviewAsync(BuildQuery(), rule);
            if (mine != version)
            {
                return;
            }

            // Names come only from the loaded people list. If three ids are selected but one is
            // not among the loaded people, the text reads "2 людей".
            List<string> names = people.Where(p => selected.Contains(p.Id)).Select(p => p.Name).ToList();
            string who = names.Count == 1 ? names[0] : names.Count + " " + (all.IsChecked == true ? "людей вместе" : "людей");
            existingInfo.Text = rule == null
                ? $"Сейчас вне альбома {Ru.Photos(preview.Outside)} ({who}), в альбоме уже {Ru.Photos(preview.InAlbum)}."
                : $"В альбоме {Ru.Photos(preview.InAlbum)}; ещё не добавлено {Ru.Photos(preview.Outside)} — добавятся при сохранении.";
            addExisting.Content = "Добавить и их — " + Ru.Photos(preview.Outside);
            restore.Content = "Вернуть фото, убранные из альбома вручную — " + Ru.Photos(preview.Removed);
            // The restore option only makes sense when editing and at least one photo was removed
            // by hand.
            restore.Visibility = Ui.Visible(rule != null && preview.Removed > 0);
        }

        TextBlock info = Ui.Hint("Условие наполняет альбом и на этом компьютере, и на любом другом, где в него входят. Фото добавится, когда появится — в медиазоне, на карте, в слайд-шоу и на сайте.");

        stack.Children.Add(Header("Люди"));
        stack.Children.Add(filter);
        stack.Children.Add(list);
        stack.Children.Add(hint);

        stack.Children.Add(Header("Условие"));
        stack.Children.Add(any);
        stack.Children.Add(all);
        CheckBox photosOnly = new() { Content = "Изображения" };
        stack.Children.Add(photosOnly);
        CheckBox fromCheck = new() { Content = "Только снятые начиная с даты" };
        // Starts at today's date but stays disabled, and is ignored by BuildQuery, until the
        // checkbox is ticked.
        CalendarDatePicker fromDate = new() { Date = DateTimeOffset.Now.Date, IsEnabled = false, MinWidth = 200 };
        stack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { fromCheck, fromDate } });

        // The choice about existing photos appears only on creation. The "only new" radio is never
        // read; only addExisting matters. When editing, the save always adds matching photos.
        if (rule == null)
        {
            stack.Children.Add(Header("Существующие фото"));
            stack.Children.Add(new RadioButton { GroupName = "AutoFill", Content = "Только новые", IsChecked = true });
            stack.Children.Add(addExisting);
        }

        stack.Children.Add(restore);

        stack.Children.Add(existingInfo);
        stack.Children.Add(info);

        TextBlock error = Ui.Hint(string.Empty);
        stack.Children.Add(error);

        filter.TextChanged += (_, _) => Fill();
        // Grid selection events update the selected set by each cell's Tag, which holds the person
        // id, then refresh the preview.
        list.SelectionChanged += (_, e) =>
        {
            if (filling)
            {
                return;
            }

            foreach (FrameworkElement item in e.AddedItems.OfType<FrameworkElement>())
            {
                selected.Add((string)item.Tag);
            }

            foreach (FrameworkElement item in e.RemovedItems.OfType<FrameworkElement>())
            {
                selected.Remove((string)item.Tag);
            }

            Preview();
        };
        any.Checked += (_, _) => Preview();
        all.Checked += (_, _) => Preview();
        photosOnly.Checked += (_, _) => Preview();
        photosOnly.Unchecked += (_, _) => Preview();
        fromCheck.Checked += (_, _) =>
        {
            fromDate.IsEnabled = true;
            Preview();
        };
        fromCheck.Unchecked += (_, _) =>
        {
            fromDate.IsEnabled = false;
            Preview();
        };
        fromDate.DateChanged += (_, _) => Preview();

        // Люди — из локальной библиотеки, как в полосе автоальбома на странице альбома.
        people = await AppServices.Library.GetPeopleSummaryAsync(2000);
        // Runs after all handlers are attached. Because filling is true while the rule's people
        // are preselected, this fill starts no preview; the radio and checkbox setup below does.
        Fill();

        // For a new rule neither radio is checked, so BuildQuery reads RequireAll as false, which
        // means any of the selected.
        if (rule != null && (rule.RequireAll ? all : any).IsChecked != null)
        {
            (rule.RequireAll ? all : any).IsChecked = true;
        }

        // Checked fires only when the value actually changes, so an edited rule with PhotosOnly
        // triggers one more preview; the version check keeps only the latest.
        photosOnly.IsChecked = rule?.PhotosOnly ?? false;
        if (rule?.TakenFrom is DateOnly from)
        {
            fromCheck.IsChecked = true;
            fromDate.Date = from.ToDateTime(TimeOnly.MinValue);
        }

        bool changed = false;
        ContentDialog dialog = new()
        {
            Title = "Автоальбом «" + album.AlbumName + "»",
            Content = new ScrollViewer { Content = stack, Width = 560, MaxHeight = 680 },
            PrimaryButtonText = rule == null ? "Сделать автоальбомом" : "Сохранить",
            CloseButtonText = "Отмена",
            XamlRoot = root
        };
        if (rule != null)
        {
            dialog.SecondaryButtonText = "Выключить";
        }

        // Validation failures set Cancel so the dialog stays open with the message. The deferral
        // makes the dialog wait for the async save.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            if (selected.Count == 0)
            {
                error.Text = "Выберите хотя бы одного человека.";
                args.Cancel = true;

                return;
            }

            if (fromCheck.IsChecked == true && fromDate.Date == null)
            {
                error.Text = "Выберите дату или снимите галочку «Только снятые начиная с даты».";
                args.Cancel = true;

                return;
            }

            Microsoft.UI.Xaml.Controls.ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                AutoAlbumQuery query = BuildQuery();
                // When editing, the existing rule object itself is updated before saving.
                AutoAlbumRule updated = rule ?? new AutoAlbumRule { AlbumId = album.Id };
                updated.PersonIds = [.. query.PersonIds];
                updated.RequireAll = query.RequireAll;
                updated.PhotosOnly = query.PhotosOnly;
                updated.TakenFrom = query.TakenFrom;
                // The second argument adds photos that already match; it is true for every edit
                // and, on creation, only if "add them too" is chosen.
                await AutoAlbumService.SaveAsync(updated, rule != null || addExisting.IsChecked == true, restore.IsChecked == true);
                changed = true;
            }
            catch (Exception ex)
            {
                // A failed save shows the exception message and keeps the dialog open; changed
                // stays false.
                error.Text = "Не получилось: " + ex.Message;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        // Turning off needs no confirmation. The rule is removed and the dialog closes reporting a
        // change.
        dialog.SecondaryButtonClick += (_, _) =>
        {
            AutoAlbumService.Remove(album.Id);
            changed = true;
        };

        await dialog.ShowAsync();

        // False after Cancel, a close, or only failed save attempts.
        return changed;

        // The start date is included only when the checkbox is ticked and a date is picked, and
        // only its date part is kept. An unticked box gives a null TakenFrom whatever the picker
        // shows.
        AutoAlbumQuery BuildQuery()
        {
            return new AutoAlbumQuery(album.Id, [.. selected], all.IsChecked == true, photosOnly.IsChecked == true,
                fromCheck.IsChecked == true && fromDate.Date is { } day ? DateOnly.FromDateTime(day.Date) : null);
        }
    }

    /// <summary>
    /// Shared style for the section titles "Люди", "Условие" and "Существующие фото".
    /// </summary>
    private static TextBlock Header(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 4, 0, 0)
    };
}

/// <summary>Что увидит окно: в альбоме / подходит и ещё не в альбоме / убрано вручную.</summary>
public sealed record AutoAlbumPreview(int InAlbum, int Outside, int Removed);
