using System.Collections.Generic;

 

namespace Companion
{
    /// <summary>
    /// The main handler of the service, it is responsible to initialize and maintain the connection between ZaldaLor and the specific device
    /// It processes all received commands from ZaldaLor directly or via a set of subhandlers created during initialization
    /// </summary>
    public interface IAPIHandler : IDisposable
    {
        /// <summary>
        /// Gets a dictionary of all the handles of the handler, merging all subhandlers ones
        /// </summary>
        /// <returns>The partial dictionnary of all handled commands of the handler including subhandlers'</returns>
        public Dictionary<string, Action<Guid, object>> GetHandles();

        /// <summary>
        /// Gets the serial number used to identify the device
        /// </summary>
        /// <returns>The serial number</returns>
        public string GetSerial();

    }
}
