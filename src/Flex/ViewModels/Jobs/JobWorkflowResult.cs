using System.Collections.Generic;

namespace Flex.ViewModels.Jobs
{
    /// <summary>
    /// <para>Outcome of a job workflow action. <c>ValidationField</c> lets a UI tie server-side validation back to
    /// the right form input without parsing <c>ErrorMessage</c>; it defaults to <c>"note"</c>.</para>
    ///
    /// <para><see cref="MissingRequiredChecklistQuestions"/> carries the prompts of required checklist questions
    /// that were left unanswered.</para>
    /// </summary>
    public sealed class JobWorkflowResult
    {
        public bool NotFound { get; init; }
        public int JobId { get; init; }
        public string? SuccessMessage { get; init; }
        public string? ErrorMessage { get; init; }
        public string? WarningMessage { get; init; }
        public bool IsServerError { get; init; }
        public bool IsValidationError { get; init; }
        public string? ValidationField { get; init; }
        public IReadOnlyList<string>? MissingRequiredChecklistQuestions { get; init; }

        /// <summary>
        /// A success message is required. Ok without success text, and Warn, both report false even
        /// though no error is set.
        /// </summary>
        public bool Succeeded => !NotFound && ErrorMessage is null && SuccessMessage is not null;
        /// <summary>
        /// JobId stays 0 here.
        /// </summary>
        public static JobWorkflowResult NotFoundResult() => new() { NotFound = true };
        public static JobWorkflowResult Ok(int jobId, string? success = null, string? warning = null) =>
            new() { JobId = jobId, SuccessMessage = success, WarningMessage = warning };
        /// <summary>
        /// IsValidationError stays false, so ValidationField is null and the error is not tied to
        /// an input.
        /// </summary>
        public static JobWorkflowResult Fail(int jobId, string error, string? warning = null, bool serverError = false) =>
            new() { JobId = jobId, ErrorMessage = error, WarningMessage = warning, IsServerError = serverError };
        public static JobWorkflowResult Invalid(int jobId, string error, string field = "note") =>
            new() { JobId = jobId, ErrorMessage = error, IsValidationError = true, ValidationField = field };
        public static JobWorkflowResult Warn(int jobId, string warning) => new() { JobId = jobId, WarningMessage = warning };
    }
}
