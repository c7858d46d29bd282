namespace Flex.ViewModels
{
    /// <summary>
    /// A rendered onboarding checklist made of ordered steps with progress counters.
    /// </summary>
    public class OrgSetupChecklistState
    {
        /// <summary>Ordered steps the view renders top-to-bottom.</summary>
        public List<OrgSetupStep> Steps { get; set; } = new();

        public bool FirstPullPending { get; set; }

        /// <summary>
        /// Every counter is computed on read from Steps, so they cannot drift from the list.
        /// </summary>
        public int DoneCount => Steps.Count(s => s.Done);
        public int TotalCount => Steps.Count;
        public int RequiredRemaining => Steps.Count(s => s.Required && !s.Done);
        /// <summary>
        /// Returns 0 for an empty list. Example: 2 of 3 steps done gives 66.67, which rounds to 67.
        /// </summary>
        public int ProgressPercent => TotalCount == 0 ? 0 : (int)Math.Round(100.0 * DoneCount / TotalCount);

        /// <summary>First undone required step, or the first undone step overall.</summary>
        public OrgSetupStep? NextStep =>
            Steps.FirstOrDefault(s => !s.Done && s.Required) ?? Steps.FirstOrDefault(s => !s.Done);
    }

    public class OrgSetupStep
    {
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// The icon used when a step does not set one.
        /// </summary>
        public string Icon { get; set; } = "fas fa-circle";
        public string Controller { get; set; } = "";
        public string Action { get; set; } = "";
        public string LinkLabel { get; set; } = "";
        public bool CanAct { get; set; }
        public bool Done { get; set; }
        /// <summary>Optional second link.</summary>
        public string? SecondaryController { get; set; }
        public string? SecondaryAction { get; set; }
        public string? SecondaryLabel { get; set; }
        public bool CanActSecondary { get; set; }
        public bool Required { get; set; }
    }
}
