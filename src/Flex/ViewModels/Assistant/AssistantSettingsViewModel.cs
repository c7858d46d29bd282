using Flex.Services.Assistant;

namespace Flex.ViewModels.Assistant;

/// <summary>
/// The assistant billing word on the settings screen, shown only to a principal
/// with team-owner permission. Carries either the assistant's current balance or the state
/// explaining why there is none.
/// </summary>
/// <param name="Available">
/// True when the word file loads from the assistant product. When false,
/// <see cref="Balance"/> is null and the team uses the assistant by default until access is
/// restored.
/// </param>
/// <param name="Balance">Null when <see cref="Available"/> is false, or when the team has
/// never included the assistant (no balance row yet).</param>
/// <param name="EndsUtc">The word file's validity end. Null when the team has no balance row
/// or its grant has no end.</param>
public sealed class AssistantSettingsViewModel
{
    public bool Available { get; set; }
    /// <summary>
    /// A null Balance means either that the assistant is unavailable or that the team has no
    /// balance row yet. Check Available to tell the two apart.
    /// </summary>
    public AssistantBalanceInfo? Balance { get; set; }
    public DateTime? EndsUtc { get; set; }
}
