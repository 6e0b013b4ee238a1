using System.Text.Json.Serialization;

namespace CalveLia;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
[JsonSerializable(typeof(GatewayHelperRequest))]
[JsonSerializable(typeof(GatewayHelperResponse))]
internal sealed partial class GatewayHelperJsonContext : JsonSerializerContext
{
}
