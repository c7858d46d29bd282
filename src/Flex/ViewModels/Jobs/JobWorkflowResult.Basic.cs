/*
 * Immutable outcome of a job state change, built only through static factories that set not-found,
 * success, failure or warning-only fields. Succeeded is derived from those fields, not stored.
 */
namespace Flex.ViewModels.Jobs
{
    /// <summary>
    /// Result of a Job state-transition service operation.
    /// Encapsulates success, error, and warning so controllers can stay thin.
    /// </summary>
    public sealed class JobWorkflowResult
    {
        public bool NotFound { get; init; }
        public int JobId { get; init; }
        public string? SuccessMessage { get; init; }
        public string? ErrorMessage { get; init; }
        public string? WarningMessage { get; init; }
        public bool IsServerError { get; init; }

        /// <summary>
        /// Requires a SuccessMessage, so Ok called with no success text and Warn both give
        /// Succeeded false.
        /// </summary>
        public bool Succeeded => !NotFound && ErrorMessage == null && SuccessMessage != null;

        /// <summary>
        /// JobId stays 0 here, since no id is supplied.
        /// </summary>
        public static JobWorkflowResult NotFoundResult() => new() { NotFound = true };

        public static JobWorkflowResult Ok(int jobId, string? success = null, string? warning = null)
            => new() { JobId = jobId, SuccessMessage = success, WarningMessage = warning };

        /// <summary>
        /// IsServerError defaults to false, so only callers that pass true mark the failure as a
        /// server error.
        /// </summary>
        public static JobWorkflowResult Fail(int jobId, string error, string? warning = null, bool serverError = false)
            => new()
            {
                JobId = jobId,
                ErrorMessage = error,
                WarningMessage = warning,
                IsServerError = serverError
            };

        /// <summary>Warning without a job-state change.</summary>
        public static JobWorkflowResult Warn(int jobId, string warning)
            => new() { JobId = jobId, WarningMessage = warning };
    }
}
