namespace CalveLia;

public enum GatewayHelperCommand
{
    Capability,
    Status,
    Configure,
    Start,
    Stop,
    Health
}
