namespace Companion.MassLynx
{
    using Harmony.Grounds;
    using Harmony.Grounds.Tools;

    /// <summary>
    /// This class provides a model to describe a MassLynx's prior analyse, either successfull or not.
    /// </summary>
    public class AnalysisHistory : JSON
    {
        /// <summary>
        /// Describes the possible states of an analysis in the system as reported by Masslynx. Sadly, there is a missing
        /// PROCESSING state reported by Masslynx, since each analysis is generally very fast (seconds) we fallback to
        /// "processed" in the absence of data.
        /// </summary>
        public enum AnalysisStatus
        {
            /// <summary>
            /// Used to denote an analaysis that is currently running on the system, this is a state most likely resulting
            /// from a fetching operation performed during the aquisition of samples.
            /// </summary>
            [EnumStringValue("Running")]
            RUNNING,

            /// <summary>
            /// Used to denote any type of analysis that has been completed successfully on the system.
            /// </summary>
            [EnumStringValue("Processed")]
            PROCESSED,

            /// <summary>
            /// Used to denote any type of analysis that has encountered problems while processing either the underlying
            /// sample collection or while resolving a resource location on the system.
            /// </summary>
            [EnumStringValue("Failed")]
            FAILED
        }

        /// <summary>
        /// Stores the name passed by the user in charge of analyzing the accessed samples.
        /// </summary>
        public required string Name { get; set; }

        /// <summary>
        /// Stores the result of the underlying analysis.
        /// </summary>
        public required AnalysisStatus Result { get; set; }

        /// <summary>
        /// Tells when the underlying analysis has been performed, which might be in the past, or currently
        /// running on the system.
        /// </summary>
        public required string Timestamp { get; set; }

        /// <summary>
        /// Stores the name of the file that was analyzed, the file (generally a '.dam') has to be located in the
        /// MassLynx data storage.
        /// </summary>
        public required string FileName { get; set; }
    }
}
