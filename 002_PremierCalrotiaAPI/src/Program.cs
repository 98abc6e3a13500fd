/*
 * Runs a local HTTP endpoint that, on each POST, reads two I2C sensors on bus 3 and returns their
 * latest values as a JSON object. Main opens both devices and calls InitGyro once, then serves
 * requests one at a time. Each POST triggers ReadPressureTemp and ReadAccGyroTemp, which overwrite
 * shared static fields that Main then formats. Parse16 and Parse24 turn little-endian register
 * bytes into signed integers.
 */
using System;
using System.Buffers.Binary;
using System.Device.I2c;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace PremierCalrotiaAPI;

internal partial class Program
{
    /// <summary>
    /// Latest sensor readings. The read methods overwrite them and Main serializes them, and they
    /// keep their values between requests.
    /// </summary>
    static float P, TPressure;
    static float TGyro, X, Y, Z, XX, YY, ZZ;

    static async Task Main(string[] args)
    {
        // Float interpolation follows the current culture, so invariant culture keeps '.' as the
        // decimal separator and the hand-built JSON stays valid.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

        // Initialize I2C devices
        using var pressureTempDevice = I2cDevice.Create(new I2cConnectionSettings(3, 0x5D)); // P, T (2, 6)
        using var accGyroTempDevice = I2cDevice.Create(new I2cConnectionSettings(3, 0x6B));  // T, X, Y, Z, XX, YY, ZZ (0, 8-26)

        // Initialize the accelerometer and gyroscope
        InitGyro(accGyroTempDevice);

        // Start an HTTP listener to serve data
        var httpListener = new HttpListener();
        httpListener.Prefixes.Add("http://127.0.0.1:5000/");
        httpListener.Start();
        Console.WriteLine("Listening for HTTP POST requests...");

        while (true)
        {
            // Each context is handled fully before the next is awaited, so sensor reads never
            // overlap.
            var context = await httpListener.GetContextAsync();

            if (context.Request.HttpMethod == "POST")
            {
                // The request body is read to the end and discarded; it has no effect on the
                // response.
                using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    await reader.ReadToEndAsync();
                }

                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");
                context.Response.StatusCode = 200;

                ReadPressureTemp(pressureTempDevice);
                ReadAccGyroTemp(accGyroTempDevice);

                // The sensors are read just before this, so every POST returns fresh values, with
                // the fields separated by CRLF.
                byte[] buffer = Encoding.UTF8.GetBytes("{" + 
                    $"\"TGyro\": {TGyro}," +
                    $"\r\n\"X\": {X}, " +
                    $"\r\n\"Y\": {Y}, " +
                    $"\r\n\"Z\": {Z}, " +
                    $"\r\n\"XX\": {XX}, " +
                    $"\r\n\"YY\": {YY}, " +
                    $"\r\n\"ZZ\": {ZZ}, " +
                    $"\r\n\"P\": {P}, " +
                    $"\r\n\"TPressure\": {TPressure}" +
                    "}");

                context.Response.ContentLength64 = buffer.Length;
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                context.Response.Close();
            }
            else
            {
                // Any other method, such as a browser's OPTIONS preflight, gets the CORS headers
                // and an empty body with the listener's default status.
                context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                context.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");

                var messageBuffer = Array.Empty<byte>(); 

                await context.Response.OutputStream.WriteAsync(messageBuffer, 0, 0);

                context.Response.Close();
            }
        }
    }
    
    /// <summary>
    /// Bytes 0x00, 0x00, 0x80 give 0x800000; bit 23 is set, so the top byte is filled with ones,
    /// giving 0xFF800000 = -8388608.
    /// </summary>
    static int Parse24(Span<byte> data)
    {
        if (data.Length < 3)
        {
            throw new ArgumentException("Data span is too short to contain a signed 24-bit integer.");
        }

        // Convert 3 bytes to a 24-bit signed integer (need to pad to 32-bit for proper conversion)
        int value = (data[2] << 16) | (data[1] << 8) | data[0];

        // Adjust sign extension for 24-bit value
        if ((value & 0x00800000) != 0)
        {
            value |= unchecked((int)0xFF000000);
        }

        return value;
    }

    /// <summary>
    /// Bytes 0x18, 0xFC give 0xFC18, which the short cast reads as -1000.
    /// </summary>
    static short Parse16(Span<byte> data)
    {
        if (data.Length < 2)
        {
            throw new ArgumentException("Data span is too short to contain a signed 16-bit integer.");
        }

        // Convert 2 bytes to a 16-bit signed integer (little-endian)
        return (short)((data[1] << 8) | data[0]);
    }
    
    static void ReadAccGyroTemp(I2cDevice device)
    {
        float AccelerationSensitivity = 0.061f; // mg per LSB
        float AngularRateSensitivity = 8.75f;   // mdps per LSB
        float TemperatureSensitivity = 0.0039f; // °C per LSB

        Span<byte> statusReg = new byte[1];
        Span<byte> statusResult = new byte[1];

        statusReg[0] = 0x1E; // STATUS_REG
        statusResult[0] = 0x00;

        // Polls STATUS_REG until bit 0 is set, blocking with no timeout.
        do
        {
            device.WriteRead(statusReg, statusResult);
        } while ((statusResult[0] & 0x01) == 0);


        Span<byte> gyroReg = new byte[1];
        Span<byte> gyroReadData = new byte[14];

        gyroReg[0] = 0x20;
        
        // One WriteRead starting at 0x20 returns 14 consecutive bytes: a temperature word, then
        // three words scaled as acceleration and three as angular rate.
        device.WriteRead(gyroReg, gyroReadData);

        TGyro = TemperatureSensitivity * Parse16(gyroReadData.Slice(0, 2));

        // A raw word of -1000 gives X = 0.061 * -1000 = -61 mg.
        X = AccelerationSensitivity * Parse16(gyroReadData.Slice(2, 2));
        Y = AccelerationSensitivity * Parse16(gyroReadData.Slice(4, 2));
        Z = AccelerationSensitivity * Parse16(gyroReadData.Slice(6, 2));

        XX = AngularRateSensitivity * Parse16(gyroReadData.Slice(8, 2));
        YY = AngularRateSensitivity * Parse16(gyroReadData.Slice(10, 2));
        ZZ = AngularRateSensitivity * Parse16(gyroReadData.Slice(12, 2));
    }
}
