using System.Text.Json;
using Harmony.Network;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Companion.Tests;

/// One running worker for the process (its pipe name is fixed), over the files and registry values
/// of a MassLynx installation. The test host stands for the running MassLynx program, and the
/// sampling marker tells that AutoLynx took a queued batch.
public sealed class RunningWorker : IAsyncLifetime
{
    public readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "masslynx-" + Guid.NewGuid());
    public string MassLynx => Root + "/MassLynx";
    private Worker? m_worker;

    public async Task InitializeAsync()
    {
        string registry = Root + "/registry";
        Environment.SetEnvironmentVariable("REGISTRY_ROOT", registry);
        System.IO.Directory.CreateDirectory(registry + "/LocalMachine/SOFTWARE/ZaldaLor/Masslynx");
        System.IO.Directory.CreateDirectory(registry + "/Users/lab-user/SOFTWARE/Micromass/AutoLynx/Settings");
        System.IO.Directory.CreateDirectory(MassLynx + "/Processed");
        System.IO.Directory.CreateDirectory(Root + "/queue");
        System.IO.File.WriteAllLines(registry + "/LocalMachine/SOFTWARE/ZaldaLor/Masslynx/values",
            [$"MasslynxFolder={MassLynx}", $"MasslynxExecutableName={System.Diagnostics.Process.GetCurrentProcess().ProcessName}", "Serial=LCMS-7"]);
        System.IO.File.WriteAllLines(registry + "/Users/lab-user/SOFTWARE/Micromass/AutoLynx/Settings/values",
            [$@"QueueDir={Root}\queue", "Filters=*.csv", @"ProcessedDir=.\Processed", @"FailedDir=.\Failed",
             $@"StatusFile={Root}\sampling.sem", $@"AbortFile={Root}\abort.sem"]);
        System.IO.File.WriteAllText(MassLynx + "/Masslynx.ini", $"[GlobalEntry]\nUpdateStatus=1\nStatusFileName={MassLynx}\\status.ini\n");
        System.IO.File.WriteAllText(MassLynx + "/status.ini",
            "[LC Status]\nStatus=1\nReady=1\nFlow Rate=0.6\n%A=98.4\n[Queue Status]\nProcess Running=0\n1=No queue\n");
        System.IO.File.WriteAllText(Root + "/sampling.sem", string.Empty);

        m_worker = new(NullLogger<Worker>.Instance);
        await m_worker.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await m_worker!.StopAsync(CancellationToken.None);
        m_worker.Dispose();
        System.IO.Directory.Delete(Root, true);
    }
}

public class WorkerTests(RunningWorker worker) : IClassFixture<RunningWorker>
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

    private static Task<JsonElement> Analyze(string name, string samples) => Ask("{\"type\":\"masslynx.analyze\",\"deviceId\":\"LCMS-7\",\"content\":" +
        JsonSerializer.Serialize(new { name, samples, sid = "lab-user" }) + "}");

    [Fact]
    public async Task WorkerAnswersStatusOverItsPipe()
    {
        JsonElement status = await Ask("{\"type\":\"status\"}");
        Assert.True(status.GetProperty("ready").GetBoolean());
        Assert.Equal("MassLynx", status.GetProperty("devices")[0].GetProperty("kind").GetString());
        Assert.Equal("LCMS-7", status.GetProperty("devices")[0].GetProperty("id").GetString());

        JsonElement unknown = await Ask("{\"type\":\"nothing\"}");
        Assert.Equal(400, unknown.GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task WorkerReportsMassLynxStatusFromItsStatusFile()
    {
        JsonElement status = await Ask("{\"type\":\"masslynx.status\",\"deviceId\":\"LCMS-7\",\"content\":\"lab-user\"}");
        Assert.True(status.GetProperty("ready").GetBoolean());
        Assert.Equal("busy", status.GetProperty("device").GetProperty("status").GetString());
        Assert.Equal(0.6, status.GetProperty("device").GetProperty("flowRate").GetDouble());
        Assert.Equal(98.4, status.GetProperty("device").GetProperty("reservoirs")[0].GetProperty("content").GetDouble());
    }

    [Fact]
    public async Task WorkerQueuesAnAnalysisAndSettlesItsHistory()
    {
        string batch = "20261224_101500_plate7-zaldalor-samples-masslynx.csv";
        Assert.Equal(200, (await Analyze(batch, "FILE_NAME\nblank_01\nsample_02\n")).GetProperty("code").GetInt32());
        Assert.Equal("FILE_NAME\nblank_01\nsample_02\n", System.IO.File.ReadAllText(worker.Root + "/queue/" + batch));

        const string page = "{\"type\":\"masslynx.results\",\"content\":{\"start\":0,\"numberOfElements\":1,\"sid\":\"lab-user\"}}";
        JsonElement running = (await Ask(page)).GetProperty("samples")[0];
        Assert.Equal(("plate7", "Running", "2026-12-24T10:15:00"), (running.GetProperty("name").GetString(),
            running.GetProperty("result").GetString(), running.GetProperty("timestamp").GetString()));
        System.IO.File.Move(worker.Root + "/queue/" + batch, worker.MassLynx + "/Processed/" + batch);
        Assert.Equal("Processed", (await Ask(page)).GetProperty("samples")[0].GetProperty("result").GetString());

        Assert.Equal(400, (await Analyze("plate8.csv", "FILE_NAME\n")).GetProperty("code").GetInt32());
    }
}
