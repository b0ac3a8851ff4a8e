/*
 * Starts the application by showing the login window first.
 */
using System.Windows;

namespace VallaTro;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new LoginWindow().Show();
    }
}
