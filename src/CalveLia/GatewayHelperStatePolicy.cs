/*
 * Returns the requested SSID and passphrase unchanged as a tuple.
 */
namespace CalveLia;

internal static class GatewayHelperStatePolicy
{
    public static (string Ssid, string Passphrase) PreserveConfiguredCredentials(
        string requestedSsid,
        string requestedPassphrase)
    {
        return (requestedSsid, requestedPassphrase);
    }
}
