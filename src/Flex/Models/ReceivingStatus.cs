/*
 * Receiving states, implicitly numbered from zero; PartiallyCompleted is three.
 */
namespace Flex.Models
{
    public enum ReceivingStatus
    {
        InProgress,
        Completed,
        Cancelled,
        PartiallyCompleted
    }
}
