/*
 * Contract for emitting a typed event with a payload for one organization.
 */
namespace Flex.Services
{
    public interface IWebhookEmitter
    {
        Task EmitAsync(int organizationId, string eventType, object payload, CancellationToken ct = default);
    }
}
