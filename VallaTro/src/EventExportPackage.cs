using System.Collections.Generic;
using VallaTro.Models;

namespace VallaTro
{
    /// <summary>
    /// The event file: what PerformSilentSave writes as &lt;event&gt;.json and what is imported, exported and synced.
    /// </summary>
    public class EventExportPackage
    {
        /// <summary>
        /// Both start as empty instances, so a file lacking either property still loads with
        /// non-null values.
        /// </summary>
        public EventSettings Settings { get; set; } = new EventSettings();
        public List<MainWindow.PrintTemplate> Templates { get; set; } = new List<MainWindow.PrintTemplate>();
    }
}
