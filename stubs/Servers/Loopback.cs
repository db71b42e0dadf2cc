// Shared by the loopback stand-ins in stubs/Servers: a free port on 127.0.0.1.
using System.Net;
using System.Net.Sockets;

namespace Stubs;

/// <summary>Picks a free loopback port for a stand-in server.</summary>
public static class Loopback
{
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
