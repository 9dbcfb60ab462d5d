using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Veldenex.DeviceAgent;

/// <summary>
/// Starts the generic host as the Windows service VeldenexDeviceAgent, the name the update helper
/// gives sc.exe, with the polling worker as its only hosted service.
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "VeldenexDeviceAgent");
        builder.Services.AddHostedService<Worker>();
        builder.Build().Run();
    }
}
