/*
 * Backs the dashboard's settings, lock-screen and printer controls, and adjusts its layout for
 * portrait or landscape screens. The settings modal loads the local-gallery Wi-Fi values, PIN
 * fields and orientation into its controls, and saving writes them back to `_localGallerySettings`
 * and restarts or re-points the gallery server. PIN changes are checked against GetSystemPin,
 * stored locally, then synced to the cloud when not offline. The printer dialog round-trips the
 * driver's HDEVMODE as base64 through CaptureDevMode and RestoreDevMode, with paper name and
 * orientation applied on top. Drag-to-scroll handlers share `_isValidSwipeStart`,
 * `_scrollStartPoint`, `_scrollStartVOff` and `_isScrolling` across mouse down, move and up.
 */
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VallaTro.Models;
using VallaTro.Services.Cloud;
using VallaTro.Services.Auth;

namespace VallaTro
{
    public partial class EventDashboard : Window
    {
        /// <summary>
        /// Rearranges the same panels for portrait or landscape by resizing grid rows and columns,
        /// moving children between cells and swapping button sets. Only the exact string "Portrait"
        /// takes the first branch; any other value, including null, gets the landscape layout.
        /// </summary>
        public void ApplyOrientationLayout(string orientation)
        {
            if (orientation == "Portrait")
            {
                // Portrait collapses to one column: LeftPanel sits in a 420-unit top row and
                // RightPanel fills the star-sized row below it.
                ColLeft.Width = new GridLength(1, GridUnitType.Star);
                ColRight.Width = new GridLength(0);
                PortraitHeaderRow.Height = new GridLength(0, GridUnitType.Auto);
                RowTop.Height = new GridLength(420);
                RowBottom.Height = new GridLength(1, GridUnitType.Star);
                PortraitHeaderContainer.Visibility = Visibility.Visible;

                Grid.SetRow(StatusBanner, 2);
                Grid.SetRowSpan(StatusBanner, 1);
                StatusBanner.VerticalAlignment = VerticalAlignment.Center;
                StatusBanner.Margin = new Thickness(0, 0, 0, 0);

                Grid.SetColumn(LeftPanel, 0);
                Grid.SetRow(LeftPanel, 0);
                Grid.SetColumn(RightPanel, 0);
                Grid.SetRow(RightPanel, 1);

                // Portrait hides the right panel's header and opens a 170-unit column beside the
                // event list for the vertical button stack; the list spans all five inner rows.
                RightPanelHeader.Visibility = Visibility.Collapsed;
                LeftInnerColList.Width = new GridLength(1, GridUnitType.Star);
                LeftInnerColButtons.Width = new GridLength(170);
                Grid.SetColumn(EventListBox, 0);
                Grid.SetRowSpan(EventListBox, 5);
                EventListBox.Margin = new Thickness(0, 0, 10, 0);

                BtnGridNewSave.Visibility = Visibility.Collapsed;
                BtnGridImportExport.Visibility = Visibility.Collapsed;
                BtnGridRemoveDelete.Visibility = Visibility.Collapsed;
                PortraitButtonStack.Visibility = Visibility.Visible;
                // Each portrait button copies its landscape twin's current visibility, so buttons
                // hidden for the loaded event stay hidden after the switch.
                BtnExportPortrait.Visibility = BtnExportEvent.Visibility;
                BtnRemovePortrait.Visibility = BtnRemoveBooth.Visibility;
                BtnDeletePortrait.Visibility = BtnDeleteEvent.Visibility;
            }
            else
            {
                // Landscape restores a fixed 350-unit left column, puts RightPanel in column 1 and
                // zeroes the bottom row that portrait uses.
                ColLeft.Width = new GridLength(350);
                ColRight.Width = new GridLength(1, GridUnitType.Star);
                RowTop.Height = new GridLength(1, GridUnitType.Star);
                RowBottom.Height = new GridLength(0);

                Grid.SetColumn(LeftPanel, 0);
                Grid.SetRow(LeftPanel, 0);
                Grid.SetColumn(RightPanel, 1);
                Grid.SetRow(RightPanel, 0);

                LeftInnerColList.Width = new GridLength(1, GridUnitType.Star);
                // A zero-width button column removes the portrait stack's space, and the list goes
                // back to a single row.
                LeftInnerColButtons.Width = new GridLength(0);
                Grid.SetColumn(EventListBox, 0);
                Grid.SetRowSpan(EventListBox, 1);
                EventListBox.Margin = new Thickness(0);

                BtnGridNewSave.Visibility = Visibility.Visible;
                BtnGridImportExport.Visibility = Visibility.Visible;
                BtnGridRemoveDelete.Visibility = Visibility.Visible;
                PortraitButtonStack.Visibility = Visibility.Collapsed;
                PortraitHeaderContainer.Visibility = Visibility.Collapsed;
                PortraitHeaderRow.Height = new GridLength(0);
                RightPanelHeader.Visibility = Visibility.Visible;

                Grid.SetRow(StatusBanner, 3);
                Grid.SetRowSpan(StatusBanner, 1);
                StatusBanner.VerticalAlignment = VerticalAlignment.Top;
                StatusBanner.Margin = new Thickness(0, 15, 0, 0);

                MainContentGrid.Margin = new Thickness(20, 10, 20, 20);
            }

            // Deferred to ContextIdle so it runs once the new layout has been measured. Hiding the
            // scrollbar, forcing layout and setting it back to Auto makes the list's ScrollViewer
            // recompute whether a scrollbar is needed at the new size.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var sv = GetScrollViewer(EventListBox);
                if (sv != null)
                {
                    sv.ScrollToTop();
                    sv.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                    sv.UpdateLayout();
                    sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Clears all three PIN boxes so earlier input never stays visible, then copies stored
        /// settings into the modal before showing it.
        /// </summary>
        private void BtnSettingsModal_Click(object sender, RoutedEventArgs e)
        {
            TxtSettingsCurrentPin.Password = "";
            TxtSettingsNewPin.Password = "";
            TxtSettingsConfirmPin.Password = "";

            // Load Local Gallery settings
            TxtLocalGallerySSID.Text = _localGallerySettings.SSID ?? "";
            TxtLocalGalleryPassword.Text = _localGallerySettings.Password ?? "";
            // A stored port of zero or below shows as 8080, the same default that saving and
            // server start use.
            TxtLocalGalleryPort.Text = (_localGallerySettings.Port > 0 ? _localGallerySettings.Port : 8080).ToString();

            // Set encryption selection
            string encryption = _localGallerySettings.Encryption ?? "WPA";
            // Selects the combo item whose Tag equals the stored encryption; if no tag matches,
            // the current selection is left as it is.
            foreach (ComboBoxItem item in CmbLocalGalleryEncryption.Items)
            {
                if (item.Tag?.ToString() == encryption)
                {
                    CmbLocalGalleryEncryption.SelectedItem = item;
                    break;
                }
            }

            // Load current screen orientation
            string currentOrientation = GetScreenOrientation();
            // The orientation combo is matched by Tag against GetScreenOrientation's result in the
            // same way, with no change when nothing matches.
            foreach (ComboBoxItem item in CmbScreenOrientation.Items)
            {
                if (item.Tag?.ToString() == currentOrientation)
                {
                    CmbScreenOrientation.SelectedItem = item;
                    break;
                }
            }

            SettingsModalOverlay.Visibility = Visibility.Visible;
        }

        private void BtnCloseSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsModalOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Writes the Wi-Fi fields to the shared settings object and saves them; the values apply
        /// to every event, not just CurrentEvent.
        /// </summary>
        private void BtnSaveLocalGallery_Click(object sender, RoutedEventArgs e)
        {
            _localGallerySettings.SSID = TxtLocalGallerySSID.Text;
            _localGallerySettings.Password = TxtLocalGalleryPassword.Text;
            // With no selected item or no Tag, encryption falls back to "WPA".
            _localGallerySettings.Encryption = (CmbLocalGalleryEncryption.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "WPA";

            // Only ports 1 to 65535 are kept. For example, "70000" or "abc" stores 8080 and
            // rewrites the box to show it.
            if (int.TryParse(TxtLocalGalleryPort.Text, out int port) && port > 0 && port < 65536)
            {
                _localGallerySettings.Port = port;
            }
            else
            {
                _localGallerySettings.Port = 8080;
                TxtLocalGalleryPort.Text = "8080";
            }

            _localGallerySettings.Save();

            // Restart server if an event is loaded
            if (CurrentEvent != null)
            {
                // Restarting here lets a port change take effect right away;
                // StartLocalGalleryServer reuses the running server when the port is unchanged.
                StartLocalGalleryServer();
            }

            MessageBox.Show("Local gallery WiFi settings saved successfully!\n\nThese settings apply to all events.",
                "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Serves the selected event's prints on this machine's Wi-Fi; an unsaved event has no folder to serve.
        private void StartLocalGalleryServer()
        {
            // The folder check uses the selected list entry's name, so an event that exists only
            // in memory starts no server.
            string? eventName = GetSelectedEventName();
            if (string.IsNullOrEmpty(eventName) || !Directory.Exists(Path.Combine(_eventsDir, eventName))) return;

            string printsDir = Path.Combine(_eventsDir, eventName, "Prints");
            string galleryName = CurrentEvent?.EventName ?? eventName;
            int port = _localGallerySettings.Port > 0 ? _localGallerySettings.Port : 8080;

            // A running server on the same port is re-pointed at the new Prints folder and name
            // instead of being rebuilt. For example, moving from 8080 to 9000 fails this test, so
            // the old server is stopped and a new one started on 9000.
            if (_localGalleryServer != null && _localGalleryServer.IsRunning && new Uri(_localGalleryServer.LocalUrl).Port == port)
            {
                _localGalleryServer.UpdateGalleryPath(printsDir, galleryName);
                return;
            }

            _localGalleryServer?.Stop();
            _localGalleryServer = new Services.LocalGalleryServer(port);
            _localGalleryServer.Start(printsDir, galleryName);
        }

        /// <summary>
        /// Static, so the prompt appears at most once per process, shared by every dashboard
        /// window.
        /// </summary>
        private static bool _hasPromptedLocalGallerySetup;

        // Offers once to add the URL reservation and firewall rule that phones need to reach the local gallery.
        private void CheckAndPromptLocalGallerySetup()
        {
            // The flag is set before any check, so declining, an already-configured port, or a
            // failed setup all end further prompts for this run.
            if (_hasPromptedLocalGallerySetup) return;
            _hasPromptedLocalGallerySetup = true;

            int port = _localGallerySettings.Port > 0 ? _localGallerySettings.Port : 8080;
            if (VallaTro.Services.LocalGallerySetup.IsConfigured(port)) return;

            // Any answer other than Yes leaves the system untouched.
            if (MessageBox.Show($"Guests' phones can reach the local Wi-Fi gallery only after a one-time Windows setup for port {port} (a URL reservation and a firewall rule).\n\nSet it up now? This needs administrator rights.",
                    "Local Gallery Setup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            bool configured = VallaTro.Services.LocalGallerySetup.Configure(port);
            if (configured) _localGalleryServer?.Stop(); // not running: the next StartLocalGalleryServer binds anew on all addresses
            MessageBox.Show(configured
                    ? "The local gallery is set up."
                    : "The local gallery could not be set up. Settings › Diagnostics shows what is missing.",
                "Local Gallery Setup", MessageBoxButton.OK, configured ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// The null-conditional makes a missing settings object compare as not greater than zero,
        /// so diagnostics then run against port 8080.
        /// </summary>
        private void BtnDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            int port = _localGallerySettings?.Port > 0 ? _localGallerySettings.Port : 8080;
            string diag = VallaTro.Services.LocalGallerySetup.RunDiagnostics(port);
            MessageBox.Show(diag, "Local Gallery Diagnostics", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Checks run in order: current PIN first, then a non-blank new PIN, then a matching
        /// confirmation. Each failure shows a message and returns with the boxes still filled.
        /// </summary>
        private async void BtnUpdatePin_Click(object sender, RoutedEventArgs e)
        {
            string current = TxtSettingsCurrentPin.Password;
            string newP = TxtSettingsNewPin.Password;
            string conf = TxtSettingsConfirmPin.Password;

            if (current != GetSystemPin())
            {
                MessageBox.Show("The current PIN is incorrect.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(newP))
            {
                MessageBox.Show("New PIN cannot be empty.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (newP != conf)
            {
                MessageBox.Show("New PINs do not match.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 1. Always update locally so console recovery works
            SetSystemPin(newP);

            // In offline mode no cloud call is made, so the local change is the only one.
            if (FirebaseAuthService.IsOfflineMode)
            {
                MessageBox.Show("System PIN updated locally on this computer.\n\nSince you are in Offline Mode, this PIN will not be synced to the cloud.", "Offline Mode", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // 2. Proceed with cloud sync
                var (success, error) = await CloudApiClient.UpdateSystemPinAsync(newP);

                // A failed sync does not roll back the local PIN; the user is told the two now
                // differ, with the returned error text.
                if (success)
                {
                    MessageBox.Show("System PIN updated and synced to cloud successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"PIN was saved locally, but failed to sync to the cloud.\n\nError: {error}", "Cloud Sync Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Clear and hide
            TxtSettingsCurrentPin.Password = "";
            // Boxes are cleared and the modal closed only after a successful local update,
            // whichever cloud outcome was reported.
            TxtSettingsNewPin.Password = "";
            TxtSettingsConfirmPin.Password = "";
            SettingsModalOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The overlay hides the dashboard until BtnSubmitUnlock_Click accepts the system PIN.
        /// </summary>
        private void BtnLockScreen_Click(object sender, RoutedEventArgs e) => LockScreenOverlay.Visibility = Visibility.Visible;

        /// <summary>
        /// First tap on the logo reveals the PIN entry and focuses it, so typing can start at once.
        /// </summary>
        private void BtnUnlockLogo_Click(object sender, RoutedEventArgs e)
        {
            BtnUnlockLogo.Visibility = Visibility.Collapsed;
            PasswordPanel.Visibility = Visibility.Visible;
            TxtLockPassword.Focus();
        }

        /// <summary>
        /// A correct PIN hides the overlay and resets the panel to its logo-only state for the next
        /// lock. A wrong PIN keeps the overlay and clears the box either way.
        /// </summary>
        private void BtnSubmitUnlock_Click(object sender, RoutedEventArgs e)
        {
            if (TxtLockPassword.Password == GetSystemPin())
            {
                LockScreenOverlay.Visibility = Visibility.Collapsed;
                PasswordPanel.Visibility = Visibility.Collapsed;
                BtnUnlockLogo.Visibility = Visibility.Visible;
                TxtLockPassword.Password = "";
            }
            else
            {
                MessageBox.Show("Incorrect PIN.");
                TxtLockPassword.Password = "";
            }
        }
        /// <summary>
        /// Backs out of PIN entry to the logo without unlocking, discarding any typed digits.
        /// </summary>
        private void BtnCancelUnlock_Click(object sender, RoutedEventArgs e)
        {
            PasswordPanel.Visibility = Visibility.Collapsed;
            BtnUnlockLogo.Visibility = Visibility.Visible;
            TxtLockPassword.Password = "";
        }

        /// <summary>
        /// Builds a small modal on the fly and returns the box's text on OK, or null if the window
        /// is closed any other way. Text is returned unchanged, so it can be empty or padded.
        /// </summary>
        private string? ShowInputDialog(string title, string defaultText)
        {
            Window inputWindow = new Window { Title = title, Width = 300, Height = 150, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this, ResizeMode = ResizeMode.NoResize, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A1A")) };
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            TextBox txtInput = new TextBox { Text = defaultText, Margin = new Thickness(0, 0, 0, 20), Padding = new Thickness(5) };
            Button btnOk = new Button { Content = "OK", Width = 80, IsDefault = true };
            // IsDefault makes Enter trigger this handler as well; setting DialogResult true is
            // what makes ShowDialog return true.
            btnOk.Click += (s, e) => { inputWindow.DialogResult = true; inputWindow.Close(); };
            panel.Children.Add(new TextBlock { Text = "Enter Template Name:", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(txtInput);
            panel.Children.Add(btnOk);
            inputWindow.Content = panel;
            if (inputWindow.ShowDialog() == true) return txtInput.Text;
            return null;
        }

        #region Printer Settings
        // Updates the TxtPrinterStatus text block to show the currently saved
        // printer and paper size.
        private void UpdatePrinterStatusText()
        {
            // Returns quietly before the controls exist or with no event loaded.
            if (TxtPrinterStatus == null || CurrentEvent == null) return;

            string printer = CurrentEvent.PrinterName;
            string paper = CurrentEvent.PaperSizeName;

            // No printer shows a grey placeholder; a printer name shows in light text, with the
            // paper name appended after a separator only when one is set.
            if (string.IsNullOrEmpty(printer))
            {
                TxtPrinterStatus.Text = "No printer configured";
                TxtPrinterStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
            }
            else
            {
                TxtPrinterStatus.Text = string.IsNullOrEmpty(paper)
                    ? printer
                    : $"{printer}  ·  {paper}";
                TxtPrinterStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xE8, 0xE8, 0xE8));
            }
        }

        // Updates AutoPrintAfterSession when the toggle changes.
        private void TglAutoPrint_Changed(object sender, RoutedEventArgs e)
        {
            // A null IsChecked is stored as false.
            if (CurrentEvent == null) return;
            CurrentEvent.AutoPrintAfterSession = TglAutoPrint.IsChecked == true;
        }

        // Marshals the printer's HDEVMODE (driver-internal settings: DPI, paper,
        // orientation overrides, duplex, etc.) into a base64 string for storage.
        // Returns null if the block is empty or cannot be locked.
        private static string? CaptureDevMode(System.Drawing.Printing.PrinterSettings ps, System.Drawing.Printing.PageSettings page)
        {
            // GetHdevmode hands back a new global handle; the outer finally frees it whatever path
            // the method takes.
            IntPtr hDevMode = ps.GetHdevmode(page);
            try
            {
                // GlobalSize gives the block's byte count, which sets the length of the copied
                // array; zero or less means there is nothing to save.
                int size = (int)GlobalSize(hDevMode);
                if (size <= 0) return null;

                IntPtr ptr = GlobalLock(hDevMode);
                if (ptr == IntPtr.Zero) return null;
                try
                {
                    byte[] bytes = new byte[size];
                    System.Runtime.InteropServices.Marshal.Copy(ptr, bytes, 0, size);
                    return Convert.ToBase64String(bytes);
                }
                finally
                {
                    // Unlock comes before the outer GlobalFree, so the block is never freed while
                    // locked.
                    GlobalUnlock(hDevMode);
                }
            }
            finally
            {
                GlobalFree(hDevMode);
            }
        }

        // Reverses CaptureDevMode: allocates a fresh HGLOBAL, copies the bytes,
        // and applies it to the PrintDocument via SetHdevmode. Returns false if
        // anything fails.
        internal static bool RestoreDevMode(System.Drawing.Printing.PrintDocument pd, string? devModeBase64)
        {
            // A null document or an empty saved string returns false before any allocation.
            if (pd == null || string.IsNullOrEmpty(devModeBase64)) return false;
            try
            {
                // A malformed base64 string throws here and is caught below, giving false rather
                // than an error.
                byte[] bytes = Convert.FromBase64String(devModeBase64);
                // 0x0002 = GMEM_MOVEABLE
                IntPtr hDevMode = GlobalAlloc(0x0002, (nuint)bytes.Length);
                if (hDevMode == IntPtr.Zero) return false;
                try
                {
                    IntPtr ptr = GlobalLock(hDevMode);
                    if (ptr == IntPtr.Zero) return false;
                    try
                    {
                        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, ptr, bytes.Length);
                    }
                    finally
                    {
                        GlobalUnlock(hDevMode);
                    }

                    // Both the printer settings and the default page settings receive the block,
                    // so printer-level and page-level driver state match the saved copy.
                    pd.PrinterSettings.SetHdevmode(hDevMode);
                    pd.DefaultPageSettings.SetHdevmode(hDevMode);
                    return true;
                }
                finally
                {
                    // The local block is freed on every path after allocation, including the early
                    // return when locking fails.
                    GlobalFree(hDevMode);
                }
            }
            catch
            {
                return false;
            }
        }

        // Applies the saved PaperSizeName and Landscape flag to a PrintDocument's
        // PrinterSettings/DefaultPageSettings. Looks up the PaperSize by name in
        // the printer's catalog (case-insensitive) — silently no-ops if the
        // printer doesn't have a size with that name (printer was unplugged or
        // a different model is selected).
        internal static void ApplySavedPaperSettings(System.Drawing.Printing.PrintDocument pd, EventSettings settings)
        {
            // Paper is applied only when a saved name is present and matched; orientation below is
            // applied in every call that passes the null check.
            if (pd == null || settings == null) return;

            if (!string.IsNullOrEmpty(settings.PaperSizeName))
            {
                foreach (System.Drawing.Printing.PaperSize ps in pd.PrinterSettings.PaperSizes)
                {
                    // The first catalogue entry whose name matches, ignoring case, wins.
                    if (string.Equals(ps.PaperName, settings.PaperSizeName, StringComparison.OrdinalIgnoreCase))
                    {
                        pd.DefaultPageSettings.PaperSize = ps;
                        break;
                    }
                }
            }

            // Landscape is set even when no paper size matched.
            pd.DefaultPageSettings.Landscape = settings.PrintLandscape;
        }

        // Opens the standard Windows Print dialog, which gives users access to
        // the driver's native UI (driver-custom sizes, borderless mode where
        // supported, etc.). The selection is persisted via PrintSettingsStore.
        private void BtnPrintSettings_Click(object sender, RoutedEventArgs e)
        {
            // With no event loaded there is nothing to save the selection into, so the dialog is
            // not shown.
            if (CurrentEvent == null)
            {
                return;
            }

            var pd = new System.Drawing.Printing.PrintDocument();

            // Pre-select the saved printer only if it's still installed; if not
            // the dialog opens with whatever the OS treats as the default.
            if (!string.IsNullOrEmpty(CurrentEvent.PrinterName))
            {
                // The name must appear exactly in InstalledPrinters; setting a missing printer
                // name would leave the document pointing at a printer that is not there.
                bool installed = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                    .Cast<string>()
                    .Contains(CurrentEvent.PrinterName);
                if (installed)
                {
                    pd.PrinterSettings.PrinterName = CurrentEvent.PrinterName;
                }
            }

            // Restore the driver-internal HDEVMODE captured at the last save,
            // then apply the saved paper size and orientation on top of it.
            RestoreDevMode(pd, CurrentEvent.DevModeBase64);
            // Order matters: the restored HDEVMODE carries its own paper and orientation, and this
            // call overrides them with the saved values.
            ApplySavedPaperSettings(pd, CurrentEvent);

            System.Windows.Forms.PrintDialog dialog = new System.Windows.Forms.PrintDialog();
            // Print-to-file is turned off and network printers are listed.
            dialog.AllowPrintToFile = false;
            dialog.ShowNetwork = true;
            dialog.Document = pd;

            // Anchor the dialog to the main WPF window via a transient
            // NativeWindow owner so it opens in front of it.
            var owner = new System.Windows.Forms.NativeWindow();
            // The handle is borrowed only for the dialog's lifetime and released right after, so
            // the NativeWindow never keeps hold of the WPF window.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            owner.AssignHandle(hwnd);
            System.Windows.Forms.DialogResult result = dialog.ShowDialog(owner);
            owner.ReleaseHandle();

            // Cancelling leaves every saved setting unchanged.
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // The dialog writes its choices into pd, so the saved values are read back from
                // the document rather than from the dialog.
                var chosenPage = pd.DefaultPageSettings;
                CurrentEvent.PrinterName = pd.PrinterSettings.PrinterName;
                CurrentEvent.PaperSizeName = chosenPage.PaperSize.PaperName;
                CurrentEvent.PrintLandscape = chosenPage.Landscape;
                // Capture the driver's HDEVMODE so next time we can reopen
                // PrintDialog with the same driver-internal state (DPI,
                // orientation overrides, duplex, etc.).
                try { CurrentEvent.DevModeBase64 = CaptureDevMode(pd.PrinterSettings, chosenPage); }
                catch { CurrentEvent.DevModeBase64 = null; }
                // The store save runs before the status text update and the silent save of the
                // event, so every later step sees the new printer values.
                PrintSettingsStore.Save(CurrentEvent);

                UpdatePrinterStatusText();
                PerformSilentSave();

                MessageBox.Show(
                    $"Printer saved:\n{CurrentEvent.PrinterName}\n\nPaper: {CurrentEvent.PaperSizeName}",
                    "Printer Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        #endregion

        /// <summary>
        /// Creates the events folder if needed so Explorer always has a folder to open; any failure
        /// is shown rather than thrown.
        /// </summary>
        private void BtnEventFolders_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!System.IO.Directory.Exists(_eventsDir)) System.IO.Directory.CreateDirectory(_eventsDir);
                System.Diagnostics.Process.Start("explorer.exe", _eventsDir);
            }
            catch (Exception ex) { MessageBox.Show("Could not open the folder: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Depth-first search that returns the element itself if it is a ScrollViewer, otherwise
        /// the first one found among its visual descendants, or null.
        /// </summary>
        private static ScrollViewer? GetScrollViewer(DependencyObject o)
        {
            if (o is ScrollViewer sv) return sv;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var result = GetScrollViewer(System.Windows.Media.VisualTreeHelper.GetChild(o, i));
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Walks up from the clicked element until it finds a ScrollBar or runs out of parents.
        /// Visual and Visual3D nodes climb the visual tree; other nodes, such as text content
        /// elements, climb the logical tree.
        /// </summary>
        private bool IsMouseOverScrollBar(object originalSource)
        {
            var hitElement = originalSource as DependencyObject;
            while (hitElement != null)
            {
                if (hitElement is System.Windows.Controls.Primitives.ScrollBar)
                    return true;

                if (hitElement is System.Windows.Media.Visual || hitElement is System.Windows.Media.Media3D.Visual3D)
                    hitElement = System.Windows.Media.VisualTreeHelper.GetParent(hitElement);
                else
                    hitElement = System.Windows.LogicalTreeHelper.GetParent(hitElement);
            }
            return false;
        }

        /// <summary>
        /// Presses on a scrollbar are left to the scrollbar itself by marking the swipe invalid.
        /// Any other press records the start point and offset that the move handler measures from.
        /// </summary>
        private void UI_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ScrollViewer scroll) return;

            if (IsMouseOverScrollBar(e.OriginalSource))
            {
                _isValidSwipeStart = false;
                return;
            }

            _isValidSwipeStart = true;
            _scrollStartPoint = e.GetPosition(scroll);
            _scrollStartVOff = scroll.VerticalOffset;
            _isScrolling = false;
        }

        private void UI_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves count only while the left button is held after a valid press on the same
            // ScrollViewer.
            if (sender is not ScrollViewer scroll || !_isValidSwipeStart || e.LeftButton != MouseButtonState.Pressed) return;

            Vector diff = e.GetPosition(scroll) - _scrollStartPoint;

            // The 10-unit vertical threshold separates taps from drags, so small jitter still
            // reaches child controls as a click.
            if (Math.Abs(diff.Y) > 10)
            {
                if (!_isScrolling)
                {
                    _isScrolling = true;
                    // Capture is taken once, at the first qualifying move, so the drag keeps
                    // tracking when the pointer leaves the viewer.
                    scroll.CaptureMouse();
                }
                // Content follows the finger: dragging down 50 units from offset 200 scrolls to
                // 150.
                scroll.ScrollToVerticalOffset(_scrollStartVOff - diff.Y);
            }
        }

        private void UI_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ScrollViewer scroll) return;
            // Every release ends the swipe, whether or not scrolling began.
            _isValidSwipeStart = false;

            if (_isScrolling)
            {
                scroll.ReleaseMouseCapture();
                _isScrolling = false;
                // Marking a finished drag as handled keeps the release from acting as a click on
                // whatever item is under the pointer.
                e.Handled = true;
            }
        }

        private async void BtnSyncCloud_Click(object sender, RoutedEventArgs e)
        {
            // Offline mode blocks cloud sync and only shows the login hint.
            if (FirebaseAuthService.IsOfflineMode)
            {
                MessageBox.Show("You're currently in Offline Mode.\n\nLogin to access cloud features.",
                    "Offline Mode", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The button stays disabled for the whole awaited sync, so a second click cannot start
            // another one.
            BtnSyncCloud.IsEnabled = false; // Prevent double-clicks
            await SyncCloudEventsAsync(showResults: true);
            BtnSyncCloud.IsEnabled = true;
        }


    }
}
