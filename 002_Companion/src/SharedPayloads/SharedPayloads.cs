using Companion.SharedErrors;
using Harmony.Grounds;

namespace Companion.SharedPayloads
{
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
}
