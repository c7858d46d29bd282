/*
 * Delivery states of an outbound text, explicitly numbered zero through three.
 */
namespace Flex.Models;

public enum OutboundTextStatus
{
    Queued = 0,
    Sent = 1,
    Delivered = 2,
    Failed = 3,
}
