using System.IO.Ports;

namespace DordaLor.PvBlocks.Cli;

/// <summary>
/// Holds the serial port that the CBox's bootloader is spoken to on: 8 data bits, even parity and
/// one stop bit, as the bootloader's USART protocol needs.
/// </summary>
public static class ComPortHandler
{
    public static SerialPort? Port { get; private set; }

    public static void Setup(string port, int baudrate)
    {
        Port?.Close();
        Port = new SerialPort(port, baudrate, Parity.Even, 8, StopBits.One) { ReadTimeout = 2000, WriteTimeout = 2000 };
        Port.Open();
        Port.DiscardInBuffer();
    }
}
