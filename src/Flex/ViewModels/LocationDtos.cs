using Flex.Models;

namespace Flex.ViewModels
{
    /// <summary>
    /// Create/update payload for a Location.
    /// </summary>
    public class SaveLocationRequest
    {
        public string Name { get; set; } = string.Empty;
        public int LocationTypeId { get; set; }
        public string? Address { get; set; }
        public int? ParentLocationId { get; set; }
        public LocationStatus Status { get; set; }
        public int SelfId { get; set; }
    }

    /// <summary>
    /// Create a Location inline. Parent picks the immediate tree parent.
    /// </summary>
    public class CreateLocationQuickRequest
    {
        public string? Name { get; set; }
        public int LocationTypeId { get; set; }
        public string? Address { get; set; }
        public int? ParentLocationId { get; set; }
    }

    /// <summary>
    /// Result of a location CRUD operation. <see cref="Success"/> = true on
    /// save; <see cref="NotFound"/> = true when the target ID wasn't
    /// found; otherwise <see cref="Errors"/> carries the
    /// per-field error messages.
    /// </summary>
    public class LocationWriteResult
    {
        public bool Success { get; set; }
        public bool NotFound { get; set; }
        public int? LocationId { get; set; }
        public string? FullPath { get; set; }
        public List<(string Field, string Message)> Errors { get; set; } = new();

        /// <summary>
        /// Sets Success and LocationId. FullPath stays null unless the caller passes one.
        /// </summary>
        public static LocationWriteResult Ok(int id, string? fullPath = null)
            => new() { Success = true, LocationId = id, FullPath = fullPath };

        /// <summary>
        /// Carries exactly one field error. The collection initializer adds it to the default
        /// Errors list.
        /// </summary>
        public static LocationWriteResult Invalid(string field, string message)
            => new() { Success = false, Errors = { (field, message) } };

        /// <summary>
        /// NotFound is true while Errors stays empty, so callers must check NotFound before reading
        /// Errors.
        /// </summary>
        public static LocationWriteResult MissingRow()
            => new() { Success = false, NotFound = true };
    }

    /// <summary>
    /// Delete outcome. When blocked, <see cref="Error"/>
    /// is a human-readable reason and <see cref="Success"/> stays false.
    /// </summary>
    public class LocationDeleteResult
    {
        public bool Success { get; set; }
        public bool NotFound { get; set; }
        public string? Error { get; set; }
        public string? LocationName { get; set; }

        public static LocationDeleteResult Ok(string name)
            => new() { Success = true, LocationName = name };

        /// <summary>
        /// NotFound stays false here, which sets a blocked delete apart from a missing row.
        /// </summary>
        public static LocationDeleteResult Blocked(string error)
            => new() { Success = false, Error = error };

        public static LocationDeleteResult MissingRow()
            => new() { Success = false, NotFound = true };
    }
}
