/*
 * Runs an HTTP server on port 60000 that turns each request body, a channel number, into timed I2C
 * writes. The relay device gets the zero-based channel, the pulse device goes to 4 then 0, and the
 * relay then gets 9. Requests are handled one at a time, so sequences never overlap.
 */
using System;
using System.Threading.Tasks;
using System.Device.I2c;
using System.Device.Gpio;
using System.Net;

namespace PremierCalrotiaAPI
{
    internal class Program
    {
        async static Task Main(string[] args)
        {
            // Both devices sit on I2C bus 1 and stay open for the life of the process.
            var relay = I2cDevice.Create(new I2cConnectionSettings(1, 33));
            var pulse = I2cDevice.Create(new I2cConnectionSettings(1, 32));

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://*:60000/");
                listener.Start();

                while (true)
                {
                    var ctx = await listener.GetContextAsync();
                    if (ctx.Request.HasEntityBody)
                    {
                        using (var reader = new System.IO.StreamReader(ctx.Request.InputStream))
                        {
                            var data = await reader.ReadToEndAsync();
                            // Only 1 to 256 is accepted so that channel - 1 fits a byte; for
                            // example, 256 is written as 255.
                            if (!Int32.TryParse(data, out var channel) || channel < 1 || channel > 256)
                            {
                                ctx.Response.StatusCode = 400;
                                ctx.Response.Close();
                                continue;
                            }
                            await Task.Delay(50);
                            relay.WriteByte((byte)(channel - 1));
                            await Task.Delay(500);
                            pulse.WriteByte(4);
                            // The pulse byte stays at 4 for these 200 ms before going back to 0.
                            await Task.Delay(200);
                            pulse.WriteByte(0);
                            await Task.Delay(200);
                            relay.WriteByte(9);
                        }
                        // The status stays at the default 200, and disposing the writer flushes
                        // "Pulse" to the client.
                        using (System.IO.StreamWriter writer = new System.IO.StreamWriter(ctx.Response.OutputStream))
                        {
                            await writer.WriteAsync("Pulse");
                        }
                    }
                    else
                    {
                        ctx.Response.StatusCode = 400;
                        ctx.Response.Close();
                    }
                }
            }
        }
    }
}
