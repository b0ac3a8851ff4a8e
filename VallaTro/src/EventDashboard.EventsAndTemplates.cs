/*
 * Handles the event dashboard's actions on events, templates and the event visual. These cover
 * erasing an event's folders and cloud data, importing and exporting portable event JSON, adding,
 * editing, removing and exporting print templates, and choosing the visual shown in a modal
 * preview. Most template handlers first read the form into CurrentEvent with UpdateModelFromUI,
 * then change the model or files, redraw with UpdateUIFromModel and persist with
 * PerformSilentSave, so pending form edits survive the round trip. Visual handling relies on
 * LoadSmartImage, which accepts a file path or Base64 image data, and on IsVideoVisual, which
 * accepts only existing files with video extensions. Offline mode disables the cloud sync and
 * erase buttons, and registry helpers store the PIN and screen orientation for the current user.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using VallaTro.Services;
using System.Windows.Media;
using VallaTro.Services.Auth;
using VallaTro.Models;
using VallaTro.Services.Cloud;
using static VallaTro.MainWindow;

namespace VallaTro
{
    public partial class EventDashboard : Window
    {
        /// <summary>
        /// Erases an event after a Yes confirmation. When an event id is found, every folder
        /// returned for that id is targeted. Without one, only the selected folder under _eventsDir
        /// is targeted. Each existing folder is deleted recursively, the cloud delete is started
        /// for the id, and the dashboard is reset to a new event and the list reloaded.
        /// </summary>
        private void BtnDeleteEvent_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected there is no folder to erase, so the handler stops here.
            if (EventListBox.SelectedItem == null) return;
            string selectedFolder = GetSelectedEventName(); // internal folder name

            string eventId = ExtractEventId();
            List<string> targetFolders;
            if (!string.IsNullOrEmpty(eventId))
            {
                targetFolders = FindAllBoothFoldersByEventId(eventId);
            }
            else
            {
                targetFolders = new List<string> { Path.Combine(_eventsDir, selectedFolder) };
            }

            // Builds the bullet list for the prompt from folder names only, with each name after
            // the first on its own bulleted line; the first bullet comes from the message text.
            // For example, folders C:\Ev\A and C:\Ev\B give "A\n  • B", shown as "  • A" and "  •
            // B".
            string folderList = string.Join("\n  • ", targetFolders.Select(Path.GetFileName));

            if (MessageBox.Show(
                "🚨 WARNING: ERASE ENTIRE EVENT 🚨\n\n" +
                "Permanently erase this event?\n\n" +
                $"  • {folderList}\n\n" +
                "This also permanently deletes ALL cloud data (gallery + all booths).\n\n" +
                "To remove local files only, click 'No' and use '🗑\uFE0F LOCAL'.\n\n" +
                "Proceed?", "Confirm Erase Cloud Event", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    foreach (var folder in targetFolders)
                    {
                        // Folders that are already gone are skipped rather than making the delete
                        // throw, and passing true removes all of a folder's contents.
                        if (Directory.Exists(folder))
                            Directory.Delete(folder, true);
                    }
                    if (!string.IsNullOrEmpty(eventId))
                    {
                        // The returned task is discarded, so the method carries on without waiting
                        // for the cloud delete, and the local reset and reload run right away.
                        _ = CloudApiClient.DeleteBoothEventAsync(eventId);
                    }
                    // Runs only after every folder was deleted. An exception from any delete skips
                    // the reset and reload and shows the error instead.
                    CreateNewEvent();
                    LoadEventList();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not delete the event.\n\n" + ex.Message, "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Adds the chosen JSON file to the event's template list by its path, without copying it.
        /// The form is read into the model first, so pending edits are kept when the UI is redrawn
        /// from the model.
        /// </summary>
        private void BtnLoadTemplate_Click(object sender, RoutedEventArgs e)
        {
            UpdateModelFromUI();
            OpenFileDialog ofd = new OpenFileDialog { Filter = "JSON Template Files (*.json)|*.json", InitialDirectory = "C:\\Photobooth" };
            if (ofd.ShowDialog() == true)
            {
                // An event may come without a template list, so a null list is created before the
                // add.
                if (CurrentEvent.TemplatePaths == null) 
                    CurrentEvent.TemplatePaths = new List<string>();
                    
                CurrentEvent.TemplatePaths.Add(ofd.FileName);
                UpdateUIFromModel();
            }
        }

        /// <summary>
        /// Fills the visual modal from the current model before showing it.
        /// </summary>
        private void BtnSelectVisual_Click(object sender, RoutedEventArgs e)
        {
            RefreshVisualModal();
            VisualModalOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Redraws the visual modal from CurrentEvent.VisualImagePath: a video file plays in the
        /// media element, anything LoadSmartImage decodes shows as an image, and otherwise the
        /// empty-state text shows. For example, a stored path whose file no longer exists gives
        /// neither preview. The text then reads that the visual could not be loaded, while Change
        /// and Delete stay visible because a path is still set.
        /// </summary>
        private void RefreshVisualModal()
        {
            string visualPath = CurrentEvent?.VisualImagePath ?? "";
            bool hasVisual = !string.IsNullOrWhiteSpace(visualPath);
            bool isVideo = IsVideoVisual(visualPath);
            // Videos are never passed to the image loader. A null preview also results from an
            // empty path or an unreadable image.
            BitmapImage preview = isVideo ? null : LoadSmartImage(visualPath);

            // Stops any playing clip before its source is replaced or cleared.
            StopVisualPreviewMedia();
            ImgVisualPreview.Source = preview;
            ImgVisualPreview.Visibility = preview != null ? Visibility.Visible : Visibility.Collapsed;

            // IsVideoVisual already requires the file to exist, and the check is repeated here
            // before the absolute Uri is built.
            if (isVideo && File.Exists(visualPath))
            {
                MediaVisualPreview.Source = new Uri(visualPath, UriKind.Absolute);
                MediaVisualPreview.Visibility = Visibility.Visible;
                // Rewinds so that reopening the modal starts the clip from the beginning.
                MediaVisualPreview.Position = TimeSpan.Zero;
                MediaVisualPreview.Play();
            }
            else
            {
                MediaVisualPreview.Source = null;
                MediaVisualPreview.Visibility = Visibility.Collapsed;
            }

            // True only when the image or the video is actually displayed, not merely when a path
            // is stored.
            bool hasVisibleVisual = preview != null || (isVideo && File.Exists(visualPath));
            TxtVisualEmptyState.Visibility = hasVisibleVisual ? Visibility.Collapsed : Visibility.Visible;
            TxtVisualEmptyState.Text = hasVisual && !hasVisibleVisual
                ? "Current visual could not be loaded"
                : "No visual selected";
            TxtVisualFileName.Text = hasVisual ? Path.GetFileName(visualPath) : "";
            // Select shows only when no path is set, and Change and Delete show only when one is.
            BtnVisualSelectImage.Visibility = hasVisual ? Visibility.Collapsed : Visibility.Visible;
            BtnVisualChangeImage.Visibility = hasVisual ? Visibility.Visible : Visibility.Collapsed;
            BtnVisualDeleteImage.Visibility = hasVisual ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Stopping the media element is best effort. Any exception from Stop is swallowed so
        /// callers can go on to clear the source.
        /// </summary>
        private void StopVisualPreviewMedia()
        {
            try
            {
                MediaVisualPreview.Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets the user pick an image or video, stores its path on CurrentEvent and redraws the
        /// modal. Files that neither IsVideoVisual nor LoadSmartImage accepts are rejected with a
        /// warning. Cancelling the dialog leaves everything unchanged.
        /// </summary>
        private void ChooseVisualImage()
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Title = "Select Event Visual",
                Filter = "Visual Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.mp4;*.mov;*.avi;*.wmv;*.m4v;*.mpg;*.mpeg;*.webm|" +
                         "Image Files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|" +
                         "Video Files|*.mp4;*.mov;*.avi;*.wmv;*.m4v;*.mpg;*.mpeg;*.webm"
            };

            if (!ofd.ShowDialog().GetValueOrDefault())
                return;

            if (!IsSupportedVisual(ofd.FileName))
            {
                MessageBox.Show(this, "The selected file is not a supported image or video.", "Invalid Visual", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Creates a blank event model when none exists, so the chosen path has somewhere to
            // go.
            if (CurrentEvent == null)
                CurrentEvent = new EventSettings();

            CurrentEvent.VisualImagePath = ofd.FileName;

            // Saves only when the form holds an event name. For an unnamed event, the choice stays
            // in memory only.
            if (!string.IsNullOrWhiteSpace(TxtEventName.Text))
                PerformSilentSave();

            RefreshVisualModal();
        }

        /// <summary>
        /// Select and Change share the same picker flow.
        /// </summary>
        private void BtnVisualSelectImage_Click(object sender, RoutedEventArgs e)
        {
            ChooseVisualImage();
        }

        private void BtnVisualChangeImage_Click(object sender, RoutedEventArgs e)
        {
            ChooseVisualImage();
        }

        /// <summary>
        /// Clears the visual by storing an empty path, which RefreshVisualModal treats as no
        /// visual. It saves under the same named-event rule as choosing a visual.
        /// </summary>
        private void BtnVisualDeleteImage_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentEvent == null)
                CurrentEvent = new EventSettings();

            CurrentEvent.VisualImagePath = "";

            if (!string.IsNullOrWhiteSpace(TxtEventName.Text))
                PerformSilentSave();

            RefreshVisualModal();
        }

        /// <summary>
        /// Stops playback and drops the media source before hiding the modal, so the clip does not
        /// keep playing behind the dashboard.
        /// </summary>
        private void BtnCloseVisualModal_Click(object sender, RoutedEventArgs e)
        {
            StopVisualPreviewMedia();
            MediaVisualPreview.Source = null;
            VisualModalOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rewinds and replays on every end, so a video visual loops for as long as the modal is
        /// open.
        /// </summary>
        private void MediaVisualPreview_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaVisualPreview.Position = TimeSpan.Zero;
            MediaVisualPreview.Play();
        }

        /// <summary>
        /// On a playback failure the modal falls back to the error empty state and hides both
        /// previews.
        /// </summary>
        private void MediaVisualPreview_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            StopVisualPreviewMedia();
            MediaVisualPreview.Source = null;
            MediaVisualPreview.Visibility = Visibility.Collapsed;
            ImgVisualPreview.Visibility = Visibility.Collapsed;
            TxtVisualEmptyState.Visibility = Visibility.Visible;
            TxtVisualEmptyState.Text = "Current visual could not be loaded";
        }
        // ── Offline mode: apply visual restrictions and update button states ──
        private void ApplyAccessRestrictions()
        {
            // Reads the offline flag once, and every control below is set from that value.
            // Offline, cloud sync and erase are disabled and dimmed. The QR button stays enabled
            // in both modes with only its tooltip changed, and the auth button switches between
            // login and logout.
            bool offline = FirebaseAuthService.IsOfflineMode;

            OfflineBanner.Visibility       = offline ? Visibility.Visible   : Visibility.Collapsed;
            BtnSyncCloud.IsEnabled         = !offline;
            BtnSyncCloud.Opacity           = offline ? 0.35 : 1.0;
            BtnSyncCloud.ToolTip           = offline ? "Not available in offline mode" : "Check Cloud for New Events";

            BtnViewEventQr.IsEnabled = true;
            BtnViewEventQr.Opacity   = 1.0;
            BtnViewEventQr.ToolTip   = offline ? "View Local Event QR" : "View Event QR";

            BtnAuthAction.Content          = offline ? "🔑" : "🚪";
            BtnAuthAction.ToolTip          = offline ? "Login" : "Logout";

            BtnDeleteEvent.IsEnabled       = !offline;
            BtnDeleteEvent.Opacity         = offline ? 0.35 : 1.0;
            BtnDeleteEvent.ToolTip         = offline ? "Not available in offline mode" : "Erase Cloud Event";

            // The camera status is overwritten only when offline. Online, the existing status text
            // and colour are left as they are.
            if (offline)
            {
                TxtDashboardCameraStatus.Text       = "Offline Mode";
                TxtDashboardCameraStatus.Foreground = new SolidColorBrush(Colors.Gray);
            }
        }

        // ── Auth: logout (returns to login) or login-from-offline ─────────────
        private void BtnAuthAction_Click(object sender, RoutedEventArgs e)
        {
            // Both branches sign out, show a new login window and close the dashboard, differing
            // only in the confirmation wording. The login window is shown before this one closes,
            // so a window stays open throughout, which matters under WPF's default shutdown on
            // last window close.
            if (FirebaseAuthService.IsOfflineMode)
            {
                if (MessageBox.Show("Return to the login screen?", "Login",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    FirebaseAuthService.SignOut();
                    new LoginWindow().Show();
                    this.Close();
                }
            }
            else
            {
                if (MessageBox.Show("Are you sure you want to logout?", "Logout",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    FirebaseAuthService.SignOut();
                    new LoginWindow().Show();
                    this.Close();
                }
            }
        }


        /// <summary>
        /// Opens the template editor with a null path as a modal dialog. The form is written to the
        /// model before the editor opens, and after it closes the form is reloaded from the model
        /// and the event is saved silently.
        /// </summary>
        private void BtnNewLayout_Click(object sender, RoutedEventArgs e)
        {
            UpdateModelFromUI();
            TemplateEditor editor = new TemplateEditor(null); 
            editor.ShowDialog();
            UpdateUIFromModel();
            PerformSilentSave();
        }

        /// <summary>
        /// Exports the selected event by copying its stored JSON, overwriting any file already at
        /// the destination. It returns silently when nothing is selected or when the folder has no
        /// JSON named after it, as in Events\Party\Party.json.
        /// </summary>
        private void BtnExportEvent_Click(object sender, RoutedEventArgs e)
        {
            if (EventListBox.SelectedItem == null) return;
            string safeName = GetSelectedEventName();
            string sourceJson = Path.Combine(_eventsDir, safeName, safeName + ".json");
            if (!File.Exists(sourceJson)) return;

            SaveFileDialog sfd = new SaveFileDialog { Title = "Export Portable Event", Filter = "GarreLix Portable Event (*.json)|*.json", FileName = safeName + ".json" };
            if (sfd.ShowDialog() == true)
            {
                try { File.Copy(sourceJson, sfd.FileName, true); MessageBox.Show("Portable Event exported successfully!", "Complete", MessageBoxButton.OK, MessageBoxImage.Information); }
                catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Exports the selected template as standalone JSON under a new name. The item's Tag holds
        /// the template's file path. Cancelling the name prompt or entering a blank name stops the
        /// export before the save dialog opens.
        /// </summary>
        private void BtnExportTemplate_Click(object sender, RoutedEventArgs e)
        {
            ListBoxItem selectedItem = TemplateListBox.SelectedItem as ListBoxItem;
            if (selectedItem != null && selectedItem.Tag != null)
            {
                string sourcePath = selectedItem.Tag.ToString();
                if (!File.Exists(sourcePath)) return;
                
                string originalName = Path.GetFileNameWithoutExtension(sourcePath);
                string newTemplateName = ShowInputDialog("Template Name", originalName);
                if (string.IsNullOrWhiteSpace(newTemplateName)) return;

                SaveFileDialog sfd = new SaveFileDialog
                {
                    Title = "Export Standalone Template",
                    Filter = "JSON Template Files (*.json)|*.json",
                    FileName = newTemplateName + ".json",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (sfd.ShowDialog() == true)
                {
                    try
{
    // 1. Read the original template from disk into our class structure
    string jsonTemplate = File.ReadAllText(sourcePath);
    // A file that deserializes to null writes nothing and shows no message.
    var tmpl = System.Text.Json.JsonSerializer.Deserialize<MainWindow.PrintTemplate>(jsonTemplate);
    
    if (tmpl != null)
    {
        // 2. Enforce the new user-provided name
        tmpl.Name = newTemplateName;

        // 3. Clean empty image layers
        tmpl.Layers.RemoveAll(l => l.LayerType == "ImageLayer" && string.IsNullOrWhiteSpace(l.ImagePath));

        // 4. Embed every existing image file as Base64
        foreach (var layer in tmpl.Layers)
        {
            // Only image layers whose files exist are embedded. Layers pointing at missing files
            // keep their original path.
            if (layer.LayerType == "ImageLayer" && !string.IsNullOrEmpty(layer.ImagePath) && File.Exists(layer.ImagePath))
            {
                byte[] imgBytes = File.ReadAllBytes(layer.ImagePath);
                // Derives the MIME subtype from the extension. For example, Logo.JPG gives ".JPG",
                // then "JPG", then "jpg", which maps to "jpeg", so the layer becomes
                // "data:image/jpeg;base64,…". LoadSmartImage later reads such values by decoding
                // the text after the comma.
                string ext = Path.GetExtension(layer.ImagePath).Replace(".", "").ToLower();
                if (ext == "jpg") ext = "jpeg";

                layer.ImagePath = $"data:image/{ext};base64,{Convert.ToBase64String(imgBytes)}";
            }
        }

        // 5. Serialize Base64 embedded PrintTemplate object
        string finalJsonData = System.Text.Json.JsonSerializer.Serialize(tmpl, new JsonSerializerOptions { WriteIndented = true });
        
        // 6. Save the final JSON to the chosen destination
        File.WriteAllText(sfd.FileName, finalJsonData);

        MessageBox.Show($"'{newTemplateName}' exported successfully!", "Complete");
    }
}
catch (Exception ex)
{
    // Any read, parse or write error ends up here and its message is shown.
    MessageBox.Show($"Error: {ex.Message}");
}
                }
            }
        }

        /// <summary>
        /// The Edit, Remove and Export buttons appear only while a template is selected.
        /// </summary>
        private void TemplateListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool hasSelection = TemplateListBox.SelectedItem != null;
            BtnEditTemplate.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            BtnRemoveTemplate.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
            if (BtnExportTemplate != null) BtnExportTemplate.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnRemoveTemplate_Click(object sender, RoutedEventArgs e)
        {
            UpdateModelFromUI();
            ListBoxItem selectedItem = TemplateListBox.SelectedItem as ListBoxItem;
            if (selectedItem != null && selectedItem.Tag != null)
            {
                string pathToRemove = selectedItem.Tag.ToString();
                // Removes the path from the model before deleting the file. List.Remove drops only
                // the first matching entry and does nothing if the path is absent. The trailing
                // backslash in the prefix test keeps sibling folders out: with _eventsDir
                // C:\Events, C:\Events2\t.json is kept while C:\Events\A\t.json is deleted.
                CurrentEvent.TemplatePaths.Remove(pathToRemove);
                // Only the event's own copies are deleted; a file chosen with Load Template stays where it is.
                try { if (pathToRemove.StartsWith(_eventsDir + "\\", StringComparison.OrdinalIgnoreCase) && File.Exists(pathToRemove)) File.Delete(pathToRemove); } catch (Exception) { }
                // Deletion errors are ignored, so the list is still redrawn and the event saved.
                UpdateUIFromModel();
                PerformSilentSave(); 
            }
        }

        /// <summary>
        /// Opens the template editor on the selected template's path as a modal dialog, then
        /// reloads the form from the model and saves silently. With no selection nothing happens.
        /// </summary>
        private void BtnEditTemplate_Click(object sender, RoutedEventArgs e)
        {
            UpdateModelFromUI();
            ListBoxItem selectedItem = TemplateListBox.SelectedItem as ListBoxItem;
            if (selectedItem != null && selectedItem.Tag != null)
            {
                TemplateEditor editor = new TemplateEditor(selectedItem.Tag.ToString());
                editor.ShowDialog(); 
                UpdateUIFromModel();
                PerformSilentSave(); 
            }
        }

        // Import Portable Event with duplicate verification
        private void BtnImportEvent_Click(object sender, RoutedEventArgs e)
        {
            // Imports a portable event JSON as a new local event. It refuses when a folder with
            // the sanitised name already exists, or when an existing event JSON has the same
            // R2KeyPrefix. Otherwise it creates the event folders, unpacks the templates, writes
            // the package as the event's JSON, then reloads the list and selects the new event.
            OpenFileDialog ofd = new OpenFileDialog { Title = "Import Portable Event", Filter = "JSON Files (*.json)|*.json" };
            if (ofd.ShowDialog() == true)
            {
                try
                {
                    string jsonString = File.ReadAllText(ofd.FileName);
                    var package = System.Text.Json.JsonSerializer.Deserialize<EventExportPackage>(jsonString);

                    // A file without Settings is ignored without a message.
                    if (package == null || package.Settings == null) return;

                    var meta = package.Settings;

                    // ── 1. Check if an event with the EXACT same name is already added ──
                    string safeName = string.Join("_", meta.EventName.Split(Path.GetInvalidFileNameChars()));
                    // Sanitises the name by splitting on invalid file-name characters and
                    // rejoining with underscores. For example, "Spring: Gala?" splits into
                    // "Spring", " Gala" and "" and becomes "Spring_ Gala_".
                    string targetDir = Path.Combine(_eventsDir, safeName);

                    if (Directory.Exists(targetDir))
                    {
                        MessageBox.Show($"An event named '{meta.EventName}' is already loaded in your dashboard.\n\n" +
                                        "Import cancelled to prevent overwriting or cloud data conflicts.",
                                        "Duplicate Event Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // ── 2. Check if an event with the SAME CLOUD ID (R2KeyPrefix) is already loaded ──
                    if (!string.IsNullOrEmpty(meta.R2KeyPrefix))
                    {
                        // Checks the JSON named after each top-level event folder for a matching
                        // cloud prefix, and the first match aborts the import.
                        var directories = Directory.GetDirectories(_eventsDir);
                        foreach (var dir in directories)
                        {
                            var folderName = Path.GetFileName(dir);
                            var jsonPath = Path.Combine(dir, folderName + ".json");
                            if (File.Exists(jsonPath))
                            {
                                // An unreadable or malformed existing event is skipped rather than
                                // stopping the scan.
                                try
                                {
                                    string existingJson = File.ReadAllText(jsonPath);
                                    var existingPackage = System.Text.Json.JsonSerializer.Deserialize<EventExportPackage>(existingJson);
                                    if (existingPackage?.Settings != null &&
                                        existingPackage.Settings.R2KeyPrefix == meta.R2KeyPrefix)
                                    {
                                        MessageBox.Show($"The event '{existingPackage.Settings.EventName}' is already using this Cloud ID.\n\n" +
                                                        "Import cancelled to prevent accidental deletion of shared cloud files.",
                                                        "Cloud Conflict Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        return;
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    // Create native event folders immediately
                    Directory.CreateDirectory(targetDir);
                    // CreateDirectory does nothing for folders that already exist, so these calls
                    // do not fail on repeats.
                    Directory.CreateDirectory(Path.Combine(targetDir, "QRCodes"));
                    Directory.CreateDirectory(Path.Combine(targetDir, "RawCaptures"));
                    Directory.CreateDirectory(Path.Combine(targetDir, "Prints"));
                    string templatesDir = Path.Combine(targetDir, "Templates");

                    // Unpack Templates to the structured folder
                    meta.TemplatePaths = WriteTemplatesFromRawJson(jsonString, templatesDir);
                    
                    // Persist it cleanly as a properly formatted Event
                    package.Settings = meta;
                    package.Settings.TemplatePaths = new List<string>();
                    // Writes the package under the sanitised name as Folder\Folder.json, the same
                    // layout that export and the duplicate scan look for.
                    File.WriteAllText(Path.Combine(targetDir, safeName + ".json"), System.Text.Json.JsonSerializer.Serialize(package, new JsonSerializerOptions { WriteIndented = true }));
                    
                    LoadEventList();
                    // Selects the imported event once the list has been rebuilt.
                    SelectEventListItem(safeName);
                    MessageBox.Show($"Event '{safeName}' imported successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex) { MessageBox.Show("Import failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Treats a value as video only if it names an existing file with one of the listed
        /// extensions, compared case-insensitively. Base64 data, empty values and missing files all
        /// give false.
        /// </summary>
        public static bool IsVideoVisual(string visualSource)
        {
            if (string.IsNullOrWhiteSpace(visualSource) || !File.Exists(visualSource))
                return false;

            string extension = Path.GetExtension(visualSource).ToLowerInvariant();
            return extension == ".mp4" || extension == ".mpg" || extension == ".mov" ||
                   extension == ".avi" || extension == ".wmv" || extension == ".m4v" ||
                   extension == ".mpeg" || extension == ".webm";
        }

        /// <summary>
        /// Accepts an existing video file or anything LoadSmartImage can decode, including Base64
        /// image data.
        /// </summary>
        public static bool IsSupportedVisual(string visualSource)
        {
            return IsVideoVisual(visualSource) || LoadSmartImage(visualSource) != null;
        }

        /// <summary>
        /// Builds a frozen bitmap from a data URI, bare Base64 text or an existing file path. It
        /// returns null for blank input, video files, missing files and anything that fails to
        /// decode.
        /// </summary>
        public static BitmapImage LoadSmartImage(string imageSource)
        {
            if (string.IsNullOrWhiteSpace(imageSource)) return null;
            try
            {
                if (IsVideoVisual(imageSource))
                    return null;

                // If it's embedded Base64 string format or matches pattern
                if (imageSource.StartsWith("data:image", StringComparison.OrdinalIgnoreCase) || IsLikelyBase64(imageSource))
                {
                    string base64Data = imageSource;
                    int commaIndex = imageSource.IndexOf(',');
                    // For a data URI only the text after the first comma is decoded. Bare Base64
                    // has no comma and is used whole.
                    if (commaIndex >= 0) base64Data = imageSource.Substring(commaIndex + 1);

                    byte[] bytes = Convert.FromBase64String(base64Data);
                    using (var stream = new MemoryStream(bytes))
                    {
                        BitmapImage bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads all pixels during EndInit, so disposing the stream on
                        // return is fine. Freeze makes the bitmap read-only and usable from other
                        // threads.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = stream;
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                }
                else if (File.Exists(imageSource))
                {
                    // Load as a regular file path
                    BitmapImage bmp = new BitmapImage();
                    bmp.BeginInit();
                    // With OnLoad, the image file is also not held open after loading.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(imageSource, UriKind.Absolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch { }
            // Reached for values that are neither Base64 nor an existing file, and after any
            // decode error.
            return null;
        }

        /// <summary>
        /// Guesses whether text is bare Base64. Anything containing a slash or backslash counts as
        /// a path. The rest must have a length divisible by four and contain only Base64 characters
        /// with at most three trailing equals signs, so "QUJD" passes while "abc" fails on length.
        /// </summary>
        private static bool IsLikelyBase64(string s)
        {
            if (s.Contains("\\") || s.Contains("/")) return false; // Treat anything with slashes as a file path
            s = s.Trim();
            return (s.Length % 4 == 0) && Regex.IsMatch(s, @"^[a-zA-Z0-9\+/]*={0,3}$");
        }
        // Helper to read the PIN from the Registry
        string GetSystemPin()
        {
            // Reads the stored PIN from HKCU\SOFTWARE\VallaTro, creating the key if it is absent.
            // A missing value or any registry error returns the built-in default.
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\VallaTro"))
                {
                    var val = key.GetValue("SystemPin");
                    if (val != null) return val.ToString();
                }
            }
            catch { }
            return "1234"; 
        }

        // Helper to save the PIN to the Registry
        private void SetSystemPin(string newPin)
        {
            // Writes the PIN under the same key that GetSystemPin reads, showing a message if the
            // write fails.
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\VallaTro"))
                {
                    key.SetValue("SystemPin", newPin);
                }
            }
            catch (Exception ex) { MessageBox.Show("Failed to save PIN: " + ex.Message); }
        }

        // ── Screen Orientation Settings Methods ──
        public static string GetScreenOrientation()
        {
            // Reads the saved orientation. A missing value or any registry error yields Landscape.
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\VallaTro"))
                {
                    var val = key.GetValue("ScreenOrientation");
                    if (val != null) return val.ToString();
                }
            }
            catch { }
            return "Landscape";
        }

        private void SetScreenOrientation(string orientation)
        {
            try
            {
                // Stores the orientation under the same key that GetScreenOrientation reads.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\VallaTro"))
                {
                    key.SetValue("ScreenOrientation", orientation);
                }
            }
            catch (Exception ex) { MessageBox.Show("Failed to save orientation: " + ex.Message); }
        }

        private void CmbScreenOrientation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An item without a Tag falls back to Landscape. The choice is saved before the layout
            // is applied.
            if (CmbScreenOrientation.SelectedItem is ComboBoxItem item)
            {
                string orientation = item.Tag?.ToString() ?? "Landscape";
                SetScreenOrientation(orientation);
                ApplyOrientationLayout(orientation);
            }
        }
    }
}
