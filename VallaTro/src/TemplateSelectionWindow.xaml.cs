/*
 * A dialog that offers print templates and a "no frame" option as clickable preview tiles, and
 * reports the choice through SelectedMode, IsNoFrameSelected and DialogResult. Outside static
 * booth mode the no-frame tile comes first, and if any template is portrait only portrait
 * templates are listed. A click there sets SelectedMode to "Single" or "Multi" from the template's
 * photo-slot count. In static booth mode every template is listed and its name becomes
 * SelectedMode. A ScrollViewer sender also gets drag-to-scroll with the left button, which starts
 * after a 10-unit vertical move and never from a scroll bar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;


namespace VallaTro
{
    public partial class TemplateSelectionWindow : Window
    {
        /// <summary>
        /// Set once by the constructor; decides both which tiles appear and what a template click
        /// stores in SelectedMode.
        /// </summary>
        private bool _isStaticBoothMode;
        /// <summary>
        /// Pointer position and vertical offset captured at button-down; each move scrolls relative
        /// to these.
        /// </summary>
        private Point _scrollStartPoint;
        private double _scrollStartVOff;
        /// <summary>
        /// True once a drag has passed the threshold and the mouse is captured; the button-up
        /// handler uses it to swallow the release.
        /// </summary>
        private bool _isScrolling = false;
        /// <summary>
        /// False when the press began on a scroll bar, so the bar's own dragging is left alone.
        /// </summary>
        private bool _isValidSwipeStart = false;

        /// <summary>
        /// Holds "Single", "Multi" or a template name; stays null if the window closes without a
        /// choice.
        /// </summary>
        public string SelectedMode { get; private set; }
        public bool IsNoFrameSelected { get; private set; } = false;

        public TemplateSelectionWindow(List<MainWindow.PrintTemplate> templates, bool isStaticBoothMode)
        {
            InitializeComponent();
            _isStaticBoothMode = isStaticBoothMode;

            if (!isStaticBoothMode)
                TemplatesWrapPanel.Children.Add(CreateNoFrameButton());

            // For templates of 1800×1200 and 1200×1800 only the second is listed; if none is
            // portrait, all are listed. A square canvas does not count as portrait and is hidden
            // whenever a portrait one exists.
            bool hasPortraitTemplates = !isStaticBoothMode && templates.Exists(t => t.CanvasHeight > t.CanvasWidth);

            foreach (var template in templates)
            {
                if (isStaticBoothMode || !hasPortraitTemplates || template.CanvasHeight > template.CanvasWidth)
                    TemplatesWrapPanel.Children.Add(CreateTemplateButton(template));
            }
        }

        private Button CreateTemplateButton(MainWindow.PrintTemplate template)
        {
            var btn = new Button { Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)), BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Margin = new Thickness(25), Tag = template };

            btn.Click += (s, e) =>
            {
                if (!_isStaticBoothMode)
                {
                    int pCount = 0;
                    // Zero or one PhotoSlot layers gives "Single", so a template with no slots is
                    // also "Single"; four slots give "Multi".
                    foreach (var layer in template.Layers) if (layer.LayerType == "PhotoSlot") pCount++;
                    SelectedMode = pCount <= 1 ? "Single" : "Multi";
                }
                else { SelectedMode = template.Name; }

                IsNoFrameSelected = false;
                // Setting DialogResult closes a window opened with ShowDialog and returns true to
                // the caller.
                this.DialogResult = true;
            };

            StackPanel sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(30) };

            double targetW = 260;
            // 1800×1200 gives 260×173.3; 1200×1800 gives exactly 390, which is not above the cap,
            // so 260×390; 1000×2000 gives 520, capped to 390 with width 195.
            double targetH = targetW * (template.CanvasHeight / template.CanvasWidth);
            if (targetH > 390) { targetH = 390; targetW = targetH * (template.CanvasWidth / template.CanvasHeight); }

            // The Viewbox shrinks the full-size canvas, so layers keep their template coordinates
            // inside it.
            Viewbox viewbox = new Viewbox { Width = targetW, Height = targetH, Child = CreatePreviewCanvas(template) };

            sp.Children.Add(viewbox);
            btn.Content = sp;
            return btn;
        }

        // The template drawn at its canvas size: image layers and photo-slot placeholders, each turned by its rotation.
        internal static Canvas CreatePreviewCanvas(MainWindow.PrintTemplate template)
        {
            // Sized in template units; clipping cuts off any part of a layer that reaches past the
            // canvas edges.
            Canvas previewCanvas = new Canvas { Width = template.CanvasWidth, Height = template.CanvasHeight, Background = Brushes.White };
            previewCanvas.ClipToBounds = true;



            // Layers are added in list order, so later layers draw on top of earlier ones.
            foreach (var layer in template.Layers)
            {
                if (layer.LayerType == "ImageLayer" && !string.IsNullOrEmpty(layer.ImagePath))
                {
                    try
                    {
                        // A null result or an exception skips only this layer, so one bad image
                        // does not break the whole preview.
                        var imgSrc = EventDashboard.LoadSmartImage(layer.ImagePath);

                        if (imgSrc != null)
                        {
                            var previewImg = new Image
                            {
                                Source = imgSrc,
                                Width = layer.Width,
                                Height = layer.Height,
                                Stretch = Stretch.Fill
                            };

                            // X and Y place the unrotated top-left corner; the render transform
                            // turns the element about its centre without moving that layout
                            // position.
                            Canvas.SetLeft(previewImg, layer.X);
                            Canvas.SetTop(previewImg, layer.Y);

                            // Apply the layer rotation to the preview
                            previewImg.RenderTransformOrigin = new Point(0.5, 0.5);
                            previewImg.RenderTransform = new RotateTransform(layer.Rotation);

                            previewCanvas.Children.Add(previewImg);
                        }
                    }
                    catch { /* Skip if a logo fails to load */ }
                }
                else if (layer.LayerType == "PhotoSlot")
                {
                    Border placeholder = new Border { Width = layer.Width, Height = layer.Height, Background = new SolidColorBrush(Color.FromArgb(180, 74, 128, 96)), BorderBrush = Brushes.DarkGreen, BorderThickness = new Thickness(4) };
                    // The icon is 40% of the slot's shorter side, e.g. a 300×400 slot gets size
                    // 120.
                    TextBlock text = new TextBlock { Text = "👤", FontSize = Math.Min(layer.Width, layer.Height) * 0.4, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    placeholder.Child = text;

                    Canvas.SetLeft(placeholder, layer.X); Canvas.SetTop(placeholder, layer.Y);
                    placeholder.RenderTransformOrigin = new Point(0.5, 0.5);
                    placeholder.RenderTransform = new RotateTransform(layer.Rotation);
                    previewCanvas.Children.Add(placeholder);
                }
            }

            return previewCanvas;
        }

        private Button CreateNoFrameButton()
        {
            // Same look as a template tile, but it carries no Tag and its click goes to
            // BtnSingleNoFrame_Click.
            var btn = new Button { Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)), BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Margin = new Thickness(25) };
            btn.Click += BtnSingleNoFrame_Click;

            StackPanel sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(30) };
            // 260×390 matches the largest box a template preview can get.
            Border blackBox = new Border { Width = 260, Height = 390, Background = new SolidColorBrush(Color.FromRgb(17, 17, 17)), BorderBrush = new SolidColorBrush(Color.FromRgb(64, 64, 64)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
            blackBox.Child = new TextBlock { Text = "📷", FontSize = 90, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)) };

            sp.Children.Add(blackBox);
            btn.Content = sp;
            return btn;
        }

        /// <summary>
        /// Chooses single-photo mode with no template and flags it through IsNoFrameSelected.
        /// </summary>
        private void BtnSingleNoFrame_Click(object sender, RoutedEventArgs e) { SelectedMode = "Single"; IsNoFrameSelected = true; this.DialogResult = true; }
        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false, and SelectedMode
        /// keeps its earlier value.
        /// </summary>
        private void BtnBackToDashboard_Click(object sender, RoutedEventArgs e) { this.Close(); }

        private bool IsMouseOverScrollBar(object originalSource)
        {
            // Walks up through visual parents for visual elements and logical parents otherwise,
            // since content elements such as text runs have no visual parent.
            DependencyObject parent = originalSource as DependencyObject;
            while (parent != null)
            {
                if (parent is ScrollBar) return true;
                if (parent is Visual || parent is System.Windows.Media.Media3D.Visual3D) parent = VisualTreeHelper.GetParent(parent);
                else parent = LogicalTreeHelper.GetParent(parent);
            }
            return false;
        }

        private void UI_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var sv = sender as ScrollViewer; if (sv == null) return;
            // A press on a scroll bar turns the drag off, so the thumb and arrows behave normally.
            if (IsMouseOverScrollBar(e.OriginalSource)) { _isValidSwipeStart = false; return; }
            _isValidSwipeStart = true; _scrollStartPoint = e.GetPosition(sv); _scrollStartVOff = sv.VerticalOffset; _isScrolling = false;
        }
        private void UI_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var sv = sender as ScrollViewer; if (sv == null || !_isValidSwipeStart || e.LeftButton != MouseButtonState.Pressed) return;
            Vector diff = e.GetPosition(sv) - _scrollStartPoint;
            // Moves of 10 units or less leave taps as clicks. The new offset is the start offset
            // minus the drag, so content follows the pointer: start 200, dragged down 50, gives
            // 150. Capture keeps moves arriving even when the pointer leaves the viewer.
            if (Math.Abs(diff.Y) > 10) { if (!_isScrolling) { _isScrolling = true; sv.CaptureMouse(); } sv.ScrollToVerticalOffset(_scrollStartVOff - diff.Y); }
        }
        private void UI_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var sv = sender as ScrollViewer; if (sv == null) return;
            _isValidSwipeStart = false;
            // After a drag, the release is marked handled so it is not also taken as a click by
            // the tile under the pointer.
            if (_isScrolling) { sv.ReleaseMouseCapture(); _isScrolling = false; e.Handled = true; }
        }
    }
}
