/*
 * Keeps one TLS-protected AMQP connection and channel to ZaldaLor, either in a pairing mode or in
 * a fully identified device mode, and passes incoming JSON messages to handler methods. Connect
 * builds the connection through PrepareConnection, declares the device's queue and binds
 * exchangers, and each exchanger calls back into HandlePayload. HandlePayload picks a handler from
 * m_functors by message type and exchange name. The outgoing methods wrap payloads in a message
 * stamped with the lab and device IDs and send them through the registered exchangers.
 * m_connected, m_channel and m_exchangers are shared by all of these, so Connect must succeed
 * before any send, and Disconnect resets all three.
 */
using System.Text;
using System.Text.Json;
using Harmony.Application;
using Harmony.Grounds;
using Harmony.Network;
using Harmony.Grounds.FileSystem;
using Harmony.Grounds.Tools;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Companion.ZaldaLor.Payloads;

namespace Companion.Rabbit
{

    public class ZaldaLorClient : IDisposable
    {
        /// <summary>
        /// The device ID taken from the last fully identified Connect, or -1 if that token carried
        /// none; it stays 0 until such a connect happens.
        /// </summary>
        public int LabDeviceID => m_labDeviceId;
        /// <summary>
        /// Set by PrepareConnection and cleared by Disconnect; every channel, queue and exchanger
        /// in this class hangs off this connection.
        /// </summary>
        private IConnection? m_connection;
        private IChannel? m_channel;
        /// <summary>
        /// Exchangers keyed by exchange name, such as "device_events", "pairing" or "experiments";
        /// the send methods and handlers look up the exchange they need here by that name.
        /// </summary>
        private Dictionary<string, Exchanger> m_exchangers;
        /// <summary>
        /// Cached connection flag: set by Connect, refreshed by CheckIsConnected, and cleared by
        /// Disconnect or by a failed Ping or SendStatus. Every public send checks it first.
        /// </summary>
        private bool m_connected;

        /// <summary>
        /// Name of the queue declared by the last Connect, either the device queue or the pairing
        /// queue; empty before the first Connect.
        /// </summary>
        private string m_queueName;
        /// <summary>
        /// Queue name of the subscribed experiment, or empty when none; only one experiment can be
        /// active at a time.
        /// </summary>
        private string m_activeExperiment;

        private int m_labDeviceId;
        private int m_labID;
        private string m_serialNumber;

        /// <summary>
        /// Toggled on each locate request, so consecutive requests alternate between starting and
        /// stopping the visual cue.
        /// </summary>
        private bool m_locating;

        /// <summary>
        /// Handlers keyed as "{message type}.{exchange name}", the same key HandlePayload builds
        /// from each delivery.
        /// </summary>
        private readonly Dictionary<string, Func<string, Task<Result>>> m_functors;

        // Constructor.
        public ZaldaLorClient()
        {
            m_connection = null;
            m_channel = null;
            m_exchangers = [];
            m_connected = false;

            m_queueName = string.Empty;
            m_activeExperiment = string.Empty;

            m_serialNumber = string.Empty;
            m_locating = false;

            // Built-in handlers. A message of type "DeviceCheckUp" arriving on exchange
            // "device_cmds" resolves to the key "DeviceCheckUp.device_cmds" and so to
            // OnDeviceCheckUp.
            m_functors = new()
            {
                { "DeviceCheckUp.device_cmds", OnDeviceCheckUp },
                { "DevicePairingCheck.pairing", OnDevicePairingCheck },
                { "DevicePairingIndentifications.pairing", OnDevicePairingIdentification },
                { "DeviceRevoke.device_cmds", OnDeviceRevoke },
                { "DeviceLocateMe.device_cmds", OnDeviceLocateMe },
                { "DeviceGetLogs.device_cmds", OnDeviceGetLogs }
            };
        }

        /// <summary>
        /// Adds an extra handler under the same "{type}.{exchange}" key scheme. Dictionary.Add
        /// throws if the key already exists, so a built-in handler cannot be replaced this way.
        /// </summary>
        public void RegisterCallback(string type, string exchange, Func<string, Task<Result>> callback)
        {
            m_functors.Add($"{type}.{exchange}", callback);
        }

