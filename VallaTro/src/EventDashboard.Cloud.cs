/*
 * Publishes the dashboard's current event to the cloud and pulls the account's events from the
 * cloud hotfolder into local folders under _eventsDir. Publishing reads each template listed in
 * TemplateListBox and inlines its image files as base64 data URIs. It then sends the request, and
 * on success stores the returned links and ids on CurrentEvent, saves, and refreshes the UI.
 * Syncing groups hotfolder packages by event id, then for each booth finds or creates a local
 * folder named <base>-Booth<n>, merges the cloud settings into that folder's package and rewrites
 * its JSON. Each banner update in these methods cancels the pending hide in the shared
 * _statusHideCts before starting its own timer, so an older timer cannot hide a newer message. The
 * file also holds the booth mode and countdown handlers, which copy control values into
 * CurrentEvent, and the window's drag, minimize and close handlers.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using VallaTro.Models;
using VallaTro.Services.Cloud;
using VallaTro.Services;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VallaTro
{
    public partial class EventDashboard : Window
    {
        /// <summary>
        /// Rewrites every occurrence of each of the four legacy host names to its replacement host,
        /// so links stored in cloud packages point at the current hosts. Blank or null input is
        /// returned unchanged.
        /// </summary>
        private static string ReplaceLegacyDomain(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            return url.Replace("gallery.legacy-studio.example", "gallery.photo-booth.example")
                      .Replace("webqr.legacy-studio.example", "webqr.photo-booth.example")
                      .Replace("api.legacy-studio.example", "api.photo-booth.example")
                      .Replace("cdn.legacy-studio.example", "cdn.photo-booth.example");
        }

        /// <summary>
        /// Builds a one-booth publish request from CurrentEvent and the template list, awaits
        /// BoothPublisher.PublishAsync, and shows one of three outcomes: success, local-only
        /// because of the cloud quota, or failure.
        /// </summary>
        private async System.Threading.Tasks.Task PublishEventAsync()
        {
            // Update banner to "processing" state
            Dispatcher.Invoke(() => {
                ShowStatusBanner();
                TxtStatus.Text = "Processing event setup...";
                StatusIcon.Text = "🔄";
                StatusBanner.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#007ACC"));
            });

            // FolderName falls back to "Booth" when the event has no name. The template list
            // starts empty and is filled by the loop below.
            var request = new BoothPublisher.StandaloneEventRequest
            {
                EventName = CurrentEvent.EventName,
                FolderName = string.IsNullOrWhiteSpace(CurrentEvent.EventName) ? "Booth" : CurrentEvent.EventName,
                AccessPinCode = CurrentEvent.AccessPinCode,
                BoothCount = 1,
                Templates = new System.Collections.Generic.List<MainWindow.PrintTemplate>()
            };

            // Each list item's Tag holds a template file path. Items with an empty Tag or a
            // missing file are skipped without a message.
            foreach (System.Windows.Controls.ListBoxItem litem in TemplateListBox.Items)
            {
                var tplPath = litem.Tag?.ToString();
                if (!string.IsNullOrEmpty(tplPath) && System.IO.File.Exists(tplPath))
                {
                    try
                    {
                        var tplJson = System.IO.File.ReadAllText(tplPath);
                        var tpl = System.Text.Json.JsonSerializer.Deserialize<MainWindow.PrintTemplate>(tplJson);
                        if (tpl != null)
                        {
                            // Image layers with no path are dropped before inlining, so the
                            // published template carries no empty image references.
                            tpl.Layers.RemoveAll(l => l.LayerType == "ImageLayer" && string.IsNullOrWhiteSpace(l.ImagePath));
                            foreach (var l in tpl.Layers)
                            {
                                // A layer whose file is missing keeps its original path unchanged,
                                // because only files that exist are inlined.
                                if (l.LayerType == "ImageLayer" && !string.IsNullOrEmpty(l.ImagePath) && System.IO.File.Exists(l.ImagePath))
                                {
                                    var bytes = System.IO.File.ReadAllBytes(l.ImagePath);
                                    // The extension becomes the MIME subtype. For example,
                                    // "logo.JPG" gives "jpg", which is mapped to "jpeg", producing
                                    // "data:image/jpeg;base64,...".
                                    var ext = System.IO.Path.GetExtension(l.ImagePath).Replace(".", "").ToLower();
                                    if (ext == "jpg") ext = "jpeg";
                                    l.ImagePath = $"data:image/{ext};base64,{Convert.ToBase64String(bytes)}";
                                }
                            }
                            // A template is added only after all of its layers are processed. If
                            // reading, parsing or inlining throws, the whole template is left out
                            // and the warning below names it.
                            request.Templates.Add(tpl);
                        }
                    }
                    catch (Exception ex) { System.Windows.MessageBox.Show($"The template '{Path.GetFileNameWithoutExtension(tplPath)}' could not be read and is not published.\n\n{ex.Message}", "Template Skipped", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
                }
            }

            // Every template that failed above has already been reported, so the request goes out
            // with whatever templates remain, possibly none.
            var result = await BoothPublisher.PublishAsync(request);

            if (result.Success)
            {
                // Success path: 5s green banner, populate URLs first
                CurrentEvent.CloudLink = result.CloudLink;
                // The returned links, prefix and id are written to the model before saving, so the
                // silent save stores them and the UI refresh shows them.
                CurrentEvent.MainGalleryLink = result.MainGalleryLink;
                CurrentEvent.R2KeyPrefix = result.R2KeyPrefix;
                CurrentEvent.EventId = result.EventId;
                CurrentEvent.Source = "vallatro";
                PerformSilentSave();
                UpdateUIFromModel();
                UpdateEventIdLabel();

                Dispatcher.Invoke(() => {
                    StatusBanner.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0F9D58"));
                    TxtStatus.Text = "Event created!";
                    StatusIcon.Text = "✅";
                });

                // Keep banner visible for 5s then hide
                _statusHideCts?.Cancel();
                // Cancelling the old source makes that timer's delay end as canceled, so its
                // IsCanceled check skips the hide and this banner keeps its full 5 seconds.
                _statusHideCts = new System.Threading.CancellationTokenSource();
                var token = _statusHideCts.Token;
                // The continuation runs on the default thread-pool scheduler, so the hide is
                // marshalled back to the UI thread through Dispatcher.Invoke.
                _ = System.Threading.Tasks.Task.Delay(5000, token).ContinueWith(t => {
                    if (!t.IsCanceled) {
                        Dispatcher.Invoke(() => HideStatusBanner());
                    }
                }, System.Threading.Tasks.TaskScheduler.Default);
            }
            else if (result.IsLocalOnly)
            {
                // Quota / local-only path: 6s informational banner
                Dispatcher.Invoke(() => {
                    StatusBanner.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#007ACC"));
                    // This path leaves CurrentEvent's cloud fields untouched and does not save. It
                    // only informs the user and hides the banner after 6 seconds.
                    TxtStatus.Text = "Saved locally · 3-event cloud limit reached. Upgrade to publish more.";
                    StatusIcon.Text = "ℹ\uFE0F";
                    ShowStatusBanner();
                });
                _statusHideCts?.Cancel();
                _statusHideCts = new System.Threading.CancellationTokenSource();
                var token = _statusHideCts.Token;
                _ = System.Threading.Tasks.Task.Delay(6000, token).ContinueWith(t => {
                    if (!t.IsCanceled) {
                        Dispatcher.Invoke(() => HideStatusBanner());
                    }
                }, System.Threading.Tasks.TaskScheduler.Default);
            }
            else
            {
                // Failure path: 5s red error banner
                Dispatcher.Invoke(() => {
                    StatusBanner.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D32F2F"));
                    TxtStatus.Text = "Setup failed.";
                    StatusIcon.Text = "⚠\uFE0F";
                });
                // The hide timer starts before the modal error dialog opens, so its 5-second
                // countdown does not wait for the dialog to close.
                _statusHideCts?.Cancel();
                _statusHideCts = new System.Threading.CancellationTokenSource();
                var token = _statusHideCts.Token;
                _ = System.Threading.Tasks.Task.Delay(5000, token).ContinueWith(t => {
                    if (!t.IsCanceled) {
                        Dispatcher.Invoke(() => HideStatusBanner());
                    }
                }, System.Threading.Tasks.TaskScheduler.Default);

                System.Windows.MessageBox.Show("Event setup failed:\n\n" + result.Error,
                                 "Error",
                                 System.Windows.MessageBoxButton.OK,
                                 System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Switches the UI between static booth and roaming modes and stores the choice on
        /// CurrentEvent.
        /// </summary>
        private void TglStaticBoothMode_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Returns early while any of these controls is still null, which happens if the event
            // fires before all named elements have been created.
            if (PanelCountdownSettings == null || TxtBoothModeTitle == null || TxtBoothModeDesc == null) return;

            // An indeterminate (null) toggle state counts as roaming mode.
            var isStatic = TglStaticBoothMode.IsChecked ?? false;
            // The countdown settings panel is always shown. Only the countdown label, the duration
            // panel and the auto-print panel follow the mode.
            PanelCountdownSettings.Visibility = System.Windows.Visibility.Visible;
            if (TxtCountdownLabel != null) TxtCountdownLabel.Visibility = isStatic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (PanelCountdownDuration != null) PanelCountdownDuration.Visibility = isStatic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (PanelAutoPrintSettings != null) PanelAutoPrintSettings.Visibility = isStatic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (isStatic)
            {
                TxtBoothModeTitle.Text = "⏱ Static Booth Mode";
                TxtBoothModeDesc.Text = "Auto-trigger camera after countdown";
            }
            else
            {
                TxtBoothModeTitle.Text = "📸 Roaming Photographer Mode";
                TxtBoothModeDesc.Text = "Manually trigger camera captures";
            }

            if (CurrentEvent != null)
            {
                CurrentEvent.IsStaticBoothMode = isStatic;
            }
        }

        private void TxtCountdown_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Any whole number, zero or negative included, is stored. Empty or non-numeric text
            // leaves the previous value in place.
            if (CurrentEvent != null && int.TryParse(TxtCountdown.Text, out int val))
                CurrentEvent.StaticBoothCountdownSeconds = val;
        }

        private void TxtPreviewTimeout_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (CurrentEvent != null && int.TryParse(TxtPreviewTimeout.Text, out int val))
                CurrentEvent.StaticBoothPreviewSeconds = val;
        }

        // Brings this account's events from the cloud hotfolder into the local events folder.
        private async System.Threading.Tasks.Task SyncCloudEventsAsync(bool showResults)
        {
            // When showResults is false the sync runs silently. Its outcome, errors included, is
            // computed below but never shown.
            if (showResults)
            {
                ShowStatusBanner();
                TxtStatus.Text = "Checking the cloud for events...";
                StatusIcon.Text = "🔄";
                StatusBanner.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#007ACC"));
            }

            // Both branches below assign all three values, so the banner code after the try block
            // always has a color, an icon and a message.
            string color, icon, message;
            try
            {
                var cloudFiles = await CloudApiClient.GetHotfolderFilesAsync();
                var loadedEvents = new List<string>();
                bool changed = false;
                // Each event-id group is applied separately. The OR keeps changed true once any
                // group wrote a package.
                foreach (var group in BuildHotfolderEventGroups(cloudFiles))
                    changed |= ApplyCloudEventGroupUpdate(group.Key, group.Value, loadedEvents);

                // The selection is captured before LoadEventList rebuilds the list and is restored
                // by name afterwards.
                string? selected = GetSelectedEventName();
                LoadEventList();
                if (!string.IsNullOrEmpty(selected)) SelectEventListItem(selected);

                color = "#0F9D58";
                icon = "✅";
                // New folders win over plain updates in the message. For example, two new booths
                // give "2 event(s) added from the cloud: Gala-Booth1, Gala-Booth2".
                message = loadedEvents.Count > 0 ? $"{loadedEvents.Count} event(s) added from the cloud: {string.Join(", ", loadedEvents)}"
                        : changed ? "Cloud events updated."
                        : "All events are up to date.";
            }
            catch (Exception ex)
            {
                color = "#D32F2F";
                icon = "⚠\uFE0F";
                message = "Cloud sync failed: " + ex.Message;
            }

            // In silent mode the method ends here, leaving any existing banner and its timer
            // untouched.
            if (!showResults) return;
            StatusBanner.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
            TxtStatus.Text = message;
            StatusIcon.Text = icon;
            _statusHideCts?.Cancel();
            _statusHideCts = new System.Threading.CancellationTokenSource();
            var token = _statusHideCts.Token;
            _ = System.Threading.Tasks.Task.Delay(5000, token).ContinueWith(t => {
                if (!t.IsCanceled) Dispatcher.Invoke(() => HideStatusBanner());
            }, System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Parses the hotfolder files into packages and groups them by event id, compared
        /// case-insensitively. Null input yields an empty dictionary.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CloudHotfolderPackage>> BuildHotfolderEventGroups(
            System.Collections.Generic.IEnumerable<CloudApiClient.HotfolderItem> cloudFiles)
        {
            var groups = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CloudHotfolderPackage>>(System.StringComparer.OrdinalIgnoreCase);
            if (cloudFiles == null) return groups;

            foreach (var f in cloudFiles)
            {
                // Files whose names end in "_deleted.json" are skipped and never parsed.
                if (f?.name != null && f.name.EndsWith("_deleted.json", System.StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Content that fails to parse, or any other exception in this block, is
                    // swallowed by the empty catch and that file is skipped.
                    var pkg = System.Text.Json.JsonSerializer.Deserialize<EventExportPackage>(f.content);
                    if (pkg?.Settings == null) continue;
                    var cloudPrefix = pkg.Settings.R2KeyPrefix ?? "";
                    // The event id is taken from ExtractEventIdFromPrefix, with the package's own
                    // EventId passed as the second argument. Packages yielding a blank id are
                    // dropped.
                    var eventId = ExtractEventIdFromPrefix(cloudPrefix, pkg.Settings.EventId ?? "");
                    if (string.IsNullOrWhiteSpace(eventId)) continue;

                    if (!groups.TryGetValue(eventId, out var list)) {
                        list = new System.Collections.Generic.List<CloudHotfolderPackage>();
                        groups[eventId] = list;
                    }

                    // The fallback booth number is the package's 1-based position in its group at
                    // this point. For example, the third package of an event with no booth marker
                    // gets 3.
                    list.Add(new CloudHotfolderPackage {
                        File = f,
                        Package = pkg,
                        EventId = eventId,
                        R2KeyPrefix = cloudPrefix,
                        BoothNumber = GetBoothNumber(pkg, list.Count + 1),
                        SafeBaseName = MakeSafeFileName(GetEventBaseName(pkg.Settings.EventName))
                    });
                }
                catch { }
            }
            return groups;
        }

        /// <summary>
        /// Writes every eligible package in one event's group to its local booth folder. Returns
        /// true if at least one package was written, even if nothing in it differed.
        /// </summary>
        private bool ApplyCloudEventGroupUpdate(
            string eventId,
            System.Collections.Generic.List<CloudHotfolderPackage> incomingPackages,
            System.Collections.Generic.List<string> loadedEvents)
        {
            if (string.IsNullOrWhiteSpace(eventId) || incomingPackages == null || incomingPackages.Count == 0) return false;

            // SafeBaseName is never blank after MakeSafeFileName, so in practice this is the first
            // package's name. "Event" is the last resort.
            var groupSafeBase = incomingPackages
                .Select(p => p.SafeBaseName)
                .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Event";

            var changed = false;
            // Packages are handled in booth order, so Booth1's folder is resolved and renamed
            // before Booth2's.
            foreach (var package in incomingPackages
                .Where(p => p?.Package?.Settings != null)
                .OrderBy(p => p.BoothNumber))
            {
                if (string.IsNullOrWhiteSpace(package.R2KeyPrefix)) continue;
                // Packages with no prefix, or whose prefix contains "/community", are never
                // written locally.
                if (package.R2KeyPrefix.IndexOf("/community", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // Booth numbers of zero or below become 1. For example, base "Gala" and booth 2
                // give "Gala-Booth2".
                var targetBooth = package.BoothNumber > 0 ? package.BoothNumber : 1;
                var targetEventName = $"{groupSafeBase}-Booth{targetBooth}";

                // The exact prefix match is tried first. If none is found, the code looks for a
                // same-event folder with the same booth number, and a null result means a new
                // folder will be created.
                var targetFolder = FindEventFolderByPrefix(package.R2KeyPrefix) ?? FindLocalBoothFolder(eventId, targetBooth);
                var hadLocalFolder = !string.IsNullOrWhiteSpace(targetFolder);
                // True for a new folder or a rename. Only these cases count the event as added in
                // the sync message.
                var folderNameChanged = !hadLocalFolder ||
                    !string.Equals(Path.GetFileName(targetFolder), targetEventName, StringComparison.OrdinalIgnoreCase);

                var eventFolder = EnsureEventFolderName(targetFolder, targetEventName);
                if (string.IsNullOrWhiteSpace(eventFolder)) continue;
                // When the target name belonged to another folder, EnsureEventFolderName kept the
                // old one. The old name is then used for the JSON file and the settings, so the
                // two stay consistent.
                if (!string.Equals(Path.GetFileName(eventFolder), targetEventName, StringComparison.OrdinalIgnoreCase))
                    targetEventName = Path.GetFileName(eventFolder); // the target name is another folder's: this event keeps its own

                // If the folder has no readable package, the cloud data is merged into a fresh
                // one.
                var existingPackage = ReadEventPackageFromFolder(eventFolder) ?? new EventExportPackage { Settings = new VallaTro.Models.EventSettings() };
                MergeCloudPackageIntoExisting(
                    existingPackage,
                    package.Package,
                    targetEventName,
                    package.R2KeyPrefix,
                    package.File?.content ?? "",
                    eventFolder);

                // The merged package overwrites <folder>/<name>.json in indented form.
                File.WriteAllText(
                    Path.Combine(eventFolder, targetEventName + ".json"),
                    JsonSerializer.Serialize(existingPackage, new JsonSerializerOptions { WriteIndented = true }));

                // Each name is listed at most once, compared case-insensitively.
                if (folderNameChanged && !loadedEvents.Any(name => string.Equals(name, targetEventName, StringComparison.OrdinalIgnoreCase)))
                    loadedEvents.Add(targetEventName);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Returns the first folder of this event whose package resolves to the requested booth. A
        /// local package with no booth marker counts as booth 1.
        /// </summary>
        private string? FindLocalBoothFolder(string eventId, int boothNumber)
        {
            foreach (var folder in FindAllBoothFoldersByEventId(eventId))
            {
                var localPackage = ReadEventPackageFromFolder(folder);
                if (localPackage?.Settings == null) continue;
                if (GetBoothNumber(localPackage, 1) == boothNumber) return folder;
            }
            return null;
        }

        /// <summary>
        /// Returns the folder to use for targetEventName, renaming an existing folder, keeping it,
        /// or creating a new one under _eventsDir. Returns null only for a blank name.
        /// </summary>
        private string? EnsureEventFolderName(string? existingFolder, string targetEventName)
        {
            if (string.IsNullOrWhiteSpace(targetEventName)) return null;
            var targetFolder = Path.Combine(_eventsDir, targetEventName);

            if (!string.IsNullOrWhiteSpace(existingFolder) && Directory.Exists(existingFolder))
            {
                var existingName = Path.GetFileName(existingFolder);
                if (!string.Equals(existingName, targetEventName, StringComparison.OrdinalIgnoreCase))
                {
                    // A rename happens only when no folder already has the target name. Otherwise
                    // the existing folder and its name are kept as they are.
                    if (!Directory.Exists(targetFolder))
                    {
                        // After the move, the JSON still carries the old folder name, so it is
                        // renamed to match the new one.
                        Directory.Move(existingFolder, targetFolder);
                        RenameEventJson(targetFolder, existingName, targetEventName);
                        return targetFolder;
                    }
                    return existingFolder; // the target name is taken by another folder, whose data stays its own
                }
                // The names match case-insensitively. The JSON is aligned with the target name if
                // no file by that name exists.
                RenameEventJson(existingFolder, existingName, targetEventName);
                return existingFolder;
            }

            // No usable existing folder, so the target folder is created. CreateDirectory does
            // nothing if it already exists.
            Directory.CreateDirectory(targetFolder);
            return targetFolder;
        }

        /// <summary>
        /// Loads the package from &lt;folderName&gt;.json, or else from the first *.json file in
        /// the folder. Returns null for a missing folder, no JSON, or unparsable content.
        /// </summary>
        private EventExportPackage? ReadEventPackageFromFolder(string? folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            var folderName = Path.GetFileName(folder);
            var jsonPath = Path.Combine(folder, folderName + ".json");
            if (!File.Exists(jsonPath)) jsonPath = Directory.GetFiles(folder, "*.json").FirstOrDefault();
            if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath)) return null;
            try
            {
                return JsonSerializer.Deserialize<EventExportPackage>(File.ReadAllText(jsonPath));
            }
            catch { return null; }
        }

        /// <summary>
        /// Gives the folder's event JSON the name &lt;newEventName&gt;.json. It does nothing if
        /// that file exists; otherwise it moves the old-named file, or failing that the first JSON
        /// in the folder.
        /// </summary>
        private static void RenameEventJson(string folder, string? oldEventName, string newEventName)
        {
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(newEventName)) return;
            var targetJson = Path.Combine(folder, newEventName + ".json");
            if (File.Exists(targetJson)) return;
            var oldJson = !string.IsNullOrWhiteSpace(oldEventName) ? Path.Combine(folder, oldEventName + ".json") : null;
            if (!string.IsNullOrWhiteSpace(oldJson) && File.Exists(oldJson))
            {
                File.Move(oldJson, targetJson);
                return;
            }
            var firstJson = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").FirstOrDefault() : null;
            if (!string.IsNullOrWhiteSpace(firstJson) && !File.Exists(targetJson))
                File.Move(firstJson, targetJson);
        }

        /// <summary>
        /// Copies the cloud settings onto the existing package. Name, prefix, links, booth mode and
        /// community flags always follow the cloud, while counts, colors, source and visual path
        /// are taken only when the cloud value is positive or non-blank.
        /// </summary>
        private void MergeCloudPackageIntoExisting(
            EventExportPackage existing,
            EventExportPackage? incoming,
            string targetEventName,
            string targetPrefix,
            string rawJson,
            string eventFolder)
        {
            // The local package may have no settings, so a fresh object is created to receive the
            // merged values.
            existing.Settings ??= new VallaTro.Models.EventSettings();
            var settings = existing.Settings;
            var cloud = incoming?.Settings;
            if (cloud == null) return;

            settings.EventName = targetEventName;
            // Without a cloud link, one is built from the escaped prefix. For example,
            // "ev/booth-1" becomes "ev%2Fbooth-1" in the query.
            settings.CloudLink = ReplaceLegacyDomain(!string.IsNullOrWhiteSpace(cloud.CloudLink) ? cloud.CloudLink : $"https://webqr.photo-booth.example/gallery?prefix={Uri.EscapeDataString(targetPrefix ?? "")}");
            if (!string.IsNullOrWhiteSpace(cloud.MainGalleryLink)) settings.MainGalleryLink = ReplaceLegacyDomain(cloud.MainGalleryLink);
            settings.R2KeyPrefix = targetPrefix;
            // An empty or missing cloud list keeps the local list.
            if (cloud.AllBoothPrefixes != null && cloud.AllBoothPrefixes.Count > 0) settings.AllBoothPrefixes = cloud.AllBoothPrefixes;

            if (cloud.StaticBoothPreviewSeconds > 0) settings.StaticBoothPreviewSeconds = cloud.StaticBoothPreviewSeconds;
            // Booleans cannot signal "unset", so they are always copied from the cloud.
            settings.IsStaticBoothMode = cloud.IsStaticBoothMode;
            if (cloud.StaticBoothCountdownSeconds > 0) settings.StaticBoothCountdownSeconds = cloud.StaticBoothCountdownSeconds;
            if (!string.IsNullOrWhiteSpace(cloud.Source)) settings.Source = cloud.Source;
            settings.EventId = !string.IsNullOrWhiteSpace(cloud.EventId) ? cloud.EventId : ExtractEventIdFromPrefix(targetPrefix, settings.EventId ?? "");
            if (cloud.BoothCount > 0) settings.BoothCount = cloud.BoothCount;
            if (!string.IsNullOrWhiteSpace(cloud.FontColor)) settings.FontColor = cloud.FontColor;
            if (!string.IsNullOrWhiteSpace(cloud.BgColor)) settings.BgColor = cloud.BgColor;
            settings.EnableCommunity = cloud.EnableCommunity;
            settings.CommunityOnly = cloud.CommunityOnly;
            if (!string.IsNullOrWhiteSpace(cloud.VisualImagePath)) settings.VisualImagePath = cloud.VisualImagePath;
            // A non-null cloud template list replaces the local one as a whole. The local list is
            // kept only when the cloud sends none.
            existing.Templates = incoming?.Templates ?? existing.Templates ?? new System.Collections.Generic.List<MainWindow.PrintTemplate>();

            // Ensures the event folder and its QRCodes, RawCaptures and Prints subfolders exist
            // before the templates are written.
            Directory.CreateDirectory(eventFolder);
            Directory.CreateDirectory(Path.Combine(eventFolder, "QRCodes"));
            Directory.CreateDirectory(Path.Combine(eventFolder, "RawCaptures"));
            Directory.CreateDirectory(Path.Combine(eventFolder, "Prints"));
            var tplDir = Path.Combine(eventFolder, "Templates");
            // TemplatePaths is set to the list WriteTemplatesFromRawJson returns for the raw
            // hotfolder text and the Templates folder.
            settings.TemplatePaths = WriteTemplatesFromRawJson(rawJson, tplDir);
        }

        /// <summary>
        /// Strips one trailing "-Booth&lt;digits&gt;" suffix, ignoring case, then trims. For
        /// example, "Gala-Booth2" gives "Gala", while "Booth3 Party" is unchanged.
        /// </summary>
        private static string GetEventBaseName(string? eventName)
        {
            if (string.IsNullOrWhiteSpace(eventName)) return "Event";
            return Regex.Replace(eventName, @"-Booth\d+$", "", RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes "_". For example, "Gala: 2" gives
        /// "Gala_ 2". Blank input gives "Event".
        /// </summary>
        private static string MakeSafeFileName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Event";
            var safe = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            return string.IsNullOrWhiteSpace(safe) ? "Event" : safe;
        }

        /// <summary>
        /// Resolves a booth number in a fixed order: a "booth-N" path segment in the prefix, then a
        /// "-BoothN" name suffix, then the prefix's 1-based position in AllBoothPrefixes, then the
        /// fallback.
        /// </summary>
        private static int GetBoothNumber(EventExportPackage package, int fallback)
        {
            var prefix = package?.Settings?.R2KeyPrefix ?? "";
            // The segment must stand whole. "events/x/booth-3/" gives 3, but "xbooth-3" does not
            // match.
            var prefixMatch = Regex.Match(prefix, @"(?:^|/)booth-(\d+)(?:/|$)", RegexOptions.IgnoreCase);
            if (prefixMatch.Success && int.TryParse(prefixMatch.Groups[1].Value, out var prefixBooth)) return prefixBooth;

            var nameMatch = Regex.Match(package?.Settings?.EventName ?? "", @"-Booth(\d+)$", RegexOptions.IgnoreCase);
            if (nameMatch.Success && int.TryParse(nameMatch.Groups[1].Value, out var nameBooth)) return nameBooth;

            var prefixes = package?.Settings?.AllBoothPrefixes;
            if (prefixes != null) {
                var index = prefixes.FindIndex(p => string.Equals(p, prefix, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) return index + 1;
            }
            // A fallback of zero or below becomes 1, so the result is always at least 1.
            return fallback > 0 ? fallback : 1;
        }

        /// <summary>
        /// Lists every folder under _eventsDir whose &lt;folderName&gt;.json resolves to eventId,
        /// compared case-insensitively. Folders without that file or with unreadable JSON are
        /// ignored.
        /// </summary>
        private List<string> FindAllBoothFoldersByEventId(string eventId)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(eventId) || !Directory.Exists(_eventsDir)) return result;

            foreach (var dir in Directory.GetDirectories(_eventsDir))
            {
                var folderName = Path.GetFileName(dir);
                var jsonPath = Path.Combine(dir, folderName + ".json");
                if (!File.Exists(jsonPath)) continue;
                try
                {
                    var json = File.ReadAllText(jsonPath);
                    var pkg = JsonSerializer.Deserialize<EventExportPackage>(json);
                    if (pkg?.Settings == null) continue;
                    var localEventId = ExtractEventIdFromPrefix(pkg.Settings.R2KeyPrefix ?? "", pkg.Settings.EventId ?? "");
                    if (string.Equals(localEventId, eventId, StringComparison.OrdinalIgnoreCase)) result.Add(dir);
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Finds the local folder for a cloud prefix. An exact match returns at once; otherwise it
        /// returns the first folder of the same event that has at most one booth prefix, or null.
        /// </summary>
        private string? FindEventFolderByPrefix(string r2KeyPrefix)
        {
            if (string.IsNullOrEmpty(r2KeyPrefix) || !Directory.Exists(_eventsDir)) return null;
            var eventIdSuffix = ExtractEventIdFromPrefix(r2KeyPrefix, "");
            string? bestFallback = null;
            
            foreach (var dir in Directory.GetDirectories(_eventsDir))
            {
                var folderName = Path.GetFileName(dir);
                var jsonPath = Path.Combine(dir, folderName + ".json");
                if (!File.Exists(jsonPath)) continue;
                try
                {
                    var json = File.ReadAllText(jsonPath);
                    var pkg = JsonSerializer.Deserialize<EventExportPackage>(json);
                    if (pkg?.Settings == null) continue;
                    
                    // The == comparison is ordinal and case-sensitive, so only an identical prefix
                    // counts as exact.
                    if (pkg.Settings.R2KeyPrefix == r2KeyPrefix) return dir;
                    
                    if (bestFallback == null && !string.IsNullOrEmpty(eventIdSuffix))
                    {
                        var localEventId = ExtractEventIdFromPrefix(pkg.Settings.R2KeyPrefix ?? "", pkg.Settings.EventId ?? "");
                        if (!string.IsNullOrEmpty(localEventId) && string.Equals(localEventId, eventIdSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Folders that list several booth prefixes belong to one specific
                            // booth, so only single-booth folders qualify as the fallback.
                            if (pkg.Settings.AllBoothPrefixes == null || pkg.Settings.AllBoothPrefixes.Count <= 1)
                            {
                                bestFallback = dir;
                            }
                        }
                    }
                }
                catch { }
            }
            return bestFallback;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging anywhere on the window moves it.
            if (e.ChangedButton == MouseButton.Left) this.DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => this.WindowState = WindowState.Minimized;
        /// <summary>
        /// Closing this window also shuts down the whole application.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) { this.Close(); if (this != null) System.Windows.Application.Current.Shutdown(); }
    }
}
