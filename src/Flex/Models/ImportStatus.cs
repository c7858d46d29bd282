namespace Flex.Models
{
    /// <summary>
    /// Represents the current state of an import job.
    /// </summary>
    public enum ImportStatus
    {
        /// <summary>Import is queued but processing has not begun.</summary>
        Pending = 0,

        /// <summary>Import is currently being processed.</summary>
        Processing = 1,

        /// <summary>Import finished successfully.</summary>
        Completed = 2,

        /// <summary>A fatal error stopped processing before completion.</summary>
        Failed = 3,

        /// <summary>Import finished, but some entries could not be resolved.</summary>
        PartiallyCompleted = 4,

        /// <summary>The user cancelled the import before it finished.</summary>
        Cancelled = 5
    }
}