        // 'IDisposable' interface method implementation.
        public void Dispose()
        {
            Disconnect();
        }

        // Safe method to disconnect from ZaldaLor.
        [DisposalMethod]
        public void Disconnect()
        {
            Logger.DBG($"Disconnection from ZaldaLor was required");

            // Disposes every exchanger before the connection and channel go away, then empties the
            // map so a later Connect starts with no stale bindings; the active experiment is
            // forgotten along with them.
            foreach(Exchanger exchanger in m_exchangers.Values)
            {
                Logger.DEV($"Disposing exchanger [{exchanger.Name}]...");
                exchanger.Dispose();
            }
            m_exchangers.Clear();
            m_activeExperiment = string.Empty;

            if (m_connection != null)
            {
                Logger.DEV($"Disposing connection...");
                m_connection.Dispose();
                m_connection = null;
            }

            if (m_channel != null)
            {
                Logger.DEV($"Disposing channel...");
                m_channel.Dispose();
                m_channel = null;
            }

            Logger.DBG($"Fully disconnected from ZaldaLor");
            // Cleared last, so after this call every send method returns AAERROR_NOT_INITIALIZED
            // until Connect succeeds again.
            m_connected = false;
        }

        // Checks if the active connection AMQP to ZaldaLor is established.
        private void CheckIsConnected()
        {
            bool wasConnected = m_connected;
            // The connection counts as up only when both the channel and the connection exist and
            // both report open.
            m_connected = m_channel != null && m_connection != null && m_channel.IsOpen && m_connection.IsOpen;
            // Warns only on a transition from connected to dropped, not when the client was
            // already known to be disconnected.
            if (wasConnected && !m_connected)
            {
                Logger.WRN($"Uhoh, we were expecting to still be connected through RabbitMQ to ZaldaLor but is seems the connection has been dropped !");
            }
        }

        /// <summary>
        /// Opens a TLS 1.3 connection and a channel from the token's credentials and returns
        /// AAERROR_FAIL_CONNECTION if either one is not open. It expects m_connection to be null on
        /// entry, which Connect ensures by calling Disconnect first.
        /// </summary>
        private async Task<Result> PrepareConnection(AuthenticationToken token)
        {
            Result result = Error.AAOK;

            ConnectionFactory factory = new();
            // token.Host is parsed as an absolute URI and only its host part is used, both here
            // and for the TLS server name; a value that is not an absolute URI makes the Uri
            // constructor throw.
            factory.HostName = new Uri(token.Host).Host;
            factory.Port = token.Port;
            // A token without a device ID logs in as "server"; otherwise the user name is built
            // from the IDs, e.g. LabId 3 and LabDeviceId 17 give "device_3_17".
            factory.UserName = token.LabDeviceId == null ? $"server"  : $"device_{token.LabId}_{token.LabDeviceId}";
            factory.Password = token.Token;
            // The virtual host comes from configuration; if it cannot be read, the error is logged
            // and "devices" is used instead.
            factory.VirtualHost = Configuration.GetValue<string>("Configuration:ZaldaLor:VirtualHost")
                .Match<string>((value) => { return value; },
                (error) => 
                     { 
                        Logger.ERR($"Failure while retrieving the default VHost of ZaldaLor, the procedure returned the following result: {error}"); 
                        return "devices";
                    }
            );
            factory.Ssl.Enabled = true;
            factory.Ssl.Version = System.Security.Authentication.SslProtocols.Tls13;
            factory.Ssl.ServerName = new Uri(token.Host).Host;

            // A thrown exception is only logged; m_connection then stays null, and the check below
            // turns that into AAERROR_FAIL_CONNECTION.
            try
            {
                m_connection = await factory.CreateConnectionAsync();
            }
            catch (Exception exception)
            {
                Logger.ERR($"Failure in reaching ZaldaLor, the following exception was thrown: {exception}");
            }
            if (m_connection != null && m_connection.IsOpen)
            {
                m_channel = await m_connection.CreateChannelAsync();
                if (m_channel != null && m_channel.IsOpen)
                {
                    Logger.INF($"Client successfully pipepline connection to [{token.Host}:{token.Port}]");
                }
                else
                {
                    Logger.ERR($"Failure in creating the channel to ZaldaLor");
                    result = Error.AAERROR_FAIL_CONNECTION;
                }
            }
            else
            {
                Logger.ERR($"Failure in creating the connection to ZaldaLor");
                result = Error.AAERROR_FAIL_CONNECTION;
            }

            return result;
        }

