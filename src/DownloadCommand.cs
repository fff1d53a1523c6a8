/*
 * Downloads calibrated measurement CSV data for the chosen pvdevices and writes one file per
 * device. It can also send the rows to an InfluxDB server. In one-shot mode the range runs from
 * the begin date to an end date or a duration. In auto mode the command loops forever: each hour
 * it fetches the last hour and appends it to a daily file. If a download fails, the window start
 * is recorded per device and the next round fetches again from there. Settings.Validate must pass
 * before ExecuteAsync runs, because Settings.Stop and the filename code rely on Begin and either
 * End or Duration being set.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using Microsoft.Extensions.DependencyInjection;
using pvblocks_api;
using pvblocks_api.Model;
using ServiceStack.Text;
using Spectre.Console;
using Spectre.Console.Cli;
using File = System.IO.File;

namespace DordaLor.PvBlocks.Cli;

[Description("Retrieve data from pvblocks.")]
public sealed class DownloadCommand : AsyncCommand<DownloadCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;
    /// <summary>
    /// Set only when --influxdb is given. ExportToInfluxDb reads it, so that method must not run
    /// before it is set.
    /// </summary>
    private InfluxData? _influxData;

    public DownloadCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    public sealed class Settings : DefaultSettings
    {
        [CommandOption("-b|--begin <TIMESTAMP>")]
        [Description("The begin date for the data to retrieve. Use the following format '[grey]YYYYMMDD[/]'.")]
        public string? Begin { get; set; }

        [CommandOption("-e|--end <TIMESTAMP>")]
        [Description("The end date for the data to retrieve. Use the following format '[grey]YYYYMMDD[/]'.")]
        public string? End { get; set; }

        /// <summary>
        /// Checked against DurationPattern. It is used only when no end date is given.
        /// </summary>
        [CommandOption("--duration <PERIOD>")]
        [Description("The period of the data since the begin timestamp. Allowed values are 1m[grey]onth(s)[/], 2d[grey]ay(s)[/], 5h[grey]our(s)[/].")]
        public string? Duration { get; set; }

        [CommandOption("--pvdeviceid <PVDEVICEID>")]
        [Description("The ID of the pvdevice requested.")]
        public int PvDeviceId { get; set; }

        [CommandOption("-a|--alldevices")]
        [Description("Use this to download all available pvdevices in the system (--pvdeviceid and --meteo will be ignored)")]
        public bool AllPvdevices { get; set; }

        [CommandOption("--meteo")]
        [Description("Use this to download the meteo data from the system")]
        public bool Meteo { get; set; }
        
        /// <summary>
        /// With auto set, begin, end and duration are not required. The command then runs until it
        /// is stopped and takes its windows from the clock.
        /// </summary>
        [CommandOption("--auto")]
        [Description("Use this to download the meteo data automatically every hour.")]
        public bool Auto { get; set; }

        [CommandOption("--influxdb")]
        [Description("Use this to transfer the data directly to the influxdb server.")]
        public bool InfluxDb { get; set; }

        /// <summary>
        /// Both dates must parse as yyyyMMdd. Outside auto mode both are required, or a begin date and
        /// a duration, and end is taken as 23:59:59 of its day. For example, 20240101 to 20240101
        /// passes because the range covers one full day.
        /// </summary>
        public override ValidationResult Validate()
        {
            // These flags mean "given", not "valid". A bad value returns an error at once, so
            // reaching the range check with both flags true means both values parse.
            var beginZuluValid = false;
            var endZuluValid = false;
            
            if (!string.IsNullOrEmpty(Begin))
            {
                beginZuluValid = true;
                if(!Verify(Begin))
                {
                    return ValidationResult.Error("Begin timestamp should have the format: YYYY-MM-DDThh:mm");
                }
            }

            if (!string.IsNullOrEmpty(End))
            {
                endZuluValid = true;
                if(!Verify(End))
                {
                    return ValidationResult.Error("End timestamp should have the format: YYYY-MM-DDThh:mm");
                }
            }
            else if (!string.IsNullOrEmpty(Duration))
            {
                // A duration stands in for the end date.
                endZuluValid = true;
                if (!Regex.IsMatch(Duration, DurationPattern))
                {
                    return ValidationResult.Error("Duration should have the format: 1m[onth(s)], 2d[ay(s)], 5h[our(s)]");
                }
            }

            // Auto mode and direct InfluxDB export cannot be combined.
            if (Auto & InfluxDb)
            {
                return ValidationResult.Error("InfluxDb cannot be used in auto mode");
            }

            if (!Auto)
            {
                if (beginZuluValid && endZuluValid)
                {
                    // Begin is non-empty here, because beginZuluValid is only set when it is. Stop
                    // covers both the End case and the Duration case. For example, begin 20240105
                    // with end 20240104 gives an end of 20240104 23:59:59, which is before the
                    // begin, so the range is rejected. A duration of "0d" is also rejected,
                    // because Stop returns one second before the begin.
                    var begin = DateTime.ParseExact(Begin, "yyyyMMdd", CultureInfo.InvariantCulture);
                    var end = Stop();

                    if (begin >= end)
                    {
                        return ValidationResult.Error("End timestamp is before begin time");
                    }
                }
                else
                {
                    return ValidationResult.Error("Give both the begin- and end-time");
                }
            }

            // A device choice is required in both modes, including auto.
            if((Meteo == false) && (AllPvdevices == false) && (PvDeviceId == 0))
            {
                return ValidationResult.Error("Choose at least --meteo, --alldevices of give a pvdeviceid");
            }

            return ValidationResult.Success();
        }

        /// <summary>
        /// Group 1 holds the count and group 2 holds the unit, and only the first letter of the
        /// unit is read. A count that matches the pattern but does not fit in an int makes
        /// int.Parse throw in Stop.
        /// </summary>
        private const string DurationPattern = "^([0-9]+)(m|months?|d|days?|h|hours?)$";

        /// <summary>
        /// The end of the range: the last second of the end date, or the last second of the
        /// duration counted from the begin date, so "--duration 1d" covers the begin date alone.
        /// </summary>
        public DateTime Stop()
        {
            if (!string.IsNullOrEmpty(End))
            {
                return DateTime.ParseExact(End, "yyyyMMdd", CultureInfo.InvariantCulture).AddHours(23).AddMinutes(59).AddSeconds(59);
            }

            // Duration is non-null here, because validation only passes without End when Duration
            // was given.
            var match = Regex.Match(Duration!, DurationPattern);
            var count = int.Parse(match.Groups[1].Value);
            var begin = DateTime.ParseExact(Begin!, "yyyyMMdd", CultureInfo.InvariantCulture);
            // For example, begin 20240101 with "5h" gives 04:59:59 on that day. With "1m" it gives
            // 20240131 23:59:59.
            var stop = match.Groups[2].Value[0] switch
            {
                'm' => begin.AddMonths(count),
                'd' => begin.AddDays(count),
                _ => begin.AddHours(count),
            };
            return stop.AddSeconds(-1);
        }

        private bool Verify(string timestamp)
        {
            // Only strings of exactly eight characters are accepted. The exact parse then checks
            // for a real calendar date.
            if (timestamp.Length != 8)
            {
                return false;
            }

            if (!DateTime.TryParseExact(timestamp, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var _))
            {
                return false;
            }

            return true;
        }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // The same device rule as in Validate, checked again before any server call.
        if ((settings.PvDeviceId == 0) && (settings.AllPvdevices == false && settings.Meteo == false))
        {
            AnsiConsole.MarkupLine("[red]Please specify the ID of the PVDevice or use the --all or --meteo option[/]");
            return 1;
        }

        // The device list is fetched once, and --pvdeviceid is matched against it locally.
        var availablePvDevices = await _pvblocksManager.GetPvDevices();

        List<PvDevice> pvDevices = new();
        if (settings.AllPvdevices)
        {
            // --alldevices only appends to the list, so --pvdeviceid and --meteo below still add
            // their devices after it.
            pvDevices.AddRange(availablePvDevices);
        }

        if (settings.PvDeviceId > 0)
        {
            var pvDevice = availablePvDevices.FirstOrDefault(p => p.Id == settings.PvDeviceId);
            if (pvDevice == null)
            {
                AnsiConsole.WriteLine($"The pvdevice with ID: {settings.PvDeviceId}, does not exist");
                return 1;
            }
            pvDevices.Add(pvDevice);
        }
        if (settings.Meteo)
        {
            // The meteo device is looked up by its own id on the server, not taken from
            // availablePvDevices.
            var meteoId = await _pvblocksManager.GetMeteoDeviceId();
            var meteoDevice = await _pvblocksManager.GetPvDevice(meteoId);
            pvDevices.Add(meteoDevice);
        }

        if (settings.InfluxDb)
        { 
            // Fetched once, before the loop, and kept in _influxData for every device export.
            _influxData = await _pvblocksManager.GetInfluxData();
        }

        // These two values are used only in auto mode. For example, a start at 14:23 makes the
        // first window run from 00:00 to 14:00 today.
        var dtstart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
        var dtstop = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);

        // The console runs with UTF-8 while the status spinner is shown. This original encoding is
        // restored around error messages and after each download.
        var oldEncoding = Console.OutputEncoding;
        // The start of the first window that failed to download for a device, so the next round
        // fetches from there.
        var missedFrom = new Dictionary<int, DateTime>();

        do
        {
            foreach (var pvDevice in pvDevices)
            {
            
                var directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(settings.OutputDirectory))
                {
                    directoryName = settings.OutputDirectory;
                }

                var filename = "";
                // In auto mode the file is named after the window's start date. Every hourly
                // window of a day appends to the same file, and a new file begins once dtstart
                // passes midnight. For example: 20240105-Roof-PVDEV3.csv.
                if (settings.Auto == true)
                {
                    filename = Path.Combine(
                        directoryName!,
                        $"{dtstart.ToString("yyyyMMdd")}-{pvDevice.Name}-PVDEV{pvDevice.Id}.csv");
                }
                else
                {
                    // Begin has already been validated as yyyyMMdd, so the replacements leave it
                    // unchanged and Substring(0, 8) takes all of it. For example:
                    // 20240101-20240131-Roof-PVDEV3.csv.
                    filename = Path.Combine(
                        directoryName!,
                        $"{settings.Begin.Replace(":", string.Empty).Replace("-",string.Empty).Substring(0, 8)}-{settings.Stop():yyyyMMdd}-{pvDevice.Name}-PVDEV{pvDevice.Id}.csv");
                }

                Console.OutputEncoding = Encoding.UTF8;
                string? result = "";
                if (settings.Auto == true)
                {
                    await AnsiConsole.Status().Spinner(Spinner.Known.Aesthetic)
                        .StartAsync($"Downloading data from {_clientService.ClientConfiguration.Hostname}",
                            async ctx =>
                            {
                                try
                                {
                                    // The window starts at the first missed window, if there is
                                    // one, so a retry covers every hour since then. A success
                                    // clears that record.
                                    result = await _pvblocksManager.GetCalibratedMeasurementsCsv(missedFrom.GetValueOrDefault(pvDevice.Id, dtstart), dtstop,
                                        false, pvDevice.Id);
                                    missedFrom.Remove(pvDevice.Id);
                                }
                                catch (Exception ex)
                                {
                                    // TryAdd keeps the earliest failed start when failures repeat.
                                    // For example, if 14:00-15:00 fails and the next round
                                    // succeeds, that round fetches 14:00-16:00.
                                    missedFrom.TryAdd(pvDevice.Id, dtstart);
                                    result = null;
                                    Console.OutputEncoding = oldEncoding;
                                    AnsiConsole.MarkupLine($"Error in connection [red]{ex.Message}[/].");
                                    Console.OutputEncoding = Encoding.UTF8;
                                }
                            });
                }
                else
                {
                    await AnsiConsole.Status().Spinner(Spinner.Known.Aesthetic)
                        .StartAsync($"Downloading data from {_clientService.ClientConfiguration.Hostname}",
                            async ctx =>
                            {
                                try
                                {
                                    // In one-shot mode the range comes from the settings. It is
                                    // the same range that went into the filename.
                                    var dtstart = DateTime.ParseExact(settings.Begin, "yyyyMMdd", CultureInfo.InvariantCulture);
                                    var dtstop = settings.Stop();
                                    result = await _pvblocksManager.GetCalibratedMeasurementsCsv(dtstart, dtstop,
                                        false, pvDevice.Id);
                                }
                                catch (Exception ex)
                                {
                                    result = null;
                                    Console.OutputEncoding = oldEncoding;
                                    AnsiConsole.MarkupLine($"Error in connection [red]{ex.Message}[/].");
                                    Console.OutputEncoding = Encoding.UTF8;
                                }
                            });
                }

                Console.OutputEncoding = oldEncoding;

                // A failed download writes nothing, so no file is overwritten or started without
                // its header.
                if (result == null)
                {
                    continue;
                }

                // CRLF line endings are reduced to LF, so the split below yields clean rows.
                if (result.Contains('\r'))
                {
                    result = result.Replace("\r", string.Empty);
                }

                var split = result.Split("\n");
                // Rows 0 to 14 of the download are always dropped. When appending to an existing
                // file, row 15 is dropped as well, so that row appears only once, at the top of
                // each file.
                var startLine = 15;
                if (settings.Auto && File.Exists(filename))
                {
                    startLine += 1;
                }
                
                var sb=new StringBuilder();
                // The last element is left out, because a text ending in a newline splits into a
                // final empty string. For example, "a\nb\n" becomes ["a","b",""].
                for (int l = startLine; l < split.Length - 1; l++)
                {
                    sb.AppendLine(split[l]);
                }

                result = sb.ToString();
                // Auto mode appends to the daily file, while one-shot mode overwrites the file for
                // its range.
                if (settings.Auto == true)
                {
                    try
                    {
                        await File.AppendAllTextAsync(filename, result);
                    }
                    catch (Exception ex)
                    {
                        Console.OutputEncoding = oldEncoding;
                        AnsiConsole.MarkupLine($"Error in filewrite [red]{ex.Message}[/].");
                        Console.OutputEncoding = Encoding.UTF8;
                        continue;
                    }
                }
                else
                {
                    try
                    {
                        await File.WriteAllTextAsync(filename, result);
                        if (settings.InfluxDb)
                        {
                            // The export runs only after the file is written. An exception from it
                            // lands in the same handler, is reported as a file-write error, and
                            // skips the "written" message.
                            ExportToInfluxDb(pvDevice, result);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.OutputEncoding = oldEncoding;
                        AnsiConsole.MarkupLine($"Error in filewrite [red]{ex.Message}[/].");
                        Console.OutputEncoding = Encoding.UTF8;
                        continue;
                    }
                }

                // Square brackets are doubled so that Spectre markup prints the path literally.
                AnsiConsole.MarkupLine($"File [green]{filename.Replace("[", "[[").Replace("]", "]]")}[/] written.");
            }

            if (settings.Auto == true)
            {
                Console.OutputEncoding = Encoding.UTF8;
                // Start blocks this thread until the callback returns. The countdown is the time
                // left until one hour after dtstop.
                AnsiConsole.Status().Start(
                    $"Next download in: {(dtstop.AddHours(1) - DateTime.Now).ToString("mm\\:ss")}",
                    (ctx =>
                    {
                        // The loop polls once a second until the clock leaves dtstop's hour, which
                        // is the moment the next window has fully passed.
                        while (dtstop.Hour == DateTime.Now.Hour)
                        {
                            Thread.Sleep(1000);
                            ctx.Status($"Next download in: {(dtstop.AddHours(1) - DateTime.Now).ToString("mm\\:ss")}");
                        }

                        // The next window is the hour that just ended. For example, 14:00-15:00 is
                        // followed by 15:00-16:00.
                        dtstart = dtstop;
                        dtstop = dtstart.AddHours(1);
                    }));
                Console.OutputEncoding = oldEncoding;
            }
        } while (settings.Auto == true);

        // Only reached in one-shot mode, because the auto loop never exits.
        SettingsDumper.Dump(settings, settings.DebugArguments);
        return 0;
    }

    private void ExportToInfluxDb(PvDevice pvDevice, string csvResult)
    {
        // The URL is built from the stored server data: the scheme depends on UseSsl, followed by
        // host and port.
        using var client = InfluxDBClientFactory.Create(
            $"{(_influxData.UseSsl ? "https://" : "http://")}{_influxData!.Host}:{_influxData!.Port}",
            _influxData.Token.ToCharArray());
        // The text was built with AppendLine, so its rows end in Environment.NewLine.
        var lines = csvResult.Split(Environment.NewLine);
        var records = new List<string>();
        // The first kept row supplies the field names, matched to the data by column index.
        var header = lines[0].Split(',');
        foreach (var line in lines)
        {
            var split = line.Split(',');
            // Rows whose first cell does not parse as a date are skipped, and so is any row
            // without a numeric value.
            if (DateTime.TryParse(split[0], out var ts))
            {
                // Each row becomes one line-protocol record: the measurement and its tags, a
                // space, the comma-separated fields, then the timestamp. For example:
                // pvblocksmeasurement,pvdeviceId=3,label=Roof_A irradiance=812.5,temp=31
                // 1704110400.
                var record = $"pvblocksmeasurement,pvdeviceId={pvDevice.Id}{ConvertPvDeviceToInfluxTags(pvDevice)} ";
                for (var i = 1; i < split.Length; i++)
                {
                    // Cells that do not parse as numbers under the invariant culture are left out
                    // of the record.
                    if (double.TryParse(split[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    {
                        record += $"{header[i].Replace(' ', '_')}={value.ToString(CultureInfo.InvariantCulture)},";
                    }
                }

                // A row without any numeric value has no field, which line protocol needs.
                if (record.EndsWith(' '))
                {
                    continue;
                }

                // Drops the trailing comma.
                record = record.Remove(record.Length - 1);
                // The timestamp is given in seconds since the Unix epoch, which matches
                // WritePrecision.S below.
                record += $" {ts.ToUnixTime()}";
                records.Add(record);
            }
        }

        // Records are queued on the write API. Disposing it flushes them before the client is
        // disposed.
        using (var writeApi = client.GetWriteApi())
        {
            foreach (var record in records)
            {
                writeApi.WriteRecord(record, WritePrecision.S, _influxData.Bucket, _influxData.Organisation);
            }
        }
    }

    /// <summary>
    /// Builds the ",key=value" tag suffix for a device, leaving out empty or null properties. For
    /// example, name "Roof A" with serial "X1" gives ",label=Roof_A,sn=X1".
    /// </summary>
    private string ConvertPvDeviceToInfluxTags(PvDevice pvDevice)
    {
        var returnString = "";
        try
        {
            if (string.IsNullOrEmpty(pvDevice.Name) == false)
            {
                // Spaces and commas separate elements in line protocol, so in text values they
                // become underscores.
                returnString += $",label={pvDevice.Name.Replace(' ', '_').Replace(',', '_')}";
            }

            if (string.IsNullOrEmpty(pvDevice.Serial) == false)
            {
                returnString += $",sn={pvDevice.Serial.Replace(' ', '_').Replace(',', '_')}";
            }

            if (string.IsNullOrEmpty(pvDevice.ManufacturerCode) == false)
            {
                returnString += $",mpn={pvDevice.ManufacturerCode.Replace(' ', '_').Replace(',', '_')}";
            }

            if (string.IsNullOrEmpty(pvDevice.Manufacturer) == false)
            {
                returnString += $",manufacturer={pvDevice.Manufacturer.Replace(' ', '_').Replace(',', '_')}";
            }

            if (string.IsNullOrEmpty(pvDevice.Material) == false)
            {
                returnString += $",mat={pvDevice.Material.Replace(' ', '_').Replace(',', '_')}";
            }

            if (pvDevice.Alpha != null)
            {
                // Invariant formatting keeps a '.' as the decimal separator whatever the machine
                // culture.
                returnString += FormattableString.Invariant($",a={pvDevice.Alpha}");
            }

            if (pvDevice.Beta != null)
            {
                returnString += FormattableString.Invariant($",b={pvDevice.Beta}");
            }

            if (pvDevice.TemperatureCoefficient != null)
            {
                returnString += FormattableString.Invariant($",tc={pvDevice.TemperatureCoefficient}");
            }

            if (pvDevice.Isc != null)
            {
                returnString += FormattableString.Invariant($",isc={pvDevice.Isc}");
            }

            if (pvDevice.Voc != null)
            {
                returnString += FormattableString.Invariant($",voc={pvDevice.Voc}");
            }

            if (pvDevice.Power != null)
            {
                returnString += FormattableString.Invariant($",pmax={pvDevice.Power}");
            }

            if (pvDevice.StringCount != null)
            {
                returnString += $",strings={pvDevice.StringCount}";
            }

            if (pvDevice.CellCount != null)
            {
                returnString += $",cells={pvDevice.CellCount}";
            }

            // Any space left in the tags is replaced as well.
            returnString = returnString.Replace(' ', '_');
        }
        catch (Exception)
        {
            // If anything throws, the device gets no extra tags at all, and only pvdeviceId is
            // left.
            returnString = "";
        }

        return returnString;
    }
}
