using System;

namespace Harmony.Network
{
    /// <summary>
    /// A IPC layer for high level procedures, exposes useful methods out of the box. It mimics the operations of a NamedPipeServerStream.
    /// The only difference is the use of the method BeginWaitForConnection() rather than WaitForConnectionAsync() and EndWaitForConnection() instead of WaitForConnectionAsync()
    /// This interface has been designed to expose the needed method by the <cref>NamedPipes</cref> class, it is more usefull when used polyorphically in it.
    /// </summary>
    public interface IIPCServer : System.IDisposable
    {
        /// <summary>
        /// Is read-only <strong>after</strong> a read-procedure. This methods is used to see wether or not the message is still streaming.
        /// The read procedures are not cancellable through cancellation tokens. Data may become corrupted if the procedure is interrupted ! Always keep the whole message if you are using it.
        /// </summary>
        public bool IsMessageComplete { get; }

        /// <summary>
        /// Close the current connection, clears the state of the instance and prepare it for a new connection.
        /// </summary>
        public void Close();

        /// <summary>
        /// Begin to asynchronously read data from a server into a buffer. Each results in this procedure must be pararelly ended with a EndRead()
        /// </summary>
        /// <param name="buffer">The buffer to read data into</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream</param>
        /// <param name="count">The number of bytes to be read from the current stream</param>
        /// <param name="callback">An optional asynchronous callback to be called when the read is complete</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous read request from other requests</param>
        /// <returns>An asynchronous operation token, it must be passed to EndRead</returns>
        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state);

        /// <summary>
        /// Ends an asynchronous read, the instance must not be disposed after this call.
        /// </summary>
        /// <param name="asyncResult">The pending read toke to wait</param>
        /// <returns>The amount of byte read</returns>
        public int EndRead(IAsyncResult asyncResult);

        /// <summary>
        /// Begins an asynchronous connection procedure to a future incoming client, until EndWaitForConnection() is called, no other connection can be opened.
        /// </summary>
        /// <param name="callback">The callback to call on a incomming connection</param>
        /// <param name="state">A user provided state object for the callback</param>
        /// <returns></returns>
        public IAsyncResult BeginWaitForConnection(AsyncCallback? callback, object? state);

        /// <summary>
        /// Ends the acceptation of a connection.
        /// </summary>
        /// <param name="asyncResult">The pending acceptation token (passed by BeginWaitForConneciton())</param>
        public void EndWaitForConnection(IAsyncResult asyncResult);

        /// <summary>
        /// Write data onto the client connection. This is a blocking call
        /// </summary>
        /// <param name="buffer">The data buffer</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream</param>
        /// <param name="count">The number of bytes to write to the current stream</param>
        public void Write(byte[] buffer, int offset, int count);
    }
}
