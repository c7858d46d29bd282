/*
 * Settings payloads: a request whose data annotations limit the tax rate range, the string lengths
 * and the email format, and a write result discriminated by an outcome value with factory methods
 * for success and failure.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels.Settings
{
    /// <summary>
    /// Validation shape for updating the general settings.
    /// </summary>
    public class UpdateGeneralSettingsRequest
    {
        /// <summary>
        /// Range(0, 100) accepts values from 0 to 100 inclusive, so 8.25 passes and 101 fails.
        /// </summary>
        [Range(0, 100)]
        [Display(Name = "Default Tax Rate (%)")]
        public decimal DefaultTaxRate { get; set; }

        public bool TaxLabor { get; set; }
        /// <summary>
        /// Materials taxed, the jobs menu shown, negative inventory allowed and counter sales mode
        /// on are the defaults when fields are omitted.
        /// </summary>
        public bool TaxMaterials { get; set; } = true;
        public bool TaxCustomCharges { get; set; }
        public bool ShowJobsMenu { get; set; } = true;

        [StringLength(50)]
        public string JobsDisplayName { get; set; } = "Jobs";

        public bool AllowNegativeInventory { get; set; } = true;
        public bool CounterSalesMode { get; set; } = true;

        /// <summary>Comma-separated US state names (e.g. "Texas,California").</summary>
        [StringLength(500)]
        public string? BlockedStates { get; set; }

        [StringLength(500)]
        public string? DefaultPaymentTerms { get; set; }

        /// <summary>
        /// Has no length limit, unlike DefaultPaymentTerms.
        /// </summary>
        public string? DefaultPaymentInstructions { get; set; }

        [StringLength(50)]
        public string SalesOrdersDisplayName { get; set; } = "Sales Orders";

        /// <summary>
        /// Has no initializer, so it takes the enum's zero value when omitted.
        /// </summary>
        public BusinessOperationMode OperationMode { get; set; }

        public bool ShowSalesOrdersMenu { get; set; }

        /// <summary>Default Reply-To on outgoing company emails.</summary>
        [EmailAddress]
        [StringLength(256)]
        public string? EmailReplyToAddress { get; set; }
    }

    /// <summary>
    /// Result of a settings-write operation, discriminated by outcome.
    /// </summary>
    public class SettingsWriteResult
    {
        public SettingsWriteOutcome Outcome { get; set; }
        public string? Message { get; set; }
        public OrganizationSettings? Settings { get; set; }
        /// <summary>
        /// Both factories leave this list empty; entries exist only if they are added afterwards.
        /// </summary>
        public List<(string Property, string Error)> ValidationErrors { get; set; } = new();
        public Exception? Error { get; set; }

        /// <summary>
        /// True only for the Success outcome; every other outcome counts as failure.
        /// </summary>
        public bool Succeeded => Outcome == SettingsWriteOutcome.Success;

        /// <summary>
        /// Sets a fixed "Settings saved." message and returns the saved settings.
        /// </summary>
        public static SettingsWriteResult Ok(OrganizationSettings settings) => new()
        {
            Outcome = SettingsWriteOutcome.Success,
            Settings = settings,
            Message = "Settings saved."
        };

        /// <summary>
        /// Leaves Settings null, and Message and Error stay null unless they are passed.
        /// </summary>
        public static SettingsWriteResult Fail(SettingsWriteOutcome outcome, string? message = null, Exception? error = null) => new()
        {
            Outcome = outcome,
            Message = message,
            Error = error
        };
    }
}
