namespace ElriRia.SensorTerminal.Models;

public class SensorResponsibleUserModel
{
    public string UserName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }

    /// <summary>
    /// First letters of the first two words of the full name, or of the user name when there is
    /// no full name, e.g. "Somchai Jaidee" gives "SJ".
    /// </summary>
    public string Initials
    {
        get
        {
            var source = string.IsNullOrWhiteSpace(FullName) ? UserName : FullName;
            var words = (source ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return string.Concat(words.Take(2).Select(w => w[0])).ToUpperInvariant();
        }
    }
}
