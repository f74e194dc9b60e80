/*
 * Builds a generic host that can run as a Windows service under the given name, registers Worker
 * in the container and as a hosted service, then runs until shutdown.
 */
namespace Companion;

internal class Program
{
    private static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "AA-Companion";
        });
        builder.Services.AddSingleton<Worker>();
        builder.Services.AddHostedService<Worker>();

        using var host = builder.Build();

        await host.RunAsync();
    }
}
