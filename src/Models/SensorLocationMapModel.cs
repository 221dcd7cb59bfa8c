namespace ElriRia.SensorTerminal.Models;

/// <summary>
/// Floor map of a sensor's location. It is also handed as is to Sensor3DMap.init in JS.
/// </summary>
public class SensorLocationMapModel
{
    public string? MapImageUrl { get; set; }
    public string LocationName { get; set; } = string.Empty;
    /// <summary>Sensor position on the floor plan, in metres.</summary>
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public string? BuildingConfigJson { get; set; }

    public bool HasMap => !string.IsNullOrEmpty(MapImageUrl);
}
