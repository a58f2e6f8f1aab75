/*
 * Starts the application by showing the login window and making it the main window.
 */
using System.Windows;

namespace EvoControl.Client;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var login = new LoginWindow();
        MainWindow = login;
        login.Show();
    }
}
