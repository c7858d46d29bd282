/*
 * Kinds of outbound text message; only OnMyWay, value zero, exists.
 */
namespace Flex.Models;

public enum OutboundTextKind
{
    OnMyWay = 0,
}
