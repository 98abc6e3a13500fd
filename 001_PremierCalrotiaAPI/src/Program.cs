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
            var rele = I2cDevice.Create(new I2cConnectionSettings(1, 33));
            var umpe = I2cDevice.Create(new I2cConnectionSettings(1, 32));

            using (var incomingConn = new HttpListener())
            {
                incomingConn.Prefixes.Add("http://*:60000/");
                incomingConn.Start();

                while (true)
                {
                    var ctx = await incomingConn.GetContextAsync();
                    if (ctx.Request.HasEntityBody)
                    {
                        using (var call = new System.IO.StreamReader(ctx.Request.InputStream))
                        {
                            var data = await call.ReadToEndAsync();
                            if (!Int32.TryParse(data, out var channel) || channel < 1 || channel > 256)
                            {
                                ctx.Response.StatusCode = 400;
                                ctx.Response.Close();
                                continue;
                            }
                            await Task.Delay(50);
                            rele.WriteByte((byte)(channel - 1));
                            await Task.Delay(500);
                            umpe.WriteByte(4);
                            await Task.Delay(200);
                            umpe.WriteByte(0);
                            await Task.Delay(200);
                            rele.WriteByte(9);
                        }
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
