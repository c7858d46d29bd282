#nullable enable

using System;

namespace Flex.Mcp;

/// <summary>A photo attached to a job.</summary>
public sealed record McpJobPhoto(
    int Id, Guid SyncId, int JobId, string Caption, string AttachmentName,
    string ContentType, DateTime CreatedAt, string CreatedByName);

/// <summary>Result of attaching an image to a job.</summary>
public sealed record McpJobPhotoAdded(McpJobPhoto Photo, string SyncUpload);

/// <summary>Result of deleting a job photo.</summary>
public sealed record McpJobPhotoDeleted(int JobId, int PhotoId, Guid SyncId, string Message);
