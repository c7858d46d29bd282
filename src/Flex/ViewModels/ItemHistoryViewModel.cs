/*
 * Pairs one item with the change-log entries shown as its history.
 */
using Flex.Models;

namespace Flex.ViewModels
{
    public class ItemHistoryViewModel
    {
        public Item Item { get; set; } = null!;
        public IEnumerable<ChangeLogEntryViewModel> Changes { get; set; } = null!;
    }
}
