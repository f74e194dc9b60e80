/*
 * Stand-in for the ZaldaLor server, the laboratory platform that commands devices over RabbitMQ: a
 * server that commands other machines, not rebuilt here. It speaks to the worker's ZaldaLor client
 * through the local broker that .ci/broker starts: it declares the topic exchanges the client binds
 * to, opens a broker account for each device through RabbitMQ's management API, hands the worker a
 * pairing response over its pipe, and keeps the devices it paired in $ZALDALOR_DATA/devices.json
 * (default /var/lib/zaldalor, beside the password of its broker account "server"). $ZALDALOR_URL
 * (default https://localhost) is the address it gives the devices; its host is the broker's.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Harmony.Grounds;
using Harmony.Network;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace ZaldaLor;

public sealed record Device(string Serial, string Model, int LabId, int LabDeviceId);

public sealed class Server : IAsyncDisposable
{
    private const string AppId = "zaldalor";
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);
    private readonly string m_data = Environment.GetEnvironmentVariable("ZALDALOR_DATA") ?? "/var/lib/zaldalor";
    private readonly Uri m_url = new(Environment.GetEnvironmentVariable("ZALDALOR_URL") ?? "https://localhost");
    private readonly HttpClient m_management = new() { BaseAddress = new("http://127.0.0.1:15672/api/") };
    private readonly System.Threading.Channels.Channel<JsonObject> m_received = System.Threading.Channels.Channel.CreateUnbounded<JsonObject>();
    private IConnection? m_connection;
    private IChannel? m_channel;
    private string m_queue = string.Empty;

    public async Task Open()
    {
        string password = System.IO.File.ReadAllText(m_data + "/broker.password").Trim();
        m_management.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("server:" + password)));
        ConnectionFactory factory = new() { HostName = m_url.Host, Port = 5671, UserName = "server", Password = password, VirtualHost = "devices" };
        factory.Ssl.Enabled = true;
        factory.Ssl.ServerName = m_url.Host;
        m_connection = await factory.CreateConnectionAsync();
        m_channel = await m_connection.CreateChannelAsync();
        foreach (string exchange in new[] { "device_events", "device_cmds", "pairing", "experiments" })
        {
            await m_channel.ExchangeDeclareAsync(exchange, ExchangeType.Topic, durable: true);
        }
        m_queue = (await m_channel.QueueDeclareAsync("", false, true, true)).QueueName;

        // Every message of the devices, printed as it comes; the pairing check is answered by a bare value
        AsyncEventingBasicConsumer consumer = new(m_channel);
        consumer.ReceivedAsync += async (_, delivery) =>
        {
            if (delivery.BasicProperties.AppId == AppId) return;
            string body = Encoding.UTF8.GetString(delivery.Body.Span);
            Console.WriteLine($"<- {delivery.Exchange} {delivery.RoutingKey}: {body}");
            JsonNode? message = JsonNode.Parse(body);
            await m_received.Writer.WriteAsync(message as JsonObject ?? new JsonObject { ["type"] = "PairingCheckReply", ["result"] = message?.DeepClone() });
        };
        await m_channel.BasicConsumeAsync(m_queue, true, consumer);
    }

    public async ValueTask DisposeAsync()
    {
        if (m_channel != null) await m_channel.DisposeAsync();
        if (m_connection != null) await m_connection.DisposeAsync();
        m_management.Dispose();
    }

    public async Task<Device> Pair(string serial, string model)
    {
        List<Device> devices = Load();
        devices.RemoveAll(paired => paired.Serial == serial);
        Device device = new(serial, model, 1, devices.Select(paired => paired.LabDeviceId).DefaultIfEmpty(0).Max() + 1);
        int userId = 1;
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        string pairingQueue = "devicepairing-" + token, reply = "pairing-reply-" + token;

        // Until it is identified, the device logs in with the pairing user's ID, no lab and the pairing token
        await OpenAccount($"device__{userId}", token);
        await m_channel!.QueueBindAsync(m_queue, "pairing", reply);
        await m_channel.QueueBindAsync(m_queue, "device_events", $"device.{device.LabDeviceId}.*");
        using (Factory factory = new())
        {
            factory.RegisterImplementation<IIPCClient, NamedPipeClient>(_ => true);
            using PipeClient worker = new(factory, "companion-worker");
            if (worker.Start(5000, true).Err() || worker.Send(JsonSerializer.Serialize(new { userId, token, serialNumber = serial, host = m_url.ToString(), model }, s_json)).Err())
            {
                throw new InvalidOperationException("the worker's pipe companion-worker does not answer");
            }
        }
        for (int attempt = 0; !(await m_management.GetAsync($"queues/devices/{pairingQueue}")).IsSuccessStatusCode; ++attempt)
        {
            if (attempt == 150) throw new TimeoutException($"device {serial} did not open its pairing queue");
            await Task.Delay(200);
        }

        await Publish("pairing", pairingQueue, new { type = "DevicePairingCheck", replyTo = reply, token });
        if ((await Next("PairingCheckReply"))["result"]?.GetValue<bool>() != true)
        {
            throw new InvalidOperationException($"device {serial} refused the pairing check");
        }
        string deviceToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        await OpenAccount($"device_{device.LabId}_{device.LabDeviceId}", deviceToken);
        await Publish("pairing", pairingQueue, new
        {
            type = "DevicePairingIndentifications",
            token = deviceToken,
            labId = device.LabId,
            labDeviceId = device.LabDeviceId
        });
        devices.Add(device);
        System.IO.File.WriteAllText(m_data + "/devices.json", JsonSerializer.Serialize(devices, s_json));

        // Identified, the device connects on its own account and reports its status
        await Next("DeviceStatus");
        return device;
    }

    /// Deploys a protocol of one action on the device's tool, starts that action, and ends the
    /// experiment once the device has run its step; gives back what the device sent meanwhile.
    public async Task<List<JsonObject>> Run(string serial)
    {
        Device device = Load().Single(paired => paired.Serial == serial);
        int experiment = Random.Shared.Next(1, 1_000_000);
        string route = $"experiments.{experiment}";
        List<JsonObject> replies = [];
        await m_channel!.QueueBindAsync(m_queue, "experiments", route);
        await m_channel.QueueBindAsync(m_queue, "device_events", $"device.{device.LabDeviceId}.*");

        await Publish("device_cmds", $"device.{device.LabDeviceId}.PreDeploy", new
        {
            type = "PreDeploy",
            experiment = new
            {
                id = experiment,
                setupScenarioId = (int?)null,
                name = $"Analysis on {serial}",
                debugMode = false,
                actions = new[] { new { index = 1, type = "lcmsAnalysis", operation = "analyze", toolId = serial, toolName = device.Model, durationValue = 60 } }
            }
        });
        replies.Add(await Next("PreDeployResponse"));
        replies.Add(await Next("DeployResponse"));
        await Publish("experiments", route, new { type = "StartActionRequest", labDeviceId = device.LabDeviceId, experimentId = experiment, actionIndex = 1 });
        replies.Add(await Next("ActionStepStarted", replies));

        // A step that fails reports its errors within a moment
        using (CancellationTokenSource wait = new(TimeSpan.FromSeconds(2)))
        {
            try
            {
                while (true) replies.Add(await m_received.Reader.ReadAsync(wait.Token));
            }
            catch (OperationCanceledException) { }
        }
        await Publish("experiments", route, new { type = "End", labDeviceId = device.LabDeviceId, experimentId = experiment });
        while ((string?)(await Next("DeviceStatus"))["content"]?["status"] != "ready") { }
        return replies;
    }

    /// Revokes a paired device, which then forgets its token.
    public async Task Revoke(string serial)
    {
        Device device = Load().Single(paired => paired.Serial == serial);
        await Publish("device_cmds", $"device.{device.LabDeviceId}.DeviceRevoke", new { type = "DeviceRevoke", labId = device.LabId, labDeviceId = device.LabDeviceId });
    }

    private List<Device> Load()
    {
        string path = m_data + "/devices.json";
        return System.IO.File.Exists(path) ? JsonSerializer.Deserialize<List<Device>>(System.IO.File.ReadAllText(path), s_json)! : [];
    }

    /// Opens the device's account, whose password is the token the device was given
    private async Task OpenAccount(string user, string password)
    {
        (await m_management.PutAsJsonAsync($"users/{user}", new { password, tags = "" })).EnsureSuccessStatusCode();
        (await m_management.PutAsJsonAsync($"permissions/devices/{user}", new { configure = ".*", write = ".*", read = ".*" })).EnsureSuccessStatusCode();
    }

    public async Task Publish(string exchange, string routingKey, object message)
    {
        Console.WriteLine($"-> {exchange} {routingKey}");
        await m_channel!.BasicPublishAsync(exchange, routingKey, false, new BasicProperties { AppId = AppId }, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, s_json)));
    }

    /// Waits for the next message of a type, keeping the others it passes in skipped
    public async Task<JsonObject> Next(string type, List<JsonObject>? skipped = null)
    {
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(30));
        while (true)
        {
            JsonObject message = await m_received.Reader.ReadAsync(timeout.Token);
            if ((string?)message["type"] == type) return message;
            skipped?.Add(message);
        }
    }
}
