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
