/*
 * Activation states of a module, explicitly numbered zero to three.
 */
namespace Flex.Models;

public enum ModuleActivationStatus
{
    Active = 0,
    Inactive = 1,
    PendingPayment = 2,
    PastDue = 3,
}
