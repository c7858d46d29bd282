namespace Flex.Models
{
    /// <summary>
    /// Configuration value pointing the Square integration at either the Square sandbox
    /// (https://connect.squareupsandbox.com) or the live Square API
    /// (https://connect.squareup.com). Read per-request from
    /// OrganizationSquareConfiguration.Environment so it can be changed without a restart.
    /// </summary>
    public enum SquareEnvironment
    {
        /// <summary>
        /// Explicit values are kept because the setting is persisted per organization.
        /// </summary>
        Sandbox = 0,
        Production = 1
    }
}
