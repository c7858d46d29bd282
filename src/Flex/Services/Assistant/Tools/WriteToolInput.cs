using System.Text.Json;

namespace Flex.Services.Assistant.Tools;

/// <summary>
/// Small helpers shared by the assistant's write tools: reading optional model-supplied arguments out
/// of the raw tool-call input and the phrases they share.
/// </summary>
internal static class WriteToolInput
{
    /// <summary>
    /// Reusable phrase for write-tool descriptions (appended after the tool-specific purpose line),
    /// telling the model that calling is safe because the user approves the preview before anything runs,
    /// so it should call the tool directly instead of asking for confirmation in text first.
    /// </summary>
    public const string ApprovalNote =
        "Calling this does not change anything by itself — the user sees an Approve/Decline card with a preview " +
        "and it only runs if they approve. Call it directly when the user asks; don't ask for confirmation in text first.";

    /// <summary>Reads an integer argument by name, accepting a number or a numeric string; null when absent or invalid.</summary>
    public static int? ReadInt(this JsonElement input, string name)
    {
        // Non-object input returns null; TryGetProperty would throw on it.
        if (input.ValueKind == JsonValueKind.Object &&
            input.TryGetProperty(name, out var value))
        {
            // TryGetInt32 fails for fractional or out-of-range numbers, such as 2.5 or 3000000000,
            // so these give null.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            {
                return number;
            }
            // Numeric strings such as "42" are accepted. Non-integer strings give null, the same
            // as an absent argument.
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }
        }
        return null;
    }
}
