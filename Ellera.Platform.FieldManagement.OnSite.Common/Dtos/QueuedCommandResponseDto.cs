using System;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Dtos;

/// <summary>
/// Represents a response DTO for a queued command.
/// </summary>
public class QueuedCommandResponseDto
{
    /// <summary>
    /// Gets or sets the unique identifier of the queued command.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Gets or sets the command text.
    /// </summary>
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the date and time when the command was processed.
    /// </summary>
    public DateTime ProcessedDate { get; set; }

    /// <summary>
    /// Gets or sets the date and time when the command was created.
    /// </summary>
    public DateTime CreatedDate { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the user who created the command.
    /// </summary>
    public string CreatedBy { get; set; } = string.Empty;
}
