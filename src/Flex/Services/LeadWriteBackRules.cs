using Flex.Models;

namespace Flex.Services;

/// <summary>
/// Google's survey vocabulary, as pure values and pure decisions: the option lists,
/// which pairs are legal, and the wording of what Google returns.
/// </summary>
public static class LeadWriteBackRules
{
    /// <summary>The answer options, in the order Google presents them.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> Answers = new (string, string)[]
    {
        ("VERY_SATISFIED", "Very satisfied"), ("SATISFIED", "Satisfied"), ("NEUTRAL", "Neutral"),
        ("DISSATISFIED", "Dissatisfied"), ("VERY_DISSATISFIED", "Very dissatisfied"),
    };

    /// <summary>The reasons offered with a good answer.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> SatisfiedReasons = new (string, string)[]
    {
        ("BOOKED_CUSTOMER", "Booked the job"),
        ("LIKELY_BOOKED_CUSTOMER", "Likely to book soon"),
        ("SERVICE_RELATED", "Asked for a service we offer"),
        ("HIGH_VALUE_SERVICE", "High-value job"),
        ("OTHER_SATISFIED_REASON", "Other"),
    };

    /// <summary>The reasons offered with a poor answer.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> DissatisfiedReasons = new (string, string)[]
    {
        ("GEO_MISMATCH", "Outside our service area"),
        ("JOB_TYPE_MISMATCH", "A service we don't offer"),
        ("NOT_READY_TO_BOOK", "Not ready to book"),
        ("SPAM", "Spam, bot or silent call"),
        ("DUPLICATE", "Duplicate of another lead"),
        ("SOLICITATION", "Sales pitch or job seeker"),
        ("OTHER_DISSATISFIED_REASON", "Other"),
    };

    /// <summary>The answers that count as good and as poor.</summary>
    public static readonly IReadOnlyList<string> SatisfiedAnswers = new[] { "VERY_SATISFIED", "SATISFIED" };
    /// <summary>
    /// NEUTRAL is in neither list, so it counts as neither good nor poor.
    /// </summary>
    public static readonly IReadOnlyList<string> DissatisfiedAnswers = new[] { "DISSATISFIED", "VERY_DISSATISFIED" };

    /// <summary>Google's own limits.</summary>
    public const int MaxReplyLength = 1000;
    public const int MaxCommentLength = 1000;

    /// <summary>
    /// How close together two identical replies must be to count as an accidental
    /// double-submit.
    /// </summary>
    public static readonly TimeSpan DuplicateReplyWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// A null answer is never good or poor.
    /// </summary>
    public static bool IsSatisfied(string? answer) => answer != null && SatisfiedAnswers.Contains(answer);
    public static bool IsDissatisfied(string? answer) => answer != null && DissatisfiedAnswers.Contains(answer);

    /// <summary>
    /// The label of the reason <paramref name="reason"/> under <paramref name="answer"/>'s
    /// list of reasons.
    /// </summary>
    public static string ReasonLabel(string? answer, string? reason) =>
        reason is null ? "" : Label(IsSatisfied(answer) ? SatisfiedReasons : DissatisfiedReasons, reason);

    /// <summary>
    /// An unmatched value yields the default tuple, whose Label is null, so the code itself is
    /// shown. For "X" the result is "X", and for null it is "".
    /// </summary>
    public static string Label(IReadOnlyList<(string Value, string Label)> list, string? value) =>
        list.FirstOrDefault(x => x.Value == value).Label ?? value ?? "";

    /// <summary>Google only takes replies on linked message leads.</summary>
    public static bool CanReply(Lead lead) =>
        lead.Source == "google-lsa" && !string.IsNullOrEmpty(lead.ExternalId) && lead.LeadType == Flex.Models.LeadType.Message;

    /// <summary>What may still go back: an LSA lead, linked, and not yet answered.</summary>
    public static bool CanSendFeedback(Lead lead) =>
        lead.Source == "google-lsa"
        && !string.IsNullOrEmpty(lead.ExternalId)
        && lead.ExternalFeedbackSubmitted != true
        && lead.FeedbackStatus is null or LeadWriteBackStatus.Failed;

    /// <summary>Checks a survey before anything is sent. Null when it will do.</summary>
    public static string? ValidateSurvey(string? answer, string? reason, string? comment)
    {
        // This also rejects a null answer, so every later check sees one of the five listed
        // values.
        if (!Answers.Any(a => a.Value == answer)) return "Choose how satisfied you were with the lead.";

        // The reason must come from the list that matches the answer, so a good reason with a poor
        // answer is refused.
        if (IsSatisfied(answer) && !SatisfiedReasons.Any(r => r.Value == reason))
            return "Choose why the lead was good.";
        if (IsDissatisfied(answer) && !DissatisfiedReasons.Any(r => r.Value == reason))
            return "Choose why the lead was poor.";

        // Any reason, or a comment with visible text, is refused here. A whitespace-only comment
        // passes.
        if (answer == "NEUTRAL" && (reason != null || !string.IsNullOrWhiteSpace(comment)))
            return "Google takes no reason or comment with a neutral answer.";

        // A reason of "Other" is worth nothing without words behind it.
        if (reason is "OTHER_SATISFIED_REASON" or "OTHER_DISSATISFIED_REASON" && string.IsNullOrWhiteSpace(comment))
            return "Add a comment when the reason is Other.";

        // Checks run in order and only the first failure is reported, so the length limit shows
        // only once the choices are valid.
        if (comment != null && comment.Length > MaxCommentLength)
            return $"Keep the comment to {MaxCommentLength:N0} characters or fewer.";

        // Null means the survey passes every check.
        return null;
    }

    /// <summary>What Google returned for a credit — plain words, not its codes.</summary>
    public static string? CreditDecisionText(string? decision) => decision switch
    {
        "SUCCESS_NOT_REACHED_THRESHOLD" or "SUCCESS_REACHED_THRESHOLD" => "Google issued a bonus credit (usable in about two months).",
        "FAIL_OVER_THRESHOLD" => "No bonus credit: the account reached Google's bonus-credit cap.",
        "FAIL_NOT_ELIGIBLE" => "No bonus credit: this lead isn't eligible.",
        _ => null,
    };
}
