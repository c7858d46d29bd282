/*
 * Holds the form input for adding a note to an invoice; its annotations supply the validation
 * rules, field labels and multiline editor.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels;

/// <summary>
/// View model for adding notes to invoices.
/// </summary>
public class AddInvoiceNoteViewModel
{
    [Required]
    public int InvoiceId { get; set; }

    /// <summary>
    /// Required, so a form posted without note text fails model validation.
    /// </summary>
    [Required]
    [Display(Name = "Note")]
    [DataType(DataType.MultilineText)]
    public string NoteText { get; set; } = null!;

    [Display(Name = "Hide from Customer")]
    public bool IsInternal { get; set; } = false;

    [Display(Name = "Note Type")]
    public InvoiceNoteType NoteType { get; set; }
}
