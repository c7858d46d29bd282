namespace Flex.ViewModels.Api.V1.Me;

/// <summary>The caller of <c>GET /api/v1/me</c>: its organization and the permissions its API key grants.</summary>
public sealed record MeDto(int OrganizationId, string OrganizationName, IReadOnlyList<string> Permissions);
