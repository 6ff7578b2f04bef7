namespace Fenvator.Launcher
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Fenvator.Launcher.ReleaseEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Fenvator.Launcher.LauncherModCatalog))]
    internal partial class LauncherModsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
