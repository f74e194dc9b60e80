/*
 * Plain data shapes for the companion's messages, each deriving from JSON: a readiness flag with
 * handled devices, a restart target, an instrument status whose reservoirs each carry a name and a
 * numeric content, a results query with its page of samples, and an analysis request. Every
 * property except the two SID members is marked required, so an object initializer must set it.
 */
using Harmony.Grounds;

using System.Collections.Generic;

namespace Companion.SharedPayloads
{
    public class HandledDevice : JSON
    {
        public required string Id { get; set; }
        public required string Kind { get; set; }
    }

    public class StatusPayload : JSON
    {
        public required bool Ready { get; set; }

        /// <summary>
        /// Ready and Devices are separate values, so nothing here ties readiness to whether the
        /// list is empty.
        /// </summary>
        public required List<HandledDevice> Devices { get; set; }
    }

    public class RestartPayload : JSON
    {
        public required string Target { get; set; }
    }

    public class LCMSBottle : JSON
    {
        public required string Name { get; set; }

        public required double Content { get; set; }
    }

    public class LCMSStatus : JSON
    {
        public required string Status { get; set; }

        public required double FlowRate { get; set; }

        public required List<LCMSBottle> Reservoirs { get; set; }

        public required string Timestamp { get; set; }
    }

    public class MasslynxStatusPayload : JSON
    {
        public required bool Ready { get; set; }

        public required LCMSStatus Device { get; set; }
    }

    public class MasslynxResultsRequest : JSON
    {
        public required int Start { get; set; }

        public required int NumberOfElements { get; set; }

        /// <summary>
        /// Optional and nullable, so a request may be built without it.
        /// </summary>
        public string? SID { get; set; }
    }

    public class MasslynxSample : JSON
    {
        public required string Name { get; set; }

        public required string Result { get; set; }

        public required string Timestamp { get; set; }
    }

    public class MasslynxResults : JSON
    {
        public required List<MasslynxSample> Samples { get; set; }

        /// <summary>
        /// Kept apart from Samples, so it can differ from the number of samples returned in one
        /// response.
        /// </summary>
        public required int TotalFound { get; set; }
    }

    public class MasslynxAnalyzeRequest : JSON
    {
        /// <summary>
        /// A single string, unlike the sample list in MasslynxResults.
        /// </summary>
        public required string Samples { get; set; }

        public required string Name { get; set; }

        public string? SID { get; set; }
    }
}
