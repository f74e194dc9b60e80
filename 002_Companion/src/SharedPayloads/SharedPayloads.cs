/*
 * Plain data shapes for the companion's messages, each deriving from JSON: a readiness flag with
 * handled devices, a restart target, an instrument status whose reservoirs each carry a name and a
 * numeric content, a results query with its page of samples, and an analysis request. Every
 * property except the two SID members is marked required, so an object initializer must set it.
 */
using Companion.SharedErrors;
using Harmony.Grounds;

namespace Companion.SharedPayloads
{
    using Harmony.Grounds;

    using System.Collections.Generic;

    //==========================================================================

    public class ServiceRequest : JSON
    {
        // This class represents the request that must be sent via IPC from the Web API to the Headless service.
        // The 'Type' denotes the content format inside 'Content'. One should note that the packet is un-serialized
        // a second time inside 'Content' to be mafic free (ie; the deserialized packet must be cast into a concrete
        // implementation.
        //
        // WARNING: don't forget that any field here must land in the serialized object. Fot example, it's useless to store
        //          a message Id inside this class since it won't land into the serialized packet :
        //          ex:
        //          *************************************************************************************************************
        //          ** ServiceRequest
        //          ***********
        //          ** Type : "SampleQueueRequest"       <===== This information is inside the serilized result
        //          ** Content { Method payload }
        //          **
        //          ** MessageId [00000000-0000-0000-0000-000000000000]  <===== This information is NOT saved in the serialized result and fails silently
        //          *************************************************************************************************************
        public required string Type { get; set; }     // Which message the service must work with
        public string? DeviceId { get; set; }                 // Which selected device (if ever relevant)
        public required object Content { get; set; }           // This is esentially a serialized string containing the actual payload
    }

    //==========================================================================

    public class PingPayload : JSON
    {
        public required string Version { get; set; }
        public required string Timestamp { get; set; }
    }
    //==========================================================================

    public class ConnectPayload : JSON
    {
        public required string Id { get; set; }
        public required string Name { get; set; }
        public required string Token { get; set; }
        public required string Kind { get; set; }
    }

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
