/*
 * Main window shown after sign-in. On load it fetches the game list with the session's access
 * token. Launching the selected game asks the API for a play URL and points the embedded WebView2
 * at it. A separate two-step site login shares the _awaitingSiteLogin flag: the login button
 * navigates and sets it, and the first completed navigation that matches the success prefix clears
 * it and moves on to the after-login URL. Failures at each step are shown in ErrorText instead of
 * being thrown.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace EvoControl.Client;

public partial class MainWindow : Window
{
    private readonly ApiClient _api;
    private readonly ClientSession _session;
    private bool _awaitingSiteLogin;

    public MainWindow(ApiClient api, ClientSession session)
    {
        _api = api;
        _session = session;
        InitializeComponent();
        Title = $"EvoControl · {session.Username}";
        // Set before the control creates its CoreWebView2, since WebView2 reads creation
        // properties only at that point; the browser profile then lives in the folder
        // DeviceIdentity supplies.
        WebView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = DeviceIdentity.WebViewProfileFolder() };
        var settings = SiteIntegrationSettingsStore.Load();
        SiteNameBox.Text = settings.Name;
        LoginUrlBox.Text = settings.LoginUrl;
        SuccessUrlBox.Text = settings.SuccessUrl;
        AfterLoginUrlBox.Text = settings.AfterLoginUrl;
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Handler is async void, so the catch keeps a failed fetch from escaping to the dispatcher; on
    /// failure the list stays unset and only the message shows.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            GamesList.ItemsSource = await _api.GetGamesAsync(_session.AccessToken);
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"게임 목록 불러오기 실패: {ex.Message}";
        }
    }

    private async void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, or an item of another type, the click does nothing.
        if (GamesList.SelectedItem is not GameInfo game)
        {
            return;
        }

        ErrorText.Text = "";
        // Disabled while the request runs so repeated clicks cannot start overlapping launches;
        // finally re-enables it on both success and failure.
        LaunchButton.IsEnabled = false;
        try
        {
            var launch = await _api.LaunchAsync(_session.AccessToken, game.Id);
            WebView.Source = new Uri(launch.Url);
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            LaunchButton.IsEnabled = true;
        }
    }

    private void SaveSiteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each box is trimmed before saving, and blank values are stored as they are.
            SiteIntegrationSettingsStore.Save(new SiteIntegrationSettings(SiteNameBox.Text.Trim(), LoginUrlBox.Text.Trim(), SuccessUrlBox.Text.Trim(), AfterLoginUrlBox.Text.Trim()));
            ErrorText.Text = "";
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private void SiteLoginButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The Uri constructor throws on blank or relative text, and the flag is only set after
            // it succeeds, so a bad login URL never arms the success check.
            WebView.Source = new Uri(LoginUrlBox.Text.Trim());
            _awaitingSiteLogin = true;
            ErrorText.Text = "";
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var success = SuccessUrlBox.Text.Trim();
        if (_awaitingSiteLogin && success.Length > 0 && WebView.Source?.AbsoluteUri.StartsWith(success, StringComparison.OrdinalIgnoreCase) == true)
        {
            // Cleared before navigating, so completion of the after-login page cannot trigger this
            // branch again even if its address also starts with the success prefix.
            _awaitingSiteLogin = false;
            try
            {
                WebView.Source = new Uri(AfterLoginUrlBox.Text.Trim());
            }
            catch (Exception ex)
            {
                ErrorText.Text = ex.Message;
            }
        }
    }
}
