using Dalmenix.Shop.Services;
using System;
using System.Windows;

namespace Dalmenix.Shop.Views;

public partial class LoginWindow
{
    public LoginWindow()
    {
        InitializeComponent();
        Loaded += LoginWindow_Loaded;
    }

    private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Without a saved username and token, the form stays empty for a manual sign-in.
        if (CredentialStore.Load() is not var (username, token)) return;

        Username.Text = username;
        RememberMe.IsChecked = true;
        ErrorText.Text = "Logger automatisk ind...";
        // The window is disabled while the token is checked, so no second sign-in can start.
        IsEnabled = false;
        try
        {
            Session.Api.SetToken(token);
            // The saved token is checked by fetching the user. A server that answers with an error
            // counts as an expired session; one that can't be reached does not.
            Session.User = await Session.Api.MeAsync();
            new ShopWindow { WindowState = WindowState.Maximized }.Show();
            Close();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The saved login is kept, so the next start signs in again once the server answers.
            ErrorText.Text = "Serveren kunne ikke nås, så der blev ikke logget automatisk ind.\n" + ex.Message;
            IsEnabled = true;
            Password.Focus();
        }
        catch
        {
            // Saved credentials and the in-memory token are wiped, so the next start does not
            // retry a dead token.
            CredentialStore.Clear();
            Session.Api.SetToken("");
            ErrorText.Text = "Din gemte login-session er udløbet. Log ind igen.";
            IsEnabled = true;
            Password.Focus();
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        IsEnabled = false;
        try
        {
            var response = await Session.Api.LoginAsync(Username.Text, Password.Password);
            Session.User = response.user;
            // If Remember me is unticked, any earlier saved session is removed. The username is
            // saved trimmed.
            if (RememberMe.IsChecked == true)
                CredentialStore.Save(Username.Text.Trim(), response.token);
            else
                CredentialStore.Clear();
            // The shop window opens before this one closes, so at least one window is always open.
            new ShopWindow { WindowState = WindowState.Maximized }.Show();
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Login mislykkedes. Kontroller oplysningerne og forbindelsen.\n" + ex.Message;
            IsEnabled = true;
        }
    }
}
