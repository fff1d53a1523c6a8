// Replacement of FluentModbus (no registry serves it): a Modbus RTU client over System.IO.Ports
// with the members the CBox command calls. Reads holding registers (function 3) and writes
// multiple registers (function 16), each frame closed by the Modbus CRC-16.
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace FluentModbus;

public enum ModbusEndianness
{
    LittleEndian,
    BigEndian,
}

public class ModbusRtuClient
{
    /// <summary>Milliseconds to wait for an answer before a TimeoutException.</summary>
    private const int Timeout = 1000;

    private SerialPort? _port;
    private ModbusEndianness _endianness;

    public int BaudRate { get; set; } = 9600;
    public Parity Parity { get; set; } = Parity.Even;
    public StopBits StopBits { get; set; } = StopBits.One;

    public void Connect(string port, ModbusEndianness endianness)
    {
        _endianness = endianness;
        _port = new SerialPort(port, BaudRate, Parity, 8, StopBits) { ReadTimeout = Timeout, WriteTimeout = Timeout };
        _port.Open();
        _port.DiscardInBuffer();
    }

    public T[] ReadHoldingRegisters<T>(byte unitIdentifier, int address, int count) where T : unmanaged
    {
        int registers = count * Marshal.SizeOf<T>() / 2;
        var answer = Transfer(unitIdentifier, 3, new[] { (byte)(address >> 8), (byte)address, (byte)(registers >> 8), (byte)registers }, 3);
        var data = Read(answer[2]);
        ReadCrc(answer.Concat(data));
        return MemoryMarshal.Cast<byte, T>(Swap<T>(data)).ToArray();
    }

    public void WriteMultipleRegisters<T>(byte unitIdentifier, int address, T[] values) where T : unmanaged
    {
        var data = Swap<T>(MemoryMarshal.AsBytes(values.AsSpan()).ToArray());
        var registers = data.Length / 2;
        var request = new[] { (byte)(address >> 8), (byte)address, (byte)(registers >> 8), (byte)registers, (byte)data.Length }.Concat(data).ToArray();
        var answer = Transfer(unitIdentifier, 16, request, 6);
        ReadCrc(answer);
    }

    public void Close()
    {
        _port?.Close();
        _port = null;
    }

    /// <summary>
    /// Sends one request frame and reads the first bytes of the answer; an exception answer
    /// (function code with bit 7 set) is thrown as a ModbusException.
    /// </summary>
    private byte[] Transfer(byte unit, byte function, byte[] payload, int headerLength)
    {
        var frame = new[] { unit, function }.Concat(payload).ToArray();
        var crc = Crc(frame);
        _port!.Write(frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray(), 0, frame.Length + 2);

        var header = Read(2);
        if (header[1] == (function | 0x80))
        {
            var code = Read(1);
            ReadCrc(header.Concat(code));
            throw new ModbusException($"The unit answered with exception code {code[0]}.");
        }
        if (header[0] != unit || header[1] != function)
        {
            throw new ModbusException("The answer does not belong to the request.");
        }
        return header.Concat(Read(headerLength - 2)).ToArray();
    }

    private void ReadCrc(IEnumerable<byte> frame)
    {
        var crc = Read(2);
        if ((crc[0] | crc[1] << 8) != Crc(frame.ToArray()))
        {
            throw new ModbusException("The answer's CRC is wrong.");
        }
    }

    private byte[] Read(int count)
    {
        var buffer = new byte[count];
        for (int offset = 0; offset < count;)
        {
            offset += _port!.Read(buffer, offset, count - offset);
        }
        return buffer;
    }

    /// <summary>Turns each value's bytes around where the wire order differs from the machine's.</summary>
    private byte[] Swap<T>(byte[] data) where T : unmanaged
    {
        int size = Marshal.SizeOf<T>();
        if ((_endianness == ModbusEndianness.BigEndian) == BitConverter.IsLittleEndian)
        {
            for (int i = 0; i + size <= data.Length; i += size)
            {
                Array.Reverse(data, i, size);
            }
        }
        return data;
    }

    /// <summary>Modbus CRC-16: polynomial 0xA001 (reflected 0x8005), start value 0xFFFF.</summary>
    public static ushort Crc(byte[] frame)
    {
        ushort crc = 0xFFFF;
        foreach (var b in frame)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
        }
        return crc;
    }
}

public class ModbusException : Exception
{
    public ModbusException(string message) : base(message)
    {
    }
}
