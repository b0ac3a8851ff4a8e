using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VallaTro
{
    /// <summary>
    /// Edits one print template: its name, canvas and layers, with a scaled preview.
    /// </summary>
    public partial class TemplateEditor : Window
    {
        private readonly string? _templatePath;
        private readonly MainWindow.PrintTemplate _template;
        private bool _loading;

        public TemplateEditor(string? templatePath)
        {
            InitializeComponent();
            _templatePath = templatePath;
            _template = templatePath == null ? NewTemplate() : ReadTemplate(templatePath);

            _loading = true;
            TxtTemplateName.Text = _template.Name;
            TxtCanvasWidth.Text = _template.CanvasWidth.ToString();
            TxtCanvasHeight.Text = _template.CanvasHeight.ToString();
            _loading = false;

            RefreshLayerList(_template.Layers.FirstOrDefault());
            RefreshPreview();
        }

        private static MainWindow.PrintTemplate NewTemplate()
        {
            var template = new MainWindow.PrintTemplate();
            template.Layers.Add(new MainWindow.TemplateLayer
            {
                LayerType = "PhotoSlot", X = 0, Y = 0, Width = template.CanvasWidth, Height = template.CanvasHeight, DisplayName = "Photo Slot 1"
            });
            return template;
        }

        private static MainWindow.PrintTemplate ReadTemplate(string path)
        {
            try
            {
                return JsonSerializer.Deserialize<MainWindow.PrintTemplate>(File.ReadAllText(path)) ?? NewTemplate();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                MessageBox.Show("The template could not be read, so a new one opens in its place.\n\n" + ex.Message, "Template Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return NewTemplate();
            }
        }

        private MainWindow.TemplateLayer? SelectedLayer => (LayerListBox.SelectedItem as ListBoxItem)?.Tag as MainWindow.TemplateLayer;

        private static string LayerLabel(MainWindow.TemplateLayer layer) =>
            string.IsNullOrWhiteSpace(layer.DisplayName) ? layer.LayerType : layer.DisplayName;

        private void RefreshPreview()
        {
            PreviewViewbox.Child = TemplateSelectionWindow.CreatePreviewCanvas(_template);
        }

        private void RefreshLayerList(MainWindow.TemplateLayer? select)
        {
            _loading = true;
            LayerListBox.Items.Clear();
            foreach (var layer in _template.Layers)
            {
                var item = new ListBoxItem { Content = LayerLabel(layer), Tag = layer };
                LayerListBox.Items.Add(item);
                if (layer == select) LayerListBox.SelectedItem = item;
            }
            _loading = false;
            LoadLayerFields();
        }

        private void LoadLayerFields()
        {
            var layer = SelectedLayer;
            LayerPanel.IsEnabled = layer != null;
            _loading = true;
            TxtLayerName.Text = layer?.DisplayName ?? "";
            TxtLayerX.Text = layer?.X.ToString() ?? "";
            TxtLayerY.Text = layer?.Y.ToString() ?? "";
            TxtLayerWidth.Text = layer?.Width.ToString() ?? "";
            TxtLayerHeight.Text = layer?.Height.ToString() ?? "";
            TxtLayerRotation.Text = layer?.Rotation.ToString() ?? "";
            _loading = false;
        }

        private void TemplateField_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            _template.Name = TxtTemplateName.Text;
            if (double.TryParse(TxtCanvasWidth.Text, out double width) && width > 0) _template.CanvasWidth = width;
            if (double.TryParse(TxtCanvasHeight.Text, out double height) && height > 0) _template.CanvasHeight = height;
            RefreshPreview();
        }

        private void LayerListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loading) LoadLayerFields();
        }

        private void LayerField_TextChanged(object sender, TextChangedEventArgs e)
        {
            var layer = SelectedLayer;
            if (_loading || layer == null) return;

            layer.DisplayName = TxtLayerName.Text;
            if (double.TryParse(TxtLayerX.Text, out double x)) layer.X = x;
            if (double.TryParse(TxtLayerY.Text, out double y)) layer.Y = y;
            if (double.TryParse(TxtLayerWidth.Text, out double width) && width > 0) layer.Width = width;
            if (double.TryParse(TxtLayerHeight.Text, out double height) && height > 0) layer.Height = height;
            if (double.TryParse(TxtLayerRotation.Text, out double rotation)) layer.Rotation = rotation;

            ((ListBoxItem)LayerListBox.SelectedItem).Content = LayerLabel(layer);
            RefreshPreview();
        }

        private void BtnAddPhotoSlot_Click(object sender, RoutedEventArgs e)
        {
            int slots = _template.Layers.Count(l => l.LayerType == "PhotoSlot");
            var layer = new MainWindow.TemplateLayer
            {
                LayerType = "PhotoSlot", X = 0, Y = 0, Width = _template.CanvasWidth / 2, Height = _template.CanvasHeight / 2,
                DisplayName = $"Photo Slot {slots + 1}"
            };
            _template.Layers.Add(layer);
            RefreshLayerList(layer);
            RefreshPreview();
        }

        private void BtnAddImageLayer_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog { Title = "Select Layer Image", Filter = "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
            if (ofd.ShowDialog(this) != true) return;

            var image = EventDashboard.LoadSmartImage(ofd.FileName);
            if (image == null)
            {
                MessageBox.Show(this, "The selected file is not a supported image.", "Invalid Image", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The image at its own size, shrunk to fit the canvas.
            double scale = Math.Min(1, Math.Min(_template.CanvasWidth / image.PixelWidth, _template.CanvasHeight / image.PixelHeight));
            var layer = new MainWindow.TemplateLayer
            {
                LayerType = "ImageLayer", ImagePath = ofd.FileName, X = 0, Y = 0,
                Width = image.PixelWidth * scale, Height = image.PixelHeight * scale,
                DisplayName = Path.GetFileNameWithoutExtension(ofd.FileName)
            };
            _template.Layers.Add(layer);
            RefreshLayerList(layer);
            RefreshPreview();
        }

        private void BtnRemoveLayer_Click(object sender, RoutedEventArgs e)
        {
            var layer = SelectedLayer;
            if (layer == null) return;
            _template.Layers.Remove(layer);
            RefreshLayerList(null);
            RefreshPreview();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var dashboard = Application.Current.Windows.OfType<EventDashboard>().FirstOrDefault();
            string path = _templatePath ?? NewTemplatePath(dashboard);
            try
            {
                File.WriteAllText(path, JsonSerializer.Serialize(_template, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                MessageBox.Show(this, "The template could not be saved.\n\n" + ex.Message, "Template Editor", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A new layout joins the open event; the dashboard's UpdateUIFromModel and PerformSilentSave take it up.
            if (_templatePath == null) dashboard?.CurrentEvent?.TemplatePaths.Add(path);
            DialogResult = true;
        }

        // The current event's Templates folder, or a temporary folder while the event is unsaved (as CreateNewEvent does).
        private string NewTemplatePath(EventDashboard? dashboard)
        {
            string eventName = string.Join("_", (dashboard?.CurrentEvent?.EventName ?? "").Split(Path.GetInvalidFileNameChars()));
            string eventDir = Path.Combine(@"C:\Photobooth\Events", eventName);
            string folder = eventName.Length > 0 && Directory.Exists(eventDir)
                ? Path.Combine(eventDir, "Templates")
                : Path.Combine(Path.GetTempPath(), "VallaTro_NewEvent_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);

            string baseName = string.Join("_", (_template.Name ?? "").Split(Path.GetInvalidFileNameChars())).Trim();
            if (baseName.Length == 0) baseName = "Template";
            string path = Path.Combine(folder, baseName + ".json");
            for (int i = 2; File.Exists(path); i++)
                path = Path.Combine(folder, $"{baseName} ({i}).json");
            return path;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
