// Stand-in for Windows' NetworkInterface.Id on the net10.0 build: Linux gives the interface's name where Windows gives
// the adapter GUID. This wraps the framework's NetworkInterface, in namespace CalveLia so that it shadows it, with Id the
// GUID that the Windows.Networking stand-in gives the interface's connection profile, in braces.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace CalveLia;

internal sealed class NetworkInterface
{
    private readonly System.Net.NetworkInformation.NetworkInterface inner;

    private NetworkInterface(System.Net.NetworkInformation.NetworkInterface inner)
    {
        this.inner = inner;
    }

    public string Id => AdapterId(Name).ToString("B");

    public string Name => inner.Name;

    public static NetworkInterface[] GetAllNetworkInterfaces()
    {
        return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Select(networkInterface => new NetworkInterface(networkInterface))
            .ToArray();
    }

    public static Guid AdapterId(string name)
    {
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
    }

    public IPInterfaceProperties GetIPProperties()
    {
        return inner.GetIPProperties();
    }
}
