using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using Xunit;

namespace PremierCalrotiaAPI.Tests;

public sealed class SensorProgram : IDisposable
{
    readonly string registers = Path.GetTempFileName();

    public SensorProgram()
    {
        // STATUS 0x27 = 03 sets both data-ready bits, so the wait loop in ReadPressureTemp ends on
        // its first read.
        File.WriteAllLines(registers, new[]
        {
            "3 5d 27 03",
            "3 5d 28 00 40 3e c4 09",                         // 0x3E4000 / 4096 = 996 hPa, 2500 / 100 = 25 °C
            "3 6b 1e 01",
            "3 6b 20 e8 03 00 c0 e8 03 00 40 64 00 9c ff 00 00", // 1000, -16384, 1000, 16384, 100, -100, 0
        });
        // de_DE writes decimals with a comma, so the JSON numbers must still come out with points
        // to parse.
        Run = new ProgramRun("002_PremierCalrotiaAPI", ("I2C_STUB_REGISTERS", registers), ("LANG", "de_DE.UTF-8"));
    }

    public ProgramRun Run { get; }

    public void Dispose()
    {
        Run.Dispose();
        // Deleted only after the program is killed.
        File.Delete(registers);
    }
}

public class SensorProgramTests : IClassFixture<SensorProgram>
{
    readonly ProgramRun run;

    public SensorProgramTests(SensorProgram program) => run = program.Run;

    [Fact]
    public async Task PostAnswersTheReadingsAsJsonUnderACommaLocale()
    {
        var reply = run.Send(HttpMethod.Post, "http://127.0.0.1:5000/", "");
        var readings = JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement;

        var expected = new (string Name, double Value)[]
        {
            ("TGyro", 3.9), ("X", -999.424), ("Y", 61), ("Z", 999.424),
            ("XX", 875), ("YY", -875), ("ZZ", 0), ("P", 996), ("TPressure", 25),
        };
        // The keys must come in exactly this order.
        Assert.Equal(expected.Select(e => e.Name), readings.EnumerateObject().Select(p => p.Name));
        foreach (var (name, value) in expected)
        {
            // Compared to three decimal places.
            Assert.Equal(value, readings.GetProperty(name).GetDouble(), 3);
        }

        var writes = run.Writes();
        // These match the CTRL1_XL and CTRL2_G writes of InitGyro and the one-shot write of
        // ReadPressureTemp.
        Assert.Contains("i2c 3 0x6b write 10 40", writes);
        Assert.Contains("i2c 3 0x6b write 11 40", writes);
        Assert.Contains("i2c 3 0x5d write 11 11", writes);
    }

    [Fact]
    public async Task OtherMethodsGetAnEmptyReplyWithCorsHeaders()
    {
        var reply = run.Send(HttpMethod.Options, "http://127.0.0.1:5000/", null);

        Assert.Equal("", await reply.Content.ReadAsStringAsync());
        Assert.Equal("*", string.Join(",", reply.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.Equal("GET, POST, PUT, DELETE, OPTIONS", string.Join(",", reply.Headers.GetValues("Access-Control-Allow-Methods")));
        Assert.Equal("Content-Type, Authorization", string.Join(",", reply.Headers.GetValues("Access-Control-Allow-Headers")));
    }
}
