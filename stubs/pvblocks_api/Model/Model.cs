// Replacement of the pvblocks system's API client library (no registry serves it): the models
// that the system's JSON answers are read into.
namespace pvblocks_api.Model;

public class Site
{
    public string? Name { get; set; }
}

public class Sensor
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool Enabled { get; set; }
}

public class MeasurementDevice
{
    public List<Sensor> Sensors { get; set; } = new();
}

public class AvailableCommand
{
    public string Name { get; set; } = "";
}

public class PvBlock
{
    public int Id { get; set; }
    public string Label { get; set; } = "";
    public string? Model { get; set; }
    public string? Type { get; set; }
    public Guid UniqueIdentifier { get; set; }
    public bool Online { get; set; }
    public List<AvailableCommand> AvailableCommands { get; set; } = new();
    public List<MeasurementDevice> MeasurementDevices { get; set; } = new();
}

public class PvBlockStatus
{
    public int BlockType { get; set; }
    public int Mode { get; set; }
    public int Token { get; set; }
    public List<byte> StatusBytes { get; set; } = new();
}

public class PvDevice
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Serial { get; set; }
    public string? ManufacturerCode { get; set; }
    public string? Manufacturer { get; set; }
    public string? Material { get; set; }
    public double? Area { get; set; }
    public int? StringCount { get; set; }
    public int? CellCount { get; set; }
    public double? TemperatureCoefficient { get; set; }
    public double? Alpha { get; set; }
    public double? Beta { get; set; }
    public double? Isc { get; set; }
    public double? Voc { get; set; }
    public double? Power { get; set; }
}

public class InfluxData
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public bool UseSsl { get; set; }
    public string Token { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string Organisation { get; set; } = "";
}
