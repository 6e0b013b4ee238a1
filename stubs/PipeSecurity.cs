// Stand-in for Windows pipe security on the net10.0 build. In namespace CalveLia these names shadow the framework's:
// a SID is the Unix effective uid and LocalSystem is uid 0; the pipe is a plain NamedPipeServerStream (a Unix socket),
// which carries no ACL. The framework's RunAsClient takes on the client's uid, so the server's identity checks run for real.
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CalveLia;

internal sealed record SecurityIdentifier(uint Uid)
{
    /// <summary>
    /// Any type but LocalSystemSid throws here, and domainSid is ignored; the framework class
    /// builds many other well-known SIDs.
    /// </summary>
    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid)
        : this(sidType == WellKnownSidType.LocalSystemSid ? 0u : throw new ArgumentOutOfRangeException(nameof(sidType)))
    {
    }

    public bool IsWellKnown(WellKnownSidType sidType)
    {
        return sidType == WellKnownSidType.LocalSystemSid && Uid == 0;
    }
}

internal sealed class WindowsIdentity
{
    public SecurityIdentifier? User { get; } = new(geteuid());

    public static WindowsIdentity GetCurrent()
    {
        return new WindowsIdentity();
    }

    [DllImport("libc")]
    private static extern uint geteuid();
}

internal sealed record PipeAccessRule(SecurityIdentifier Identity, PipeAccessRights Rights, AccessControlType Type);

internal sealed class PipeSecurity
{
    public void AddAccessRule(PipeAccessRule rule)
    {
        // A Unix socket carries no ACL.
    }
}

internal static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(
        string pipeName,
        PipeDirection direction,
        int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode,
        PipeOptions options,
        int inBufferSize,
        int outBufferSize,
        PipeSecurity? pipeSecurity,
        HandleInheritability inheritability)
    {
        return new NamedPipeServerStream(
            pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
    }
}
