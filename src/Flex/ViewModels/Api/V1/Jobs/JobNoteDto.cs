/*
 * One update entry in a job's history, with its type, text, author and an internal flag.
 */
namespace Flex.ViewModels.Api.V1.Jobs;

public class JobNoteDto
{
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsInternal { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
    /// <summary>
    /// Both status fields are nullable and stay unset unless filled.
    /// </summary>
    public string? OldStatus { get; set; }
    public string? NewStatus { get; set; }
}