        // Connects to ZaldaLor.
        public async Task<Result> Connect(AuthenticationToken token)
        {
            Result result = Error.AAOK;

            // Check if the connection obviously dropped.
            if(m_connected)
            {
                // Only a client that believes it is connected is rechecked, so a dropped link is
                // found here and rebuilt below.
                CheckIsConnected();
            }

            // New connection
            if (m_connected == false)
            {
                // The pairing or dropped connection goes first, with the exclusive queue it holds
                Disconnect();
                // The serial number is kept for the handlers that locate this device's token file.
                m_serialNumber = token.SerialNumber;

                // Fully identified before.
                if (token.IsValid())
                {
                    result = await PrepareConnection(token);

                    // Connected, let's configure it.
                    if (result.Ok())
                    {
                        // Removes the queue named by the previous Connect, such as the pairing
                        // queue, but only if it has no consumers and no messages.
                        if (m_queueName != string.Empty)
                        {
                            await m_channel!.QueueDeleteAsync(m_queueName, true, true, false, default);
                        }

                        // For example, LabId 3 and LabDeviceId 17 give the queue "device-3-17".
                        m_queueName = $"device-{token.LabId}-{token.LabDeviceId}";

                        // Missing IDs become -1, and these values stamp every outgoing
                        // ZaldaLorMessage.
                        m_labDeviceId = token.LabDeviceId ?? -1;
                        m_labID = token.LabId ?? -1;

                        // The queue is exclusive to this connection and not durable, so the broker
                        // drops it when the connection closes.
                        await m_channel!.QueueDeclareAsync(queue: m_queueName, durable: false, exclusive: true, autoDelete: false, arguments: null);

                        // Preparing queues.
                        result = (await Configuration.GetList<string>("Configuration:ZaldaLor:Exchangers")
                            .AndThen<_>(async (exchangers) =>
                            {
                                Result localResult = Error.AAOK;
                                List<Task<Result<Exchanger>>> registrations = [];
                                // All bind calls are started before any is awaited, so they run
                                // concurrently; the results are then collected in list order.
                                for (int i = 0; i < exchangers.Count; i++)
                                {
                                    registrations.Add(Exchanger.Bind(m_channel, m_queueName, exchangers[i], $"device.{m_labDeviceId}.*"));
                                }

                                int index = 0;
                                while (index < exchangers.Count)
                                {
                                    Result<Exchanger> r = await registrations[index];
                                    // Each bound exchanger routes its deliveries to HandlePayload
                                    // and is stored under its configured name; TryAdd keeps the
                                    // first entry if a name is listed twice.
                                    if (r.Ok())
                                    {
                                        r.Value.OnReceive = HandlePayload;
                                        m_exchangers.TryAdd(exchangers[index], r.Value);
                                    }
                                    else
                                    {
                                        Logger.ERR($"Failure in registering exchanger [{exchangers[index]}], the procedure returned the following result: {r.Error}");
                                        // A failed bind does not stop the loop; the remaining
                                        // exchangers are still registered, and the error from the
                                        // last failure is returned.
                                        localResult = r.Error;
                                    }

                                    index++;
                                }

                                return localResult;
                            }));

                        // Finally connected.
                        m_connected = result.Ok();
                    }
                }
                // Pairing up.
                else if (token.Token.Length > 0)
                {
                    // Getting the pairing code and making the identification query.
                    result = await PrepareConnection(token);

                    // Connected, let's configure it.
                    if (result.Ok())
                    {
                        // The pairing code becomes part of the queue name, and the same name is
                        // used as the routing key on the "pairing" exchange below.
                        m_queueName = "devicepairing-" + token.Token;

                        // Unlike the device queue, this one is auto-deleted once its consumer goes
                        // away.
                        await m_channel!.QueueDeclareAsync(queue: m_queueName, durable: false, exclusive: true, autoDelete: true, arguments: null);

                        // Pairing mode binds only the "pairing" exchanger, and m_connected stays
                        // false. As a result the send methods return AAERROR_NOT_INITIALIZED, and
                        // the next Connect rebuilds the connection.
                        Result<Exchanger> r = await Exchanger.Bind(m_channel, m_queueName, "pairing", m_queueName);
                        if (r.Ok())
                        {
                            r.Value.OnReceive = HandlePayload;
                            m_exchangers.TryAdd("pairing", r.Value);
                        }
                        else
                        {
                            result = r.Error;
                        }
                    }
                }
                else
                {
                    result = Error.AAERROR_INVALID_PARAM;
                }
            }

            return result;
        }

