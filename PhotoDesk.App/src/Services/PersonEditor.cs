/*
 * Shows a modal dialog for editing a person's name and birth date, with an optional face
 * thumbnail, and saves both through the library's UpdatePersonAsync. The primary-button handler
 * validates the input and keeps the dialog open with an error message when validation or saving
 * fails. It takes a deferral so the dialog waits for the asynchronous save. The result tuple is
 * assigned only after a successful save, so closing via Cancel returns null.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PhotoDesk.Services;

/// <summary>Переименование и дата рождения человека. Оба поля сохраняются в Immich.</summary>
public static class PersonEditor
{
    /// <summary>Новые Name и BirthDate, или null — если отменили.</summary>
    public static async Task<(string Name, DateOnly? BirthDate)?> ShowAsync(
        XamlRoot root, string personId, string name, DateOnly? birthDate,
        ImageSource? face = null)
    {
        var nameBox = new TextBox
        {
            Header = "Имя",
            Text = name,
            PlaceholderText = "Например, Анна Смирнова",
            MaxLength = 100,
        };
        // The stored date becomes local midnight for the picker. MaxYear only caps the year, so a
        // later day of the current year can still be picked; the handler rejects that case.
        var picker = new DatePicker
        {
            Header = "Дата рождения",
            MinYear = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero),
            MaxYear = DateTimeOffset.Now,
            SelectedDate = birthDate is { } d
                ? new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue))
                : null,
        };
        var dateReset = new HyperlinkButton
        {
            Content = "Без даты рождения",
            Padding = new Thickness(0, 2, 0, 2),
        };
        // Clearing the picker is the only way to save without a birth date, because newDate then
        // becomes null.
        dateReset.Click += (_, _) => picker.SelectedDate = null;
        var error = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
            TextWrapping = TextWrapping.Wrap,
        };
        var column = new StackPanel
        {
            Spacing = 12,
            MinWidth = 340,
        };
        // Миниатюра помогает не перепутать соседей с одинаковыми именами.
        if (face != null)
        {
            column.Children.Add(new PersonPicture
            {
                Width = 72, Height = 72,
                ProfilePicture = face,
                HorizontalAlignment = HorizontalAlignment.Left,
            });
        }
        column.Children.Add(nameBox);
        column.Children.Add(picker);
        column.Children.Add(dateReset);
        column.Children.Add(new TextBlock
        {
            Text = "Сохранится в Immich. По дате рождения человек появится в «Именинниках».",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        });
        column.Children.Add(error);
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Имя и дата рождения",
            Content = column,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        (string Name, DateOnly? BirthDate)? saved = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var newName = nameBox.Text.Trim();
            // An empty name is rejected only when the person already had one. A still-unnamed
            // person can be saved with an empty name, for example to set just the birth date.
            if (newName.Length == 0 && name.Length > 0)
            {
                error.Text = "Введите имя.";
                args.Cancel = true;
                return;
            }
            var newDate = picker.SelectedDate is { } d ? DateOnly.FromDateTime(d.Date) : (DateOnly?)null;
            if (newDate is { } n && n > DateOnly.FromDateTime(DateTime.Today))
            {
                error.Text = "Дата рождения не может быть в будущем.";
                args.Cancel = true;
                return;
            }
            // The deferral holds the dialog open until the save finishes. Completing it in finally
            // means the dialog is never left waiting after an exception.
            var deferral = args.GetDeferral();
            try
            {
                await AppServices.Library.UpdatePersonAsync(personId, newName, newDate);
                saved = (newName, newDate);
            }
            catch (Exception ex)
            {
                error.Text = "Не удалось сохранить: " + ex.Message;
                // Cancelling keeps the dialog open with the message, so the user can retry or
                // close it.
                args.Cancel = true;
            }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();
        // The value is null unless a save succeeded before the dialog closed.
        return saved;
    }
}
