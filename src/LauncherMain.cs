using System;
using System.Text.Json.Serialization;

namespace Fenvator.Launcher;

/// <summary>
/// A character the account owns. Name is the proper name; Skin is its skin id. Eligible is whether
/// the server currently accepts the character; the picker label marks ineligible ones.
/// </summary>
/// <param name="Id">Character id.</param>
/// <param name="Name">Proper name.</param>
/// <param name="Eligible">Whether the server currently accepts this character.</param>
/// <param name="Skin">The character's current skin id.</param>
/// <param name="PortraitPath">Portrait image location.</param>
internal sealed record LauncherCharacter(long Id, string Name, bool Eligible, int? Skin = null, string? PortraitPath = null)
{
    /// <summary>Name as shown in the launcher GUI, where underscores display as spaces.</summary>
    [JsonIgnore]
    public string DisplayName => Name.Replace('_', ' ');

    /// <summary>
    /// Example: Name "Old_Tom" with Eligible false gives "Old Tom (unavailable)". Computed labels
    /// are ignored by JSON, so they are neither written nor expected in responses.
    /// </summary>
    [JsonIgnore]
    public string PickerLabel => Eligible ? DisplayName : $"{DisplayName} (unavailable)";

    /// <summary>
    /// WPF item controls without a template or DisplayMemberPath show ToString, so pickers bound to
    /// these records display the label.
    /// </summary>
    public override string ToString() => PickerLabel;
}

/// <summary>Server availability report for one account session.</summary>
internal sealed record AccountAvailability(int Protocol, bool NativeSignIn, string[]? PlayProfiles = null, bool StaySignedIn = false, bool DirectPlay = false);

internal sealed record AccountSignOut(bool SignedOut);

internal sealed record AccountDisplay(string DisplayName);

/// <summary>
/// JsonRequired makes deserialization throw when the response lacks this field, so a missing flag
/// is never read as false (not in maintenance).
/// </summary>
internal sealed record LauncherProfileState([property: JsonRequired] bool Maintenance, string? Message);

internal sealed class AccountToken
{
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = "";

    [JsonPropertyName("token_type")]
    public string TokenType { get; init; } = "";
}

internal sealed class JoinTicket
{
    [JsonPropertyName("character_id")]
    public long CharacterId { get; init; }

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }

    [JsonPropertyName("ticket")]
    public string Ticket { get; init; } = "";

    [JsonPropertyName("profile")]
    public string Profile { get; init; } = "";
}

internal sealed record DirectJoinTicket(string Nickname, long CharacterId, int ExpiresIn);

internal sealed record DirectJoinState(string State);