        // Subscribing to an exchange related to an experiment.
        public async Task<Result> SubscribeToExperiment(int experimentID)
        {
            Result result = Error.AAOK;
            if (m_activeExperiment == string.Empty)
            {
                if (m_connected && m_channel != null)
                {
                    // For example, experiment 42 on device 17 gives the routing key
                    // "experiments.42" and the queue "exp-42-17".
                    string key = $"experiments.{experimentID}";
                    string queue = $"exp-{experimentID}-{m_labDeviceId}";
                    Logger.DBG($"New request to connect to the experiment [{experimentID}]");
                    await m_channel.QueueDeclareAsync(queue: queue, durable: false, exclusive: true, autoDelete: true, arguments: null);

                    Logger.DEV($"Now binding the exchangers 'experiments' to the queue [{queue}] with key [{key}]");
                    Result<Exchanger> r = await Exchanger.Bind(m_channel, queue, "experiments", key);
                    if (r.Ok())
                    {
                        // The active experiment is recorded only after a successful bind, so a
                        // failed subscription can be retried.
                        m_activeExperiment = queue;

                        r.Value.OnReceive = HandlePayload;
                        // TryAdd does not replace an existing "experiments" entry;
                        // UnsubscribeFromExperiment and Disconnect are what remove it.
                        m_exchangers.TryAdd("experiments", r.Value);

                        Logger.INF($"Client now subscribed to experiment [{experimentID}]");
                    }
                    else
                    {
                        Logger.ERR($"Failure while subscribing to experiment [{experimentID}], the procedure returned the following result: {r}");
                        result = r.Error;
                    }
                }
                else
                {
                    result = Error.AAERROR_NOT_INITIALIZED;
                }
            }
            else
            {
                Logger.ERR($"Failure in subscribing to a new experiment, the client is currently already engaged in the experiment [{m_activeExperiment}]");
                result = Error.AAERROR_ALREADY_EXIST;
            }
            return result;
        }

        // Unsubscribing from an experiment.
        public async Task<Result> UnsubscribeFromExperiment()
        {
            Result result = Error.AAOK;
            if (m_activeExperiment != string.Empty)
            {
                if (m_channel != null)
                {
                    Logger.DBG($"Now unsubscribing from the experiment [{m_activeExperiment}]");
                    // Both delete conditions are false, so the queue is removed even if it still
                    // has consumers or messages.
                    await m_channel.QueueDeleteAsync(m_activeExperiment, false, false, false, default);

                    m_activeExperiment = string.Empty;

                    m_exchangers.Remove("experiments");
                }
                else
                {
                    result = Error.AAERROR_NOT_INITIALIZED;
                }
            }

            return result;
        }

