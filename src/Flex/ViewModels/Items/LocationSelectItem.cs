using Flex.Models;

namespace Flex.ViewModels.Items
{
    /// <summary>
    /// A location option for the instantiate modal's location dropdown.
    /// </summary>
    public class LocationSelectItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        /// <summary>
        /// Marks system-owned locations so the dropdown can tell them apart from the rest.
        /// </summary>
        public bool IsSystem { get; set; }
    }
}
