/*
 * Runs the booth's capture screen. A home visual leads to template selection, which sets the
 * session mode and template. Photos the camera bridge writes into the drop folder are moved into
 * the event's RawCaptures folder on the thread pool, then passed back to the UI thread. There they
 * collect until the template's photo slots are filled. The set becomes a JPEG in Prints, composed
 * from the template's layers or, with no template, copied from the single photo, and is then
 * previewed and maybe printed. _isBusy keeps new shots from starting until the preview ends or the
 * print fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VallaTro.Models;

namespace VallaTro
{
    /// <summary>
    /// The capture session: live view, the photos the camera bridge drops, and the composed print.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const string CameraDropDir = @"C:\Photobooth\CameraDrop";

        private readonly EventSettings _settings;
        private readonly List<PrintTemplate> _templates;
        private readonly string _eventDir;
        private readonly FileSystemWatcher _dropWatcher;
        private readonly DispatcherTimer _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly List<string> _sessionPhotos = new List<string>();
        /// <summary>
        /// Set by the constructor, then by ApplySessionMode; while it is "All", captured photos are
        /// moved to RawCaptures and nothing more.
        /// </summary>
        private string _sessionMode;
        private PrintTemplate? _sessionTemplate;
        private int _countdownLeft;
        private bool _isBusy; // a static-booth sequence or a print preview is under way

        /// <summary>The photo itself is the print, with no template.</summary>
        public bool IsNoFrameMode { get; set; }

        public MainWindow(EventSettings settings, List<PrintTemplate> templates, string sessionMode)
        {
            InitializeComponent();
            _settings = settings;
            _templates = templates;
            _sessionMode = sessionMode;
            // Invalid file-name characters become underscores, so "A/B" gives Events\A_B; a null
            // or empty name gives the Events folder itself, since Path.Combine skips an empty
            // part.
            _eventDir = Path.Combine(@"C:\Photobooth\Events", string.Join("_", (settings.EventName ?? "").Split(Path.GetInvalidFileNameChars())));

            // LiveViewStreamer and CameraManager are static, so these subscriptions outlive the
            // window until MainWindow_Closed removes them.
            LiveViewStreamer.OnFrameReceived += LiveViewStreamer_OnFrameReceived;
            CameraManager.OnConnectionChanged += CameraManager_OnConnectionChanged;
            _countdownTimer.Tick += CountdownTimer_Tick;

            Directory.CreateDirectory(CameraDropDir);
            _dropWatcher = new FileSystemWatcher(CameraDropDir) { EnableRaisingEvents = true };
            _dropWatcher.Created += DropWatcher_Created;

            Loaded += (s, e) => SonyCliBridge.StartLiveView();
            Closed += MainWindow_Closed;
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            SonyCliBridge.StopLiveView();
            // Without these removals the static events would keep calling into the closed window
            // and keep it in memory.
            LiveViewStreamer.OnFrameReceived -= LiveViewStreamer_OnFrameReceived;
            CameraManager.OnConnectionChanged -= CameraManager_OnConnectionChanged;
            _dropWatcher.EnableRaisingEvents = false;
            _dropWatcher.Created -= DropWatcher_Created;
            _dropWatcher.Dispose();
            _countdownTimer.Stop();
            _countdownTimer.Tick -= CountdownTimer_Tick;
            MediaVisualHome.Stop();
        }

        private void LiveViewStreamer_OnFrameReceived(BitmapImage frame)
        {
            // BeginInvoke posts the assignment to the window's dispatcher and returns at once, so
            // the raising thread never waits on the UI.
            Dispatcher.BeginInvoke(() => ImgLiveView.Source = frame);
        }

        // A camera that connects while the window is open (a reconnect) is asked for live view again.
        private void CameraManager_OnConnectionChanged(bool connected)
        {
            if (connected) Dispatcher.BeginInvoke(() => SonyCliBridge.StartLiveView());
        }

        public void ApplyOrientationLayout(string orientation)
        {
            // Only the exact string "Portrait" gives the tall layout; any other value, null
            // included, gives the wide one.
            bool portrait = orientation == "Portrait";
            // A tall screen is filled by the live view; a wide one shows the whole frame.
            ImgLiveView.Stretch = portrait ? Stretch.UniformToFill : Stretch.Uniform;
            BtnShutter.Margin = portrait ? new Thickness(0, 0, 0, 120) : new Thickness(30);
            TxtCountdown.FontSize = portrait ? 280 : 200;
        }

        // ── Home screen visual ───────────────────────────────────────────────

        public bool ShowVisualHomeOverlay()
        {
            string visual = _settings.VisualImagePath ?? "";
            // A video visual loops through MediaEnded and reports playback trouble later through
            // MediaFailed, so this branch always returns true.
            if (EventDashboard.IsVideoVisual(visual))
            {
                ImgVisualHome.Visibility = Visibility.Collapsed;
                MediaVisualHome.Visibility = Visibility.Visible;
                MediaVisualHome.Source = new Uri(visual, UriKind.Absolute);
                MediaVisualHome.Position = TimeSpan.Zero;
                MediaVisualHome.Play();
            }
            else
            {
                var image = EventDashboard.LoadSmartImage(visual);
                // False tells the caller no overlay is shown, when LoadSmartImage gives no image.
                if (image == null) return false;
                MediaVisualHome.Visibility = Visibility.Collapsed;
                ImgVisualHome.Source = image;
                ImgVisualHome.Visibility = Visibility.Visible;
            }

            VisualHomeOverlay.Visibility = Visibility.Visible;
            return true;
        }

        private void OpenTemplateSelection(bool showVisualOnCancel)
        {
            // The video is stopped before the modal dialog so it does not keep playing behind it.
            MediaVisualHome.Stop();
            VisualHomeOverlay.Visibility = Visibility.Collapsed;

            var selection = new TemplateSelectionWindow(_templates, _settings.IsStaticBoothMode) { Owner = this };
            if (selection.ShowDialog() == true)
            {
                IsNoFrameMode = selection.IsNoFrameSelected;
                ApplySessionMode(selection.SelectedMode);
            }
            else if (showVisualOnCancel)
            {
                ShowVisualHomeOverlay();
            }
            else
            {
                // Reached from MediaFailed, where the visual could not play, so cancelling leaves
                // the capture window instead of reopening the failed video.
                Close();
            }
        }

        private void VisualHomeOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OpenTemplateSelection(showVisualOnCancel: true);
        }

        private void MediaVisualHome_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaVisualHome.Position = TimeSpan.Zero;
            MediaVisualHome.Play();
        }

        private void MediaVisualHome_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            OpenTemplateSelection(showVisualOnCancel: false);
        }

        private void BtnBackToDashboard_Click(object sender, RoutedEventArgs e) => Close();

        // ── Session ──────────────────────────────────────────────────────────

        private static int PhotoSlotCount(PrintTemplate template) => template.Layers.Count(l => l.LayerType == "PhotoSlot");

        /// <summary>Static booth: mode is a template's Name. Roaming: "Single" or "Multi".</summary>
        public void ApplySessionMode(string mode)
        {
            _sessionMode = mode;
            _sessionPhotos.Clear();
            // Static booth looks the template up by name; roaming Multi takes the first template
            // with more than one photo slot; roaming Single leaves it null for OnPhotoCaptured to
            // choose per photo.
            _sessionTemplate = _settings.IsStaticBoothMode ? _templates.FirstOrDefault(t => t.Name == mode)
                : mode == "Multi" ? _templates.FirstOrDefault(t => PhotoSlotCount(t) > 1)
                : null;

            // Static booth sessions start with a touch on the screen, so the shutter button is
            // hidden there.
            BtnShutter.Visibility = _settings.IsStaticBoothMode ? Visibility.Collapsed : Visibility.Visible;
            TxtSessionStatus.Text = _settings.IsStaticBoothMode ? "Touch the screen to start" : "";
            ShowLiveView();
        }

        private void Screen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A touch starts a sequence only in static booth mode, with a template, and while no
            // sequence or preview is running.
            if (!_settings.IsStaticBoothMode || _sessionTemplate == null || _isBusy) return;
            _isBusy = true;
            _sessionPhotos.Clear();
            StartCountdown();
        }

        private void StartCountdown()
        {
            // A setting of 3 shows 3, then 2 and 1 on later ticks, and the shot is taken on the
            // third tick; zero or less falls back to 5.
            _countdownLeft = _settings.StaticBoothCountdownSeconds > 0 ? _settings.StaticBoothCountdownSeconds : 5;
            TxtCountdown.Text = _countdownLeft.ToString();
            TxtCountdown.Visibility = Visibility.Visible;
            // The template is never null here: the touch handler requires one, and OnPhotoCaptured
            // calls this only with a template set.
            TxtSessionStatus.Text = $"Photo {_sessionPhotos.Count + 1} of {PhotoSlotCount(_sessionTemplate!)}";
            _countdownTimer.Start();
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            _countdownLeft--;
            if (_countdownLeft > 0)
            {
                TxtCountdown.Text = _countdownLeft.ToString();
                return;
            }

            _countdownTimer.Stop();
            TxtCountdown.Visibility = Visibility.Collapsed;
            SonyCliBridge.TakePhoto();
        }

        private void BtnShutter_Click(object sender, RoutedEventArgs e)
        {
            // Ignored during a sequence or a print preview, since both set _isBusy.
            if (!_isBusy) SonyCliBridge.TakePhoto();
        }

        private void DropWatcher_Created(object sender, FileSystemEventArgs e)
        {
            string extension = Path.GetExtension(e.FullPath);
            // Only JPEG files count; any other file the bridge writes stays in the drop folder.
            if (!extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)) return;

            // Moving may wait several seconds, so it runs on the thread pool, and only the session
            // step returns to the UI thread.
            Task.Run(async () =>
            {
                string? raw = await MoveToRawCapturesAsync(e.FullPath);
                if (raw != null) await Dispatcher.InvokeAsync(() => OnPhotoCaptured(raw));
            });
        }

        private async Task<string?> MoveToRawCapturesAsync(string dropped)
        {
            string rawDir = Path.Combine(_eventDir, "RawCaptures");
            Directory.CreateDirectory(rawDir);
            // The millisecond timestamp prefix keeps two drops with the same camera file name
            // apart.
            string destination = Path.Combine(rawDir, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Path.GetFileName(dropped)}");

            // Up to 40 tries 250 ms apart, about 10 seconds; the loop ends early if the file is
            // gone.
            for (int attempt = 0; attempt < 40 && File.Exists(dropped); attempt++)
            {
                try
                {
                    File.Move(dropped, destination);
                    return destination;
                }
                catch (IOException)
                {
                    await Task.Delay(250); // the bridge is still writing it
                }
            }
            // Null means the file vanished or could not be moved within the tries, and the photo
            // goes no further.
            return null;
        }

        private void OnPhotoCaptured(string photo)
        {
            if (_sessionMode == "All") return; // no session chosen yet: the photo stays in RawCaptures

            PrintTemplate? template = _sessionTemplate;
            // Roaming Single picks, per photo, the one-slot template OrientationHelper matches, or
            // none in no-frame mode, which makes the photo itself the print.
            if (!_settings.IsStaticBoothMode && _sessionMode == "Single")
                template = IsNoFrameMode ? null : OrientationHelper.GetMatchingTemplate(photo, _templates.Where(t => PhotoSlotCount(t) == 1).ToList());

            _sessionPhotos.Add(photo);
            // With a three-slot template, photos one and two return here (status Photo 2 of 3,
            // then Photo 3 of 3, or a new countdown in static booth); the third goes on to the
            // print.
            if (template != null && _sessionPhotos.Count < PhotoSlotCount(template))
            {
                if (_settings.IsStaticBoothMode) StartCountdown();
                else TxtSessionStatus.Text = $"Photo {_sessionPhotos.Count + 1} of {PhotoSlotCount(template)}";
                return;
            }

            // The list is copied before clearing, so FinishSession keeps its photos while the
            // shared list starts filling again.
            var photos = _sessionPhotos.ToList();
            _sessionPhotos.Clear();
            FinishSession(template, photos);
        }

        private void FinishSession(PrintTemplate? template, List<string> photos)
        {
            _isBusy = true;
            string printsDir = Path.Combine(_eventDir, "Prints");
            Directory.CreateDirectory(printsDir);
            string printPath = Path.Combine(printsDir, $"Print_{DateTime.Now:yyyyMMdd_HHmmss_fff}.jpg");

            try
            {
                if (template == null)
                {
                    // With no template the print is the first photo copied byte for byte, EXIF
                    // data included.
                    File.Copy(photos[0], printPath);
                }
                else
                {
                    var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
                    encoder.Frames.Add(BitmapFrame.Create(ComposePrint(template, photos)));
                    using var stream = File.Create(printPath);
                    encoder.Save(stream);
                }
            }
            catch (Exception ex)
            {
                // On failure no preview is shown and _isBusy is cleared at once, so the next
                // session can start.
                TxtSessionStatus.Text = "The print could not be made: " + ex.Message;
                _isBusy = false;
                return;
            }

            // Auto print runs only in static booth mode, on the thread pool, alongside the
            // preview.
            if (_settings.IsStaticBoothMode && _settings.AutoPrintAfterSession)
                Task.Run(() => PrintToPrinter(printPath));

            ShowPrintPreview(printPath);
        }

        /// <summary>The template at CanvasWidth by CanvasHeight, its layers drawn in order.</summary>
        private static BitmapSource ComposePrint(PrintTemplate template, List<string> photos)
        {
            // Canvas size is truncated to whole pixels; at the 96 dpi used below, one canvas unit
            // is one pixel.
            int width = (int)template.CanvasWidth, height = (int)template.CanvasHeight;
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                int nextPhoto = 0;
                foreach (var layer in template.Layers)
                {
                    // A zero-size layer is skipped before it takes a photo, so that photo goes to
                    // the next slot.
                    if (layer.Width <= 0 || layer.Height <= 0) continue;

                    BitmapSource? image = null;
                    // Slots take photos in capture order; a slot past the last photo stays empty.
                    if (layer.LayerType == "PhotoSlot" && nextPhoto < photos.Count)
                    {
                        string photoPath = photos[nextPhoto++];
                        var photo = EventDashboard.LoadSmartImage(photoPath);
                        // A photo that cannot be loaded still uses up its turn, leaving its slot
                        // showing what lies beneath.
                        if (photo != null) image = CropToFill(TurnByExifOrientation(photo, photoPath), layer.Width, layer.Height);
                    }
                    else if (layer.LayerType == "ImageLayer")
                    {
                        image = EventDashboard.LoadSmartImage(layer.ImagePath);
                    }
                    if (image == null) continue;

                    var rect = new Rect(layer.X, layer.Y, layer.Width, layer.Height);
                    // Rotation is in degrees about the layer's centre; Pop removes it so the next
                    // layer is drawn unrotated.
                    dc.PushTransform(new RotateTransform(layer.Rotation, rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
                    dc.DrawImage(image, rect);
                    dc.Pop();
                }
            }

            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return bitmap;
        }

        // WPF draws the stored pixels; the photo is turned upright as its EXIF orientation says (3, 6, 8).
        private static BitmapSource TurnByExifOrientation(BitmapSource photo, string photoPath)
        {
            using var stream = new FileStream(photoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // DelayCreation reads the metadata without decoding the pixels; FileShare.ReadWrite
            // lets the file open even if another handle still has it open for writing.
            var metadata = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Metadata as BitmapMetadata;
            // GetQuery gives the value as a boxed ushort; a missing tag or any other value means
            // no turn.
            int angle = metadata?.GetQuery("System.Photo.Orientation") switch { (ushort)3 => 180, (ushort)6 => 90, (ushort)8 => 270, _ => 0 };
            return angle == 0 ? photo : new TransformedBitmap(photo, new RotateTransform(angle));
        }

        // The centre of the photo with the slot's aspect ratio, so that it fills the slot.
        private static BitmapSource CropToFill(BitmapSource photo, double width, double height)
        {
            // A 6000 by 4000 photo in a 500 by 500 slot: scale is max(0.083, 0.125) = 0.125,
            // giving a 4000 by 4000 crop starting at x 1000, y 0.
            double scale = Math.Max(width / photo.PixelWidth, height / photo.PixelHeight);
            int cropWidth = Math.Min(photo.PixelWidth, (int)Math.Round(width / scale));
            int cropHeight = Math.Min(photo.PixelHeight, (int)Math.Round(height / scale));
            return new CroppedBitmap(photo, new Int32Rect((photo.PixelWidth - cropWidth) / 2, (photo.PixelHeight - cropHeight) / 2, cropWidth, cropHeight));
        }

        private async void ShowPrintPreview(string printPath)
        {
            ImgPrintPreview.Source = EventDashboard.LoadSmartImage(printPath);
            ImgPrintPreview.Visibility = Visibility.Visible;
            ImgLiveView.Visibility = Visibility.Collapsed;
            TxtSessionStatus.Text = "";

            // Preview seconds of zero or less fall back to 5.
            await Task.Delay(TimeSpan.FromSeconds(_settings.StaticBoothPreviewSeconds > 0 ? _settings.StaticBoothPreviewSeconds : 5));

            ShowLiveView();
            // _isBusy is cleared only after the preview, so neither touch nor shutter can start a
            // shot meanwhile.
            _isBusy = false;
            TxtSessionStatus.Text = _settings.IsStaticBoothMode ? "Touch the screen to start" : "";
        }

        private void ShowLiveView()
        {
            ImgPrintPreview.Visibility = Visibility.Collapsed;
            ImgLiveView.Visibility = Visibility.Visible;
        }

        // The event's saved printer, with the driver state and paper the dashboard stored.
        private void PrintToPrinter(string printPath)
        {
            try
            {
                using var document = new System.Drawing.Printing.PrintDocument();
                if (!string.IsNullOrEmpty(_settings.PrinterName)) document.PrinterSettings.PrinterName = _settings.PrinterName;
                // The stored driver state is restored first, and the paper settings are applied on
                // top of it.
                EventDashboard.RestoreDevMode(document, _settings.DevModeBase64);
                EventDashboard.ApplySavedPaperSettings(document, _settings);
                document.PrintPage += (s, e) =>
                {
                    using var image = System.Drawing.Image.FromFile(printPath);
                    var page = e.PageBounds;
                    // An 1800 by 1200 print on a 400 by 600 page: scale is min(0.222, 0.5), giving
                    // 400 by 266, centred 167 down.
                    double scale = Math.Min((double)page.Width / image.Width, (double)page.Height / image.Height);
                    int w = (int)(image.Width * scale), h = (int)(image.Height * scale);
                    e.Graphics!.DrawImage(image, page.X + (page.Width - w) / 2, page.Y + (page.Height - h) / 2, w, h);
                };
                document.Print();
            }
            catch (Exception ex)
            {
                // This runs off the UI thread, so the status text is set through the dispatcher.
                Dispatcher.Invoke(() => TxtSessionStatus.Text = "Printing failed: " + ex.Message);
            }
        }
    }
}
