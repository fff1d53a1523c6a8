// Plain stand-in for the CBox device (hardware, not rebuilt), run on the far end of a socat pty
// pair. It is a Modbus RTU slave (unit 1) whose registers 0-2 hold the firmware times 100, the
// serial and the product. The register writes that put this product and firmware into its
// bootloader (10/16 for the external 9002, else 63/64 above firmware 2.31 and 50/51 up to it,
// each pair written 2 then 1) switch it to the STM32 USART bootloader protocol (AN3155): sync,
// global erase, write memory and go. On go it saves the flashed image to IMAGE, when anything was
// written, and answers Modbus again. It prints each step on its console, go after the save.
// Start: CBoxDevice PORT FIRMWARE SERIAL PRODUCT IMAGE
using System.IO.Ports;
using FluentModbus;

const byte Ack = 0x79, Nack = 0x1F;
const uint FlashStart = 0x08000000;

var port = new SerialPort(args[0]);
port.Open();
ushort firmware = ushort.Parse(args[1]), product = ushort.Parse(args[3]);
var registers = new ushort[100];
(registers[0], registers[1], registers[2]) = (firmware, ushort.Parse(args[2]), product);
var (entryFirst, entrySecond) = product == 9002 ? (10, 16) : firmware > 231 ? (63, 64) : (50, 51);
Console.WriteLine($"cbox on {args[0]}");

while (true)
{
    ServeModbus();
    Console.WriteLine("bootloader");
    ServeBootloader();
}

byte[] Read(int count)
{
    var buffer = new byte[count];
    for (int offset = 0; offset < count;)
    {
        offset += port.Read(buffer, offset, count - offset);
    }
    return buffer;
}

void Answer(byte[] frame)
{
    var crc = ModbusRtuClient.Crc(frame);
    port.Write(frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray(), 0, frame.Length + 2);
}

// Answers function 3 (read holding registers) and 16 (write multiple registers) until the
// bootloader entry registers hold 2 and 1. A frame with a wrong CRC is not answered.
void ServeModbus()
{
    registers[entryFirst] = registers[entrySecond] = 0;
    while (registers[entryFirst] != 2 || registers[entrySecond] != 1)
    {
        var request = Read(6);
        int address = request[2] << 8 | request[3], count = request[4] << 8 | request[5];
        if (request[1] == 16)
        {
            request = request.Concat(Read(1)).ToArray();
            request = request.Concat(Read(request[6])).ToArray();
        }
        var crc = Read(2);
        if ((crc[0] | crc[1] << 8) != ModbusRtuClient.Crc(request))
        {
            continue;
        }
        if (request[1] == 3)
        {
            Answer(new byte[] { request[0], 3, (byte)(count * 2) }.Concat(registers.Skip(address).Take(count).SelectMany(r => new[] { (byte)(r >> 8), (byte)r })).ToArray());
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                registers[address + i] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
            }
            Console.WriteLine($"write {address}: {string.Join(",", registers.Skip(address).Take(count))}");
            Answer(request[..6]);
        }
    }
}

// Serves the bootloader until a go command: every command byte comes with its complement, and
// addresses and data with an XOR checksum; anything else is answered with NACK.
void ServeBootloader()
{
    var flash = new byte[1 << 20];
    int end = 0;
    while (true)
    {
        var command = Read(1)[0];
        if (command == 0x7F)
        {
            port.Write(new[] { Ack }, 0, 1);
            continue;
        }
        if ((command ^ Read(1)[0]) != 0xFF)
        {
            port.Write(new[] { Nack }, 0, 1);
            continue;
        }
        port.Write(new[] { Ack }, 0, 1);
        switch (command)
        {
            case 0x43:
                var erase = Read(2);
                if (erase[0] != 0xFF || erase[1] != 0x00)
                {
                    port.Write(new[] { Nack }, 0, 1);
                    continue;
                }
                Array.Fill(flash, (byte)0xFF);
                end = 0;
                Console.WriteLine("erase");
                break;
            case 0x31:
                if (ReadAddress() is not { } address)
                {
                    continue;
                }
                var length = Read(1)[0] + 1;
                var data = Read(length);
                if (!Checked(data.Prepend((byte)(length - 1)).Append(Read(1)[0])))
                {
                    port.Write(new[] { Nack }, 0, 1);
                    continue;
                }
                var offset = (int)(address - FlashStart);
                data.CopyTo(flash, offset);
                end = Math.Max(end, offset + length);
                Console.WriteLine($"write 0x{address:X8} {length}");
                break;
            case 0x21:
                if (ReadAddress() is not { } start)
                {
                    continue;
                }
                if (end > 0)
                {
                    File.WriteAllBytes(args[4], flash[..end]);
                }
                Console.WriteLine($"go 0x{start:X8}");
                return;
            default:
                port.Write(new[] { Nack }, 0, 1);
                continue;
        }
        port.Write(new[] { Ack }, 0, 1);
    }
}

// Reads a four-byte address, most significant byte first, and its checksum; null and NACK when
// the checksum is wrong.
uint? ReadAddress()
{
    var address = Read(5);
    port.Write(new[] { Checked(address) ? Ack : Nack }, 0, 1);
    return Checked(address) ? (uint)(address[0] << 24 | address[1] << 16 | address[2] << 8 | address[3]) : null;
}

// True when the bytes, their checksum last, XOR to zero.
bool Checked(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b)) == 0;
