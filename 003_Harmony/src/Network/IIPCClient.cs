using System.Threading.Tasks;

namespace Harmony.Network
{
    /// <summary>
    /// A IPC layer for high level procedures, exposes useful methods out of the box. It mimics the operations of a NamedPipeClientStream.
    /// The only difference is the use of the method Connect() rather than ConnectAsync()
    /// This interface has been designed to expose the needed method by the NamedPipes class, it is used polymorphically on it.
    /// </summary>
    public interface IIPCClient : System.IDisposable
    {
        /// <summary>
        /// Is read-only <strong>after</strong> a procedure has been called on this instance. This method seek out the state of the connection.
        /// </summary>
        public bool IsConnected { get; }

        /// <summary>
        /// Is read-only <strong>after</strong> a read-procedure. This methods is used to see wether or not the message is still streaming.
        /// The read procedures are not cancellable through cancellation tokens. Data may become corrupted if the procedure is interrupted ! Always keep the whole message if you are using it.
        /// </summary>
        public bool IsMessageComplete { get; }

        /// <summary>
        /// Connect the client into the server, this method is blocking. It will immediatly return if the connection is already established.
        /// </summary>
        /// <param name="timeout">The time in milliseconds to wait before a timeout occur</param>
        /// <exception cref="Harmony.IPC.ConnectionErrorException"/>
        /// <exception cref="Harmony.IPC.TimeOutException"/>
        public void Connect(int timeout);

        /// <summary>
        /// Read data from the IPC client into a buffer.
        /// </summary>
        /// <param name="buffer">The buffer to read data into</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream</param>
        /// <param name="count">The number of bytes to be read from the current stream</param>
        /// <returns></returns>
        public Task<int> ReadAsync(byte[] buffer, int offset, int count);

        /// <summary>
        /// Write data onto the IPC client connection
        /// </summary>
        /// <param name="buffer">The data buffer</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream</param>
        /// <param name="count">The number of bytes to write to the current stream</param>
        public void Write(byte[] buffer, int offset, int count);

        /// <summary>
        /// Close the current connection with the server, the instance can be reused after a call to Connect().
        /// </summary>
        public void Close();
    }
}
