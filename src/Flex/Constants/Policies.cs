namespace Flex.Constants;

/// <summary>Authorization policy names, for attributes that name them by constant.</summary>
public static class Policies
{
    public const string ManageSalesOrders = "ManageSalesOrders";
}
