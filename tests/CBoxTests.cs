/*
 * Runs the client's cbox job against a CBox device program on the far end of a socat pty pair,
 * which PtyPair starts only when given firmware, serial and product values. Update runs are
 * checked through the device's log and the image file it saves, and refusals through what that log
 * lacks.
 */
using Xunit;

/// <summary>CBox jobs over a socat pty pair with the CBox stand-in on its far end.</summary>
public class CBoxTests
{
    [Fact]
    public void StatusReadsTheInfoRegisters()
    {
        using var pair = new PtyPair("232", "1234", "9001");
        var (code, output) = Cli.Run("cbox", "--port", pair.Port, "--status");
        Assert.Equal(0, code);
        // The firmware value 232 is printed as 2.32, while serial and product appear as given.
        Assert.Contains("CBox connected\nFirmware: 2.32\nSerial: 1234\nProduct: 9001\n", output);
    }

    [Fact]
    public void NotConnectedWithoutAnAnswerOrAPort()
    {
        // With no register values nothing runs on the far end, so nothing answers.
        using var pair = new PtyPair();
        Assert.Contains("CBox NOT connected", Cli.Run("cbox", "--port", pair.Port, "--status").Output);
        Assert.Equal((-1, "Error: please specify serial port by the --port argument\n"), Cli.Run("cbox", "--status"));
    }

    [Theory]
    [InlineData("232", "9001", "write 63: 2\nwrite 64: 1\n")]
    [InlineData("231", "9001", "write 50: 2\nwrite 51: 1\n")]
    [InlineData("100", "9002", "write 10: 2\nwrite 16: 1\n")]
    public void UpdateFlashesTheFileThroughTheBootloader(string firmware, string product, string entry)
    {
        using var pair = new PtyPair(firmware, "7", product);
        var file = Path.Combine(pair.Folder, "FIRMWARE.bin");
        // 700 bytes are written in 256-byte chunks: 256 at 0x08000000, 256 at 0x08000100 and the
        // remaining 188 (700 − 512) at 0x08000200.
        File.WriteAllBytes(file, Enumerable.Range(0, 700).Select(i => (byte)(i * 7)).ToArray());
        var (code, output) = Cli.Answer(new[] { "y" }, "cbox", "--port", pair.Port, "--update", file);
        Assert.Equal(0, code);
        Assert.Contains("Done", output);
        Child.WaitFor(() => pair.Log.Contains("go 0x08000000"));
        Assert.Contains(entry + "bootloader\nerase\nwrite 0x08000000 256\nwrite 0x08000100 256\nwrite 0x08000200 188\ngo 0x08000000", pair.Log);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(pair.Image));
    }

    [Fact]
    public void NothingIsFlashedWhenDeclinedOrTheFileIsMissing()
    {
        using var pair = new PtyPair("232", "7", "9001");
        Assert.Contains("The file <missing.bin> does not exist", Cli.Run("cbox", "--port", pair.Port, "--update", "missing.bin").Output);
        Assert.DoesNotContain("write", pair.Log);

        var file = Path.Combine(pair.Folder, "FIRMWARE.bin");
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        Cli.Answer(new[] { "n" }, "cbox", "--port", pair.Port, "--update", file);
        // The test needs a go line even after a decline, and waiting for it means the run is over
        // before erase and the image are checked.
        Child.WaitFor(() => pair.Log.Contains("go 0x08000000"));
        Assert.DoesNotContain("erase", pair.Log);
        Assert.False(File.Exists(pair.Image));
    }
}
