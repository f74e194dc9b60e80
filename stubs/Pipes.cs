/*
 * Stand-in for the Windows-only parts of named pipes, built only off Windows. There, .NET pipes
 * are Unix domain sockets without message mode or access control lists, so these classes shadow
 * the System.IO.Pipes types that Harmony.Network's pipes use: each message is sent with a 4-byte
 * length before it, which gives back IsMessageComplete to the reader, and the ACL types accept
 * their rules without effect (the socket is open to all local users, as allowAllConnections asks).
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Harmony.Network;

internal sealed class SecurityIdentifier {
    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid) {}
}

internal sealed class PipeAccessRule {
    public PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rights, AccessControlType type) {}
}

internal sealed class PipeSecurity {
    public void AddAccessRule(PipeAccessRule rule) {}
}

internal static class NamedPipeServerStreamAcl {
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
                                               PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize,
                                               int outBufferSize, PipeSecurity? pipeSecurity)
    {
        return new NamedPipeServerStream(new System.IO.Pipes.NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances,
                                                                                   PipeTransmissionMode.Byte, options));
    }
}

/// Frames the messages written to and read from a byte-mode pipe
internal abstract class MessagePipe : IDisposable {
    protected readonly PipeStream m_stream;
    private int m_remaining;

    protected MessagePipe(PipeStream stream) => m_stream = stream;

    public bool IsConnected => m_stream.IsConnected;
    public bool IsMessageComplete => m_remaining == 0;

    public async Task<int> ReadAsync(byte[] buffer, int offset, int count)
    {
        if (m_remaining == 0) {
            byte[] header = new byte[4];
            if (await m_stream.ReadAtLeastAsync(header, 4, false) < 4) {
                return 0;
            }
            m_remaining = BitConverter.ToInt32(header);
        }
        int read = await m_stream.ReadAsync(buffer.AsMemory(offset, Math.Min(count, m_remaining)));
        m_remaining = read == 0 ? 0 : m_remaining - read;
        return read;
    }

    public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback? callback, object? state)
    {
        TaskCompletionSource<int> completion = new(state);
        ReadAsync(buffer, offset, count).ContinueWith(read => {
            if (read.IsFaulted) completion.SetException(read.Exception!.InnerExceptions);
            else completion.SetResult(read.Result);
            callback?.Invoke(completion.Task);
        });
        return completion.Task;
    }

    public int EndRead(IAsyncResult asyncResult) => ((Task<int>)asyncResult).GetAwaiter().GetResult();

    public void Write(byte[] buffer, int offset, int count)
    {
        byte[] message = new byte[4 + count];
        BitConverter.GetBytes(count).CopyTo(message, 0);
        Array.Copy(buffer, offset, message, 4, count);
        m_stream.Write(message, 0, message.Length);
    }

    // A socket keeps no write buffer: Write has already sent the message, and the reader may have
    // closed its end since, so there is nothing left to flush
    public void Flush() {}
    public void Close() => m_stream.Close();
    public void Dispose() => m_stream.Dispose();
}

internal sealed class NamedPipeServerStream : MessagePipe {
    private readonly System.IO.Pipes.NamedPipeServerStream m_server;

    public NamedPipeServerStream(System.IO.Pipes.NamedPipeServerStream server) : base(server) => m_server = server;

    public IAsyncResult BeginWaitForConnection(AsyncCallback? callback, object? state) => m_server.BeginWaitForConnection(callback, state);
    public void EndWaitForConnection(IAsyncResult asyncResult) => m_server.EndWaitForConnection(asyncResult);
}

internal sealed class NamedPipeClientStream : MessagePipe {
    private readonly System.IO.Pipes.NamedPipeClientStream m_client;

    public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
        : this(new System.IO.Pipes.NamedPipeClientStream(serverName, pipeName, direction, options)) {}

    private NamedPipeClientStream(System.IO.Pipes.NamedPipeClientStream client) : base(client) => m_client = client;

    public PipeTransmissionMode ReadMode { get; set; }

    public void Connect(int timeout) => m_client.Connect(timeout);
}