        // Main callback when a payload is received.
        private async Task<Result<bool>> HandlePayload(object sender, BasicDeliverEventArgs eventArguments)
        {
            string data = Encoding.UTF8.GetString(eventArguments.Body.ToArray());

            return await JSON.Unserialize<GenericMessage>(data).Match(

                async (payload) =>
                {
                    Result<bool> handled = false;
                    string key = $"{payload.Type}.{eventArguments.Exchange}";
                    if (m_functors.ContainsKey(key))
                    {
                        Logger.DEV($"Consumed from [{eventArguments.Exchange}]: {payload.Serialize()}");

                        // The handler receives the raw JSON text rather than the parsed message,
                        // so it can decode its own payload type.
                        Result callbackResult = await m_functors[key](data);
                        if(callbackResult.Ok())
                        {
                            handled = true;
                        }
                        else
                        {
                            handled = callbackResult.Error;
                        }
                        
                    }
                    else
                    {
                        if (eventArguments.Exchange != "device_events") /* We don't want to trace our own request. */
                        {
                            Logger.DEV($"Ignored from [{eventArguments.Exchange}]: {data}");
                        }
                        
                    }
                    return handled;
                }, 

                async (Error error) => 
                { 
                    Logger.ERR($"Failure in unserializing the incoming payload [{data}]");
                    await Task.Run(() => { });
                    return Result<bool>.Err(error);
                }
          );
        }

        // Server asks for a general status of the device.
        private async Task<Result> OnDeviceCheckUp(string json)
        {
            ZaldaLorMessage m = new()
            {
                Type = "DeviceCheckUpResult",
                LabId = m_labID,
                LabDeviceId = m_labDeviceId
            };

            Result result = await m_exchangers["device_events"].Send(m);
            return result;
        }

        // Server asks for an availability check just after a pairing authentication.
        private async Task<Result> OnDevicePairingCheck(string json)
        {
            Result result;

            Result<ZaldaLorPairingCheck> r = JSON.Unserialize<ZaldaLorPairingCheck>(json);
            // A parse failure and a missing channel both take the else branch, which returns
            // r.Error.
            if (r.Ok() && m_channel != null)
            {
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(true));
                    await m_channel.BasicPublishAsync(
                        exchange: "pairing",
                        routingKey: r.Value.ReplyTo,
                        mandatory: false,
                        basicProperties: new BasicProperties(),
                        body: bytes
                    );

                    Logger.INF($"Pairing checked !");

                    result = Error.AAOK;
                }
                catch (Exception exception)
                {
                    Logger.ERR($"Failure while replying to the temporary queue, the following exception was thrown: {exception}");
                    result = Error.AAERROR_EXCEPTION;
                }
            }
            else
            {
                Logger.ERR($"Failure in handling the incoming PairingCheck request, the parsing of the request returned the following result: {r.Error}");
                result = r.Error;
            }

