/*
 * Lets local processes exchange UTF-8 text messages over a Windows named pipe in message mode.
 * PipeServer keeps a set of IIPCServer pipe instances keyed by Guid and built through the factory.
 * As soon as one instance accepts a client it opens another, up to the accepted-client limit.
 * Incoming data is read asynchronously, reassembled until the pipe marks the message complete, and
 * queued as (pipe ID, text) pairs; WaitNextPayload hands them out and SendPayload replies on that
 * pipe ID. PipeClient connects through an IIPCClient and either sends a message alone or sends one
 * and awaits a single reply within a time budget.
 */
using Harmony.Grounds;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Harmony.Network
{
    /// <summary>
    /// Read state for one connected pipe instance. It is passed as the async state from one
    /// BeginRead to the next, and it collects chunks until a whole message has arrived.
    /// </summary>
    class PipeMessage
    {
        // Private attributes
        private readonly byte[] m_buffer;
        private readonly StringBuilder m_content;
        private readonly Guid m_serverID;
        private readonly Decoder m_decoder;

        // Public Attributes
        public byte[] Buffer { get { return m_buffer; } }
        public StringBuilder Content { get { return m_content; } }
        /// <summary>
        /// Keeps the bytes of a character split between two reads until the rest arrives.
        /// </summary>
        public Decoder Decoder { get { return m_decoder; } }
        public Guid ServerID { get { return m_serverID; } }

        // Main constructor
        public PipeMessage(Guid ID)
        {
            // The buffer is reused for every read, so a message longer than 256 bytes arrives over
            // several callbacks.
            m_buffer = new byte[256];
            m_content = new StringBuilder();
            m_serverID = ID;
            m_decoder = Encoding.UTF8.GetDecoder();
        }
    }

    /// <summary>
    /// Thin IIPCServer adapter over NamedPipeServerStream. Its constructor arguments match what
    /// PipeServer passes to Factory.Create.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [FactoryAllocation]
    public sealed class NamedPipeServer : IIPCServer, IDisposable
    {
        // Private attributes
        private readonly NamedPipeServerStream m_server;

        // Main constructor
        public NamedPipeServer(string name, int acceptedClients, bool allowAllConnections)
        {
            // When null is passed to Create, the pipe gets the system's default security instead
            // of this rule set.
            PipeSecurity? pipeSecurity = null;

            if (allowAllConnections)
            {
                pipeSecurity = new PipeSecurity();

                // LocalSystem and the built-in Administrators group get full control over the
                // pipe.
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, 
                AccessControlType.Allow));

                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, 
                AccessControlType.Allow));

                // Built-in Users can connect, read, write and create instances, but get no rights
                // to change permissions or ownership.
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, 
                AccessControlType.Allow));
            }

            // acceptedClients is the maximum number of instances that may share this pipe name.
            // Message mode lets readers see message boundaries through IsMessageComplete. The zero
            // buffer sizes leave the choice of buffer sizes to the system.
            m_server = NamedPipeServerStreamAcl.Create(
                name,
                PipeDirection.InOut,
                acceptedClients,
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous,
                0, 0,
                pipeSecurity);
        }

        // Main methods
        void IDisposable.Dispose()
        {
            m_server.Dispose();
        }

        // Implementation of IIPCServer
        bool IIPCServer.IsMessageComplete { get { return m_server.IsMessageComplete; } }

        void IIPCServer.Close()
        {
            m_server.Close();
        }

        IAsyncResult IIPCServer.BeginRead(byte[] buffer, int offset, int count, AsyncCallback? callback, object? state)
        {
            return m_server.BeginRead(buffer, offset, count, callback, state);
        }

        int IIPCServer.EndRead(IAsyncResult asyncResult)
        {
            return m_server.EndRead(asyncResult);
        }

        IAsyncResult IIPCServer.BeginWaitForConnection(AsyncCallback? callback, object? state)
        {
            return m_server.BeginWaitForConnection(callback, state);
        }

        void IIPCServer.EndWaitForConnection(IAsyncResult asyncResult)
        {
            m_server.EndWaitForConnection(asyncResult);
        }

        void IIPCServer.Write(byte[] buffer, int offset, int count)
        {
            m_server.Write(buffer, offset, count);
            // Flushing after every write pushes each reply out as soon as it is written.
            m_server.Flush();
        }
    }

    /// <summary>
    /// Keeps a pool of pipe instances under one name: one is created by Start, and each further one
    /// is created when the previous instance accepts a client. Received messages go into a shared
    /// queue that consumers drain with WaitNextPayload.
    /// </summary>
    public sealed class PipeServer : IDisposable
    {
        // Private attributes
        private readonly string m_name;
        private readonly int m_acceptedClients;

        /// <summary>
        /// Counts queued payloads. It is incremented after each Enqueue and decremented after each
        /// Dequeue, both under m_lockQueue, so it tracks m_queue.Count.
        /// </summary>
        private readonly References m_nPayloads;
        private readonly Queue<(Guid, string)> m_queue;
        private readonly SingleLock m_lockQueue;

        /// <summary>
        /// Holds every live instance, both waiting and connected, keyed by the Guid that the async
        /// callbacks carry as their state. The callbacks run on I/O threads, so it is only touched
        /// while locked, and m_disposed, set under the same lock, ends their work.
        /// </summary>
        private readonly Dictionary<Guid, IIPCServer> m_pipes;
        private bool m_disposed;
        /// <summary>
        /// Number of instances with a pending BeginWaitForConnection. It is incremented when a wait
        /// starts and decremented in OnConnection.
        /// </summary>
        private readonly References m_awaitingClients;

        private readonly Factory m_factory;
        private readonly bool m_allowAllConnections;

        // Public attributes
        public string Name { get { return m_name; } }

        // Main constructor

        public PipeServer(Factory factory, string serverName, int acceptedClients, bool allowAllConnections)
        {
            m_name = serverName;
            m_acceptedClients = acceptedClients;
            m_name = serverName;

            m_nPayloads = new References(0);
            m_queue = new Queue<(Guid, string)>();
            m_lockQueue = new SingleLock();

            m_pipes = new Dictionary<Guid, IIPCServer>();
            m_awaitingClients = new References(0);

            m_factory = factory;
            m_allowAllConnections = allowAllConnections;
        }

        // Main methods

        public Result Start()
        {
            Result result = Error.AAOK;

            // Only the first instance is created here, so calling Start again returns AAOK and
            // does nothing more; later instances come from connection callbacks.
            lock (m_pipes)
            {
                if(m_pipes.Count == 0)
                {
                    result = TryStartNewServer();
                }
            }

            return result;
        }

        public Result<(Guid, string)> WaitNextPayload(int timeout = -1)
        {
            Result<(Guid, string)> result = Error.AAERROR_TIMEOUT;

            // The timeout goes through to the counter's wait, and if the wait fails the result
            // stays AAERROR_TIMEOUT.
            if (m_nPayloads.TryWaitPositive(timeout))
            {
                result = Error.AAERROR_NOT_FOUND;

                using (new ScopeLock(m_lockQueue))
                {
                    // Checked again under the lock because another caller may have taken the
                    // payload after the wait; in that case AAERROR_NOT_FOUND is returned.
                    if(m_nPayloads.Value > 0)
                    {
                        result = m_queue.Dequeue();

                        m_nPayloads.Decrement();
                    }
                }
            }

            return result;
        }

        public Result SendPayload(Guid ID, string payload)
        {
            Result result = Error.AAERROR_NOT_FOUND;
            IIPCServer? server;

            // ID is the Guid from a payload tuple, and a pipe that has already been removed after
            // a disconnect yields AAERROR_NOT_FOUND. Exceptions from Write are not caught here.
            lock (m_pipes) m_pipes.TryGetValue(ID, out server);
            if(server != null)
            {
                Logger.DEV($"ABOUT TO SEND TO [{ID}]: [{payload}]");

                // The whole payload goes in one Write, so in message mode the client reads it as a
                // single message.
                byte[] content = Encoding.UTF8.GetBytes(payload);
                server.Write(content, 0, content.Length);

                result = Error.AAOK;
            }

            return result;
        }

        public void Dispose()
        {
            lock (m_pipes)
            using(new ScopeLock(m_lockQueue))
            {
                // Every instance, waiting or connected, is closed and disposed; after that the
                // lock and the counters are disposed. The callbacks these closes complete find
                // the server disposed and do nothing.
                m_disposed = true;
                for(int i = 0; i < m_pipes.Count; ++i)
                {
                    m_pipes.ElementAt(i).Value.Close();
                    m_pipes.ElementAt(i).Value.Dispose();
                }
            }

            m_lockQueue.Dispose();
            m_nPayloads.Dispose();
            m_awaitingClients.Dispose();
        }

        // Helpers
        private Result TryStartNewServer()
        {
            Result result = Error.AAOK;

            // m_pipes counts both waiting and connected instances. With acceptedClients = 2, the
            // first client's connection creates a second instance. When the second client
            // connects, the count is 2, so this returns AAERROR_ALREADY_EXIST and nothing waits
            // until a client disconnects.
            if (m_pipes.Count < m_acceptedClients)
            {
                try
                {
                    Guid newPipeID = Guid.NewGuid();

                    Result<IIPCServer> serverResult = m_factory.Create<IIPCServer>(m_name, m_acceptedClients, m_allowAllConnections);

                    if (serverResult.Ok() == true)
                    {
                        m_pipes.Add(newPipeID, serverResult.Value);

                        // The Guid rides along as the async state, so OnConnection can find this
                        // instance again.
                        serverResult.Value.BeginWaitForConnection(OnConnection, newPipeID);

                        m_awaitingClients.Increment();

                        Logger.DBG($"A new PIPE server with name [{m_name}] has been created (ID: {newPipeID})");
                    }
                    else
                    {
                        result = serverResult.Error;

                        Logger.ERR($"Failure to create a new Pipe server, the procedure returned the following result: {result}");
                    }
                }
                catch (Exception except)
                {
                    Logger.ERR($"Failure in starting the Pipe server [{m_name}] due to exception: {except}");
                    result = Error.AAERROR_EXCEPTION;
                }
            }
            else
            {
                Logger.DEV($"Reached the max. amount of connected clients on the server: no new incoming connection will be accepted");

                result = Error.AAERROR_ALREADY_EXIST;
            }

            return result;
        }

        /// <summary>
        /// Runs on an I/O thread when a client connects, or when the wait ends with an error.
        /// </summary>
        private void OnConnection(IAsyncResult asyncResult)
        {
            lock (m_pipes)
            {
                if (m_disposed) return;

                if(asyncResult.AsyncState != null)
                {
                    Guid classID = (Guid)asyncResult.AsyncState;

                    if(m_pipes.TryGetValue(classID, out IIPCServer? instance))
                    {
                        try
                        {
                            // EndWaitForConnection throws if the wait failed, and that closes the
                            // instance and drops it from the map so no later callback uses it.
                            instance.EndWaitForConnection(asyncResult);

                            StartReadProcess(new PipeMessage(classID));
                        }
                        catch(Exception except)
                        {
                            Logger.ERR($"Failure while finalizing the connection process on Pipe due to exception: {except}");

                            ClosePipe(classID, instance);
                        }
                    }
                    else
                    {
                        Logger.WRN($"A OnConnection callback was triggered for non-existing server [{classID}]");
                    }
                }

                // Runs for every callback, even a failed one. Another instance is then opened so that
                // a waiting instance normally exists; at the limit TryStartNewServer returns
                // AAERROR_ALREADY_EXIST, which is ignored here.
                m_awaitingClients.Decrement();

                TryStartNewServer();
            }
        }

        /// <summary>
        /// Closes a broken instance and drops it from the map; a new instance is opened when none
        /// is waiting, as after a disconnect.
        /// </summary>
        private void ClosePipe(Guid ID, IIPCServer instance)
        {
            instance.Close(); instance.Dispose();
            m_pipes.Remove(ID);
            if (m_awaitingClients.Value == 0)
            {
                TryStartNewServer();
            }
        }

        private void StartReadProcess(PipeMessage payload)
        {
            if (m_pipes.TryGetValue(payload.ServerID, out IIPCServer? instance))
            {
                try
                {
                    // Requests up to a full buffer. OnReceive calls this again after each chunk,
                    // which forms a read loop per connection.
                    instance.BeginRead(payload.Buffer, 0, payload.Buffer.Length, OnReceive, payload);
                }
                catch (Exception except)
                {
                    Logger.ERR($"Failure in starting the Receive process on Pipe due to exception: {except}");

                    ClosePipe(payload.ServerID, instance);
                }
            }
            else
            {
                Logger.WRN($"Impossible to start reading incoming messages for Pipe [{m_name}] and server [{payload.ServerID}] as it doesn't exist");
            }
        }

        /// <summary>
        /// Completion of one read on a connected instance. It appends the chunk, queues the message
        /// once it is complete, and then re-arms the read.
        /// </summary>
        private void OnReceive(IAsyncResult asyncResult)
        {
            lock (m_pipes)
            {
                if (m_disposed) return;

                if(asyncResult.AsyncState != null)
                {
                    PipeMessage payload = (PipeMessage)asyncResult.AsyncState;

                    if (m_pipes.TryGetValue(payload.ServerID, out IIPCServer? instance))
                    {
                        try
                        {
                            int bytesRead = instance.EndRead(asyncResult);

                            // A read of 0 bytes means the client closed its end.
                            if (bytesRead > 0)
                            {
                                char[] chars = new char[payload.Decoder.GetCharCount(payload.Buffer, 0, bytesRead, instance.IsMessageComplete)];
                                payload.Content.Append(chars, 0, payload.Decoder.GetChars(payload.Buffer, 0, bytesRead, chars, 0, instance.IsMessageComplete));

                                // Example: a 600-byte message arrives as reads of 256, 256 and 88
                                // bytes, and IsMessageComplete is true only after the third.
                                if (instance.IsMessageComplete == true)
                                {
                                    using (new ScopeLock(m_lockQueue))
                                    {
                                        // Trailing NUL characters, such as a terminator sent by the
                                        // client, are stripped before queuing.
                                        m_queue.Enqueue((payload.ServerID, payload.Content.ToString().TrimEnd('\0')));

                                        // Cleared so that the same PipeMessage starts the next message
                                        // empty.
                                        payload.Content.Clear();

                                        m_nPayloads.Increment();
                                    }
                                }

                                StartReadProcess(payload);
                            }
                            else
                            {
                                instance.Close(); instance.Dispose();

                                m_pipes.Remove(payload.ServerID);

                                // A new instance is opened only when none is waiting, to avoid
                                // stacking waits. If the limit had been reached, removing this
                                // instance frees a slot for it.
                                if (m_awaitingClients.Value == 0)
                                {
                                    TryStartNewServer();
                                }
                            }
                        }
                        catch (Exception except)
                        {
                            // After an exception, no further read is started for this instance, and it
                            // is closed to free its slot.
                            Logger.ERR($"Failure while finalizing the Read process due to exception: {except}");

                            ClosePipe(payload.ServerID, instance);
                        }
                    }
                    else
                    {
                        Logger.WRN($"Received a 'OnReceive' callback from server [{payload.ServerID}] that doesn't seems to exists ! (is going to be ignored)");
                    }
                }
            }
        }
    }

    /// <summary>
    /// IIPCClient adapter over NamedPipeClientStream, created through PipeClient's factory with
    /// just the pipe name.
    /// </summary>
    public sealed class NamedPipeClient : IIPCClient, IDisposable
    {
        // Private attributes
        private readonly NamedPipeClientStream m_client;
        private readonly string m_name;

        // IIPCClient implementation
        bool IIPCClient.IsConnected { get { return m_client.IsConnected; } }
        bool IIPCClient.IsMessageComplete { get { return m_client.IsMessageComplete; } }

        public NamedPipeClient(string name)
        {
            // "." names the local machine, so only local servers are reached.
            m_client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            m_name = name;
        }

        public void Dispose()
        {
            m_client.Dispose();
        }

        [SupportedOSPlatform("windows")]
        void IIPCClient.Connect(int timeout)
        {
            // Throws TimeoutException if no server instance accepts in time. ReadMode can only be
            // set once connected, which is why it comes after Connect.
            m_client.Connect(timeout);

            m_client.ReadMode = PipeTransmissionMode.Message;
        }

        async Task<int> IIPCClient.ReadAsync(byte[] buffer, int offset, int count)
        {
            return await m_client.ReadAsync(buffer, offset, count);

        }

        void IIPCClient.Write(byte[] buffer, int offset, int count)
        {
            m_client.Write(buffer, offset, count);
        }

        void IIPCClient.Close()
        {
            m_client.Close();
        }
    }

    /// <summary>
    /// Client side of the pipe. Start connects, or reconnects, through the factory; Send writes one
    /// message; SendRecv writes one and waits for one reply.
    /// </summary>
    public sealed class PipeClient : IDisposable
    {
        // Private attributes
        private readonly Factory m_factory;
        private readonly string m_name;

        private IIPCClient? m_client;

        // Main constructor
        public PipeClient(Factory factory, string pipeName)
        {
            m_factory = factory;
            m_name = pipeName;
            m_client = null;
        }

        // Main methods
        public Result Start(int timeout, bool forceRestart)
        {
            Result result = Error.AAOK;

            // With the non-short-circuit |, forceRestart alone also triggers a reconnect, and any
            // existing client is disposed first.
            if((m_client == null || m_client.IsConnected == false) | forceRestart)
            {
                if(m_client != null)
                {
                    m_client.Dispose();
                    m_client = null;
                }

                Result<IIPCClient> clientResult = m_factory.Create<IIPCClient>(m_name);

                if(clientResult.Ok() == true)
                {
                    // A timeout of zero or less becomes 6000 ms for the connection attempt.
                    if(timeout <= 0) { timeout = 6000; }

                    m_client = clientResult.Value;

                    try
                    {
                        // On failure m_client is kept but not connected, so Send and SendRecv
                        // return AAERROR_NOT_INITIALIZED and a later Start tries again.
                        m_client.Connect(timeout);
                    }
                    catch (Exception except)
                    {
                        result = Error.AAERROR_EXCEPTION;

                        Logger.ERR($"Failure in connecting to the remote PipeServer [{m_name}] due to exception: {except}");
                    }
                }
                else
                {
                    result = clientResult.Error;

                    Logger.ERR($"Failure while initializing the Pipe Client, the procedure returned the following result: {result}");
                }
            }

            return result;
        }

        public Result Send(string message)
        {
            Result result = Error.AAERROR_NOT_INITIALIZED;

            if(m_client != null  && m_client.IsConnected == true)
            {
                try
                {
                    byte[] payload = Encoding.UTF8.GetBytes(message);

                    // One Write is one message, which the server reassembles using
                    // IsMessageComplete.
                    m_client.Write(payload, 0, payload.Length);

                    result = Error.AAOK;
                }
                catch (Exception except)
                {
                    result = Error.AAERROR_EXCEPTION;

                    Logger.ERR($"Failure in sending the message to the PipeServer [{m_name}] due to exception: {except}");
                }
            }
            else
            {
                Logger.ERR($"Failure in sending a message to the Pipe [{m_name}] as it is not connected yet");
            }

            return result;
        }

        /// <summary>
        /// A timeout of -1 waits with no limit. Otherwise the whole reply, across every chunk, must
        /// arrive within timeout milliseconds.
        /// </summary>
        public async Task<Result<string>> SendRecv(string message, int timeout)
        {
            Result<string> result = Error.AAERROR_NOT_INITIALIZED;

            if (m_client != null && m_client.IsConnected && Send(message).Ok())
            {
                // The timer runs for the whole loop, so each read gets only the remaining budget.
                // For example, with timeout 1000 and 300 ms spent on the first chunk, the next
                // read waits at most 700 ms.
                Harmony.Grounds.Timer m_clockwatch = new Harmony.Grounds.Timer();

                // Replies longer than 4096 bytes are assembled from several reads.
                byte[] buffer = new byte[4096];
                StringBuilder builder = new StringBuilder();
                Decoder decoder = Encoding.UTF8.GetDecoder();

                bool timedOut = false; bool closed = false; bool completed = false; bool critical = false;

                do
                {
                    int remainingTimeout; 
                    
                    if(timeout == -1)
                    {
                        remainingTimeout = -1;
                    }
                    else
                    {
                        remainingTimeout = timeout - (int)m_clockwatch.ElapsedTimeMs;

                        // A negative remainder ends the loop without another read, and closes the
                        // pipe so the rest of the reply is not taken for the next one. A remainder
                        // of 0 still starts a read, but the delay finishes at once.
                        if (remainingTimeout < 0) { timedOut = true; m_client.Close(); }
                    }

                    if(timedOut == false)
                    {
                        try 
                        { 
                            Task<int> readTask = m_client.ReadAsync(buffer, 0, buffer.Length);

                            // Task.Delay(-1) never completes, so an unlimited timeout leaves the
                            // outcome to the read alone.
                            Task delayTask = Task.Delay(remainingTimeout);

                            if(await Task.WhenAny(readTask, delayTask).ConfigureAwait(false) == readTask)
                            {
                                int bytesRead = await readTask.ConfigureAwait(false);

                                if (bytesRead > 0)
                                {
                                    char[] chars = new char[decoder.GetCharCount(buffer, 0, bytesRead)];
                                    builder.Append(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));

                                    // The loop ends only when the last chunk of a message has been
                                    // read.
                                    completed = m_client.IsMessageComplete;
                                }
                                else
                                {
                                    closed = true;
                                }
                            }
                            else
                            {
                                timedOut = true;

                                // The pending read is abandoned by closing the pipe, so Start with
                                // forceRestart true is needed before this client is used again.
                                m_client.Close();
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            timedOut = true;
                        }
                        catch (Exception cr_except)
                        {
                            Logger.ERR($"Critical failure while reading the result from the remote: {cr_except}");

                            critical = true;
                        }
                    }
                }
                while (completed == false && timedOut == false && closed == false && critical == false);

                // Outcomes are checked in this order, and a pipe closed by the server is reported
                // as AAERROR_NOT_INITIALIZED.
                if (timedOut) result = Error.AAERROR_TIMEOUT;
                else if (closed) result = Error.AAERROR_NOT_INITIALIZED;
                else if (critical) result = Error.AAERROR_EXCEPTION;
                else result = builder.ToString();
            }         
            
            return result;
        }

        public void Dispose()
        {
            // Close is called before Dispose, and a client that never started is simply skipped.
            if(m_client != null)
            {
                m_client.Close();
                m_client.Dispose();
            }
        }
    }
}
