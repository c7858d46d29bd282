/*
 * Declares two enums, one listing seven order fulfillment steps and one listing four line pick
 * actions.
 */
namespace Flex.Mcp.Tools;

public enum SalesOrderFulfillmentStep
{
    Pick,
    CompletePicking,
    Ship,
    ShipWithoutTracking,
    Deliver,
    Complete,
    Cancel,
}

public enum SalesOrderLinePickAction
{
    SetPicked,
    PickUnit,
    PickAll,
    Scan,
}
