// Stand-in for Windows.Networking.Connectivity on the net10.0 build: one connection profile per non-loopback
// interface of this machine, named after it, its adapter id a GUID made from the interface's name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Windows.Networking.Connectivity;

internal sealed record NetworkAdapter(Guid NetworkAdapterId);

internal sealed record ConnectionProfile(string ProfileName, NetworkAdapter NetworkAdapter);

internal static class NetworkInformation
{
    public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(networkInterface => new ConnectionProfile(
                networkInterface.Name,
                new NetworkAdapter(CalveLia.NetworkInterface.AdapterId(networkInterface.Name))))
            .ToArray();
    }
}
