/*
 * Stand-in for the ZaldaLor server (see Server.cs): `pair <serial> <model>` pairs a device of the
 * worker, `run <serial>` runs a protocol on a paired device and prints its replies, `revoke <serial>`
 * revokes a paired device.
 */
using ZaldaLor;

await using Server server = new();
await server.Open();
switch (args)
{
    case ["pair", string serial, string model]:
        Device device = await server.Pair(serial, model);
        Console.WriteLine($"paired {device.Serial} as device {device.LabDeviceId} of lab {device.LabId}");
        return 0;
    case ["run", string serial]:
        await server.Run(serial);
        return 0;
    case ["revoke", string serial]:
        await server.Revoke(serial);
        return 0;
    default:
        Console.Error.WriteLine("usage: zaldalor pair <serial> <model> | zaldalor run <serial> | zaldalor revoke <serial>");
        return 2;
}
