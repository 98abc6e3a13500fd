// Stand-in for the I2C chips, for runs and tests on a machine without the bus: built in place of the
// System.Device.Gpio package when UseStubs=true. Each (bus, address) is a chip of 256 byte registers.
// A write's first byte selects a register and the bytes after it are stored from there on; a read
// returns bytes from the selected register on. Every write is printed as "i2c BUS 0xADDRESS write BYTES".
// The first register values come from the file named by I2C_STUB_REGISTERS, one line per run of
// registers: "bus address firstRegister byte byte ...", in hex; without it all registers are 0.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Device.Gpio
{
}

namespace System.Device.I2c
{
    public class I2cConnectionSettings
    {
        public I2cConnectionSettings(int busId, int deviceAddress)
        {
            BusId = busId;
            DeviceAddress = deviceAddress;
        }

        public int BusId { get; }

        public int DeviceAddress { get; }
    }

    public class I2cDevice : IDisposable
    {
        static readonly Dictionary<(int, int), byte[]> Chips = new Dictionary<(int, int), byte[]>();

        readonly I2cConnectionSettings settings;
        readonly byte[] registers;
        byte selected;

        static I2cDevice()
        {
            var file = Environment.GetEnvironmentVariable("I2C_STUB_REGISTERS");
            if (file == null)
            {
                return;
            }

            foreach (var line in File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith('#')))
            {
                var numbers = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => Convert.ToInt32(n, 16)).ToArray();
                var chip = Registers(numbers[0], numbers[1]);
                for (int i = 3; i < numbers.Length; i++)
                {
                    chip[(byte)(numbers[2] + i - 3)] = (byte)numbers[i];
                }
            }
        }

        I2cDevice(I2cConnectionSettings settings)
        {
            this.settings = settings;
            registers = Registers(settings.BusId, settings.DeviceAddress);
        }

        static byte[] Registers(int busId, int deviceAddress)
        {
            if (!Chips.TryGetValue((busId, deviceAddress), out var chip))
            {
                Chips[(busId, deviceAddress)] = chip = new byte[256];
            }

            return chip;
        }

        public static I2cDevice Create(I2cConnectionSettings settings) => new I2cDevice(settings);

        public void WriteByte(byte value) => Write(new[] { value });

        public void Write(ReadOnlySpan<byte> buffer)
        {
            Console.WriteLine($"i2c {settings.BusId} 0x{settings.DeviceAddress:x2} write {BitConverter.ToString(buffer.ToArray()).Replace('-', ' ').ToLowerInvariant()}");
            selected = buffer[0];
            foreach (var value in buffer.Slice(1))
            {
                registers[selected++] = value;
            }
        }

        public void WriteRead(ReadOnlySpan<byte> writeBuffer, Span<byte> readBuffer)
        {
            Write(writeBuffer);
            for (int i = 0; i < readBuffer.Length; i++)
            {
                readBuffer[i] = registers[selected++];
            }
        }

        public void Dispose()
        {
        }
    }
}