            return result;
        }

        // Server pairs in the device.
        private async Task<Result> OnDevicePairingIdentification(string json)
        {
            Result<ZaldaLorPairingIdentification> r = JSON.Unserialize<ZaldaLorPairingIdentification>(json);

            Result result;
            if (r.Ok())
            {
                // The file path is built from the serial number recorded by the last Connect,
                // giving tokens/{serial}.xml under the working folder.
                string tokenRoot = Worker.Instance.WorkingFolder.Path + "/tokens/"
                                      + m_serialNumber;

                string tokenPath = tokenRoot + ".xml";
                File file = new(tokenPath);
                Result<AuthenticationToken> loading = JSON.Read<AuthenticationToken>(file);
                if (loading.Ok())
                {
                    loading.Value.Token = r.Value.Token;
                    loading.Value.LabId = r.Value.LabId;
                    loading.Value.LabDeviceId = r.Value.LabDeviceId;
                    // The write result becomes the return value, so a failed save is reported back
                    // through HandlePayload.
                    if ((result = file.Write(loading.Value.Serialize())).Ok())
                    {
                        Logger.INF($"Pairing is successful, we are now fully paired to ZaldaLor !");
                    }
                    else
                    {
                        Logger.ERR($"Failure while saving locally the authentication token, the procedure returned the following result: {result}");
                    }
                }
                else
                {
                    Logger.ERR($"Failure in loading the local authentication token from [{tokenPath}], the procedure returned the following result: {loading}");
                    result = loading.Error;
                }
            }
            else
            {
                Logger.ERR($"Failure in handling the incoming PairingInddentification request, the parsing of the request returned the following result: {r}");
                result = r.Error;
            }

            await Task.Run(() => { });
            return result;
        }

        // Server resets the state of the device. The setting names its token file in the working
        // folder, {0} standing for its serial number.
        private async Task<Result> OnDeviceRevoke(string json)
        {
            // Reads the token file name pattern from configuration, fills in the serial number and
            // deletes that file; a configuration error skips the delete and is returned as is.
            Result result = Configuration.GetValue<string>("Configuration:Companion:Authtoken")
                                         .AndThen<_>((value) =>
                                         {
                                             File file = new File(Path.Combine(Worker.Instance.WorkingFolder.Path, string.Format(value, m_serialNumber)));
                                             return file.Delete();
                                         });

            if (result.Err())
            {
                Logger.ERR($"Failure wihle deleting the authtoken of the device, the procedure returned the following result: {result}");
            }

            await Task.Run(() => { });
            return result;
        }

        // Server ask for a lightweight visual locate me.
        private async Task<Result> OnDeviceLocateMe(string json)
        {
            // Replies with the new state before flipping it: the first request sends Result true
            // and sets m_locating, the next one sends false and clears it. The flag flips whether
            // or not the send succeeded.
            Result result = Error.AAOK;

            ZaldaLorMessage m = new()
            {
                Type = "DeviceLocateMe",
                LabId = m_labID,
                LabDeviceId = m_labDeviceId,
                Content = new { Result = !m_locating }
            };

            result = await m_exchangers["device_events"].Send(m);
            m_locating = !m_locating;

            return result;
        }

        // Server ask to upload logs to ZaldaLor.
        private static async Task<Result> OnDeviceGetLogs(string json)
        {
            Result result = Error.AAOK;
            File logfile = new File(Logger.Path);
            string? filename = string.Empty;
            // The log file's base name names both temp files; for example, a log named app.log
            // gives app.log and app.log.gz in the temp folder.
            if (logfile.Basename().TryUnpack(out filename, out result))
            {
                File tempLog = new File(Folder.TMP.Path + "/" + filename);
                File tempLogArchive = new File(Folder.TMP.Path + "/" + filename + ".gz");

                Result<ZaldaLorGetLogs> r = JSON.Unserialize<ZaldaLorGetLogs>(json);
                if (r.Ok())
                {
                    Result<byte[]> bytes = Error.AAOK;

                    Logger.INF($"Request to upload the logfiles to the URL [{r.Value.LogsUploadURL}]");
                    tempLog.Delete();
                    tempLogArchive.Delete();
                    logfile.Copy(tempLog);

                    // Upload logs archive 
                    if ((result = tempLog.Compress(tempLogArchive, false)).Ok()
                           && (bytes = tempLogArchive.ReadBytes()).Ok())
                    {
                        using (HTTPRequest request = new HTTPRequest())
                        {
                            using (var content = new ByteArrayContent(bytes.Value))
                            {
                                // The archive is attached under the form field "logs" with the
                                // original name plus ".gz".
                                if ((result = request.SetMultipartFormContent(("logs", content, filename + ".gz"))).Ok())
                                {
                                    using (HTTPClient client = new HTTPClient())
                                    {
                                        request.URI = r.Value.LogsUploadURL;
                                        Result<HTTPResponse> resp = await client.PUT(request);
                                        if (resp.Ok())
                                        {
                                            // A response that arrives but is not successful is
                                            // mapped to AAERROR_FAIL_CONNECTION, and its status
                                            // code is logged.
                                            if (resp.Value.WasSuccessful())
                                            {
                                                Logger.INF($"Log upload was successful !");
                                            }
                                            else
                                            {
                                                Logger.ERR($"The server rejected our log upload call with the result [{resp.Value.StatusCode}");
                                                result = Error.AAERROR_FAIL_CONNECTION;
                                            }
                                        }
                                        else
                                        {
                                            Logger.ERR($"Failure while sending the logfiles to ZaldaLor, the procedure returned the following result: {resp}");
                                            result = resp.Error;
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.ERR($"Failure in attaching the logfile [{logfile.Path}] as a data form to upload them to ZaldaLor");
                                }
                            }
                        }   
                    }
                    else 
                    {
                        if(result.Ok())
                        {
                            result = bytes.Error;
                            Logger.ERR($"Failure while compressing and loading the logfiles, the procedure returned the following result: {result}");
                        }
                        else
                        {
                            Logger.ERR($"Failure while compressing and loading the logfiles, the procedure returned the following result: {result}");
                        }
                        
                    }

                    // The temp files are cleaned up on both success and failure once the request
                    // has been parsed.
                    tempLogArchive.Delete();
                    tempLog.Delete();
                }
                else
                {
                    Logger.ERR($"Failure in parsing the incoming JSON as a 'ZaldaLorGetLogs' payload");
                    result = r.Error;
                }
            }
            else
            {
                Logger.ERR($"Failure in retrieving the name of the active logfile, the procedure returned the following result: {result}");
            }

            return result;
        }

        // Sends a message whatever the exchange or the type.
        public async Task<Result> Send(string type, string exchange, JSON content)
        {
            Result result = Error.AAERROR_NOT_INITIALIZED;
            if (m_connected && m_exchangers.ContainsKey(exchange))
            {
                ZaldaLorMessage m = new()
                {
                    Type = type,
                    LabId = m_labID,
                    LabDeviceId = m_labDeviceId,
                    Content = content
                };
                result = await m_exchangers[exchange].Send(m);
            }
            return result;
        }

        // Send a message to the device experiment exchanger.
        public async Task<Result> SendToExperiment(DeviceExperimentMessage message)
        {
            Result result = Error.AAERROR_NOT_INITIALIZED;
            if (m_connected && m_exchangers.ContainsKey("experiments"))
            {
                // Publishes with the exchanger's own routing key, e.g. "experiments.42", so the
                // message goes out under the key the subscription was bound with.
                result = await m_exchangers["experiments"].Send(message, m_exchangers["experiments"].RoutingKey);
            }
            return result;
        }

        // Sends a ping to ZaldaLor.
        public async Task<Result> Ping(bool requestCheckUp)
        {
            Result result = Error.AAERROR_NOT_INITIALIZED;
            if (m_connected && m_exchangers.ContainsKey("device_events"))
            {
                ZaldaLorMessage m = new()
                {
                    Type = "DevicePing",
                    LabId = m_labID,
                    LabDeviceId = m_labDeviceId,
                    Content = requestCheckUp
                };

                // A failed ping marks the client disconnected, so the next Connect rebuilds the
                // connection instead of returning early.
                if ((result = await m_exchangers["device_events"].Send(m)).Err())
                {
                    m_connected = false;
                }
            }

            return result;
        }

        // Sends the status of the device.
        public async Task<Result> SendStatus(DeviceStatus status)
        {
            Result result = Error.AAERROR_NOT_INITIALIZED;
            if (m_connected && m_exchangers.ContainsKey("device_events"))
            {
                ZaldaLorMessage m = new()
                {
                    Type = "DeviceStatus",
                    LabId = m_labID,
                    LabDeviceId = m_labDeviceId,
                    Content = status
                };

                // As with Ping, a failed send marks the client disconnected and forces a rebuild
                // on the next Connect.
                if ((result = await m_exchangers["device_events"].Send(m)).Err())
                {
                    m_connected = false;
                }
            }

            return result;
        }

        // Sends the features of the device.
        public async Task<Result> SendFeatures(DeviceFeatures features)
        {
            Result result = Error.AAERROR_NOT_INITIALIZED;
            if (m_connected && m_exchangers.ContainsKey("device_events"))
            {
                ZaldaLorMessage m = new()
                {
                    Type = "DeviceFeatures",
                    LabId = m_labID,
                    LabDeviceId = m_labDeviceId,
                    Content = features
                };
                // Unlike Ping and SendStatus, a failed send here leaves m_connected unchanged.
                result = await m_exchangers["device_events"].Send(m);
            }

            return result;
        }
    }
}
