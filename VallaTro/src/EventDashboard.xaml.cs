/*
 * Runs the event-picker dashboard window. It lists event folders under the events directory, where
 * each folder holds a JSON package with the folder's name. It hides cloud events whose R2 key
 * prefix names another user or can't be parsed, and loads the chosen package into CurrentEvent,
 * writing each embedded template out as its own file. The constructor fills the list and sets up a
 * blank event. On Loaded, the window starts the uploader and USB watcher, runs a one-time cloud
 * sync, filters again and reselects the event saved in the user's registry, then loads print
 * settings and starts the local gallery server. Camera callbacks reach a self-hiding status banner
 * through the Dispatcher, and the QR dialog shows either the cloud gallery link or, offline, the
 * Wi-Fi and local-gallery codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using VallaTro.Models;
using VallaTro.Services;
using VallaTro.Services.Auth;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace VallaTro
{
    /// <summary>
    /// Interaction logic for EventDashboard.xaml
    /// </summary>
    public partial class EventDashboard : Window
    {
        #region Win32 API
        /// <summary>
        /// P/Invoke declarations for the kernel32 global-memory functions: allocate, lock, unlock,
        /// free and query the size of a global memory block.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern System.IntPtr GlobalAlloc(uint uFlags, System.UIntPtr dwBytes);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern System.IntPtr GlobalLock(System.IntPtr hMem);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(System.IntPtr hMem);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern System.IntPtr GlobalFree(System.IntPtr hMem);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern System.UIntPtr GlobalSize(System.IntPtr hMem);
        #endregion

        /// <summary>
        /// The event being edited. CreateNewEvent and a list selection each replace the whole
        /// object, so any reference taken earlier keeps pointing at the previous event.
        /// </summary>
        public EventSettings CurrentEvent;
        /// <summary>
        /// Fixed root folder. Each event lives in a subfolder named after the event, and its
        /// package is "&lt;name&gt;\&lt;name&gt;.json" inside that subfolder.
        /// </summary>
        private readonly string _eventsDir = @"C:\Photobooth\Events";
        private LocalGalleryServer? _localGalleryServer;
        /// <summary>
        /// Read once in the constructor; the QR button takes the SSID, password, encryption type
        /// and port from it.
        /// </summary>
        private LocalGallerySettings _localGallerySettings;
        /// <summary>
        /// Static, so it is shared by every EventDashboard in the process and the cloud sync runs
        /// only once even if the dashboard is reopened. It is set before the await, so a second
        /// window opened during the sync will not start another one.
        /// </summary>
        private static bool _hasPerformedInitialSync;

        // Scroll variables for PortraitButtonStack ScrollViewer
        private System.Windows.Point _scrollStartPoint;
        private double _scrollStartVOff;
        private bool _isScrolling;
        private bool _isValidSwipeStart;
        /// <summary>
        /// Cancels the pending auto-hide of the status banner when a newer message arrives, so an
        /// old timer can't hide a fresh message.
        /// </summary>
        private CancellationTokenSource? _statusHideCts;

        public EventDashboard()
        {
            // Must run first so that the named controls exist before the handlers below and
            // LoadEventList use them.
            InitializeComponent();
            _localGallerySettings = LocalGallerySettings.Load();

            // Re-enable the launch button whenever this window is activated
            this.Activated += (s, e) => { BtnLaunch.IsEnabled = true; };
            this.Closed += (s, e) => _localGalleryServer?.Stop(); // the next dashboard serves on the same port
            // CameraManager's events are static, so unless this window unsubscribes on close, the
            // closed window would stay referenced and keep getting callbacks.
            this.Closed += (s, e) => { CameraManager.OnConnectionChanged -= CameraManager_OnConnectionChanged; CameraManager.OnStatusUpdate -= CameraManager_OnStatusUpdate; };

            // These callbacks may come from any thread; both handlers marshal their work onto the
            // UI thread through Dispatcher.Invoke.
            CameraManager.OnConnectionChanged += CameraManager_OnConnectionChanged;
            CameraManager.OnStatusUpdate += CameraManager_OnStatusUpdate;

            // The root folders are created before LoadEventList enumerates them, so a first run
            // shows an empty list instead of failing.
            if (!Directory.Exists(_eventsDir)) Directory.CreateDirectory(_eventsDir);
            string CameraDropDir = @"C:\Photobooth\CameraDrop";
            if (!Directory.Exists(CameraDropDir)) Directory.CreateDirectory(CameraDropDir);

            // The list is filled first, but the editor starts on a blank unsaved "New Event" with
            // no item selected; a saved selection is restored later in Loaded.
            LoadEventList();
            CreateNewEvent();

            // The order matters here: the cloud sync has to finish before the list is filtered
            // again and the registry event is reselected, otherwise the wrong owner's data could
            // be selected.
            this.Loaded += async (s, e) =>
            {
                R2Uploader.Start();

                // Apply Access Restrictions immediately based on the logged-in user's role
                ApplyAccessRestrictions();

                // Unceremoniously probe the USB bus for a DSLR
                CameraManager.StartUSBWatcher();

                // Wait for cloud events to sync BEFORE auto-selecting the last used event
                // so the correct owner's data is loaded and the right event is selected
                if (!FirebaseAuthService.IsOfflineMode && !_hasPerformedInitialSync)
                {
                    _hasPerformedInitialSync = true;
                    await SyncCloudEventsAsync(showResults: false);
                }

                // Applies the ownership filter again after the sync step. The filter only removes
                // items and never adds back ones it hid earlier.
                FilterEventListToCurrentAccount();
                ApplyOrientationLayout(GetScreenOrientation());

                // Auto-select the last used event from this device's registry.
                // This ensures each device loads its own selected event.
                try
                {
                    string? savedEventName;
                    // OpenSubKey returns null when the key doesn't exist yet, such as on first
                    // run, and the null-conditional chain then leaves savedEventName null.
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\VallaTro"))
                    {
                        savedEventName = key?.GetValue("LastSelectedEvent")?.ToString();
                    }

                    // Setting SelectedItem raises SelectionChanged, which loads the package into
                    // CurrentEvent, so the R2KeyPrefix check below sees the reselected event. If
                    // the saved event was filtered out or deleted, this returns false and the
                    // blank event stays.
                    if (!string.IsNullOrEmpty(savedEventName) && SelectEventListItem(savedEventName))
                    {
                        // Do a silent background save
                        if (!string.IsNullOrEmpty(CurrentEvent?.R2KeyPrefix))
                        {
                            // The pool thread at once marshals PerformSilentSave back onto the UI
                            // thread, so the save runs there once the UI thread is free. Any
                            // exception it throws is swallowed.
                            _ = Task.Run(() => {
                                try
                                {
                                    Dispatcher.Invoke(() => {
                                        return PerformSilentSave();
                                    });
                                }
                                catch (Exception) { }
                            });
                        }
                    }
                }
                catch (Exception) { }

                // Loads print settings into whatever CurrentEvent is at this point: the reselected
                // event, or the blank one if nothing was restored.
                PrintSettingsStore.Load(CurrentEvent);
                CheckAndPromptLocalGallerySetup();
                // Also called from SelectionChanged each time an event loads successfully.
                StartLocalGalleryServer();
            };
        }

        /// <summary>
        /// Does nothing when no user is signed in. It removes list items whose package belongs to
        /// another UID or has an unparseable cloud prefix. Items whose JSON is missing or can't be
        /// read stay listed, because those paths skip the block list.
        /// </summary>
        private void FilterEventListToCurrentAccount()
        {
            string? currentUid = FirebaseAuthService.CurrentUid;
            if (string.IsNullOrEmpty(currentUid))
            {
                return;
            }

            // Names are collected first and removed afterwards, because removing from Items while
            // enumerating it throws InvalidOperationException.
            List<string> blockedEvents = new List<string>();
            foreach (var item in EventListBox.Items)
            {
                string eventName = GetEventNameFromListItem(item);

                try
                {
                    string jsonPath = Path.Combine(_eventsDir, eventName, eventName + ".json");
                    if (!File.Exists(jsonPath))
                    {
                        continue;
                    }

                    var package = JsonSerializer.Deserialize<EventExportPackage>(File.ReadAllText(jsonPath));
                    if (ShouldShowForCurrentAccount(package?.Settings, currentUid))
                    {
                        continue;
                    }

                    blockedEvents.Add(eventName);
                }
                catch
                {
                }
            }

            foreach (string blockedEvent in blockedEvents)
            {
                var blockedItem = FindEventListItem(blockedEvent);
                if (blockedItem == null)
                {
                    continue;
                }

                EventListBox.Items.Remove(blockedItem);
            }
        }

        /// <summary>
        /// The parameterless constructor runs first, so the list already exists. The selection here
        /// also writes the name to the registry, so the Loaded handler later reselects this same
        /// event.
        /// </summary>
        public EventDashboard(string preselectedEventName) : this()
        {
            SelectEventListItem(preselectedEventName);
        }

        /// <summary>
        /// Items that aren't EventListItem fall back to ToString, and a null item yields "", so
        /// callers get an empty string rather than null when nothing is selected.
        /// </summary>
        private static string GetEventNameFromListItem(object item)
        {
            return item is EventListItem eventItem
                ? eventItem.EventName
                : item?.ToString() ?? "";
        }

        private string? GetSelectedEventName()
        {
            return GetEventNameFromListItem(EventListBox.SelectedItem);
        }

        /// <summary>
        /// The match is case-insensitive, in line with how Windows treats folder names.
        /// </summary>
        private EventListItem? FindEventListItem(string eventName)
        {
            if (string.IsNullOrEmpty(eventName))
            {
                return null;
            }

            return EventListBox.Items
                .Cast<object>()
                .OfType<EventListItem>()
                .FirstOrDefault(item => string.Equals(item.EventName, eventName, StringComparison.OrdinalIgnoreCase));
        }

        private bool SelectEventListItem(string eventName)
        {
            var existingItem = FindEventListItem(eventName);
            if (existingItem == null)
            {
                return false;
            }

            EventListBox.SelectedItem = existingItem;
            return true;
        }

        /// <summary>
        /// Expects a prefix of the form users/&lt;uid&gt;/events/&lt;...&gt;. For example,
        /// "users/abc/events/e1/" splits into [users, abc, events, e1] and gives uid "abc". Empty
        /// entries are dropped, so leading or doubled slashes are ignored. "users/abc/events" has
        /// only three segments and returns false.
        /// </summary>
        private static bool TryGetCloudOwnerUid(EventSettings? settings, out string? ownerUid)
        {
            ownerUid = null;
            string? r2Prefix = settings?.R2KeyPrefix?.Trim();
            if (string.IsNullOrEmpty(r2Prefix))
            {
                return false;
            }

            string[] segments = r2Prefix.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length < 4)
            {
                return false;
            }

            if (!string.Equals(segments[0], "users", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(segments[2], "events", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(segments[1]))
            {
                return false;
            }

            ownerUid = segments[1];
            return true;
        }

        /// <summary>
        /// Three outcomes: no prefix means a local event, which is shown; a malformed cloud prefix
        /// is hidden; otherwise the event is shown only when the owner UID matches, ignoring case.
        /// </summary>
        private static bool ShouldShowForCurrentAccount(EventSettings? settings, string currentUid)
        {
            string? r2Prefix = settings?.R2KeyPrefix?.Trim();
            if (string.IsNullOrEmpty(r2Prefix))
            {
                // Local-only events (no R2 prefix) are never owned — always show them.
                return true;
            }

            if (!TryGetCloudOwnerUid(settings, out string? ownerUid))
            {
                // Is cloud prefix but parsing failed, hide it as a security precaution.
                return false;
            }

            return string.Equals(ownerUid, currentUid, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCloudEvent(EventSettings? settings)
        {
            return TryGetCloudOwnerUid(settings, out _);
        }

        /// <summary>
        /// isCloud only drives the list item's cloud flag. If the JSON can't be read or parsed, the
        /// item is still listed, as a local event.
        /// </summary>
        private EventListItem CreateEventListItem(string eventName, string jsonPath)
        {
            bool isCloud = false;
            try
            {
                var package = JsonSerializer.Deserialize<EventExportPackage>(File.ReadAllText(jsonPath));
                isCloud = IsCloudEvent(package?.Settings);
            }
            catch
            {
                isCloud = false;
            }

            return new EventListItem(eventName, isCloud);
        }

        private void ShowStatusBanner()
        {
            StatusBanner.Visibility = Visibility.Visible;
        }

        private void HideStatusBanner()
        {
            StatusBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Classifies the message by keywords, and errors are checked first so they win.
        /// "Disconnected." contains "connected.", but it is shown red. Only a connected message
        /// (one that also has the green dot) stays on screen; every other message hides after 5
        /// seconds unless a newer message arrives first.
        /// </summary>
        private void CameraManager_OnStatusUpdate(string message)
        {
            Dispatcher.Invoke(() =>
            {
                TxtStatus.Text = message;
                ShowStatusBanner();

                bool isConnected = message.Contains("connected.") && message.Contains("🟢");
                bool isConnecting = message.Contains("connecting...");

                bool isError = message.Contains("Error") || message.Contains("disabled") ||
                               message.Contains("timed out") || message.Contains("failed") ||
                               message.Contains("Disconnected");

                if (isError)
                {
                    StatusBanner.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D32F2F")); // Error (Red)
                    StatusIcon.Text = "⚠\uFE0F";
                }
                else if (isConnected)
                {
                    StatusBanner.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F9D58")); // Success (Green)
                    StatusIcon.Text = "✅";
                }
                else if (isConnecting)
                {
                    StatusBanner.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F57C00")); // Warning (Orange)
                    StatusIcon.Text = "🔄";
                }
                else
                {
                    StatusBanner.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007ACC")); // Info (Blue)
                    StatusIcon.Text = "🔄";
                }

                // Cancels any pending hide, so a connected message that arrives after an error
                // keeps the banner visible.
                _statusHideCts?.Cancel();

                if (!isConnected)
                {
                    _statusHideCts = new CancellationTokenSource();
                    var token = _statusHideCts.Token;
                    // ContinueWith runs even when the delay is cancelled, because no continuation
                    // option is set, so the IsCanceled check is what stops a stale timer from
                    // hiding a newer message.
                    Task.Delay(5000, token).ContinueWith(t =>
                    {
                        if (!t.IsCanceled)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                HideStatusBanner();
                            });
                        }
                    }, TaskScheduler.Default);
                }
            });
        }

        private void CameraManager_OnConnectionChanged(bool connected)
        {
            Dispatcher.Invoke(() =>
            {
                // In offline mode the camera label is left unchanged.
                if (FirebaseAuthService.IsOfflineMode) return; // keeps "Offline Mode"

                TxtDashboardCameraStatus.Text = connected ? "Camera Connected" : "No Camera";
                TxtDashboardCameraStatus.Foreground = new SolidColorBrush(connected
                    ? (Color)ColorConverter.ConvertFromString("#0F9D58")
                    : Colors.Gray);
            });
        }

        // Online: the QR of the event's gallery link. Offline: the Wi-Fi to join and the local gallery's address.
        private void BtnViewEventQr_Click(object sender, RoutedEventArgs e)
        {
            // Online this holds exactly one code; offline it holds the local-gallery code, plus a
            // Wi-Fi code first when an SSID is configured.
            var codes = new List<(string title, string payload, string fileName)>();
            if (!FirebaseAuthService.IsOfflineMode)
            {
                // CloudLink is preferred; MainGalleryLink is used only when CloudLink is blank.
                string? link = !string.IsNullOrWhiteSpace(CurrentEvent?.CloudLink) ? CurrentEvent.CloudLink : CurrentEvent?.MainGalleryLink;
                if (string.IsNullOrWhiteSpace(link))
                {
                    MessageBox.Show(this, "This event has no gallery link yet. Save it while online to publish it.", "Event QR", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                codes.Add(("Scan to see the photos", link, "EventQR.png"));
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(_localGallerySettings.SSID))
                {
                    // An encryption string that is null or unrecognised falls back to WPA, because
                    // Enum.TryParse returns false for it.
                    var auth = Enum.TryParse(_localGallerySettings.Encryption, out PayloadGenerator.WiFi.Authentication a) ? a : PayloadGenerator.WiFi.Authentication.WPA;
                    codes.Add(($"Join the Wi-Fi \"{_localGallerySettings.SSID}\"",
                        new PayloadGenerator.WiFi(_localGallerySettings.SSID, _localGallerySettings.Password ?? "", auth).ToString(), "WiFiQR.png"));
                }
                // A port of zero or less falls back to 8080.
                int port = _localGallerySettings.Port > 0 ? _localGallerySettings.Port : 8080;
                codes.Add(("Open the local gallery", $"http://{LocalGalleryServer.GetLocalIPAddress()}:{port}/", "LocalGalleryQR.png"));
            }

            string? eventName = GetSelectedEventName();
            // The event folder is the parent of qrDir, so PNGs are saved to disk only for a
            // selected event whose folder exists. The blank new event has the name "", gets a null
            // qrDir and writes nothing.
            string? qrDir = string.IsNullOrEmpty(eventName) ? null : Path.Combine(_eventsDir, eventName, "QRCodes");
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20) };
            foreach (var (title, payload, fileName) in codes)
            {
                using var generator = new QRCodeGenerator();
                // ECC level Q lets the code be read with about a quarter of it damaged;
                // GetGraphic(10) draws each module as 10 pixels.
                using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
                byte[] png = new PngByteQRCode(data).GetGraphic(10);
                if (qrDir != null && Directory.Exists(Path.GetDirectoryName(qrDir)))
                {
                    Directory.CreateDirectory(qrDir);
                    File.WriteAllBytes(Path.Combine(qrDir, fileName), png);
                }

                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the pixels during EndInit, so the image no longer depends on the
                // MemoryStream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(png);
                image.EndInit();

                var item = new StackPanel { Margin = new Thickness(10) };
                item.Children.Add(new TextBlock { Text = title, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });
                item.Children.Add(new Image { Source = image, Width = 300, Height = 300 });
                // The Wi-Fi payload isn't printed as text under the image, since it contains the
                // network password.
                item.Children.Add(new TextBlock { Text = payload.StartsWith("WIFI:") ? "" : payload, TextWrapping = TextWrapping.Wrap, MaxWidth = 300, Margin = new Thickness(0, 8, 0, 0) });
                panel.Children.Add(item);
            }

            new Window
            {
                Title = FirebaseAuthService.IsOfflineMode ? "Local Event QR" : "Event QR",
                Owner = this,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = panel
            }.ShowDialog();
        }

        /// <summary>
        /// Lists only subfolders that contain "&lt;folder&gt;\&lt;folder&gt;.json", in the order
        /// Directory.GetDirectories returns them, and then applies the ownership filter.
        /// </summary>
        private void LoadEventList()
        {
            EventListBox.Items.Clear();

            if (!Directory.Exists(_eventsDir))
            {
                return;
            }

            // Get all directories in the Events folder
            string[] eventDirs = Directory.GetDirectories(_eventsDir);
            List<string> validEvents = new List<string>();

            foreach (string dir in eventDirs)
            {
                string eventName = Path.GetFileName(dir);
                string jsonPath = Path.Combine(dir, eventName + ".json");
                if (File.Exists(jsonPath))
                {
                    validEvents.Add(eventName);
                }
            }

            foreach (var name in validEvents)
            {
                string jsonPath = Path.Combine(_eventsDir, name, name + ".json");
                EventListBox.Items.Add(CreateEventListItem(name, jsonPath));
            }

            FilterEventListToCurrentAccount();
        }

        /// <summary>
        /// Builds an unsaved event. Its two built-in templates are written to a fresh temp folder
        /// whose name ends in the first 8 hex digits of a GUID, so repeated calls don't collide. If
        /// the writing fails, the error is swallowed and the event keeps whatever template paths
        /// were added before it.
        /// </summary>
        private void CreateNewEvent()
        {
            CurrentEvent = new EventSettings
            {
                EventName = "New Event",
                TemplatePaths = new List<string>()
            };
            PrintSettingsStore.Load(CurrentEvent);

            // Pre-load built-in templates so new events always ship with Portrait and Landscape.
            try
        {
            var tempFolder = Path.Combine(Path.GetTempPath(), "VallaTro_NewEvent_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tempFolder);

            // Each built-in template is a single photo slot that covers the whole canvas:
            // 1800x1200 for landscape and 1200x1800 for portrait.
            var builtInTemplates = new[]
            {
                new MainWindow.PrintTemplate
                {
                    Name = "landscape",
                    CanvasWidth = 1800,
                    CanvasHeight = 1200,
                    Layers = new List<MainWindow.TemplateLayer>
                    {
                        new MainWindow.TemplateLayer { LayerType = "PhotoSlot", X = 0, Y = 0, Width = 1800, Height = 1200, ImagePath = null, Rotation = 0, DisplayName = "Photo Slot 1" }
                    }
                },
                new MainWindow.PrintTemplate
                {
                    Name = "portrait",
                    CanvasWidth = 1200,
                    CanvasHeight = 1800,
                    Layers = new List<MainWindow.TemplateLayer>
                    {
                        new MainWindow.TemplateLayer { LayerType = "PhotoSlot", X = 0, Y = 0, Width = 1200, Height = 1800, ImagePath = null, Rotation = 0, DisplayName = "Photo Slot 1" }
                    }
                }
            };

                foreach (var tmpl in builtInTemplates)
                {
                    var tempFile = Path.Combine(tempFolder, tmpl.Name + ".json");
                    File.WriteAllText(tempFile, JsonSerializer.Serialize(tmpl, new JsonSerializerOptions { WriteIndented = true }));
                    CurrentEvent.TemplatePaths.Add(tempFile);
                }
            }
            catch (Exception) { }

            UpdateUIFromModel();
            // Clearing the selection fires SelectionChanged with null, which that handler ignores,
            // so the blank event isn't replaced. The delete, remove, export and portrait buttons
            // are hidden because the blank event has nothing on disk yet.
            EventListBox.SelectedItem = null;
            BtnDeleteEvent.Visibility = Visibility.Collapsed;
            BtnRemoveBooth.Visibility = Visibility.Collapsed;
            BtnExportEvent.Visibility = Visibility.Collapsed;
            BtnSaveEvent.Visibility = Visibility.Visible;
            BtnExportPortrait.Visibility = Visibility.Collapsed;
            BtnRemovePortrait.Visibility = Visibility.Collapsed;
            BtnDeletePortrait.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// For example, "Gala-Booth02" shows "Gala" in the name box and "· Booth 02" in the booth
        /// label. The preview and countdown seconds show 5 whenever the stored value is zero or
        /// less.
        /// </summary>
        public void UpdateUIFromModel()
        {
            // Strip the automatic -BoothXX suffix for UI display so the user can edit the core event name safely.
            TxtEventName.Text = Regex.Replace(CurrentEvent.EventName ?? "", "-Booth\\d+$", "").Trim();
            UpdateEventIdLabel();
            UpdateBoothLabel();

            TxtPreviewTimeout.Text = (CurrentEvent.StaticBoothPreviewSeconds > 0 ? CurrentEvent.StaticBoothPreviewSeconds : 5).ToString();
            TglStaticBoothMode.IsChecked = CurrentEvent.IsStaticBoothMode;
            TglAutoPrint.IsChecked = CurrentEvent.AutoPrintAfterSession;
            TxtCountdown.Text = (CurrentEvent.StaticBoothCountdownSeconds > 0 ? CurrentEvent.StaticBoothCountdownSeconds : 5).ToString();

            // Toggle Settings regions
            PanelCountdownSettings.Visibility = Visibility.Visible;
            // The countdown label, duration and auto-print panels appear only in static booth
            // mode.
            TxtCountdownLabel.Visibility = CurrentEvent.IsStaticBoothMode ? Visibility.Visible : Visibility.Collapsed;
            PanelCountdownDuration.Visibility = CurrentEvent.IsStaticBoothMode ? Visibility.Visible : Visibility.Collapsed;
            PanelAutoPrintSettings.Visibility = CurrentEvent.IsStaticBoothMode ? Visibility.Visible : Visibility.Collapsed;

            UpdatePrinterStatusText();

            // Each template shows its file name without the extension, and the item's Tag keeps
            // the full path.
            TemplateListBox.Items.Clear();
            if (CurrentEvent.TemplatePaths != null)
            {
                foreach (var path in CurrentEvent.TemplatePaths)
                {
                    TemplateListBox.Items.Add(new ListBoxItem
                    {
                        Content = Path.GetFileNameWithoutExtension(path),
                        Tag = path
                    });
                }
            }
        }

        /// <summary>
        /// Extracts the event ID from an R2 key prefix.
        /// Prefers the supplied fallback if it is not empty.
        /// </summary>
        private static string ExtractEventIdFromPrefix(string? r2KeyPrefix, string fallback)
        {
            if (!string.IsNullOrEmpty(fallback)) return fallback;
            if (string.IsNullOrEmpty(r2KeyPrefix)) return "";

            var segments = r2KeyPrefix.Split('/');
            if (segments.Length > 0 && segments[0] == "users")
            {
                return segments.Length >= 4 ? segments[3] : "";
            }

            return segments.Length >= 2 ? segments[1] : ""; // Return the 2nd segment as a failsafe
        }

        /// <summary>
        /// Returns the cached EventId of CurrentEvent, falling back to the ID
        /// extracted from CurrentEvent.R2KeyPrefix.
        /// </summary>
        private string ExtractEventId()
        {
            // A stored EventId takes priority over anything parsed from the prefix.
            if (CurrentEvent == null) return "";
            if (!string.IsNullOrEmpty(CurrentEvent.EventId)) return CurrentEvent.EventId;
            return ExtractEventIdFromPrefix(CurrentEvent.R2KeyPrefix, "");
        }
        private void UpdateEventIdLabel()
        {
            var evId = ExtractEventId();
            if (TxtEventIdLabel != null)
            {
                // The label is empty when no ID can be found, such as for the blank new event.
                TxtEventIdLabel.Text = string.IsNullOrEmpty(evId) ? "" : "· ID: " + evId;
            }
        }
        private void UpdateBoothLabel()
        {
            if (TxtBoothLabel == null) return;
            var match = Regex.Match(CurrentEvent?.EventName ?? "", @"-Booth(\d+)$");
            TxtBoothLabel.Text = match.Success ? "· Booth " + match.Groups[1].Value : "";
        }

        /// <summary>
        /// Keeps any booth suffix. For example, with the stored name "Gala-Booth02" and the typed
        /// text "Party", the saved name becomes "Party-Booth02".
        /// </summary>
        private void UpdateModelFromUI()
        {
            // Preserve the automatic Booth# suffix if present while saving the core name
            var match = Regex.Match(CurrentEvent?.EventName ?? "", @"-Booth\d+$");
            string boothSuffix = match.Success ? match.Value : "";
            CurrentEvent.EventName = TxtEventName.Text.Trim() + boothSuffix;
        }

        /// <summary>
        /// Writes each entry of the "Templates" array in the raw event JSON
        /// to its own file in the templates folder.
        /// </summary>
        private static List<string> WriteTemplatesFromRawJson(string rawJson, string templatesFolder)
        {
            var result = new List<string>();
            Directory.CreateDirectory(templatesFolder);

            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                if (!doc.RootElement.TryGetProperty("Templates", out var templatesEl) || templatesEl.ValueKind != JsonValueKind.Array)
                    return result;

                foreach (var templateEl in templatesEl.EnumerateArray())
                {
                    string name = "Template";
                    if (templateEl.TryGetProperty("Name", out var nameEl) && !string.IsNullOrWhiteSpace(nameEl.GetString()))
                        name = string.Join("_", nameEl.GetString()!.Split(Path.GetInvalidFileNameChars()));
                    string path = Path.Combine(templatesFolder, name + ".json");
                    using (var ms = new MemoryStream())
                    {
                        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                            templateEl.WriteTo(writer);
                        File.WriteAllBytes(path, ms.ToArray());
                        result.Add(path);
                    }
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// A null selection, as set by CreateNewEvent, is ignored. The selected name is stored in
        /// the registry before loading, so it becomes the event reselected on the next launch even
        /// if loading then fails.
        /// </summary>
        private void EventListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EventListBox.SelectedItem != null)
            {
                string selectedEvent = GetSelectedEventName()!;

                // Remember the selected event in this device's registry
                try
                {
                    using var regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\VallaTro");
                    regKey.SetValue("LastSelectedEvent", selectedEvent);
                }
                catch { }

                string eventFolder = System.IO.Path.Combine(_eventsDir, selectedEvent);
                string jsonPath = System.IO.Path.Combine(eventFolder, selectedEvent + ".json");

                if (File.Exists(jsonPath))
                {
                    try
                    {
                        // Read the raw JSON text from disk
                        string rawJson = File.ReadAllText(jsonPath);
                        // If the package or its Settings is null, nothing changes and no message
                        // is shown. An exception while reading, deserialising or updating the UI
                        // shows the corrupted-file message instead.
                        EventExportPackage? pkg = JsonSerializer.Deserialize<EventExportPackage>(rawJson);

                        if (pkg != null && pkg.Settings != null)
                        {
                            CurrentEvent = pkg.Settings;

                            // The template list is rebuilt from the raw "Templates" array below
                            // rather than from the deserialised settings, and print settings are
                            // loaded into the newly assigned object.
                            CurrentEvent.TemplatePaths = new List<string>();
                            PrintSettingsStore.Load(CurrentEvent);

                            string event_templatesFolder = Path.Combine(eventFolder, "Templates");
                            if (!Directory.Exists(event_templatesFolder))
                                Directory.CreateDirectory(event_templatesFolder);

                            // Extract and rewrite each template individually so the file name is the human name
                            try
                            {
                                // Uses the same naming and writing rules as
                                // WriteTemplatesFromRawJson. A failure here is swallowed on its
                                // own, so the event still loads with only the templates written
                                // before the failure.
                                using (var doc = JsonDocument.Parse(rawJson))
                                {
                                    if (doc.RootElement.TryGetProperty("Templates", out var templatesEl) &&
                                        templatesEl.ValueKind == JsonValueKind.Array)
                                    {
                                        foreach (var templateEl in templatesEl.EnumerateArray())
                                        {
                                            string templateName = "Template";
                                            if (templateEl.TryGetProperty("Name", out var nameEl) && !string.IsNullOrWhiteSpace(nameEl.GetString()))
                                                templateName = string.Join("_", nameEl.GetString()!.Split(Path.GetInvalidFileNameChars()));

                                            string templatePath = Path.Combine(event_templatesFolder, templateName + ".json");
                                            using (var ms = new MemoryStream())
                                            {
                                                using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                                                    templateEl.WriteTo(writer);
                                                File.WriteAllBytes(templatePath, ms.ToArray());
                                                CurrentEvent.TemplatePaths.Add(templatePath);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }

                            UpdateUIFromModel();

                            BtnSaveEvent.Visibility = Visibility.Visible;
                            BtnDeleteEvent.Visibility = Visibility.Visible;
                            BtnRemoveBooth.Visibility = Visibility.Visible;
                            BtnExportEvent.Visibility = Visibility.Visible;
                            
                            BtnExportPortrait.Visibility = Visibility.Visible;
                            BtnRemovePortrait.Visibility = Visibility.Visible;
                            BtnDeletePortrait.Visibility = Visibility.Visible;

                            // Called again for each event that loads, in addition to the call in
                            // the Loaded handler.
                            StartLocalGalleryServer();
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Could not load event file. It may be corrupted.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void BtnCreateNew_Click(object sender, RoutedEventArgs e)
        {
            // Show a blank slate without adding a folder to disk yet
            CreateNewEvent();
        }
    }
}
