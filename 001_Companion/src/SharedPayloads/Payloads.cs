/*
 * Plain data classes, each deriving from JSON, that carry a station status with its reservoirs, a
 * sample-results query and its reply, and an analysis request. Every required property must be set
 * when an instance is created, and SID is the only optional property, present in the two request
 * types.
 */
using Harmony.Grounds;

namespace Companion.SharedPayloads;

public class ServiceRequest : Harmony.Grounds.JSON
{
    public required string Type { get; set; }
    public string? DeviceId { get; set; }
    public required dynamic Content { get; set; }
}

public class PingPayload : Harmony.Grounds.JSON
{
    public required string Version { get; set; }
    public required string Timestamp { get; set; }
}

public class ConnectPayload : Harmony.Grounds.JSON
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    public required string Token { get; set; }
    public required string Kind { get; set; }
}

public class HandledDevice : Harmony.Grounds.JSON
{
    public required string Id { get; set; }
    public required string Kind { get; set; }
}

public class StatusPayload : Harmony.Grounds.JSON
{
    public required bool Ready { get; set; }
    public required List<HandledDevice> Devices { get; set; }
}

public class RestartPayload : Harmony.Grounds.JSON
{
    public required string Target { get; set; }
}

public class LCMSBottle : Harmony.Grounds.JSON
{
    public required string Name { get; set; }
    public required double Content { get; set; }
}

public class LCMSStatus : JSON {
    public required string Status { get; set; }
    public required double FlowRate { get; set; }
    public required List<LCMSBottle> Reservoirs { get; set; }
    public required string Timestamp { get; set; }
}

public class MasslynxStatusPayload : JSON {
    public required bool Ready { get; set; }
    public required LCMSStatus Device { get; set; }
}

public class MasslynxResultsRequest : JSON {
    public required int Start { get; set; }
    public required int NumberOfElements { get; set; }
    public string? SID { get; set; }
}

public class MasslynxSample : JSON {
    public required string Name { get; set; }
    public required string Result { get; set; }
    public required string Timestamp { get; set; }
}

public class MasslynxResults : JSON {
    public required List<MasslynxSample> Samples { get; set; }
    public required int TotalFound { get; set; }
}

/// <summary>
/// Samples here is a single string, unlike the list of MasslynxSample objects in MasslynxResults.
/// </summary>
public class MasslynxAnalyzeRequest : JSON {
    public required string Samples { get; set; }
    public required string Name { get; set; }
    public string? SID { get; set; }
}
