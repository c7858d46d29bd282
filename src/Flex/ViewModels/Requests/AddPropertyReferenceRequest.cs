using Flex.Models;

namespace Flex.ViewModels.Requests
{
    /// <summary>
    /// Desktop API client to backend request to atomically link a calculation equation to a grid property and the referenced grid property's treeview.
    /// </summary>
    public class AddPropertyReferenceRequest
    {
        /// <summary>
        /// Identifier of the Calculation whose equation receives the picked expression.
        /// </summary>
        public int CalculationId { get; set; }

        /// <summary>
        /// Identifier of the grid property (or another calculation, for the calc-as-operand edge) whose name is being referenced.
        /// </summary>
        public int ReferencedPropertyId { get; set; }

        /// <summary>
        /// Whether the referenced property's treeview becomes a child (Calculation dropped on a property) or a parent (Property dropped into a calculation) of the calculation. Discriminator on the row the other application layers write.
        /// </summary>
        public PropertyReferenceDirection Direction { get; set; }

        /// <summary>
        /// Name of the grid property being inserted into the equation.
        /// </summary>
        public string? SelectedText { get; set; }

        /// <summary>
        /// Editor caret position, used to insert at the cursor when no text is selected.
        /// </summary>
        public int? CursorPosition { get; set; }

        /// <summary>
        /// Inclusive start of the current editor selection (null when nothing is selected).
        /// </summary>
        public int? SelectionStart { get; set; }

        /// <summary>
        /// Inclusive end of the current editor selection (null when nothing is selected).
        /// </summary>
        public int? SelectionEnd { get; set; }

        /// <summary>
        /// Full text of the calculation equation as currently displayed in the editor. Forwarded so the server-side pick math can rebase positions without re-querying the calculation row; pass the empty string when the calculation row has never been saved.
        /// </summary>
        public string CurrentExpression { get; set; } = string.Empty;
    }
}
