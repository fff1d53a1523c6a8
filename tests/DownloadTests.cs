/*
 * Checks the download command against a fresh StandIn: CSV files per device for a begin/end range
 * or a duration, automatic mode run as a separate process, and records pushed to InfluxDB. Output
 * files land in the folder given by -d and are named from the range, the device name and its id.
 * Automatic-mode tests kill their client in finally blocks because that mode keeps running.
 */
using System.Globalization;
using System.Text;
using Xunit;

/// <summary>Download jobs against the stand-in: date ranges, durations, automatic and InfluxDB.</summary>
public class DownloadTests
{
    /// <summary>
    /// Panel A's two sample rows in 1–9 February, the CSV expected for device 8 in every run over
    /// that range.
    /// </summary>
    private const string PanelRows = "timestamp,isc,voc,p max\n2022-02-01 10:00:00,8.1,37.2,231.5\n2022-02-05 12:00:00,8.4,37,240.2\n";

    [Fact]
    public void DateRangeIsWrittenPerDevice()
    {
        using var system = new StandIn();
        Assert.Equal(0, Cli.Run("download", "--alldevices", "-b", "20220201", "-e", "20220209", "-d", system.Folder).Code);
        Assert.Equal(PanelRows, File.ReadAllText(Path.Combine(system.Folder, "20220201-20220209-Panel A-PVDEV8.csv")));
        Assert.Equal("timestamp,temperature,ghi\n2022-02-01 10:00:00,4.5,310\n2022-02-01 11:00:00,5.1,355\n",
            File.ReadAllText(Path.Combine(system.Folder, "20220201-20220209-Meteo-PVDEV9.csv")));

        var meteo = Path.Combine(system.Folder, "meteo");
        Directory.CreateDirectory(meteo);
        // With --meteo alone only the meteo file is written, here into an empty folder.
        Cli.Run("download", "--meteo", "-b", "20220201", "-e", "20220201", "-d", meteo);
        Assert.Equal(new[] { "20220201-20220201-Meteo-PVDEV9.csv" }, Directory.GetFiles(meteo).Select(Path.GetFileName));
    }

    [Fact]
    public void DurationCountsFromTheBeginDate()
    {
        using var system = new StandIn();
        Assert.Equal(0, Cli.Run("download", "--pvdeviceid", "8", "-b", "20220201", "--duration", "2m", "-d", system.Folder).Code);
        // 2m from 1 February gives a file whose name ends on 20220331, and whose rows reach the 15
        // March sample.
        Assert.EndsWith("2022-03-15 12:00:00,7.9,37.5,220\n", File.ReadAllText(Path.Combine(system.Folder, "20220201-20220331-Panel A-PVDEV8.csv")));

        Cli.Run("download", "--meteo", "-b", "20220201", "--duration", "1d", "-d", system.Folder);
        Assert.Contains("11:00:00", File.ReadAllText(Path.Combine(system.Folder, "20220201-20220201-Meteo-PVDEV9.csv")));
        Cli.Run("download", "--meteo", "-b", "20220201", "--duration", "11hours", "-d", system.Folder);
        // With 11hours the 11:00 row falls outside the window and only the 10:00 row remains,
        // while the name still shows one day.
        Assert.Equal("timestamp,temperature,ghi\n2022-02-01 10:00:00,4.5,310\n", File.ReadAllText(Path.Combine(system.Folder, "20220201-20220201-Meteo-PVDEV9.csv")));
    }

    [Fact]
    public void InvalidRangesAndChoicesAreRefused()
    {
        using var system = new StandIn();
        // Each refusal must end with exit code -1; the output is returned for the message check.
        string Refused(params string[] args)
        {
            var (code, output) = Cli.Run(args);
            Assert.Equal(-1, code);
            return output;
        }
        Assert.Contains("Give both the begin- and end-time", Refused("download", "-a", "-b", "20220201"));
        Assert.Contains("End timestamp is before begin time", Refused("download", "-a", "-b", "20220201", "-e", "20220131"));
        Assert.Contains("End timestamp should have the format", Refused("download", "-a", "-b", "20220201", "-e", "2022-02-09"));
        Assert.Contains("Begin timestamp should have the format", Refused("download", "-a", "-b", "202202", "-e", "20220209"));
        Assert.Contains("Duration should have the format", Refused("download", "-a", "-b", "20220201", "--duration", "3w"));
        Assert.Contains("Choose at least --meteo, --alldevices of give a pvdeviceid", Refused("download", "-b", "20220201", "-e", "20220209"));
        Assert.Contains("InfluxDb cannot be used in auto mode", Refused("download", "-a", "--auto", "--influxdb"));
        // An unknown device id gives exit code 1 and only this line.
        Assert.Equal((1, "The pvdevice with ID: 99, does not exist\n"), Cli.Run("download", "--pvdeviceid", "99", "-b", "20220201", "-e", "20220209"));
    }

