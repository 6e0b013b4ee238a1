// Stand-in for Windows Mobile Hotspot (Windows.Networking.NetworkOperators) on the net10.0 build: one in-memory
// hotspot shared by all managers, off at start; Start turns it on, Stop off, and the access point keeps what
// Configure set. The capability is Enabled and no device ever joins it.
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace Windows.Networking.NetworkOperators;

internal enum TetheringCapability
{
    Enabled
}

internal enum TetheringOperationalState
{
    Unknown,
    On,
    Off,
    InTransition
}

internal enum TetheringOperationStatus
{
    /// <summary>
    /// Windows' TetheringOperationStatus also has failure values such as OperationInProgress; this
    /// stub has Success only, so each start or stop reports success.
    /// </summary>
    Success
}

internal sealed record NetworkOperatorTetheringOperationResult(TetheringOperationStatus Status);

internal sealed class NetworkOperatorTetheringAccessPointConfiguration
{
    public string Ssid { get; set; } = string.Empty;

    public string Passphrase { get; set; } = string.Empty;
}

internal sealed class NetworkOperatorTetheringManager
{
    private static readonly NetworkOperatorTetheringAccessPointConfiguration AccessPoint = new();

    private static TetheringOperationalState state = TetheringOperationalState.Off;

    public TetheringOperationalState TetheringOperationalState => state;

    public uint ClientCount => 0;

    public uint MaxClientCount => 8;

    public static TetheringCapability GetTetheringCapabilityFromConnectionProfile(ConnectionProfile profile)
    {
        return TetheringCapability.Enabled;
    }

    public static NetworkOperatorTetheringManager CreateFromConnectionProfile(ConnectionProfile profile)
    {
        return new NetworkOperatorTetheringManager();
    }

    public NetworkOperatorTetheringAccessPointConfiguration GetCurrentAccessPointConfiguration()
    {
        return new NetworkOperatorTetheringAccessPointConfiguration
        {
            Ssid = AccessPoint.Ssid,
            Passphrase = AccessPoint.Passphrase,
        };
    }

    public Task ConfigureAccessPointAsync(NetworkOperatorTetheringAccessPointConfiguration configuration)
    {
        AccessPoint.Ssid = configuration.Ssid;
        AccessPoint.Passphrase = configuration.Passphrase;
        return Task.CompletedTask;
    }

    public Task<NetworkOperatorTetheringOperationResult> StartTetheringAsync()
    {
        // The state turns On at once here, whereas Windows can report InTransition while the
        // hotspot starts.
        state = TetheringOperationalState.On;
        return Task.FromResult(new NetworkOperatorTetheringOperationResult(TetheringOperationStatus.Success));
    }

    public Task<NetworkOperatorTetheringOperationResult> StopTetheringAsync()
    {
        state = TetheringOperationalState.Off;
        return Task.FromResult(new NetworkOperatorTetheringOperationResult(TetheringOperationStatus.Success));
    }
}
