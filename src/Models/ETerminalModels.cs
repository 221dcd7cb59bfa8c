/*
 * Defines the bodies for enrolling a terminal with a pairing code and for its periodic heartbeat,
 * plus the status summary handed to pages after a heartbeat. Required strings start empty rather
 * than null, and nullable members mark fields the server may leave out.
 */
namespace ElriRia.SensorTerminal.Models;

/// <summary>
/// Bodies exchanged with the ETerminal pairing server (sent and read as camelCase JSON).
/// </summary>
public class ETerminalEnrollRequest
{
    public string PairingCode { get; set; } = string.Empty;
    public string TerminalUid { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
}

public class ETerminalEnrollResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? EnterpriseName { get; set; }
    public Guid? EnterpriseId { get; set; }
    public bool IsApproved { get; set; }
}

public class ETerminalHeartbeatRequest
{
    public string TerminalUid { get; set; } = string.Empty;
    public int UptimeSeconds { get; set; }
    public string IpAddress { get; set; } = string.Empty;
}

public class ETerminalHeartbeatResponse
{
    public bool Success { get; set; }
    public bool IsApproved { get; set; }
    public bool IsBlocked { get; set; }
    public string? Name { get; set; }
    public string? Location { get; set; }
    public string? EnterpriseName { get; set; }
}

/// <summary>
/// What TerminalDeviceService reports to the pages after a heartbeat.
/// </summary>
public class TerminalDeviceHeartbeatResponse
{
    /// <summary>
    /// Starts as "Pending", so before any heartbeat result is copied in, both IsApproved and
    /// IsBlocked read false.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public string TerminalName { get; set; } = string.Empty;
    public string? AssignedLocationName { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Case-insensitive, so "approved" or "APPROVED" also count. Any other text, including
    /// "Pending", is neither approved nor blocked.
    /// </summary>
    public bool IsApproved => string.Equals(Status, "Approved", StringComparison.OrdinalIgnoreCase);
    public bool IsBlocked => string.Equals(Status, "Blocked", StringComparison.OrdinalIgnoreCase);
}
