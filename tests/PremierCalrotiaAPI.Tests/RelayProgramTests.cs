using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace PremierCalrotiaAPI.Tests;

public class RelayProgramTests
{
    [Fact]
    public async Task PostOfAChannelPulsesItsRelayAndAnythingElseGets400()
    {
        using var run = new ProgramRun("001_PremierCalrotiaAPI");

        var rejected = run.Send(HttpMethod.Post, "http://localhost:60000/", "abc");
        Assert.Equal(HttpStatusCode.BadRequest, rejected.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, run.Send(HttpMethod.Get, "http://localhost:60000/", null).StatusCode);
        // Writes() with no count doesn't wait, so this checks the writes printed so far.
        Assert.Empty(run.Writes());

        var pulsed = run.Send(HttpMethod.Post, "http://localhost:60000/", "3");
        Assert.Equal("Pulse", await pulsed.Content.ReadAsStringAsync());
        // Writes(4) waits up to two seconds for these four lines.
        Assert.Equal(new[]
        {
            "i2c 1 0x21 write 02",
            "i2c 1 0x20 write 04",
            "i2c 1 0x20 write 00",
            "i2c 1 0x21 write 09",
        }, run.Writes(4));
    }
}