    [Fact]
    public void AutoWritesTodaysWindowAndWaitsForTheNextHour()
    {
        using var system = new StandIn();
        // In automatic mode the file name carries today's date alone, no range.
        var file = Path.Combine(system.Folder, $"{DateTime.Today:yyyyMMdd}-Panel A-PVDEV8.csv");
        var log = new StringBuilder();
        // Automatic mode does not exit after a download, so the built client runs as its own
        // dotnet process with output gathered into log instead of through Cli.Run.
        using var client = Child.Start(log, "dotnet", Cli.Program, "download", "-a", "--auto", "-d", system.Folder);
        try
        {
            Child.WaitFor(() => log.ToString().Contains("Next download in"));
            // The only row is the measurement StandIn adds at today's midnight with isc alone, so
            // voc and p max stay empty.
            Assert.Equal($"timestamp,isc,voc,p max\n{DateTime.Today:yyyy-MM-dd HH:mm:ss},1.5,,\n", File.ReadAllText(file));
            Assert.False(client.HasExited);
        }
        finally
        {
            // The client and its children are killed even when an assert fails, so no client keeps
            // running.
            client.Kill(true);
        }
    }

    [Fact]
    public void FailedDownloadWritesNoFile()
    {
        // A measurement without values makes every download of panel A fail on the stand-in.
        using var system = new StandIn(state => state.Replace("\"measurements\": [", "\"measurements\": [ { \"pvDeviceId\": 8, \"values\": null },"));
        // The file written beforehand must survive the failed download unchanged.
        var file = Path.Combine(system.Folder, "20220201-20220209-Panel A-PVDEV8.csv");
        File.WriteAllText(file, "kept");
        var output = Cli.Run("download", "--alldevices", "-b", "20220201", "-e", "20220209", "-d", system.Folder).Output;
        Assert.Contains("Error in connection", output);
        Assert.DoesNotContain("PVDEV8.csv written", output);
        Assert.Equal("kept", File.ReadAllText(file));

        var log = new StringBuilder();
        using var client = Child.Start(log, "dotnet", Cli.Program, "download", "-a", "--auto", "-d", system.Folder);
        try
        {
            Child.WaitFor(() => log.ToString().Contains("Next download in"));
            // Automatic mode hits the same failure and must not create today's file.
            Assert.False(File.Exists(Path.Combine(system.Folder, $"{DateTime.Today:yyyyMMdd}-Panel A-PVDEV8.csv")));
        }
        finally
        {
            client.Kill(true);
        }
    }

    [Fact]
    public void InfluxDbReceivesOneRecordPerRow()
    {
        using var system = new StandIn();
        // A decimal comma in the user's culture changes neither the values nor the tags.
        var culture = CultureInfo.CurrentCulture;
        // CurrentCulture belongs to this thread, where Cli.Run executes the client, so it is
        // restored in finally.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(0, Cli.Run("download", "--pvdeviceid", "8", "-b", "20220201", "-e", "20220209", "--influxdb", "-d", system.Folder).Code);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal(PanelRows, File.ReadAllText(Path.Combine(system.Folder, "20220201-20220209-Panel A-PVDEV8.csv")));
        // The rows' local times in Unix seconds.
        long Unix(int day, int hour) => new DateTimeOffset(new DateTime(2022, 2, day, hour, 0, 0)).ToUnixTimeSeconds();
        // Records reach StandIn's log asynchronously; the test polls until the 5 February row's
        // timestamp appears.
        Child.WaitFor(() => system.Log.Contains($" {Unix(5, 12)}"));
        // Two rows give two records; the midnight measurement StandIn adds for today lies outside
        // 1–9 February.
        var records = system.Log.Split('\n').Where(l => l.StartsWith("influx field/pvblocks: ")).ToList();
        Assert.Equal(2, records.Count);
        // Spaces in tag values become underscores (Panel A → Panel_A), the "p max" column becomes
        // the field p_max, and numbers keep dots despite de-DE.
        Assert.Equal("influx field/pvblocks: pvblocksmeasurement,pvdeviceId=8,label=Panel_A,sn=SN-001,mpn=SW-250,manufacturer=Solar_Works,mat=mono-Si,"
            + $"a=0.0005,b=-0.003,tc=-0.0045,isc=8.9,voc=37.8,pmax=250,strings=1,cells=60 isc=8.1,voc=37.2,p_max=231.5 {Unix(1, 10)}", records[0]);
    }
}
