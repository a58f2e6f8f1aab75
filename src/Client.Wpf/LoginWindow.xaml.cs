/*
 * Drives the sign-in screen. On load it asks UpdateService for a newer release and shows it,
 * disabling login when that release is mandatory. The update button downloads and hash-checks the
 * installer, starts it and shuts the app down. The login button authenticates through the shared
 * ApiClient, clears the secret fields, and hands that client and the session to MainWindow before
 * closing. _release carries the check result from the load handler to the update handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvoControl.Client;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Shared by both UpdateService instances and handed on to MainWindow after sign-in.
    /// </summary>
    private readonly ApiClient _api = new();
    private ReleaseInfo? _release;

    public LoginWindow()
    {
        InitializeComponent();
        Loaded += LoginWindow_Loaded;
    }

    private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _release = await new UpdateService(_api).CheckAsync();
            if (_release is null)
            {
                return;
            }

            UpdatePanel.Visibility = Visibility.Visible;
            UpdateText.Text = $"새 버전 {_release.Version}{(_release.Mandatory ? " · 필수 업데이트" : " · 선택 업데이트")}\n{_release.Notes}";
            // A mandatory release leaves login disabled, so the user cannot sign in from this
            // window until updating.
            LoginButton.IsEnabled = !_release.Mandatory;
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"업데이트 확인 실패: {ex.Message}";
        }
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_release is null)
        {
            return;
        }

        UpdateButton.IsEnabled = false;
        UpdateButton.Content = "다운로드 중...";
        try
        {
            var progress = new Progress<int>(value => UpdateProgress.Value = value);
            var path = await new UpdateService(_api).DownloadAndVerifyAsync(_release, progress);
            UpdateText.Text = "무결성 검증 완료 · 설치 프로그램을 시작합니다.";
            UpdateService.LaunchInstaller(path);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            UpdateButton.IsEnabled = true;
            UpdateButton.Content = "다시 다운로드";
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        LoginButton.IsEnabled = false;
        LoginButton.Content = "인증 중...";

        try
        {
            var session = await _api.AuthenticateAsync(UsernameBox.Text.Trim(), PasswordBox.Password, LicenseBox.Password.Trim());
            // The password and license fields are cleared only after a successful call; on failure
            // they keep their text for another try.
            PasswordBox.Clear();
            LicenseBox.Clear();
            var main = new MainWindow(_api, session);
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
            LoginButton.Content = "로그인 및 라이선스 활성화";
        }
    }
}
