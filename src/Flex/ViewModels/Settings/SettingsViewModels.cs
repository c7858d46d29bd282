/*
 * Carries the form values for the general settings page, checked by DataAnnotations attributes,
 * plus a result envelope the write returns. SettingsWriteResult is built through Ok or Fail, and
 * Succeeded is true only for the Success outcome.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels.Settings;

// Request shape + result envelope for the write side of /Settings/General.

public class UpdateGeneralSettingsRequest
{
    /// <summary>
    /// The bounds are inclusive and on a percentage scale, so 8.25 means 8.25%. A bound model with
    /// 150 fails validation.
    /// </summary>
    [Range(0, 100)]
    [Display(Name = "Default Tax Rate (%)")]
    public decimal DefaultTaxRate { get; set; }

    public bool TaxLabor { get; set; }

    public bool TaxCustomCharges { get; set; }

    /// <summary>
    /// The properties initialized to true stay on if binding leaves them unset, while the other
    /// flags start off.
    /// </summary>
    public bool TaxMaterials { get; set; } = true;

    [StringLength(500)]
    public string? DefaultPaymentTerms { get; set; }

    public string? DefaultPaymentInstructions { get; set; }

    public BusinessOperationMode OperationMode { get; set; }

    public bool ShowJobsMenu { get; set; } = true;

    public bool ShowSalesOrdersMenu { get; set; }

    public bool AllowNegativeInventory { get; set; } = true;

    public bool RequireCompletionNotes { get; set; }

    public bool CounterSalesMode { get; set; } = true;

    /// <summary>
    /// Both display-name caps are 50 characters, and a request created without binding starts from
    /// "Jobs" and "Sales Orders".
    /// </summary>
    [StringLength(50)]
    public string JobsDisplayName { get; set; } = "Jobs";

    [StringLength(50)]
    public string SalesOrdersDisplayName { get; set; } = "Sales Orders";

    [StringLength(500)]
    public string? BlockedStates { get; set; }

    // Organization-wide reply-to default for sales docs.
    [EmailAddress]
    [StringLength(256)]
    public string? EmailReplyToAddress { get; set; }
}

public class SettingsWriteResult
{
    public SettingsWriteOutcome Outcome { get; set; }

    public string? Message { get; set; }

    public Exception? Error { get; set; }

    public OrganizationSettings? Settings { get; set; }

    /// <summary>
    /// Neither factory fills this list, so it stays empty unless a caller sets it directly.
    /// </summary>
    public List<(string Field, string Message)> ValidationErrors { get; set; } = new();

    public bool Succeeded => Outcome == SettingsWriteOutcome.Success;

    /// <summary>
    /// Always attaches the saved settings and the fixed message "Settings saved.".
    /// </summary>
    public static SettingsWriteResult Ok(OrganizationSettings settings)
    {
        return new SettingsWriteResult
        {
            Outcome = SettingsWriteOutcome.Success,
            Settings = settings,
            Message = "Settings saved."
        };
    }

    /// <summary>
    /// Both the message and the exception are optional, so a failure may come back with a null
    /// Message and no Settings.
    /// </summary>
    public static SettingsWriteResult Fail(
        SettingsWriteOutcome outcome,
        string? message = null,
        Exception? error = null)
    {
        return new SettingsWriteResult
        {
            Outcome = outcome,
            Message = message,
            Error = error
        };
    }
}
