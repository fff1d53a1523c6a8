/*
 * Checks the config command, the default command and its option parsing, and the get, update and
 * upgrade commands against a fresh StandIn. Each test reads the client's printed tables, JSON or
 * CSV, and changes are verified by listing again rather than by reading StandIn's state.
 */
using Xunit;

/// <summary>Config, default command, options and the get, update and upgrade jobs against the stand-in.</summary>
public class GetTests
{
    [Fact]
    public void ConfigSavesHostAndKeyForTheNextCommand()
    {
        using var system = new StandIn("--apikey", "secret");
        // StandIn requires the key, and none is saved yet, so the request fails.
        Assert.NotEqual(0, Cli.Run("get", "site").Code);

        var shown = Cli.Run("config", "--apikey", "secret").Output;
        Assert.Contains("secret", shown);
        Assert.Contains(system.Host, shown);
        Assert.Contains("Sitename is Test field", Cli.Run("get", "site").Output);
        // The key is kept in the config file under HOME, which the StandIn constructor points at
        // its folder.
        Assert.Contains("secret", File.ReadAllText(Path.Combine(system.Folder, ".pvblocks", "config")));
    }

    [Fact]
    public void DefaultCommandDumpsSettingsOnlyWhenAsked()
    {
        using var system = new StandIn();
        // Without arguments the default command prints nothing and exits with 0.
        Assert.Equal((0, ""), Cli.Run());
        // The short values diag and c are accepted for Diagnostic and Csv.
        var dump = Cli.Run("-v", "diag", "-f", "c", "--debug-arguments").Output;
        Assert.Matches(@"Verbosity\s+│ Diagnostic", dump);
        Assert.Matches(@"OutputFormat\s+│ Csv", dump);
        Assert.Contains("Writing new Hostname", Cli.Run("config", "--verbosity", "diagnostic", "--host", system.Host).Output);
    }

    [Fact]
    public void WrongOptionValueIsRefused()
    {
        using var system = new StandIn();
        // An invalid enum value stops the run with exit code -1 and only this one error line.
        Assert.Equal((-1, "Error: Failed to convert 'xml' to OutputFormat.\n"), Cli.Run("get", "-f", "xml", "sensors"));
        Assert.Equal((-1, "Error: Failed to convert 'loud' to Verbosity.\n"), Cli.Run("scheduler", "--status", "-v", "loud"));
    }

    [Fact]
    public void StatusTellsWhetherTheSystemAnswers()
    {
        using var system = new StandIn();
        Assert.Contains("System is online", Cli.Run("get", "status").Output);
        // A freed port makes status report the system as offline.
        Assert.Contains("System is not online", Cli.Run("get", "--host", $"127.0.0.1:{StandIn.FreePort()}", "status").Output);
    }

    [Fact]
    public void SensorsAreListedAndShownById()
    {
        using var system = new StandIn();
        var all = Cli.Run("get", "sensors").Output;
        Assert.Contains("ivcurve", all);
        Assert.Contains("Pyranometer", all);
        var one = Cli.Run("get", "sensors", "--id", "12").Output;
        Assert.Contains("ivcurve", one);
        Assert.DoesNotContain("Pyranometer", one);
        // JSON output uses the property names of the model, so Name appears capitalised.
        Assert.Contains("\"Name\": \"ivpoint\"", Cli.Run("get", "-f", "json", "sensors").Output);
        Assert.Contains("The sensor with ID: 99, does not exist", Cli.Run("get", "sensors", "--id", "99").Output);
        Assert.Contains("CSV output format is not supported", Cli.Run("get", "-f", "csv", "sensors").Output);
    }

