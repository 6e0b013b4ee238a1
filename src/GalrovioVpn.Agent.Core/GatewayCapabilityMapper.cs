/*
 * Turns a Windows tethering capability name into a supported flag and, when unsupported, a
 * snake_case reason code.
 */
using System;
using System.Linq;

namespace GalrovioVpn.Agent.Core;

public sealed record GatewayCapability(bool Supported, string? Reason);

public static class GatewayCapabilityMapper
{
    // Maps the name of Windows' TetheringCapability: DisabledByGroupPolicy gives disabled_by_group_policy.
    public static GatewayCapability FromTetheringCapability(string tetheringCapability)
    {
        if (tetheringCapability == "Enabled")
        {
            return new GatewayCapability(true, null);
        }

        // Any other name, the empty string included, is reported as unknown rather than converted.
        if (!tetheringCapability.StartsWith("Disabled", StringComparison.Ordinal))
        {
            return new GatewayCapability(false, "tethering_capability_unknown");
        }

        // An underscore goes before each uppercase letter but the first, so a run of capitals
        // splits letter by letter.
        return new GatewayCapability(
            false,
            string.Concat(tetheringCapability.Select((character, index) =>
                index > 0 && char.IsUpper(character)
                    ? "_" + char.ToLowerInvariant(character)
                    : char.ToLowerInvariant(character).ToString())));
    }
}
