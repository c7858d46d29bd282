/*
 * Immutable value type that pairs a unit price with member-price and manual-override flags.
 */
using Microsoft.EntityFrameworkCore;

namespace Flex.Services
{
    public readonly record struct MemberLinePrice(
        decimal UnitPrice,
        bool IsMemberPrice,
        bool IsManualOverride);
}
