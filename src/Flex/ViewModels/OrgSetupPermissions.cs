using Flex.Models;

namespace Flex.ViewModels
{
    /// <summary>
    /// Per-role permission booleans evaluated for the
    /// current org setup status.
    /// </summary>
    public class OrgSetupPermissions
    {
        public bool CanManageInvoices { get; set; }
        public bool CanManageImports { get; set; }
        public bool CanManageLaborRates { get; set; }
        public bool CanManageLocations { get; set; }
        public bool CanManageJobs { get; set; }
        public bool CanViewInventory { get; set; }
        public bool CanViewInvoices { get; set; }
        public bool CanViewJobs { get; set; }
    }

    /// <summary>Outcome of marking/unmarking an onboarding checklist step done.</summary>
    public class OrgSetupMarkResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }

        /// <summary>
        /// Error stays null on success.
        /// </summary>
        public static OrgSetupMarkResult Ok() => new() { Success = true };
        /// <summary>
        /// Success is false and Error holds the reason.
        /// </summary>
        public static OrgSetupMarkResult Fail(string error) => new() { Success = false, Error = error };
    }
}
