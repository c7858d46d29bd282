/*
 * Declares result codes for job edits, job photos, progress tags, job types and transfer
 * workflows, plus transfer redirect and waypoint step choices.
 */
namespace Flex.ViewModels.Jobs;

public enum JobEditStatus { Ok, NotFound, Forbidden, BadRequest }
public enum JobPhotoStatus { Added, NotFound, Forbidden, Invalid, TooLarge, UnsupportedType, Unavailable }
public enum JobPhotoDeleteStatus { Deleted, NotFound, Forbidden }

public enum JobProgressTagWriteOutcome { Success, NotFound, ValidationFailed }
public enum JobTypeWriteOutcome { Success, NotFound, ValidationFailed, Duplicate, InactiveMatch }

public enum TransferRedirectKind { Waypoint, Destination, Location }
public enum TransferWaypointStep { Arrive, Deliver, Depart }

/// <summary>
/// Success is 0 and the default value; WaypointNotFound, the last member, is 10.
/// </summary>
public enum TransferWorkflowOutcome
{
    Success,
    JobNotFound,
    TransferNotFound,
    Rejected,
    NotJobTransfer,
    NotStandaloneTransfer,
    NoPendingApproval,
    ValidationFailed,
    SaveFailed,
    LineNotFound,
    WaypointNotFound,
}
