/*
 * Saves the event being edited to a folder on disk, pushes it to cloud services when it has a
 * cloud prefix, opens a capture window from the saved file, and deletes one booth's local folder.
 * PerformSilentSave is the shared first step: the save and launch handlers both call it, and
 * launch then reads back the JSON file it wrote. Folder and file names are therefore built the
 * same way in both places: the name with invalid file-name characters replaced, plus an optional
 * "-BoothN" suffix. Saving replaces CurrentEvent with the newly built settings, and later code
 * finds the event folder through its EventName.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using VallaTro.Models;

namespace VallaTro
{
    public partial class EventDashboard : Window
    {
        /// <summary>
        /// Returns false only when the name box is blank, or holds the untouched "New Event" on an
        /// event with no cloud prefix. In every other case it returns true, even when a file write
        /// or a cloud push fails, because those errors are swallowed. A template that cannot be
        /// read still raises a message box, so the save is not fully silent.
        /// </summary>
        private bool PerformSilentSave()
        {
            if (string.IsNullOrWhiteSpace(TxtEventName.Text)) return false;
            // A placeholder name is accepted only for an event that already has a cloud prefix.
            if (TxtEventName.Text.Trim() == "New Event" && string.IsNullOrEmpty(CurrentEvent?.R2KeyPrefix)) return false;

            // --- Keep the booth suffix of the current name so it is not lost or stacked ---
            string incomingName = CurrentEvent?.EventName ?? "";
            // The suffix comes from the name the event was loaded with, not from the text box, so
            // typing "Gala" for an event loaded as "Party-Booth2" saves it as "Gala-Booth2". The $
            // anchor means only a trailing suffix counts.
            var boothMatch = System.Text.RegularExpressions.Regex.Match(incomingName, @"-Booth\d+$");
            string safeBoothSuffix = boothMatch.Success ? boothMatch.Value : "";

            if (string.IsNullOrEmpty(safeBoothSuffix))
            {
                // Fall back to the booth number in the cloud prefix
                if (!string.IsNullOrEmpty(CurrentEvent?.R2KeyPrefix))
                {
                    // Only the first "booth-" followed by digits is used, so a prefix containing
                    // "booth-3" gives the suffix "-Booth3".
                    var pMatch = System.Text.RegularExpressions.Regex.Match(CurrentEvent.R2KeyPrefix, @"booth-(\d+)");
                    if (pMatch.Success) safeBoothSuffix = $"-Booth{pMatch.Groups[1].Value}";
                }
            }

            string finalSaveName = TxtEventName.Text.Trim() + safeBoothSuffix;
            // Each invalid file-name character becomes one underscore, so "A/B" becomes "A_B". The
            // save and launch handlers repeat this exact expression, so any change here must be
            // made there too.
            string safeEventName = string.Join("_", finalSaveName.Split(Path.GetInvalidFileNameChars()));
            // The loaded name is cleaned the same way, so the rename check below compares like
            // with like.
            string oldName = string.Join("_", (incomingName).Split(Path.GetInvalidFileNameChars()));
            string eventDir = Path.Combine(_eventsDir, safeEventName);
            
            // --- Move the existing folder along when the name changes ---
            if (!string.Equals(safeEventName, oldName, StringComparison.OrdinalIgnoreCase))
            {
                string oldDir = Path.Combine(_eventsDir, oldName);
                // The folder is moved only when the old one exists and the target does not. If the
                // target already exists, nothing is moved and the save writes into the existing
                // target folder.
                if (Directory.Exists(oldDir) && !Directory.Exists(eventDir))
                {
                    try {
                        Directory.Move(oldDir, eventDir);
                        
                        // The event's JSON file inside the folder is named after the folder, so it
                        // is renamed to match the new folder name.
                        string internalOldJson = Path.Combine(eventDir, $"{oldName}.json");
                        string internalNewJson = Path.Combine(eventDir, $"{safeEventName}.json");
                        if (File.Exists(internalOldJson) && !File.Exists(internalNewJson))
                            File.Move(internalOldJson, internalNewJson);

                        // oldTmpl still names the old location after the move, which is what the
                        // stored template paths point to. Without rewriting these list item tags,
                        // the File.Exists check further down would fail and the templates would
                        // drop out of the save.
                        string oldTmpl = Path.Combine(oldDir, "Templates");
                        string newTmpl = Path.Combine(eventDir, "Templates");
                        foreach (ListBoxItem item in TemplateListBox.Items) {
                            string p = item.Tag?.ToString() ?? "";
                            if (p.StartsWith(oldTmpl, StringComparison.OrdinalIgnoreCase))
                                item.Tag = newTmpl + p.Substring(oldTmpl.Length);
                        }
                    } catch (Exception) {
                        // Any exception inside the move block sends the save back to the old
                        // folder and the old name.
                        eventDir = Path.Combine(_eventsDir, oldName);
                        safeEventName = oldName;
                        finalSaveName = incomingName;
                    }
                }
            }

            // CreateDirectory does nothing when the folder exists. These calls make sure a new
            // event has the full subfolder layout.
            Directory.CreateDirectory(eventDir);
            Directory.CreateDirectory(Path.Combine(eventDir, "QRCodes"));
            Directory.CreateDirectory(Path.Combine(eventDir, "RawCaptures"));
            Directory.CreateDirectory(Path.Combine(eventDir, "Prints"));
            Directory.CreateDirectory(Path.Combine(eventDir, "Templates"));

            // Most settings are copied from CurrentEvent, and the booth options come from the UI.
            // A countdown or preview box that does not parse as a number falls back to 5, so "abc"
            // gives 5. TemplatePaths starts empty here and is filled after the file is written.
            EventExportPackage package = new EventExportPackage
            {
                Settings = new EventSettings
                {
                    EventName = finalSaveName,
                    CloudLink = CurrentEvent.CloudLink, MainGalleryLink = CurrentEvent.MainGalleryLink, R2KeyPrefix = CurrentEvent.R2KeyPrefix, VisualImagePath = CurrentEvent.VisualImagePath, AllBoothPrefixes = CurrentEvent.AllBoothPrefixes, PrinterName = CurrentEvent.PrinterName, PaperSizeName = CurrentEvent.PaperSizeName, PrintLandscape = CurrentEvent.PrintLandscape, DevModeBase64 = CurrentEvent.DevModeBase64, TemplatePaths = new List<string>(),
                    IsStaticBoothMode = TglStaticBoothMode.IsChecked ?? false, AutoPrintAfterSession = TglAutoPrint.IsChecked ?? false,
                    StaticBoothCountdownSeconds = int.TryParse(TxtCountdown.Text, out int countdown) ? countdown : 5, StaticBoothPreviewSeconds = int.TryParse(TxtPreviewTimeout.Text, out int preview) ? preview : 5
                }
            };
            if (string.IsNullOrEmpty(package.Settings.Source)) package.Settings.Source = "vallatro";
            package.Settings.EventId = ExtractEventIdFromPrefix(CurrentEvent?.R2KeyPrefix, package.Settings.EventId);

            // These two lists run in parallel: index i of one always matches index i of the other,
            // because both are added to together only when a template is processed without error.
            List<string> templateContents = new List<string>();
            List<string> templateSources = new List<string>();
            foreach (ListBoxItem item in TemplateListBox.Items)
            {
                // Each template list item keeps the full path of its template file in Tag.
                string srcPath = item.Tag.ToString();
                if (File.Exists(srcPath))
                {
                    try {
                        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(srcPath));
                        using var stream = new MemoryStream();
                        // The template is rebuilt property by property, keeping the root order.
                        // Name is set from the file name, Layers is filtered and its images
                        // embedded, and every other property is copied unchanged. If the template
                        // has no Name property, none is added.
                        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                        {
                            writer.WriteStartObject();
                            foreach (var prop in doc.RootElement.EnumerateObject())
                            {
                                // A file named "Wedding.json" gets the Name "Wedding", whatever
                                // the stored value was.
                                if (prop.Name == "Name") writer.WriteString("Name", Path.GetFileNameWithoutExtension(srcPath));
                                else if (prop.Name == "Layers" && prop.Value.ValueKind == JsonValueKind.Array)
                                {
                                    writer.WritePropertyName("Layers"); writer.WriteStartArray();
                                    foreach (var layer in prop.Value.EnumerateArray())
                                    {
                                        // A LayerType or ImagePath that is not a string makes
                                        // GetString throw. The catch below then skips the whole
                                        // template.
                                        string type = layer.TryGetProperty("LayerType", out var tProp) ? tProp.GetString() : "";
                                        string imgPath = layer.TryGetProperty("ImagePath", out var iProp) ? iProp.GetString() : "";
                                        // An image layer with no path is dropped from the layer
                                        // array entirely.
                                        if (type == "ImageLayer" && string.IsNullOrWhiteSpace(imgPath)) continue;
                                        writer.WriteStartObject();
                                        foreach (var lProp in layer.EnumerateObject())
                                        {
                                            // Only image files that exist on disk are embedded. A
                                            // path that is already a "data:" URI, or that points
                                            // to a missing file, is copied through unchanged, so
                                            // saving an already embedded template again does not
                                            // change its images.
                                            if (lProp.Name == "ImagePath" && type == "ImageLayer" && !string.IsNullOrEmpty(imgPath) && !imgPath.StartsWith("data:") && File.Exists(imgPath))
                                            {
                                                byte[] bytes = File.ReadAllBytes(imgPath);
                                                // The MIME subtype comes only from the extension:
                                                // ".JPG" gives "image/jpeg" and ".png" gives
                                                // "image/png".
                                                string ext = Path.GetExtension(imgPath).ToLower().TrimStart('.');
                                                if (ext == "jpg") ext = "jpeg";
                                                writer.WriteString("ImagePath", $"data:image/{ext};base64,{Convert.ToBase64String(bytes)}");
                                            } else lProp.WriteTo(writer);
                                        }
                                        writer.WriteEndObject();
                                    }
                                    writer.WriteEndArray();
                                }
                                else prop.WriteTo(writer);
                            }
                            writer.WriteEndObject();
                        }
                        // The writer's using block has ended at this point, so all of its output
                        // has been flushed into the stream.
                        templateContents.Add(Encoding.UTF8.GetString(stream.ToArray()));
                        templateSources.Add(srcPath);
                    } catch (Exception ex) { MessageBox.Show($"The template '{Path.GetFileNameWithoutExtension(srcPath)}' could not be read and is left out of the saved event.\n\n{ex.Message}", "Template Skipped", MessageBoxButton.OK, MessageBoxImage.Warning); }
                }
            }

            // The launch handler rebuilds this same path to read the event back.
            string path = Path.Combine(eventDir, $"{safeEventName}.json");

            string templatesJson;
            // A bare array of the cleaned templates, used only by the cloud template sync below.
            using (var templatesStream = new System.IO.MemoryStream())
            {
                using (var w = new System.Text.Json.Utf8JsonWriter(templatesStream, new System.Text.Json.JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartArray();
                    foreach (var tStr in templateContents)
                    {
                        // Each template string is parsed again so it is nested as a JSON object,
                        // not written as an escaped string.
                        using var doc = System.Text.Json.JsonDocument.Parse(tStr);
                        doc.RootElement.WriteTo(w);
                    }
                    w.WriteEndArray();
                }
                templatesJson = System.Text.Encoding.UTF8.GetString(templatesStream.ToArray());
            }

            using (var packageStream = new System.IO.MemoryStream())
            {
                using (var pw = new System.Text.Json.Utf8JsonWriter(packageStream, new System.Text.Json.JsonWriterOptions { Indented = true }))
                {
                    pw.WriteStartObject();
                    pw.WritePropertyName("Settings");
                    // Settings goes through JsonSerializer with default naming, and is then parsed
                    // so the indented writer can nest it. The launch handler deserializes with the
                    // same defaults.
                    string settingsJson = System.Text.Json.JsonSerializer.Serialize(package.Settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
                    using (var settingsDoc = System.Text.Json.JsonDocument.Parse(settingsJson))
                    {
                        settingsDoc.RootElement.WriteTo(pw);
                    }
                    pw.WritePropertyName("Templates");
                    pw.WriteStartArray();
                    foreach (var tStr in templateContents)
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(tStr);
                        doc.RootElement.WriteTo(pw);
                    }
                    pw.WriteEndArray();
                    pw.WriteEndObject();
                }
                // WriteAllBytes replaces any earlier event file at this path.
                File.WriteAllBytes(path, packageStream.ToArray());
            }

            // Write the cleaned template contents back to their source files
            for (int i = 0; i < templateContents.Count; i++)
            {
                // The source files receive the embedded-image versions, so each template file
                // becomes self-contained. Each failed write is ignored on its own.
                try { File.WriteAllText(templateSources[i], templateContents[i]); } catch { }
            }

            // From here on CurrentEvent is the object just saved, and print settings are reloaded
            // from it.
            CurrentEvent = package.Settings;
            PrintSettingsStore.Load(CurrentEvent);
            // Paths are rebuilt from every list entry, including templates that failed to parse
            // and are missing from the file.
            CurrentEvent.TemplatePaths = new List<string>();
            foreach (ListBoxItem item in TemplateListBox.Items) CurrentEvent.TemplatePaths.Add(item.Tag.ToString());

            if (!string.IsNullOrEmpty(CurrentEvent.R2KeyPrefix))
            {
                // "users/u1/x/e7/booth-2" gives user "u1", event "e7" and booth "2". A prefix with
                // no "users" first segment, such as "x/e7/booth-2", gives an empty user and takes
                // the event from the second segment.
                var prefixSegments = CurrentEvent.R2KeyPrefix.Split('/');
                bool isFullPath = prefixSegments[0] == "users";
                string uId = isFullPath && prefixSegments.Length >= 2 ? prefixSegments[1] : "";
                string eId = isFullPath ? (prefixSegments.Length >= 4 ? prefixSegments[3] : "") : (prefixSegments.Length >= 2 ? prefixSegments[1] : "");
                string boothId = prefixSegments.FirstOrDefault(p => p.StartsWith("booth-"))?.Replace("booth-", "");

                // Cloud work and booth syncing happen only when both the event and the booth id
                // were found.
                if (!string.IsNullOrEmpty(eId) && !string.IsNullOrEmpty(boothId))
                {
                    // The exact bytes just written are sent, so the cloud copy matches the local
                    // file.
                    string configJson = File.ReadAllText(path);
                    // These calls are not awaited, so the save goes on without waiting for them.
                    Services.Cloud.CloudApiClient.PushConfigToR2Async(uId, eId, boothId, configJson);
                    Services.Cloud.CloudApiClient.SyncTemplatesToEventConfigsAsync(eId, templatesJson);
                    // The hotfolder file name joins the event and booth ids, for example
                    // "e7_Booth2.json".
                    Services.Cloud.CloudApiClient.PushToHotfolderAsync($"{eId}_Booth{boothId}.json", configJson);

                    // --- Rename the event in the cloud if the base name changed ---
                    string newNameFromDashboard = TxtEventName.Text.Trim();
                    // The loaded name without its suffix is compared to the text box, ignoring
                    // case. "Party-Booth2" against "party" counts as no change.
                    string oldNameStripped = System.Text.RegularExpressions.Regex.Replace(incomingName.Trim(), @"-Booth\d+$", "").Trim();
                    bool isBaseNameChanging = !string.IsNullOrEmpty(newNameFromDashboard) && !string.Equals(newNameFromDashboard, oldNameStripped, StringComparison.OrdinalIgnoreCase);

                    if (isBaseNameChanging)
                        Services.Cloud.CloudApiClient.RenameEventAsync(eId, newNameFromDashboard);

                    // The saved package is parsed once and used as the template for every booth
                    // folder.
                    string jsonContent = File.ReadAllText(path);

                    using (JsonDocument jsonDoc = JsonDocument.Parse(jsonContent))
                    {
                        // --- Bring every local booth folder of this event in line with the saved settings ---
                        foreach (string boothFolder in FindAllBoothFoldersByEventId(eId))
                        {
                            string folderName = Path.GetFileName(boothFolder);
                            // A booth folder is handled only if it holds a JSON file named after
                            // the folder itself.
                            string boothIdentityJson = Path.Combine(boothFolder, $"{folderName}.json");
                            if (!File.Exists(boothIdentityJson)) continue;

                            string branchR2Prefix = "";
                            string branchCloudLink = "";
                            try
                            {
                                using (var boothDoc = JsonDocument.Parse(File.ReadAllText(boothIdentityJson)))
                                {
                                    if (boothDoc.RootElement.TryGetProperty("Settings", out var settings))
                                    {
                                        // Each booth keeps its own prefix and cloud link. If the
                                        // file cannot be read, both stay empty.
                                        branchR2Prefix = settings.TryGetProperty("R2KeyPrefix", out var r) ? r.GetString() ?? "" : "";
                                        branchCloudLink = settings.TryGetProperty("CloudLink", out var c) ? c.GetString() ?? "" : "";
                                    }
                                }
                            }
                            catch { }

                            // The booth number comes from the booth's own prefix and is empty when
                            // the prefix has no "booth-" segment.
                            string branchNum = branchR2Prefix.Split('/').FirstOrDefault(seg => seg.StartsWith("booth-"))?.Replace("booth-", "") ?? "";
                            // The folder name's own suffix takes priority, and the prefix number
                            // is the fallback.
                            string branchSuffix = System.Text.RegularExpressions.Regex.Match(folderName, @"-Booth\d+$").Value;
                            if (string.IsNullOrEmpty(branchSuffix) && !string.IsNullOrEmpty(branchNum))
                                branchSuffix = $"-Booth{branchNum}";

                            // With the base name unchanged, the folder keeps its current name.
                            string branchEventName = isBaseNameChanging
                                ? string.Join("_", (newNameFromDashboard + branchSuffix).Split(Path.GetInvalidFileNameChars()))
                                : folderName;
                            string renamedFolder = Path.Combine(_eventsDir, branchEventName);

                            bool useRenamedFolder = false;
                            // If the target folder already exists, nothing is moved, but the files
                            // are written into that existing folder and the old folder is left as
                            // it is.
                            if (isBaseNameChanging && !string.Equals(folderName, branchEventName, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!Directory.Exists(renamedFolder))
                                {
                                    try
                                    {
                                        Directory.Move(boothFolder, renamedFolder);
                                        string movedOldJson = Path.Combine(renamedFolder, $"{folderName}.json");
                                        string movedNewJson = Path.Combine(renamedFolder, $"{branchEventName}.json");
                                        if (File.Exists(movedOldJson) && !File.Exists(movedNewJson))
                                            File.Move(movedOldJson, movedNewJson);
                                        // Set only after the move succeeds. A failed move leaves
                                        // the updates in the original folder.
                                        useRenamedFolder = true;
                                    }
                                    catch { }
                                }
                                else
                                {
                                    useRenamedFolder = true;
                                }
                            }

                            string targetFolder = useRenamedFolder ? renamedFolder : boothFolder;
                            // The identity file is always named after branchEventName. When
                            // nothing was renamed, this is the same as the folder name.
                            string updatedIdentityJson = Path.Combine(targetFolder, $"{branchEventName}.json");

                            string boothJson = "";
                            try
                            {
                                using var identityStream = new System.IO.MemoryStream();
                                using (var iw = new System.Text.Json.Utf8JsonWriter(identityStream, new System.Text.Json.JsonWriterOptions { Indented = true }))
                                {
                                    // The result is a copy of the saved package with three
                                    // settings replaced by the booth's own values: EventName,
                                    // R2KeyPrefix and CloudLink. Templates and all other settings
                                    // are taken from the event just saved.
                                    iw.WriteStartObject();
                                    foreach (var prop in jsonDoc.RootElement.EnumerateObject())
                                    {
                                        if (prop.Name == "Settings")
                                        {
                                            iw.WritePropertyName("Settings");
                                            iw.WriteStartObject();
                                            foreach (var sp in prop.Value.EnumerateObject())
                                            {
                                                // Only properties already present are replaced, so
                                                // no property is added.
                                                if (sp.Name == "EventName") iw.WriteString("EventName", branchEventName);
                                                else if (sp.Name == "R2KeyPrefix") iw.WriteString("R2KeyPrefix", branchR2Prefix);
                                                else if (sp.Name == "CloudLink") iw.WriteString("CloudLink", branchCloudLink);
                                                else sp.WriteTo(iw);
                                            }
                                            iw.WriteEndObject();
                                        }
                                        else { prop.WriteTo(iw); }
                                    }
                                    iw.WriteEndObject();
                                }
                                boothJson = System.Text.Encoding.UTF8.GetString(identityStream.ToArray());
                            }
                            catch { continue; }

                            // A booth whose identity file cannot be written still gets its
                            // templates below.
                            try { System.IO.File.WriteAllText(updatedIdentityJson, boothJson); } catch { }

                            // Templates are copied by file name and overwrite any file with the
                            // same name.
                            string targetTemplatesDir = Path.Combine(targetFolder, "Templates");
                            Directory.CreateDirectory(targetTemplatesDir);
                            for (int i = 0; i < templateContents.Count; i++)
                            {
                                try
                                {
                                    string templateFileName = Path.GetFileName(templateSources[i]);
                                    File.WriteAllText(Path.Combine(targetTemplatesDir, templateFileName), templateContents[i]);
                                }
                                catch { }
                            }

                            // A booth whose number matches the booth just saved is skipped, since
                            // it was already pushed above. Prefixes containing "/community" are
                            // not pushed.
                            if (branchNum != boothId && !branchR2Prefix.Contains("/community"))
                            {
                                Services.Cloud.CloudApiClient.PushConfigToR2Async(uId, eId, branchNum, boothJson);
                                Services.Cloud.CloudApiClient.PushToHotfolderAsync($"{eId}_Booth{branchNum}.json", boothJson);
                            }
                        }

                        if (isBaseNameChanging)
                        {
                            // After a rename, the list is reloaded and the new name selected, so
                            // the list does not show folders that no longer exist.
                            this.Dispatcher.Invoke(() =>
                            {
                                LoadEventList();
                                SelectEventListItem(safeEventName);
                            });
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Always saves first, and publishes only events that have no cloud prefix yet while the
        /// app is online.
        /// </summary>
        private async void BtnSaveEvent_Click(object sender, RoutedEventArgs e)
        {
            // A false result only ever means an event-name problem, which is why the message asks
            // for a name.
            if (!PerformSilentSave()) {
                MessageBox.Show("Please enter an event name.", "Missing Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            LoadEventList();

            // EventName now holds the name the save actually used, or the loaded name if the
            // folder move failed. Either way this matches the folder that was written.
            string safeEventName = string.Join("_", (CurrentEvent.EventName ?? TxtEventName.Text.Trim()).Split(Path.GetInvalidFileNameChars()));
            SelectEventListItem(safeEventName);

            // Having a cloud prefix is what marks an event as already published.
            bool alreadyCloud = !string.IsNullOrEmpty(CurrentEvent.R2KeyPrefix);

            // Offline with no prefix = local only, can't publish anyway
            if (!alreadyCloud && !Services.Auth.FirebaseAuthService.IsOfflineMode)
            {
                // The button stays disabled while publishing, to block a second click. The finally
                // block re-enables it even if publishing throws.
                if (sender is Button btn) btn.IsEnabled = false;
                try { await PublishEventAsync(); }
                finally { if (sender is Button btn2) btn2.IsEnabled = true; }
                safeEventName = string.Join("_", (CurrentEvent.EventName ?? TxtEventName.Text.Trim()).Split(Path.GetInvalidFileNameChars())); // a first publish adds -BoothN

                LoadEventList();
                SelectEventListItem(safeEventName);
                UpdateEventIdLabel();
                return;
            }

            // Local-only events skip the label update.
            if (alreadyCloud) UpdateEventIdLabel();

            this.Dispatcher.Invoke(() =>
            {
                ShowStatusBanner();
                StatusBanner.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(alreadyCloud ? "#0F9D58" : "#007ACC"));
                TxtStatus.Text = alreadyCloud ? "Event saved and published to dashboard!" : "Saved locally. Connect online and save again to publish to the dashboard.";
                StatusIcon.Text = alreadyCloud ? "✅" : "ℹ️";
            });

            // Cancelling the earlier timer stops it from hiding this new banner early. Cloud saves
            // hide after 3 seconds and local saves after 5.
            _statusHideCts?.Cancel();
            _statusHideCts = new CancellationTokenSource();
            CancellationToken token = _statusHideCts.Token;

            // ContinueWith runs on the thread pool, so hiding the banner has to go back through
            // the Dispatcher. A cancelled delay skips the hide.
            Task.Delay(alreadyCloud ? 3000 : 5000, token).ContinueWith(t => {
                if (!t.IsCanceled) this.Dispatcher.Invoke(() => HideStatusBanner());
            }, TaskScheduler.Default);
        }

        private async void BtnLaunch_Click(object sender, RoutedEventArgs e)
        {
            // A selected list item is required, but the event that launches is the one in the
            // editor, found through CurrentEvent after the save.
            if (EventListBox.SelectedItem == null)
            {
                MessageBox.Show(this, "Please select an event from the list on the left to launch.\n\nIf you created a 'New Event', make sure to click 'SAVE' first.", "No Event Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both the clicked button and the header launch button are disabled. Every exit path
            // below turns both back on.
            if (sender is Button btn) btn.IsEnabled = false;
            // Also disable the header launch button for the global bar
            if (BtnLaunch != null) BtnLaunch.IsEnabled = false;
            
            // Yield to allow UI to process the button click / lost focus animation
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

            // Saving first makes the file read below include any unsaved edits.
            if (!PerformSilentSave())
            {
                MessageBox.Show(this, "Please enter a valid Event Name before launching.", "Missing Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (sender is Button btn2) btn2.IsEnabled = true;
                if (BtnLaunch != null) BtnLaunch.IsEnabled = true;
                return;
            }

            // This must build the same folder and file name that PerformSilentSave wrote.
            string safeEventName = string.Join("_", (CurrentEvent?.EventName ?? TxtEventName.Text.Trim()).Split(Path.GetInvalidFileNameChars()));
            string eventDir = Path.Combine(_eventsDir, safeEventName);
            string path = Path.Combine(eventDir, $"{safeEventName}.json");

            try
            {
                // Errors thrown here are caught at the end of the handler and shown as a launch
                // error.
                if (!File.Exists(path)) throw new Exception("Event file not found at:\n" + path);

                string json = File.ReadAllText(path);
                EventExportPackage package = JsonSerializer.Deserialize<EventExportPackage>(json);

                if (package == null || package.Settings == null) throw new Exception("Corrupted event package.");

                package.Settings.IsStaticBoothMode = TglStaticBoothMode.IsChecked ?? false;
                package.Settings.AutoPrintAfterSession = TglAutoPrint.IsChecked ?? false;
                // If a box does not parse, the value already in the file is kept, whereas saving
                // falls back to 5.
                if (int.TryParse(TxtCountdown.Text, out int count)) package.Settings.StaticBoothCountdownSeconds = count;
                if (int.TryParse(TxtPreviewTimeout.Text, out int preview)) package.Settings.StaticBoothPreviewSeconds = preview;

                // Print settings come from the launch package while the capture window is open,
                // and are reloaded from CurrentEvent when it closes.
                VallaTro.Models.PrintSettingsStore.Load(package.Settings);

                // The saved file holds only templates that parsed cleanly, so an event whose
                // templates all failed stops here.
                if (package.Templates == null || package.Templates.Count == 0)
                {
                    MessageBox.Show(this, "Please add at least one template to this event before launching.", "Missing Templates", MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (sender is Button btn2) btn2.IsEnabled = true;
                    if (BtnLaunch != null) BtnLaunch.IsEnabled = true;
                    return;
                }

                // The dashboard stops receiving camera status while the capture window is open.
                // The handler is added back when the window closes or the launch fails.
                CameraManager.OnStatusUpdate -= CameraManager_OnStatusUpdate;

                MainWindow captureWindow = new MainWindow(package.Settings, package.Templates, "All");
                // Force Set orientation on new window before it shows to prevent wide-to-tall stretching
                captureWindow.ApplyOrientationLayout(GetScreenOrientation());

                // ContentRendered can fire more than once, and this flag limits the setup to the
                // first time.
                bool isFirstRender = true;
                captureWindow.ContentRendered += async (s2, e2) => {
                    if (!isFirstRender) return;
                    isFirstRender = false;

                    // The short delay lets the capture window draw before the dashboard hides.
                    await Task.Delay(50);
                    this.Hide();

                    // When the visual home overlay is shown, template selection is skipped.
                    if (captureWindow.ShowVisualHomeOverlay()) return;

                    TemplateSelectionWindow selectionModal = new TemplateSelectionWindow(package.Templates, package.Settings.IsStaticBoothMode);
                    selectionModal.Owner = captureWindow;
                    // Cancelling the dialog closes the capture window. That raises Closing, which
                    // shows the dashboard, and Closed, which restores the camera handler and the
                    // buttons.
                    if (selectionModal.ShowDialog() == true)
                    {
                        captureWindow.IsNoFrameMode = selectionModal.IsNoFrameSelected;
                        captureWindow.ApplySessionMode(selectionModal.SelectedMode);
                    }
                    else
                    {
                        captureWindow.Close();
                    }
                };

                // SAFETY NET: If the window is closed at ANY point (even if the user closes the modal which might 
                // not trigger ContentRendered logically), ensure the Dashboard becomes visible again!
                captureWindow.Closing += (s2, e2) => {
                    this.Show();
                };

                captureWindow.Closed += (s, args) =>
                {
                    CameraManager.OnStatusUpdate += CameraManager_OnStatusUpdate;
                    // The launch package changed the print settings, so they are put back to the
                    // editor's event.
                    VallaTro.Models.PrintSettingsStore.Load(CurrentEvent);
                    if (sender is Button btn2) btn2.IsEnabled = true;
                    if (BtnLaunch != null) BtnLaunch.IsEnabled = true;
                };
                captureWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error launching event:\n\n" + ex.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Removing before adding keeps the handler attached exactly once, even when the
                // error came before it was detached.
                CameraManager.OnStatusUpdate -= CameraManager_OnStatusUpdate; // subscribed once again: the capture window did not open
                CameraManager.OnStatusUpdate += CameraManager_OnStatusUpdate;
                if (sender is Button btn2) btn2.IsEnabled = true;
                if (BtnLaunch != null) BtnLaunch.IsEnabled = true;
            }
        }

        private void BtnRemoveBooth_Click(object sender, RoutedEventArgs e)
        {
            if (EventListBox.SelectedItem == null) return;
            // The selected name is used directly as the folder name under the events folder.
            string branchName = GetSelectedEventName();

            // --- LOCAL-ONLY removal: delete this branch's local folder only. ---
            // Cloud R2 keys, cloud gallery, and other booths are left fully intact.
            string folderPath = Path.Combine(_eventsDir, branchName);
            var confirm = MessageBox.Show(
                $"Remove local files for this specific booth?\n\n" +
                $"  • {branchName}\n\n" +
                $"This will NOT affect the cloud gallery, other booths in this event, or any other machines.\n\n" +
                $"Continue?",
                "Confirm Remove Local Booth", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // The delete is recursive, and a folder that is already gone is not an error. Only
                // the local folder is removed.
                if (Directory.Exists(folderPath)) Directory.Delete(folderPath, true);
                // The editor is reset and the list reloaded, so the deleted booth is neither shown
                // nor edited.
                CreateNewEvent();
                LoadEventList();
            }
            catch (Exception ex) { MessageBox.Show($"Could not delete the local folder.\n\n{ex.Message}", "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

    }
}
