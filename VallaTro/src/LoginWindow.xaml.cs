/*
 * Runs the sign-in window. Submit checks the typed email and password, then signs in through the
 * auth service; on success it caches a PIN fetched from the cloud in the user's registry and opens
 * the event dashboard. The offline button skips sign-in and opens the same dashboard. Both paths
 * close this window and start the connection overlay only once the dispatcher is idle, while this
 * window hides the overlay each time it is activated.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace VallaTro;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();

        // Hide the connection status overlay
        Services.ConnectionStatusOverlay.Hide();

        // Activated fires every time the window regains focus, so the overlay is hidden again even
        // if something showed it meanwhile.
        Activated += (_, _) => Services.ConnectionStatusOverlay.Hide();
    }

    private void BtnToggleMode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Failures to launch the browser are swallowed, so the click then does nothing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://accounts.example/?signup=true",
                UseShellExecute = true
            });
        }
        catch { }
    }

    private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
    {
        var email    = TxtEmail.Text.Trim();
        var password = TxtPassword.Password;

        // Only the email is trimmed, so a password made only of spaces is rejected, but spaces
        // inside a real password are kept.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            TxtError.Text = "Please enter your email and password.";
            return;
        }

        // Disabling stops repeat submissions while the sign-in awaits.
        BtnSubmit.IsEnabled = false;
        BtnSubmit.Content   = "Signing in…";
        TxtError.Text       = "";

        var (success, message) = await Services.Auth.FirebaseAuthService.SignInAsync(email, password);

        if (success)
        {
            // Refresh system PIN from cloud and cache it.
            try
            {
                var pin = await Services.Cloud.CloudApiClient.GetSystemPinAsync();
                // A blank PIN leaves any cached value as it was, and errors are swallowed, so
                // sign-in still goes on.
                if (!string.IsNullOrWhiteSpace(pin))
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser
                        .CreateSubKey(@"SOFTWARE\VallaTro");
                    key.SetValue("SystemPin", pin);
                }
            }
            catch { }

            var dashboard = new EventDashboard();
            dashboard.Show();
            Close();

            // Deferred until the application is idle.
            Dispatcher.BeginInvoke(Services.ConnectionStatusOverlay.Start,
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        else
        {
            // Restoring the button lets the user retry after a failure.
            TxtError.Text       = message;
            BtnSubmit.IsEnabled = true;
            BtnSubmit.Content   = "SIGN IN";
        }
    }

    private void BtnOffline_Click(object sender, RoutedEventArgs e)
    {
        Services.Auth.FirebaseAuthService.GoOffline();
        var dashboard = new EventDashboard();
        dashboard.Show();
        Close();
        Dispatcher.BeginInvoke(Services.ConnectionStatusOverlay.Start,
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // ── Window chrome ─────────────────────────────────────────────────────────

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void BtnClose_Click(object sender, RoutedEventArgs e)
        => Application.Current.Shutdown();
}
