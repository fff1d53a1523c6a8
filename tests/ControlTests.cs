/*
 * Drives the scheduler, reset, rm, fix and control commands of the client against a fresh StandIn
 * system and checks both the printed output and StandIn's log of what reached it. Commands that
 * ask for confirmation get their answers queued in order through Cli.Answer, and each test checks
 * that a "n" leaves the system unchanged.
 */
using Xunit;

/// <summary>Scheduler, reset, rm, fix and control jobs against the stand-in, prompts answered.</summary>
public class ControlTests
{
    [Fact]
    public void SchedulerIsQueriedStoppedAndStarted()
    {
        using var system = new StandIn();
        Assert.Contains("Scheduler is active and running", Cli.Run("scheduler", "--status").Output);
        Cli.Run("scheduler", "--stop");
        Assert.Contains("Scheduler is not active", Cli.Run("scheduler", "--status").Output);
        Cli.Run("scheduler", "--start");
        Assert.Contains("Scheduler is active and running", Cli.Run("scheduler", "--status").Output);
        Assert.Contains("Nothing has been done", Cli.Run("scheduler").Output);

        // The saved host now points at a freed port where nothing is expected to listen, so the
        // next status only succeeds because --host on the command overrides the config.
        Cli.Run("config", "--host", $"127.0.0.1:{StandIn.FreePort()}");
        Assert.Contains("Scheduler is active and running", Cli.Run("scheduler", "--host", system.Host, "--status").Output);
    }

    [Fact]
    public void ResetReachesTheSystemOnlyWhenConfirmed()
    {
        using var system = new StandIn();
        // The two answers confirm the base reset and the reset of block 2, in that order.
        Assert.Equal(0, Cli.Answer(new[] { "y", "y" }, "reset", "--base", "--id", "2").Code);
        Assert.Equal(0, Cli.Answer(new[] { "n" }, "reset", "--id", "5").Code);
        // The reset reaches StandIn's log asynchronously, so the test polls for it before checking
        // the other entries.
        Child.WaitFor(() => system.Log.Contains("reset pvblock 2"));
        Assert.Contains("reset pvbase", system.Log);
        Assert.DoesNotContain("reset pvblock 5", system.Log);

        var (code, output) = Cli.Answer(new[] { "y" }, "reset", "--id", "3");
        Assert.Equal(1, code);
        Assert.Contains("The pvblock with ID: 3, does not exist", output);
    }

    [Fact]
    public void RmPvblockDeletesOnlyWhenConfirmed()
    {
        using var system = new StandIn();
        Cli.Answer(new[] { "n" }, "rm", "pvblock", "--id", "6");
        Assert.Contains("Prototype", Cli.Run("get", "pvblocks").Output);
        Assert.Contains("Delete this PVBlock: Prototype", Cli.Answer(new[] { "y" }, "rm", "pvblock", "--id", "6").Output);
        Assert.DoesNotContain("Prototype", Cli.Run("get", "pvblocks").Output);
        // An unknown id is reported without any answer being queued.
        Assert.Contains("The pvblock with ID: 6, does not exist", Cli.Run("rm", "pvblock", "--id", "6").Output);
    }

    [Fact]
    public void FixDisablesWrongSensorsAndDeletesDisabledOnes()
    {
        using var system = new StandIn();
        // Block 2 expects two sensors but has four; one "y" confirms disabling sensor 13 and the
        // other deleting sensor 14, which was already disabled.
        var output = Cli.Answer(new[] { "y", "y" }, "fix", "pvblock", "--id", "2").Output;
        Assert.Contains("The amount of sensors expected (2) differs from amount of the sensors found(4).", output);
        Assert.Contains("Disabling sensor 13", output);
        Assert.Contains("Deleting sensor 14", output);
        var sensors = Cli.Run("get", "sensors").Output;
        Assert.Matches(@"│ 13\s+│ temperature\s+│ Wrong sensor\s+│ No", sensors);
        Assert.DoesNotContain("humidity", sensors);
        Assert.Matches(@"│ 12\s+│ ivcurve\s+│ IV curve\s+│ Yes", sensors);

        // Declined: the now disabled sensor 13 stays.
        Cli.Answer(new[] { "n" }, "fix", "pvblock", "--id", "2");
        Assert.Contains("temperature", Cli.Run("get", "sensors").Output);

        // Block 6's type has no fix, and the command says so without a prompt.
        Assert.Contains("The blocktype: \"RR-9999\" cannot be fixed.", Cli.Run("fix", "pvblock", "--id", "6").Output);
    }

    [Fact]
    public void ControlTalksToTheBlock()
    {
        using var system = new StandIn();
        var output = Cli.Run("control", "--id", "2", "--blockstatus", "--blink", "--reset", "--commands").Output;
        // Each status byte is printed in binary, decimal and hex: 5 gives 0b00000101 5 0x5 and 128
        // gives 0b10000000 128 0x80.
        Assert.Contains("Blocktype: 1720\nMode: 1\nToken: 42\nByte1: 0b00000101 5 0x5\nByte2: 0b10000000 128 0x80", output);
        Assert.Contains("Available commands:\nMeasureIvCurve()\nSetMode()", output);
        Child.WaitFor(() => system.Log.Contains("reset pvblock 2"));
        Assert.Contains("blink pvblock 2", system.Log);

        // The payload "a:1,b:true" becomes a JSON object whose number and boolean are JSON values,
        // not strings.
        Assert.Contains("\"command\":\"SetMode\",\"parameters\":{\"a\":1,\"b\":true}", Cli.Run("control", "--id", "2", "--runcommand", "SetMode", "--payload", "a:1,b:true").Output);
        // A command given without a payload is sent with trigger set to true.
        Assert.Contains("\"parameters\":{\"trigger\":true}", Cli.Run("control", "--id", "2", "--runcommand", "MeasureIvCurve").Output);
        Assert.Contains("does not exist on this pvblock.\nTry one of the following commands:\nMeasureIvCurve()", Cli.Run("control", "--id", "2", "--runcommand", "Nope").Output);
    }

    [Fact]
    public void ControlRefusesMissingAndUnknownIds()
    {
        using var system = new StandIn();
        // Without --id the command stops with exit code -1 and this single line.
        Assert.Equal((-1, "Error: Specify pvblock is > 0\n"), Cli.Run("control", "--blink"));
        Assert.Equal(1, Cli.Run("control", "--id", "77", "--blink").Code);
    }
}
