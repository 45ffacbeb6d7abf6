using Xunit;

namespace Game.Tests;

public class ServerTests
{
    [Fact]
    public void StartsRegisteredAndAnswersInfoAndItsConsole()
    {
        using var central = Central.Start();
        using var server = Server.Start(central, central.Register("Start test")).Up();
        server.WaitFor("Registered with");
        using var http = new HttpClient();
        var info = http.GetStringAsync(server.Url + "/api/info").Result;
        Assert.Contains("\"name\":\"Start test\"", info);
        server.Ask("status", "0.5.0");
        server.Ask("nosuchcommand", "nknown");
        server.Send("exit");
        Assert.Equal(0, server.Exit());
    }
}
