using Flex.Models;

namespace Flex.ViewModels.Requests
{
    /// <summary>
    /// Desktop API client to backend request to update the data type of a grid property.
    /// </summary>
    public class UpdatePropertyDataTypeRequest
    {
        /// <summary>
        /// Identifier of the property whose data type is being changed.
        /// </summary>
        public int PropertyId { get; set; }

        /// <summary>
        /// New data type for the property.
        /// </summary>
        public PropertyDataType NewDataType { get; set; }
    }
}
