/*
 * Billing states of an organization, with explicit values zero to four.
 */
namespace Flex.Models;

public enum OrganizationBillingStatus
{
    Trial = 0,
    Active = 1,
    PastDue = 2,
    Suspended = 3,
    Comped = 4,
}
