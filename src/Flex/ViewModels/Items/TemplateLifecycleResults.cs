namespace Flex.ViewModels.Items
{
    /// <summary>
    /// Outcome of restoring a single deactivated item.
    /// </summary>
    public sealed class RestoreItemResult
    {
        /// <summary>
        /// The three members are independent. Nothing in this type keeps NotFound and a success
        /// message from being set together.
        /// </summary>
        public bool NotFound { get; set; }
        public string? SuccessMessage { get; set; }
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Outcome of <see cref="Flex.Services.Items.TemplateLifecycleService.RestoreTemplateAsync"/>.
    /// </summary>
    /// <remarks>
    /// Four-outcome contract:
    /// * <see cref="RestoreTemplateOutcome.NotFound"/> — HTTP 200 with <c>success=false</c> (preserves
    ///   the legacy body shape).
    /// * <see cref="RestoreTemplateOutcome.RequiresCascade"/> — HTTP 200 with <c>requiresConfirmation</c>
    ///   so the UI can re-prompt with the deactivated child count and cascade.
    /// * <see cref="RestoreTemplateOutcome.RequiresParentRestore"/> — HTTP 200 with
    ///   <c>requiresConfirmation</c>, plus the <see cref="ParentName"/>, so the UI can ask whether to
    ///   restore the parent alongside this child.
    /// * <see cref="RestoreTemplateOutcome.Success"/> — HTTP 200 with <c>success=true</c> plus the
    ///   user-facing message.
    /// </remarks>
    public sealed class RestoreTemplateResult
    {
        public RestoreTemplateOutcome Outcome { get; set; }
        /// <summary>
        /// Set only by RequiresCascadeResult. It stays 0 for every other outcome.
        /// </summary>
        public int ChildCount { get; set; }
        /// <summary>
        /// Set only by RequiresParentRestoreResult, and it may be null even there.
        /// </summary>
        public string? ParentName { get; set; }
        /// <summary>
        /// Meaningful only for Success. It stays false for every other outcome.
        /// </summary>
        public bool Cascaded { get; set; }
        public string Message { get; set; } = string.Empty;

        public static RestoreTemplateResult NotFoundResult(string message) =>
            new() { Outcome = RestoreTemplateOutcome.NotFound, Message = message };

        public static RestoreTemplateResult RequiresCascadeResult(int childCount, string message) =>
            new() { Outcome = RestoreTemplateOutcome.RequiresCascade, ChildCount = childCount, Message = message };

        public static RestoreTemplateResult RequiresParentRestoreResult(string? parentName, string message) =>
            new() { Outcome = RestoreTemplateOutcome.RequiresParentRestore, ParentName = parentName, Message = message };

        public static RestoreTemplateResult SucceededResult(string message, bool cascaded) =>
            new() { Outcome = RestoreTemplateOutcome.Success, Message = message, Cascaded = cascaded };
    }

    /// <summary>
    /// Outcome of <see cref="Flex.Services.Items.TemplateLifecycleService.DeactivateTemplateAsync"/>.
    /// </summary>
    /// <remarks>
    /// Three-outcome contract that the controller translates into HTTP statuses:
    /// <list type="bullet">
    ///   <item><see cref="DeactivateTemplateOutcome.Success"/> → HTTP 200 with <c>success=true</c> plus the
    ///   user-facing message.</item>
    ///   <item><see cref="DeactivateTemplateOutcome.NotFound"/> → HTTP 200 with <c>success=false</c> so the
    ///   modal can surface the friendly "Item not found" copy.</item>
    ///   <item><see cref="DeactivateTemplateOutcome.RequiresCascade"/> → HTTP 200 with <c>requiresConfirmation</c> AND
    ///   <c>childCount</c>, so the UI re-prompts with the descendant count in the copy and on the button.</item>
    /// </list>
    /// </remarks>
    public sealed class DeactivateTemplateResult
    {
        public DeactivateTemplateOutcome Outcome { get; set; }
        /// <summary>
        /// In RequiresCascade this is the descendant count awaiting confirmation. In Success it is
        /// the number of items deactivated with the group, and 0 for a single item.
        /// </summary>
        public int ChildCount { get; set; }
        public string? TemplateName { get; set; }
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Uses the fixed "Item not found" text. TemplateName stays null and ChildCount stays 0.
        /// </summary>
        public static DeactivateTemplateResult NotFoundResult()
        {
            return new DeactivateTemplateResult
            {
                Outcome = DeactivateTemplateOutcome.NotFound,
                Message = "Item not found"
            };
        }

        /// <summary>
        /// The message is built from childCount; for example, 4 gives "This group contains 4
        /// item(s)."
        /// </summary>
        public static DeactivateTemplateResult RequiresCascadeResult(string? templateName, int childCount)
        {
            return new DeactivateTemplateResult
            {
                Outcome = DeactivateTemplateOutcome.RequiresCascade,
                TemplateName = templateName,
                ChildCount = childCount,
                Message = $"This group contains {childCount} item(s)."
            };
        }

        /// <summary>
        /// The wording switches on cascadedCount. For example, 3 gives "Group and its 3 item(s)
        /// deactivated successfully", while 0 gives the single-item text.
        /// </summary>
        public static DeactivateTemplateResult SucceededResult(string? templateName, int cascadedCount)
        {
            return new DeactivateTemplateResult
            {
                Outcome = DeactivateTemplateOutcome.Success,
                TemplateName = templateName,
                ChildCount = cascadedCount,
                Message = cascadedCount > 0
                    ? $"Group and its {cascadedCount} item(s) deactivated successfully"
                    : "Item deactivated successfully"
            };
        }
    }
}
