/*
 * Sign-in page. On navigation it fills the server and email fields from saved settings, falling
 * back to app defaults. It then runs the sign-in on a button click or Enter in the password box.
 * On success it clears the password and hands control to the main window.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PhotoDesk.Core.Settings;
using PhotoDesk.Services;

namespace PhotoDesk.Views;

public sealed partial class WelcomePage : Microsoft.UI.Xaml.Controls.Page, IBackHandler
{
    public WelcomePage()
    {
        InitializeComponent();
        Logo.Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png")));
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        var s = AppServices.Settings.Current;
        var d = AppDefaults.Current;
        LocalUrlBox.Text = s.LocalUrl.Length > 0 ? s.LocalUrl : d.LocalUrl;
        ExternalUrlBox.Text = s.ExternalUrl.Length > 0 ? s.ExternalUrl : d.ExternalUrl;
        EmailBox.Text = s.Email;
        // The server section opens only when neither address is known.
        ServerExpander.IsExpanded = LocalUrlBox.Text.Length == 0 && ExternalUrlBox.Text.Length == 0;
        (EmailBox.Text.Length > 0 ? (UIElement)PasswordBox : EmailBox).Focus(FocusState.Programmatic);
    }

    public bool TryGoBack() => true;

    private void PasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
            SignIn_Click(sender, e);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // The disabled button doubles as a guard, so an Enter press during a running sign-in is
        // ignored.
        if (!SignInButton.IsEnabled) return;
        SignInButton.IsEnabled = false;
        Busy.IsActive = true;
        ErrorBar.IsOpen = false;
        try
        {
            var (_, error) = await SignIn.RunAsync(LocalUrlBox.Text.Trim(), ExternalUrlBox.Text.Trim(), EmailBox.Text.Trim(), PasswordBox.Password);
            if (error is not null)
            {
                ErrorBar.Message = error;
                ErrorBar.IsOpen = true;
                // Errors with these prefixes also open the server section.
                if (error.StartsWith("Сервер", StringComparison.Ordinal) || error.StartsWith("Укажите хотя", StringComparison.Ordinal))
                    ServerExpander.IsExpanded = true;
                return;
            }
            PasswordBox.Password = "";
            await App.Window.FinishWelcomeAsync();
        }
        finally
        {
            // Runs on every path, including the early return on error and success, and re-enables
            // the form.
            SignInButton.IsEnabled = true;
            Busy.IsActive = false;
        }
    }
}
