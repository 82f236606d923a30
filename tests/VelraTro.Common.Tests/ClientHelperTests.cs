/*
 * Compares ClientHelper's host name with Dns and checks that a reported local IP is a non-loopback
 * IPv4 address held by some network interface.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelraTro.Common.Tests;

public class ClientHelperTests
{
    [Fact]
    public void HostNameAndAddress()
    {
        Assert.Equal(Dns.GetHostName(), ClientHelper.GetHostName());
        var ip = ClientHelper.GetLocalIP();
        // An empty string means no address was reported; the test then ends, passing.
        if (ip == "") return;
        var a = IPAddress.Parse(ip);
        Assert.Equal(AddressFamily.InterNetwork, a.AddressFamily);
        Assert.False(IPAddress.IsLoopback(a));
        Assert.Contains(a, NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address));
    }
}