    [Fact]
    public void PvblocksAreListedInEachFormatAndShownWithTheirSensors()
    {
        using var system = new StandIn();
        Assert.Matches(@"│ 5\s+│ Irradiance\s+│ PV-IRR\s+│ RR-1730\s+│ 0b8e6d1c-7f2a-4e5b-8c9d-0e1f2a3b4c5d │ No", Cli.Run("get", "pvblocks").Output);
        Assert.Contains("\"Label\": \"Prototype\"", Cli.Run("get", "-f", "j", "pvblocks").Output);
        // CSV rows list id, label, model and type first, comma separated.
        Assert.Contains("6,Prototype,PV-X,RR-9999", Cli.Run("get", "-f", "c", "pvblocks").Output);

        var one = Cli.Run("get", "pvblocks", "--id", "2").Output;
        Assert.Contains("Sensors connected to PVBlock 2", one);
        // Only block 2's sensors are listed, including the disabled humidity sensor 14.
        Assert.Matches(@"│ 14\s+│ humidity\s+│ Disabled wrong sensor\s+│ No", one);
        Assert.DoesNotContain("Pyranometer", one);
        Assert.Contains("The pvblock with ID: 3, does not exist", Cli.Run("get", "pvblocks", "--id", "3").Output);
    }

    [Fact]
    public void PvdevicesAreListedInEachFormat()
    {
        // The brackets in the renamed device are Spectre.Console markup syntax, yet the table,
        // JSON and CSV must all show "Meteo [1]" as written.
        using var system = new StandIn(state => state.Replace("\"name\": \"Meteo\"", "\"name\": \"Meteo [1]\""));
        var table = Cli.Run("get", "pvdevices").Output;
        Assert.Matches(@"│ 8\s+│ Panel A\s+│ SN-001\s+│ SW-250\s+│ Solar Works\s+│ mono-Si\s+│ 1.6235\s+│ 1\s+│ 60\s+│ -0.0045\s+│ 0.0005\s+│ -0.003", table);
        Assert.Matches(@"│ 9\s+│ Meteo \[1\]\s+│ MET-1", table);
        Assert.Contains("\"Serial\": \"MET-1\"", Cli.Run("get", "-f", "json", "pvdevices").Output);
        Assert.Contains("9,Meteo [1],MET-1", Cli.Run("get", "-f", "csv", "pvdevices").Output);
    }

    [Fact]
    public void UpdateSensorChangesTheSystem()
    {
        using var system = new StandIn();
        // --enable without a value enables sensor 14; the next run disables 12 with "false" and
        // also sets its description.
        Assert.Equal(0, Cli.Run("update", "sensor", "--id", "14", "--enable").Code);
        Assert.Equal(0, Cli.Run("update", "sensor", "--id", "12", "--enable", "false", "--description", "IVCurveSolarworld").Code);
        var sensors = Cli.Run("get", "sensors").Output;
        Assert.Matches(@"│ 14\s+│ humidity\s+│ Disabled wrong sensor\s+│ Yes", sensors);
        Assert.Matches(@"│ 12\s+│ ivcurve\s+│ IVCurveSolarworld\s+│ No", sensors);

        // An unknown sensor id gives exit code 1 and the not-found message.
        var (code, output) = Cli.Run("update", "sensor", "--id", "99", "--enable");
        Assert.Equal(1, code);
        Assert.Contains("The sensor with ID: 99, does not exist", output);
    }

    [Fact]
    public void UpgradeSendsTheFileToTheBlockWithThatGuid()
    {
        using var system = new StandIn();
        var file = Path.Combine(system.Folder, "file.bin");
        File.WriteAllBytes(file, new byte[] { 1, 2, 3, 250 });
        const string guid = "5f0c7a4e-2d1b-4c3a-9e8f-1a2b3c4d5e6f";
        Assert.Equal(0, Cli.Run("upgrade", "--guid", guid, "--file", file).Code);
        // StandIn saves the firmware it receives as firmware-{guid}.bin in its folder, so the
        // bytes can be compared.
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(system.Folder, $"firmware-{guid}.bin")));

        // A GUID that matches no block gives exit code 1 and the not-found message.
        var (code, output) = Cli.Run("upgrade", "--guid", "0000-000-000000-00000", "--file", file);
        Assert.Equal(1, code);
        Assert.Contains("The pvblock with GUID: 0000-000-000000-00000, does not exist", output);
    }
}
