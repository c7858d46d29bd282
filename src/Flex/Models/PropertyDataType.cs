namespace Flex.Models
{
    /// <summary>
    /// Determines the storage and validation rules for a custom PropertyDefinition value.
    /// </summary>
    public enum PropertyDataType
    {
        // String type — rendered as plain text on lookup, input field on edit
        Text = 0,

        // Decimal type — rendered right-justified on lookup
        Number = 1,

        // DateTime type — rendered with date formatting on lookup
        Date = 2,

        // Boolean type — rendered as checkbox input on edit, dimmed if empty on lookup
        Boolean = 3,

        // String type — rendered as dropdown on edit, plain input if empty on lookup
        Dropdown = 4,

        // JSON array of strings type — rendered as Select2 multi-chip on edit,
        // chips on lookup, DataList fallback if empty. Excel export joins chips with newline.
        MultiSelect = 5
    }
}
