using System.Text.Json.Serialization;

namespace Fenvator.Launcher;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(AccountAvailability))]
[JsonSerializable(typeof(AccountToken))]
[JsonSerializable(typeof(AccountDisplay))]
[JsonSerializable(typeof(AccountSignOut))]
[JsonSerializable(typeof(DirectJoinTicket))]
[JsonSerializable(typeof(JoinTicket))]
[JsonSerializable(typeof(DirectJoinState))]
[JsonSerializable(typeof(LauncherCharacter[]))]
[JsonSerializable(typeof(LauncherProfileState))]
[JsonSerializable(typeof(string[]))]
internal partial class LauncherAccountJson : JsonSerializerContext;
