/*
 * Declares the controller operations a step relies on, each returning a Result. TriggerStep calls
 * Enqueue through it.
 */
using Harmony.Grounds;
using Harmony.Grounds.FileSystem;

namespace Companion.MassLynx
{
    /// <summary>
    /// Interface for the MassLynx Controller to be sure it has the methods needed to be called by the dedicated step
    /// </summary>
    public interface IController
    {
        public Result<_> Abort();
        public Result<_> Enqueue(File batchFile);
    }
}
