/*
 * Holds one event's settings as plain settable properties: identity and template paths, cloud
 * publishing options, booth behaviour and printer choice. The capture window and the printer store
 * read them.
 */
using System.Collections.Generic;

namespace VallaTro.Models
{
    /// <summary>
    /// One booth's event: its cloud identity, its templates and how the booth runs it.
    /// </summary>
    public class EventSettings
    {
        public string? EventName { get; set; }
        public string? EventId { get; set; }
        public string? Source { get; set; }
        public List<string> TemplatePaths { get; set; } = new List<string>();

        // Cloud publishing
        public string? R2KeyPrefix { get; set; }
        public string? CloudLink { get; set; }
        public string? MainGalleryLink { get; set; }
        public List<string>? AllBoothPrefixes { get; set; }
        public string? AccessPinCode { get; set; }
        public int BoothCount { get; set; }
        public string? FontColor { get; set; }
        public string? BgColor { get; set; }
        public bool EnableCommunity { get; set; }
        public bool CommunityOnly { get; set; }

        // Booth
        public string? VisualImagePath { get; set; }
        public bool IsStaticBoothMode { get; set; }
        public bool AutoPrintAfterSession { get; set; }
        /// <summary>
        /// Zero or less makes the capture window count down from 5.
        /// </summary>
        public int StaticBoothCountdownSeconds { get; set; }
        /// <summary>
        /// Zero or less gives a 5-second print preview.
        /// </summary>
        public int StaticBoothPreviewSeconds { get; set; }

        // Printer
        public string? PrinterName { get; set; }
        public string? PaperSizeName { get; set; }
        public bool PrintLandscape { get; set; }
        /// <summary>
        /// Printer driver state, passed to EventDashboard.RestoreDevMode before printing;
        /// PrintSettingsStore saves and restores it along with the printer.
        /// </summary>
        public string? DevModeBase64 { get; set; }
    }
}
