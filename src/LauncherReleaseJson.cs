using System.Text.Json.Serialization;

namespace Fenvator.Launcher
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(ReleaseEnvelope))]
    [JsonSerializable(typeof(LauncherRelease))]
    [JsonSerializable(typeof(UpdateReceipt))]
    internal partial class LauncherReleaseJson : JsonSerializerContext
    {
    }
}
