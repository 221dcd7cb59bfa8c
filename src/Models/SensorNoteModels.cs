/*
 * Defines a sensor note as read from the server and the bodies for creating and updating one; the
 * read model formats its creation time for display in local time.
 */
namespace ElriRia.SensorTerminal.Models;

public class SensorNoteModel
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string? CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }

    // A date without an offset is taken as local time already.
    private DateTime LocalCreatedDate => CreatedDate.Kind == DateTimeKind.Unspecified ? CreatedDate : CreatedDate.ToLocalTime();

    public string FormattedDate => LocalCreatedDate.ToString("yyyy-MM-dd HH:mm");

    public string TimeAgoText
    {
        get
        {
            // Measured against local now: 90 minutes gives "1h ago" and 30 hours gives "1d ago". A
            // date in the future gives a negative age, which shows "just now".
            var age = DateTime.Now - LocalCreatedDate;
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m ago";
            if (age.TotalDays < 1) return $"{(int)age.TotalHours}h ago";
            return $"{(int)age.TotalDays}d ago";
        }
    }
}

public class CreateSensorNoteRequest
{
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string? CreatedBy { get; set; }
}

public class UpdateSensorNoteRequest
{
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string? UpdatedBy { get; set; }
}
