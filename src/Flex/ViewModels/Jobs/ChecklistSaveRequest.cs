namespace Flex.ViewModels.Jobs
{
    /// <summary>
    /// Request payload for saving a job checklist. Carries the per-item
    /// status/notes plus the optional section notes and title override.
    /// Collections are nullable.
    /// </summary>
    public class ChecklistSaveRequest
    {
        /// <summary>
        /// The dictionaries are keyed by int ID. Each one may be null when that part was not sent.
        /// </summary>
        public Dictionary<int, string>? ItemStatus { get; set; }
        public Dictionary<int, string>? ItemNotes { get; set; }

        public Dictionary<int, string>? SectionNotes { get; set; }

        public string? CustomTitle { get; set; }

        /// <summary>Include this checklist in PDFs.</summary>
        public bool IncludeInPdf { get; set; } = true;
    }
}
