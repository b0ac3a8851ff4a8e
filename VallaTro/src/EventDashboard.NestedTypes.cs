/*
 * Defines two private helper types for the event dashboard: a list entry that pairs an event name
 * with a cloud-or-offline flag and derives its indicator fill, border, thickness and tooltip from
 * that flag, and a settable record that groups a hotfolder item with its export package, event id,
 * key prefix, booth number and base name.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using VallaTro.Services.Cloud;

namespace VallaTro;

public partial class EventDashboard : Window
{
    private sealed class EventListItem
    {
        /// <summary>
        /// Static, so every list entry shares these two brush instances.
        /// </summary>
        private static readonly Brush CloudBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A8DEE"));
        private static readonly Brush OfflineBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777"));

        public EventListItem(string eventName, bool isCloudEvent)
        {
            EventName = eventName;
            IsCloudEvent = isCloudEvent;
        }

        public string EventName { get; }

        public bool IsCloudEvent { get; }

        /// <summary>
        /// Cloud entries get a solid blue fill with no border, and offline entries get a
        /// transparent fill inside a 1.5-wide grey border.
        /// </summary>
        public Brush IndicatorBrush => IsCloudEvent ? CloudBrush : Brushes.Transparent;

        public Brush IndicatorBorderBrush => IsCloudEvent ? CloudBrush : OfflineBrush;

        public Thickness IndicatorBorderThickness => IsCloudEvent ? new Thickness(0) : new Thickness(1.5);

        public string IndicatorTooltip => IsCloudEvent ? "Cloud event" : "Offline event";

        public override string ToString() => EventName;

        /// <summary>
        /// Matches another item or a plain string, ignoring case, so an item named "Gala" equals
        /// the string "GALA".
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (obj is EventListItem item)
                return string.Equals(EventName, item.EventName, StringComparison.OrdinalIgnoreCase);

            return obj is string name && string.Equals(EventName, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same case-insensitive comparer as Equals, so equal items hash alike, and a null
        /// name hashes like "".
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(EventName ?? "");
    }

    private sealed class CloudHotfolderPackage
    {
        /// <summary>
        /// Declared non-null but starts unset, so it must be assigned before it is read.
        /// </summary>
        public VallaTro.Services.Cloud.CloudApiClient.HotfolderItem File { get; set; } = null!;

        public EventExportPackage Package { get; set; } = null!;

        public string EventId { get; set; } = "";

        public string R2KeyPrefix { get; set; } = "";

        public int BoothNumber { get; set; }

        public string SafeBaseName { get; set; } = "";
    }
}
