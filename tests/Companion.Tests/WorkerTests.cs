using System.Text.Json;
using Harmony.Network;
using Microsoft.Extensions.Logging.Abstractions;

namespace Companion.Tests;

[Collection("worker")]
public class WorkerTests
{
    private static async Task<JsonElement> Ask(string request)
    {
        using Factory factory = new();
        factory.RegisterImplementation<IIPCClient, NamedPipeClient>(_ => true);
        using PipeClient client = new(factory, "companion-worker");
        Assert.True(client.Start(5000, true).Ok());
        Result<string> reply = await client.SendRecv(request, 5000);
        Assert.True(reply.Ok(), reply.ToString());
        return JsonDocument.Parse(reply.Value).RootElement;
    }

    [Fact]
    public async Task WorkerAnswersStatusOverItsPipe()
    {
        using Worker worker = new(NullLogger<Worker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            JsonElement status = await Ask("{\"type\":\"status\"}");
            Assert.True(status.GetProperty("ready").GetBoolean());
            Assert.Equal("MassLynx", status.GetProperty("devices")[0].GetProperty("kind").GetString());

            JsonElement unknown = await Ask("{\"type\":\"nothing\"}");
            Assert.Equal(400, unknown.GetProperty("code").GetInt32());
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }
}
