// Replacement of the pvblocks system's API client library (no registry serves it): one HTTP
// request through IHttpService for each call the client makes.
using System.Globalization;
using System.Net;
using pvblocks_api.Model;

namespace pvblocks_api;

public interface IPvBlocksManager
{
    Task<bool> IsV1ApiAvailable();
    Task<Site> GetSite();
    Task<List<Sensor>> GetSensors();
    Task<Sensor?> GetSensor(int id);
    Task EnableSensor(int id, bool enabled);
    Task SetSensorDescription(int id, string description);
    Task DeleteSensor(int id);
    Task<List<PvBlock>> GetPvBlocks();
    Task DeletePvBlock(int id);
    Task ResetPvblock(int id);
    Task<PvBlockStatus> DirectPvBlockStatus(int id);
    Task BlinkLed(Guid uniqueIdentifier);
    Task UpgradeFirmware(Guid uniqueIdentifier, byte[] firmware);
    Task<bool> GetPipelinesRunning();
    Task SetPipelinesRunning(bool running);
    Task<List<PvDevice>> GetPvDevices();
    Task<PvDevice> GetPvDevice(int id);
    Task<int> GetMeteoDeviceId();
    Task<InfluxData> GetInfluxData();
    Task<string> GetCalibratedMeasurementsCsv(DateTime from, DateTime to, bool skipDeviceInfo, int pvDeviceId);
}

public class PvBlocksManager : IPvBlocksManager
{
    private readonly IHttpService _http;

    public PvBlocksManager(IHttpService httpService)
    {
        _http = httpService;
    }

    /// <summary>True when the system's V1 API answers its status request; false on any failure.</summary>
    public async Task<bool> IsV1ApiAvailable()
    {
        try
        {
            await _http.GetString("Status");
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public Task<Site> GetSite() => _http.Get<Site>("Site");

    public Task<List<Sensor>> GetSensors() => _http.Get<List<Sensor>>("Sensors");

    /// <summary>Null when the system does not know the id.</summary>
    public async Task<Sensor?> GetSensor(int id)
    {
        try
        {
            return await _http.Get<Sensor>($"Sensors/{id}");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public Task EnableSensor(int id, bool enabled) => _http.Post<Sensor>($"Sensors/{id}/enabled", enabled);

    public Task SetSensorDescription(int id, string description) => _http.Post<Sensor>($"Sensors/{id}/description", description);

    public Task DeleteSensor(int id) => _http.Delete($"Sensors/{id}");

    public Task<List<PvBlock>> GetPvBlocks() => _http.Get<List<PvBlock>>("PvBlocks");

    public Task DeletePvBlock(int id) => _http.Delete($"PvBlocks/{id}");

    /// <summary>Id 0 is the base.</summary>
    public Task ResetPvblock(int id) => _http.Post<bool>($"PvBlocks/{id}/reset", null);

    public Task<PvBlockStatus> DirectPvBlockStatus(int id) => _http.Get<PvBlockStatus>($"PvBlocks/{id}/status");

    public Task BlinkLed(Guid uniqueIdentifier) => _http.Post<bool>($"Hardware/{uniqueIdentifier}/blink", null);

    public Task UpgradeFirmware(Guid uniqueIdentifier, byte[] firmware) => _http.Post<bool>($"Hardware/{uniqueIdentifier}/firmware", firmware);

    public Task<bool> GetPipelinesRunning() => _http.Get<bool>("Scheduler");

    public Task SetPipelinesRunning(bool running) => _http.Post<bool>("Scheduler", running);

    public Task<List<PvDevice>> GetPvDevices() => _http.Get<List<PvDevice>>("PvDevices");

    public Task<PvDevice> GetPvDevice(int id) => _http.Get<PvDevice>($"PvDevices/{id}");

    public Task<int> GetMeteoDeviceId() => _http.Get<int>("PvDevices/meteo");

    public Task<InfluxData> GetInfluxData() => _http.Get<InfluxData>("Influx");

    /// <summary>
    /// The CSV starts with the device's information lines, unless skipDeviceInfo is set, then a
    /// header line and the rows from `from` to `to`.
    /// </summary>
    public Task<string> GetCalibratedMeasurementsCsv(DateTime from, DateTime to, bool skipDeviceInfo, int pvDeviceId) =>
        _http.GetString($"Measurements/{pvDeviceId}/calibrated?from={from.ToString("s", CultureInfo.InvariantCulture)}&to={to.ToString("s", CultureInfo.InvariantCulture)}&skipDeviceInfo={skipDeviceInfo}");
}
