using System.Text.Json.Serialization;

namespace Fenvator.Launcher
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
    [JsonSerializable(typeof(ReleaseEnvelope))]
    [JsonSerializable(typeof(LauncherModCatalog))]
    internal partial class LauncherModsJson : JsonSerializerContext
    {
    }
}
