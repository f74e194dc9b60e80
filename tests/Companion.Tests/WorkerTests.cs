/*
 * RunningWorker builds a temporary installation once for the test class and then starts the
 * Worker. That installation holds registry values as folders with values files under
 * REGISTRY_ROOT, queue settings, an ini status file and sampling markers. The tests reach the
 * worker over its "companion-worker" pipe through Ask, and over the desktop app's HTTP API on port
 * 5123 with access and secret key headers. They also drive a headless main window and use a Server
 * client that pairs and revokes devices. Parallelization is disabled because the fixture and tests
 * change process-wide state: environment variables, the default culture, the cache folder and the
 * WebAPI and SecretManager singletons.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Companion.UI;
using Harmony.Grounds.OS;
using Harmony.Network;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(Companion.Tests.WorkerTests))]

namespace Companion.Tests;

/// One running worker for the process (its pipe name is fixed), over the files and registry values
/// of a MassLynx installation. The test host stands for the running MassLynx program, and the
/// sampling marker tells that AutoLynx took a queued batch.
public sealed class RunningWorker : IAsyncLifetime
{
    /// <summary>
    /// A GUID keeps each run's installation apart; DisposeAsync deletes the whole tree.
    /// </summary>
    public readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "masslynx-" + Guid.NewGuid());
    public string MassLynx => Root + "/MassLynx";
    /// <summary>
    /// Shared sits under a Companion-Tests folder, matching the ApplicationFolderName value written
    /// below. DisposeAsync removes that parent folder through Shared + "/..".
    /// </summary>
    public readonly string Shared = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Companion-Tests/Shared";
    private Worker? m_worker;

    public async Task InitializeAsync()
    {
        string registry = Root + "/registry";
        // Set before any Registry object or the worker exists. Each key is laid out as a folder
        // with a values file of name=value lines below this root.
        Environment.SetEnvironmentVariable("REGISTRY_ROOT", registry);
        System.IO.Directory.CreateDirectory(registry + "/LocalMachine/SOFTWARE/ZaldaLor/Masslynx");
        System.IO.Directory.CreateDirectory(registry + "/Users/lab-user/SOFTWARE/Micromass/AutoLynx/Settings");
        System.IO.Directory.CreateDirectory(MassLynx + "/Processed");
        System.IO.Directory.CreateDirectory(Root + "/queue");
        // The executable name is this test host's own process name, so a check for the running
        // instrument program finds the test process itself.
        System.IO.File.WriteAllLines(registry + "/LocalMachine/SOFTWARE/ZaldaLor/Masslynx/values",
            [$"MasslynxFolder={MassLynx}", $"MasslynxExecutableName={System.Diagnostics.Process.GetCurrentProcess().ProcessName}", "Serial=LCMS-7"]);
        // Paths keep backslashes and relative folders as the settings store them. The analysis
        // test moves a batch into MassLynx/Processed and reads it back as Processed, so
        // ProcessedDir resolves against the MassLynx folder.
        System.IO.File.WriteAllLines(registry + "/Users/lab-user/SOFTWARE/Micromass/AutoLynx/Settings/values",
            [$@"QueueDir={Root}\queue", "Filters=*.csv", @"ProcessedDir=.\Processed", @"FailedDir=.\Failed",
             $@"StatusFile={Root}\sampling.sem", $@"AbortFile={Root}\abort.sem"]);
        // UpdateStatus=1 with StatusFileName points the status reader at status.ini below. The
        // status tests read back its flow rate 0.6 and %A 98.4 as the first reservoir's content.
        System.IO.File.WriteAllText(MassLynx + "/Masslynx.ini", $"[GlobalEntry]\nUpdateStatus=1\nStatusFileName={MassLynx}\\status.ini\n");
        System.IO.File.WriteAllText(MassLynx + "/status.ini",
            "[LC Status]\nStatus=1\nReady=1\nFlow Rate=0.6\n%A=98.4\n[Queue Status]\nProcess Running=0\n1=No queue\n");
        System.IO.File.WriteAllText(Root + "/sampling.sem", string.Empty);

        // The desktop app's values, its shared folder (where AutoLynx marks its sampling) and an
        // AutoLynx program that it can start
        using (Registry app = new(@"SOFTWARE\ZaldaLor\Masslynx"))
        {
            // Create comes before Write; later tests reopen this same key to change its values.
            app.Create();
            app.Write("ApplicationFolderName", "Companion-Tests");
            app.Write("Port", "5123");
            app.Write("MasslynxFolder", MassLynx);
        }
        System.IO.Directory.CreateDirectory(Shared);
        // The reset test expects this marker removed by the worker and writes it again afterwards.
        System.IO.File.WriteAllText(Shared + "/sampling.sem", string.Empty);
        // An executable shell script under the expected program name, so the desktop app finds a
        // program it can start.
        System.IO.File.WriteAllText(MassLynx + "/AutoLynx.exe", "#!/bin/sh\n");
        System.IO.File.SetUnixFileMode(MassLynx + "/AutoLynx.exe", System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserExecute);

        // One process hosts both programs: the worker's settings over the desktop app's
        Harmony.Application.Configuration.DefineCacheFolder(new Folder(AppContext.BaseDirectory + "worker"));
        m_worker = new(NullLogger<Worker>.Instance);
        await m_worker.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // Tests may have started the web API on port 5123; it is stopped before the worker it
        // forwards to.
        await WebAPI.Instance.Stop();
        await m_worker!.StopAsync(CancellationToken.None);
        m_worker.Dispose();
        System.IO.Directory.Delete(Root, true);
        System.IO.Directory.Delete(Shared + "/..", true);
    }
}

public class WorkerTests(RunningWorker worker) : IClassFixture<RunningWorker>
{
    /// <summary>
    /// The Avalonia test attribute uses this to build App on the headless platform;
    /// UseHeadlessDrawing false keeps Skia rendering.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    private static void Click(Window window, string text)
    {
        // When several buttons share a caption the last one is clicked. RunJobs then drains the UI
        // queue, so windows opened by the click exist before the caller looks them up.
        window.GetVisualDescendants().OfType<Button>().Last(button => button.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Each call builds its own Factory and client, allows 5000 ms to connect and 5000 ms for the
    /// reply, and fails the test on any error before parsing the reply as JSON.
    /// </summary>
    private static async Task<JsonElement> Ask(string request)
    {
        using Factory factory = new();
        // The predicate accepts everything, so NamedPipeClient is the implementation used for
        // IIPCClient.
        factory.RegisterImplementation<IIPCClient, NamedPipeClient>(_ => true);
        using PipeClient client = new(factory, "companion-worker");
        Assert.True(client.Start(5000, true).Ok());
        Result<string> reply = await client.SendRecv(request, 5000);
        Assert.True(reply.Ok(), reply.ToString());
        return JsonDocument.Parse(reply.Value).RootElement;
    }

    /// <summary>
    /// Port 5123 matches the Port value the fixture writes for the desktop app.
    /// </summary>
    private readonly HttpClient m_http = new() { BaseAddress = new Uri("http://localhost:5123") };

    /// The desktop app's web API, once it answers
    private async Task OpenWebApi()
    {
        WebAPI.Instance.Start();
        // Polls /api/version up to 50 times, 100 ms apart, about 5 s in all. ContinueWith turns a
        // refused connection into false instead of an exception. The loop does not fail if the API
        // never answers; the following requests do.
        for (int attempt = 0; attempt < 50 && !await m_http.GetAsync("/api/version").ContinueWith(sent => sent.IsCompletedSuccessfully); ++attempt)
        {
            await Task.Delay(100);
        }
    }

    private Task<HttpResponseMessage> Send(HttpMethod method, string path, ApiKey key, HttpContent? content = null, string wrongSecret = "")
    {
        HttpRequestMessage request = new(method, path) { Content = content };
        request.Headers.Add("x-access-key", key.AccessKey);
        // A non-empty wrongSecret is appended to the real secret, so "x" yields a secret that no
        // longer matches.
        request.Headers.Add("x-secret-key", key.SecretKey + wrongSecret);
        return m_http.SendAsync(request);
    }

    private static StringContent Samples(string name)
    {
        StringContent samples = new("FILE_NAME\nblank_01\n");
        // The batch name travels only in Content-Disposition; the analyze endpoint takes the file
        // name from there.
        samples.Headers.Add("Content-Disposition", $"attachment; filename=\"{name}\"");
        return samples;
    }

    /// <summary>
    /// sid is lab-user, the user whose AutoLynx settings folder the fixture created, so that user's
    /// QueueDir and Filters apply.
    /// </summary>
    private static Task<JsonElement> Analyze(string name, string samples) => Ask("{\"type\":\"masslynx.analyze\",\"deviceId\":\"LCMS-7\",\"content\":" +
        JsonSerializer.Serialize(new { name, samples, sid = "lab-user" }) + "}");

    [Fact]
    public async Task WorkerAnswersStatusOverItsPipe()
    {
        JsonElement status = await Ask("{\"type\":\"status\"}");
        Assert.True(status.GetProperty("ready").GetBoolean());
        // Both device fields come from the fixture's registry: the kind from the installation key,
        // the id from its Serial value.
        Assert.Equal("MassLynx", status.GetProperty("devices")[0].GetProperty("kind").GetString());
        Assert.Equal("LCMS-7", status.GetProperty("devices")[0].GetProperty("id").GetString());

        JsonElement unknown = await Ask("{\"type\":\"nothing\"}");
        // An unknown type is answered with code 400 over the same pipe rather than by closing it.
        Assert.Equal(400, unknown.GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task WorkerDumpsItsLogfileIntoTheGivenFolder()
    {
        string folder = System.IO.Directory.CreateDirectory(worker.Root + "/logs").FullName;
        Assert.Equal(200, (await Ask(JsonSerializer.Serialize(new { type = "dumpLogfiles", content = folder }))).GetProperty("code").GetInt32());
        Assert.True(System.IO.File.Exists(folder + "/" + System.IO.Path.GetFileName(Logger.Path)));
        // content must be a folder path string; the number 7 is refused with 400.
        Assert.Equal(400, (await Ask("{\"type\":\"dumpLogfiles\",\"content\":7}")).GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task WorkerReportsMassLynxStatusFromItsStatusFile()
    {
        // Read the same on a machine whose culture takes '.' for thousands
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new("de-DE");
        JsonElement status = await Ask("{\"type\":\"masslynx.status\",\"deviceId\":\"LCMS-7\",\"content\":\"lab-user\"}");
        // Cleared at once, because the default culture is process-wide and would otherwise reach
        // later tests.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = null;
        Assert.True(status.GetProperty("ready").GetBoolean());
        Assert.Equal("busy", status.GetProperty("device").GetProperty("status").GetString());
        Assert.Equal(0.6, status.GetProperty("device").GetProperty("flowRate").GetDouble());
        Assert.Equal(98.4, status.GetProperty("device").GetProperty("reservoirs")[0].GetProperty("content").GetDouble());
    }

    [Fact]
    public async Task WorkerQueuesAnAnalysisAndSettlesItsHistory()
    {
        string batch = "20261224_101500_plate7-zaldalor-samples-masslynx.csv";
        // The samples text is written unchanged into the QueueDir folder under the batch name.
        Assert.Equal(200, (await Analyze(batch, "FILE_NAME\nblank_01\nsample_02\n")).GetProperty("code").GetInt32());
        Assert.Equal("FILE_NAME\nblank_01\nsample_02\n", System.IO.File.ReadAllText(worker.Root + "/queue/" + batch));

        const string page = "{\"type\":\"masslynx.results\",\"content\":{\"start\":0,\"numberOfElements\":1,\"sid\":\"lab-user\"}}";
        // The plate name and timestamp are cut from the batch file name, whose leading digits
        // become an ISO date and time. The result is Running while the file sits in the queue
        // folder.
        JsonElement running = (await Ask(page)).GetProperty("samples")[0];
        Assert.Equal(("plate7", "Running", "2026-12-24T10:15:00"), (running.GetProperty("name").GetString(),
            running.GetProperty("result").GetString(), running.GetProperty("timestamp").GetString()));
        // Moving the batch into the Processed folder is what turns its result into Processed.
        System.IO.File.Move(worker.Root + "/queue/" + batch, worker.MassLynx + "/Processed/" + batch);
        Assert.Equal("Processed", (await Ask(page)).GetProperty("samples")[0].GetProperty("result").GetString());

        // The last page holds only the entries left
        int total = (await Ask(page)).GetProperty("totalFound").GetInt32();
        // Starting one before the end while asking for 5 returns just one entry; for example, a
        // total of 3 gives start 2 and one sample.
        string last = $"{{\"type\":\"masslynx.results\",\"content\":{{\"start\":{total - 1},\"numberOfElements\":5,\"sid\":\"lab-user\"}}}}";
        Assert.Equal(1, (await Ask(last)).GetProperty("samples").GetArrayLength());

        // A name given with its folder is queued under its own name
        string named = "20261224_103000_plate7b-zaldalor-samples-masslynx.csv";
        // The plates/ prefix is dropped and the file lands directly in the queue folder.
        Assert.Equal(200, (await Analyze("plates/" + named, "FILE_NAME\nblank_01\n")).GetProperty("code").GetInt32());
        Assert.True(System.IO.File.Exists(worker.Root + "/queue/" + named));

        // Accented sample names arrive whole, with a character split between two reads of the pipe
        string accented = "20261224_104500_plate7c-zaldalor-samples-masslynx.csv", samples = "FILE_NAME\\n" + new string('é', 200) + "\\n";
        string request = $"{{\"type\":\"masslynx.analyze\",\"deviceId\":\"LCMS-7\",\"content\":{{\"name\":\"{accented}\",\"sid\":\"lab-user\",\"samples\":\"{samples}\"}}}}";
        // before counts the UTF-8 bytes ahead of the first é, and every é takes 2 bytes. When 256
        // − before is even, byte 256 ends between two é, so a leading space shifts the text by one
        // byte and splits an é across it. For example, before 120 gives 136, even, so a space is
        // added.
        int before = System.Text.Encoding.UTF8.GetByteCount(request[..request.IndexOf('é')]);
        Assert.Equal(200, (await Ask((256 - before) % 2 == 0 ? " " + request : request)).GetProperty("code").GetInt32());
        Assert.Equal("FILE_NAME\n" + new string('é', 200) + "\n", System.IO.File.ReadAllText(worker.Root + "/queue/" + accented));

        // A name that does not follow the date_time_plate-...-samples-masslynx.csv pattern is
        // refused with 400.
        Assert.Equal(400, (await Analyze("plate8.csv", "FILE_NAME\n")).GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task WebApiRefusesWrongKeysAndForwardsToTheWorker()
    {
        await OpenWebApi();
        // Keys live in the shared SecretManager, so this one is revoked at the end to keep it out
        // of later tests.
        ApiKey key = SecretManager.Instance.CreateNewKey("lab-client").Value;

        // A request without key headers and one with a wrong secret are both Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await m_http.GetAsync("/api/status")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "/api/status", key, wrongSecret: "x")).StatusCode);

        JsonElement status = JsonDocument.Parse(await (await Send(HttpMethod.Get, "/api/status", key)).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("LCMS-7", status.GetProperty("devices")[0].GetProperty("id").GetString());
        JsonElement device = JsonDocument.Parse(await (await Send(HttpMethod.Get, "/api/masslynx/LCMS-7/status", key)).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(98.4, device.GetProperty("device").GetProperty("reservoirs")[0].GetProperty("content").GetDouble());

        string batch = "20261224_111500_plate9-zaldalor-samples-masslynx.csv";
        // Through the web API the batch is written to the Shared folder, not to the queue folder
        // the pipe request writes to.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/api/masslynx/LCMS-7/analyze", key, Samples(batch))).StatusCode);
        Assert.True(System.IO.File.Exists(worker.Shared + "/" + batch));
        HttpResponseMessage misnamed = await Send(HttpMethod.Post, "/api/masslynx/LCMS-7/analyze", key, Samples("plate9.csv"));
        Assert.Equal(HttpStatusCode.BadRequest, misnamed.StatusCode);
        // The refusal carries this exact title in its JSON body.
        Assert.Equal("Failure in parsing the Sample List. Invalid method name", JsonDocument.Parse(await misnamed.Content.ReadAsStringAsync()).RootElement.GetProperty("title").GetString());

        Assert.True(SecretManager.Instance.RevokeKey("lab-client").Ok());
        // The same key that worked before is Forbidden once revoked.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "/api/status", key)).StatusCode);
    }

    [Fact]
    public async Task WebApiRestartsARunningMassLynx()
    {
        await OpenWebApi();
        ApiKey key = SecretManager.Instance.CreateNewKey("restart-client").Value;
        using (Registry app = new(@"SOFTWARE\ZaldaLor\Masslynx"))
        {
            app.Create();
            // The desktop app's key now names MLynxT, and MLynxT below is a copy of sleep.
            app.Write("MasslynxExecutableName", "MLynxT");
        }
        System.IO.File.Copy("/bin/sleep", worker.MassLynx + "/MLynxT", true);
        // The script execs its own path without .exe with 60, so starting MLynxT.exe brings back a
        // sleeping MLynxT.
        System.IO.File.WriteAllText(worker.MassLynx + "/MLynxT.exe", "#!/bin/sh\nexec \"${0%.exe}\" 60\n");
        System.IO.File.SetUnixFileMode(worker.MassLynx + "/MLynxT.exe", System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserExecute);
        using System.Diagnostics.Process running = System.Diagnostics.Process.Start(worker.MassLynx + "/MLynxT", "60");
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/api/masslynx/restart", key, new StringContent("{\"target\":\"masslynx\"}"))).StatusCode);
            // The OK answer arrives only after the old process has exited, which is checked at
            // once.
            Assert.True(running.HasExited);
            // The new copy may appear a little later, so this polls up to 50 times, 100 ms apart.
            for (int attempt = 0; attempt < 50 && !Processes.IsRunning("MLynxT"); ++attempt)
            {
                await Task.Delay(100);
            }
            Assert.True(Processes.IsRunning("MLynxT"));
        }
        finally
        {
            // Runs even when an assertion failed, so no sleeping copy or key outlives the test.
            Processes.Stop("MLynxT", 0);
            SecretManager.Instance.RevokeKey("restart-client");
        }
    }

    [Fact]
    public async Task ResetOnTheDesktopAppsExitAbortsAutoLynxAndLaterAnalysesStillQueue()
    {
        await OpenWebApi();
        ApiKey key = SecretManager.Instance.CreateNewKey("reset-client").Value;
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/api/masslynx/LCMS-7/analyze", key, Samples("20261224_121500_plate10-zaldalor-samples-masslynx.csv"))).StatusCode);

        // AutoLynx ends its sampling once its abort file appears
        System.IO.File.Copy("/bin/bash", worker.MassLynx + "/AutoLynx", true);
        using System.Diagnostics.Process autoLynx = System.Diagnostics.Process.Start(worker.MassLynx + "/AutoLynx",
            ["-c", $"until [ -e '{worker.Shared}/abort.sem' ]; do sleep 0.1; done; rm '{worker.Shared}/sampling.sem'"]);
        while (!Processes.IsRunning("AutoLynx")) await Task.Delay(50);
        // Owner of this test host's process, which the fixture registered as the running
        // instrument program.
        string owner = Processes.GetProcessOwnerID(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Value;
        Assert.Equal(200, (await Ask(JsonSerializer.Serialize(new { type = "masslynx.reset", content = owner }))).GetProperty("code").GetInt32());
        // By the time reset answers 200, sampling.sem has been removed and abort.sem cleaned up.
        Assert.False(System.IO.File.Exists(worker.Shared + "/sampling.sem") || System.IO.File.Exists(worker.Shared + "/abort.sem"));
        // Restores the marker for the tests that follow.
        System.IO.File.WriteAllText(worker.Shared + "/sampling.sem", string.Empty);

        // A reset with no owner opens no key, and leaves none believed open
        Assert.Equal(500, (await Ask("{\"type\":\"masslynx.reset\",\"content\":\"\"}")).GetProperty("code").GetInt32());
        string batch = "20261224_131500_plate11-zaldalor-samples-masslynx.csv";
        // A later analysis must still be accepted after the failed reset.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Post, "/api/masslynx/LCMS-7/analyze", key, Samples(batch))).StatusCode);
        Assert.True(System.IO.File.Exists(worker.Shared + "/" + batch));
        SecretManager.Instance.RevokeKey("reset-client");
    }

    [AvaloniaFact]
    public void MainWindowCreatesAndRevokesKeys()
    {
        MainWindow window = new("http://localhost:5123");
        window.Show();
        Click(window, "Create new API key");
        Window creation = window.OwnedWindows.Single();
        // The bracketed name is checked further down in the revoke confirmation.
        creation.GetVisualDescendants().OfType<TextBox>().First().Text = "[lab] ui-client";
        Click(creation, "Create API key");
        // The creation window's text boxes now hold the access key and then the secret key.
        string[] shown = creation.GetVisualDescendants().OfType<TextBox>().Select(box => box.Text ?? string.Empty).ToArray();
        Assert.True(SecretManager.Instance.CheckIsAuthorized(shown[0], shown[1]).Ok());
        Click(creation, "Close");

        Click(window, "Revoke");
        Window confirmation = window.OwnedWindows.Single();
        // A bracket in the key's name leaves the rest of the message shown
        Assert.EndsWith("prevented to communicate with the API.", confirmation.GetVisualDescendants().OfType<Companion.UI.Component.FormattedString>().Single().Inlines!.Text);
        Click(confirmation, "Yes");
        // After confirming, the pair is refused with INVALID_PARAM.
        Assert.Equal(Error.AAERROR_INVALID_PARAM, SecretManager.Instance.CheckIsAuthorized(shown[0], shown[1]).Error);
    }

    [Fact]
    public async Task SecondStartHandsItsCommandToTheRunningCopy()
    {
        // The running copy holds the lock and serves its pipe
        using System.IO.FileStream held = new(worker.Shared + "/gui.lock", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
        using Factory factory = new();
        factory.RegisterImplementation<IIPCServer, NamedPipeServer>(_ => true);
        using PipeServer running = new(factory, $"companion-webapi-{Environment.UserName}", 1, false);
        Assert.True(running.Start().Ok());
        // The payload is awaited in the background before the app starts, for up to 5000 ms.
        Task<Result<(Guid, string)>> received = Task.Run(() => running.WaitNextPayload(5000));

        // Main runs on another thread with a custom-scheme URL argument; it should hand the
        // argument over the pipe and then return.
        Task start = Task.Run(() => typeof(App).Assembly.EntryPoint!.Invoke(null, [new[] { "Zaldalor-Masslynx://keys/new" }]));
        (Guid id, string command) = (await received).Value;
        // Answering the request lets the second start finish, which must happen within 5 s.
        running.SendPayload(id, "ok");
        await start.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("Zaldalor-Masslynx://keys/new", command);
    }

    [Fact]
    public async Task ZaldaLorPairsTheDeviceAndRunsAProtocolOnIt()
    {
        // AutoLynx, run by this user from the MassLynx folder, takes the protocol's batch from its queue
        using (Registry settings = new(@"SOFTWARE\Micromass\AutoLynx\Settings"))
        {
            settings.Create();
            // These values replace the fixture's *.csv filter and absolute queue folder for this
            // user.
            settings.Write("Filters", "*.spl");
            settings.Write("QueueDir", @".\Queue");
        }
        System.IO.Directory.CreateDirectory(worker.MassLynx + "/Queue");
        // sleep copied under the program's name and run for 60 s, so it is running during the
        // protocol; finally kills it.
        System.IO.File.Copy("/bin/sleep", worker.MassLynx + "/AutoLynx", true);
        using System.Diagnostics.Process autoLynx = System.Diagnostics.Process.Start(worker.MassLynx + "/AutoLynx", "60");
        // A relative folder named C: lets the path C:/automatizationTest2.spl resolve on this
        // platform; the first run later finds that file in the Queue folder.
        System.IO.Directory.CreateDirectory("C:");
        System.IO.File.WriteAllText("C:/automatizationTest2.spl", "FILE_NAME\nqc_01\n");
        // The process id in the serial keeps runs from reusing a device. The pairing token is kept
        // as tokens/<serial>.xml under the worker's working folder.
        string serial = $"LCMS-{Environment.ProcessId}", token = Worker.Instance!.WorkingFolder.Path + $"/tokens/{serial}.xml";
        static bool Sent(List<JsonObject> replies, string type) => replies.Any(reply => (string?)reply["type"] == type);
        try
        {
            // A server that cannot be reached leaves the worker running
            using (Factory factory = new())
            {
                factory.RegisterImplementation<IIPCClient, NamedPipeClient>(_ => true);
                using PipeClient client = new(factory, "companion-worker");
                Assert.True(client.Start(5000, true).Ok());
                // Pairing details pointing at a .invalid host, which cannot resolve; Send does not
                // wait for a reply.
                client.Send(JsonSerializer.Serialize(new { userId = 1, token = "t", serialNumber = serial, host = "https://zaldalor.invalid", model = "MassLynx" }));
            }
            await Task.Delay(1000);
            // A second later the worker must still answer status with ready.
            Assert.True((await Ask("{\"type\":\"status\"}")).GetProperty("ready").GetBoolean());

            await using global::ZaldaLor.Server server = new();
            await server.Open();
            global::ZaldaLor.Device device = await server.Pair(serial, "MassLynx");
            // The token file is parsed as JSON despite its .xml name, and holds labId and
            // labDeviceId.
            JsonElement paired = JsonDocument.Parse(System.IO.File.ReadAllText(token)).RootElement;
            Assert.Equal((device.LabId, device.LabDeviceId), (paired.GetProperty("labId").GetInt32(), paired.GetProperty("labDeviceId").GetInt32()));

            List<JsonObject> replies = await server.Run(serial);
            // The first run deploys an experiment whose first action is auto. It ends with
            // ActionReturned and no NewError, and its batch file is now in the Queue folder.
            Assert.Equal("auto", (string?)replies.Single(reply => (string?)reply["type"] == "DeployResponse")["experiment"]!["actions"]![0]!["auto"]);
            Assert.True(Sent(replies, "ActionReturned") && !Sent(replies, "NewError"));
            Assert.True(System.IO.File.Exists(worker.MassLynx + "/Queue/automatizationTest2.spl"));

            // With the batch gone, the step fails and the device reports it in error
            replies = await server.Run(serial);
            Assert.True(Sent(replies, "NewError"));
            Assert.Contains(replies, reply => (string?)reply["content"]?["status"] == "in_error");

            // A protocol that cannot be read leaves the device ready again
            await server.Publish("device_cmds", $"device.{device.LabDeviceId}.PreDeploy", new { type = "PreDeploy", experiment = new { id = 7 } });
            // The device reports busy while handling PreDeploy, then ready once the experiment,
            // which carries only an id, cannot be read.
            Assert.Equal("busy", (string?)(await server.Next("DeviceStatus"))["content"]?["status"]);
            Assert.Equal("ready", (string?)(await server.Next("DeviceStatus"))["content"]?["status"]);
        }
        finally
        {
            autoLynx.Kill();
            // The token is deleted so a later run pairs afresh.
            System.IO.File.Delete(token);
        }
    }

    [Fact]
    public async Task ZaldaLorRevokesAPairedDevice()
    {
        string serial = $"LCMS-R{Environment.ProcessId}", token = Worker.Instance!.WorkingFolder.Path + $"/tokens/{serial}.xml";
        await using global::ZaldaLor.Server server = new();
        await server.Open();
        await server.Pair(serial, "MassLynx");
        Assert.True(System.IO.File.Exists(token));

        await server.Revoke(serial);
        // Revocation completes after Revoke returns, so this polls up to 50 times, 100 ms apart,
        // for the token to disappear.
        for (int attempt = 0; attempt < 50 && System.IO.File.Exists(token); ++attempt)
        {
            await Task.Delay(100);
        }
        Assert.False(System.IO.File.Exists(token));
    }
}
