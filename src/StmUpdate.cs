namespace DordaLor.PvBlocks.Cli;

/// <summary>
/// Speaks the STM32 system bootloader's USART protocol (ST application note AN3155) on the port
/// that ComPortHandler opened: every command byte goes with its complement, every address and
/// data block with an XOR checksum, and the bootloader answers each step with ACK or NACK.
/// </summary>
public static class StmUpdate
{
    private const byte Ack = 0x79;
    private const byte Sync = 0x7F;
    private const byte EraseCommand = 0x43;
    private const byte WriteMemoryCommand = 0x31;
    private const byte GoCommand = 0x21;
    private const uint FlashStart = 0x08000000;
    private const int BlockSize = 256;

    /// <summary>
    /// Sends the sync byte; true when the bootloader acknowledges it.
    /// </summary>
    public static bool UpdateReady()
    {
        try
        {
            Send(Sync);
            return ReadAck();
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Erases the flash, writes the file to it from its start in blocks of at most 256 bytes, then
    /// starts the new firmware.
    /// </summary>
    public static void Update(string filename)
    {
        var image = File.ReadAllBytes(filename);

        Command(EraseCommand);
        // 0xFF asks for a global erase; its checksum byte is its complement.
        Expect(0xFF, 0x00);

        for (int offset = 0; offset < image.Length; offset += BlockSize)
        {
            var block = image.Skip(offset).Take(BlockSize).ToArray();
            Command(WriteMemoryCommand);
            Expect(WithChecksum(Address(FlashStart + (uint)offset)));
            Expect(WithChecksum(new[] { (byte)(block.Length - 1) }.Concat(block).ToArray()));
        }

        Reset();
    }

    /// <summary>
    /// Leaves the bootloader by jumping to the start of the flash, then lets go of the port.
    /// </summary>
    public static void Reset()
    {
        Command(GoCommand);
        Expect(WithChecksum(Address(FlashStart)));
        ComPortHandler.Port!.Close();
    }

    private static void Command(byte command) => Expect(command, (byte)~command);

    private static void Expect(params byte[] data)
    {
        Send(data);
        if (!ReadAck())
        {
            throw new IOException($"The bootloader refused 0x{data[0]:X2}.");
        }
    }

    private static void Send(params byte[] data) => ComPortHandler.Port!.Write(data, 0, data.Length);

    private static bool ReadAck() => ComPortHandler.Port!.ReadByte() == Ack;

    private static byte[] Address(uint address) => new[] { (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address };

    private static byte[] WithChecksum(byte[] data) => data.Append(data.Aggregate((byte)0, (x, b) => (byte)(x ^ b))).ToArray();
}
