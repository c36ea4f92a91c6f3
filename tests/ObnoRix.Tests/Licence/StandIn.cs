using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using LicenseServer;

namespace ObnoRix.Tests.Licence;

/// <summary>
/// Starts the licence server stand-in on a free loopback port as the test assembly loads, and points the
/// plug-in at it before LicenseCenter.Instance is first made.
/// </summary>
internal static class StandIn
{
    internal static StandInServer Server;

    [ModuleInitializer]
    internal static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new StandInServer(port);
        Environment.SetEnvironmentVariable("OBNORIX_LICENSE_SERVER_URL", Server.Address.ToString());
    }
}
