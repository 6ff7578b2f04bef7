/*
 * Wraps the account service's HTTPS JSON endpoints for the launcher. Availability, sign-in,
 * renewal and restore produce a Session, which carries the bearer token into profile, character,
 * mod, join and direct-play requests. All JSON calls go through SendAsync, which resolves the path
 * against the base address, requires a success status and an application/json body, and
 * deserializes with source-generated type info. Replies are checked against strict shape rules,
 * such as token alphabets, lengths, lifetimes and exact profile lists, and anything outside them
 * throws InvalidDataException. The shared static clients cap buffered bodies, and the game-side
 * ones connect over IPv4 only.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Reflection;
using System.Windows.Media.Imaging;
using Fenvator.Shared.Protocol;

namespace Fenvator.Launcher;

internal sealed class LauncherAccountClient
{
    /// <summary>
    /// Caps buffered bodies at 64 KiB for the three JSON clients and also sizes the copy buffer in
    /// CopyModAssetAsync. Mod downloads use ResponseHeadersRead, so this cap does not bound their
    /// total size.
    /// </summary>
    private const int ResponseLimit = 65_536;
    /// <summary>
    /// Upper bound of two hours on a session. OpenSession rejects a larger expires-in, and Restore
    /// rejects a saved expiry further than this from now.
    /// </summary>
    private const int MaximumSessionLifetimeSeconds = 7_200;
    /// <summary>
    /// Default client for account calls. Redirects and cookies are off, so each reply comes from
    /// the exact requested address and no cookie state carries between calls.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        MaxResponseContentBufferSize = ResponseLimit,
        Timeout = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// Game-side client used for join tickets and handed to GameRelay. Its connect callback
    /// resolves and connects over IPv4 only.
    /// </summary>
    private static readonly HttpClient GameHttp = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectCallback = ConnectGameIpv4Async
    })
    {
        MaxResponseContentBufferSize = ResponseLimit,
        Timeout = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// Same as GameHttp but ignores any system proxy. Used only by the direct-join and
    /// direct-status requests.
    /// </summary>
    private static readonly HttpClient DirectGameHttp = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        ConnectCallback = ConnectGameIpv4Async
    })
    {
        MaxResponseContentBufferSize = ResponseLimit,
        Timeout = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// Portraits may be up to 512 KiB and get six seconds. These requests never carry a bearer
    /// token, whether they go to the account host or to the external asset host.
    /// </summary>
    private static readonly HttpClient PortraitHttp = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        MaxResponseContentBufferSize = 512 * 1024,
        Timeout = TimeSpan.FromSeconds(6)
    };
    private readonly Uri api;
    private readonly HttpClient transport;
    private readonly HttpClient gameTransport;
    private readonly HttpClient directGameTransport;

    /// <summary>
    /// An injected transport replaces all three per-instance clients, so IPv4-only connection and
    /// proxy bypass then depend on how the caller built it. The endpoint check runs before any
    /// field is set.
    /// </summary>
    internal LauncherAccountClient(Uri api, HttpClient? transport = null)
    {
        if (!IsTrustedEndpoint(api))
        {
            throw new ArgumentException("A trusted HTTPS UCP endpoint is required.", nameof(api));
        }

        this.api = api;
        this.transport = transport ?? Http;
        gameTransport = transport ?? GameHttp;
        directGameTransport = transport ?? DirectGameHttp;
    }

    /// <summary>
    /// Resolves the host to IPv4 addresses only and lets Socket.ConnectAsync try them in turn. The
    /// returned stream owns the socket, so disposing the connection closes it. With no IPv4
    /// addresses it throws HostNotFound rather than trying IPv6.
    /// </summary>
    private static async ValueTask<Stream> ConnectGameIpv4Async(
        SocketsHttpConnectionContext context, CancellationToken token)
    {
        var target = context.DnsEndPoint;
        var addresses = await Dns.GetHostAddressesAsync(target.Host, AddressFamily.InterNetwork, token)
            .ConfigureAwait(false);
        if (addresses.Length == 0)
        {
            throw new SocketException((int)SocketError.HostNotFound);
        }

        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true
        };
        try
        {
            await socket.ConnectAsync(addresses, target.Port, token).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // On a connect failure or cancellation no stream owns the socket yet, so it must be
            // disposed here.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Single throws when the FenvatorAccountApi metadata is missing or repeated. An unparsable or
    /// rejected value returns null instead.
    /// </summary>
    internal static LauncherAccountClient? ConfiguredClient()
    {
        var value = typeof(LauncherAccountClient).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "FenvatorAccountApi")
            .Value;
        // Both a TryCreate failure and a rejected endpoint give null here, so the constructor's
        // ArgumentException is never reached from this path.
        return Uri.TryCreate(value, UriKind.Absolute, out var endpoint) && IsTrustedEndpoint(endpoint)
            ? new LauncherAccountClient(endpoint)
            : null;
    }

    private static bool IsTrustedEndpoint(Uri api)
    {
        // A Clean URL cannot infer its path. The explicit trailing slash keeps
        // relative endpoints scoped without allowing HTTP or credential URLs.
        return api.IsAbsoluteUri && api.Scheme == Uri.UriSchemeHttps &&
            !api.IsLoopback && api.UserInfo.Length == 0 &&
            api.Query.Length == 0 && api.Fragment.Length == 0 &&
            api.AbsolutePath.EndsWith('/');
    }

    /// <summary>
    /// Prefers the account server's own portrait when its path is exactly
    /// /static/theme/images/skins/{skin}.{png|jpg|jpeg|webp}?v= followed by 16 lowercase hex digits
    /// and is at most 96 characters. Otherwise it falls back to an external PNG by skin number. A
    /// missing or negative skin gives null.
    /// </summary>
    internal Uri? CharacterPortraitAddress(LauncherCharacter character)
    {
        if (character.Skin is not { } skin || skin < 0)
        {
            return null;
        }

        var avatar = skin.ToString(CultureInfo.InvariantCulture);
        var ucpPrefix = $"/static/theme/images/skins/{avatar}.";
        var portrait = character.PortraitPath;
        if (portrait is not null && portrait.Length <= 96 &&
            portrait.StartsWith(ucpPrefix, StringComparison.Ordinal))
        {
            // The split must yield exactly two pieces. Example: "12.png?v=0123456789abcdef" gives
            // ["png", "0123456789abcdef"] and passes, while a missing or repeated "?v=" fails the
            // list pattern.
            var suffix = portrait[ucpPrefix.Length..].Split("?v=", StringSplitOptions.None);
            if (suffix is [var extension, var version] &&
                extension is "png" or "jpg" or "jpeg" or "webp" &&
                version.Length == 16 && version.All(char.IsAsciiHexDigitLower))
            {
                // The portrait path starts with '/', so it resolves against the host root rather
                // than under the API path.
                return new Uri(api, portrait);
            }
        }

        // Skins above 311, and skin 74, get no fallback address.
        return skin is < 0 or > 311 or 74
            ? null
            : new Uri("https://assets.open.mp/assets/images/skins/" + avatar + ".png");
    }

    /// <summary>
    /// Returns null for a non-success status, a type other than PNG, JPEG or WebP, or an image that
    /// is not a single frame of 1 to 1024 pixels per side. Exceptions from the request or the
    /// decoder are not caught here.
    /// </summary>
    internal static async Task<BitmapSource?> DownloadCharacterPortraitAsync(Uri address, CancellationToken token)
    {
        using var response = await PortraitHttp.GetAsync(address, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType is not
            ("image/png" or "image/jpeg" or "image/webp"))
        {
            return null;
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        var buffer = new MemoryStream(bytes);
        try
        {
            var decoder = BitmapDecoder.Create(
                buffer, BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
            if (decoder.Frames.Count != 1 ||
                decoder.Frames[0] is not { } frame ||
                frame.PixelWidth is <= 0 or > 1024 ||
                frame.PixelHeight is <= 0 or > 1024)
            {
                return null;
            }

            // OnLoad reads all the pixels now, while the memory stream is still open. The finally
            // block disposes that stream.
            var decoded = new CachedBitmap(
                frame, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Freezing lets the bitmap be used on the UI thread even though it was built on
            // whichever thread resumed after ConfigureAwait(false).
            decoded.Freeze();
            return decoded;
        }
        finally
        {
            await buffer.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Called before sign-in with no authorization, and from Session.GetPlayableProfilesAsync with
    /// the bearer token. It requires protocol 1 with native sign-in, and stay-signed-in support if
    /// asked. Only the three exact profile lists below map to profiles. Any other order, such as
    /// ["test", "live"], or a null list gives an empty array.
    /// </summary>
    internal async Task<ServerProfile[]> CheckAvailableAsync(
        CancellationToken token, string? authorization = null, bool requireStaySignedIn = false)
    {
        // HTTP 200 proves an authenticator can be installed. An out-of-date UCP
        // serves the site shell instead of this JSON notice.
        var availability = await SendAsync(
            HttpMethod.Get, "availability", authorization, null,
            LauncherAccountJson.Default.AccountAvailability, token).ConfigureAwait(false);
        if (availability.Protocol is not 1 ||
            !availability.NativeSignIn)
        {
            throw new InvalidDataException("This UCP does not support launcher sign-in.");
        }
        if (requireStaySignedIn && !availability.StaySignedIn)
        {
            throw new InvalidOperationException("Stay signed in is not available on the account service yet.");
        }

        return availability.PlayProfiles switch
        {
            ["live"] => [ServerProfile.Live],
            ["test"] => [ServerProfile.Test],
            ["live", "test"] => [ServerProfile.Live, ServerProfile.Test],
            // UCP gates are evaluated by its deployment. This preserves old
            // live single-profile deployments while allowing them to disappear
            // immediately when an optional profile gate is reconfigured.
            _ => []
        };
    }

    /// <summary>
    /// Sends session version "3" plus stay_signed_in=1 when remembering the sign-in, and "2"
    /// otherwise. The reply must match the request: a remembered sign-in needs a 64-character
    /// lowercase hex refresh token, and a plain one must carry none.
    /// </summary>
    internal async Task<Session> SignInAsync(
        string username, string password, CancellationToken token, bool staySignedIn = false)
    {
        const string HashedBrowserSession = "2";
        const string PersistentHashedBrowserSession = "3";
        var credentials = new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = password,
            ["session_version"] = staySignedIn ? PersistentHashedBrowserSession : HashedBrowserSession
        };
        if (staySignedIn)
        {
            credentials["stay_signed_in"] = "1";
        }
        var result = await SendAsync(
            HttpMethod.Post, "sign-in", null, new FormUrlEncodedContent(credentials),
            LauncherAccountJson.Default.AccountToken, token).ConfigureAwait(false);
        // Never degrade a remembered-session request. If the UCP ignores the
        // explicit version, require a short attempt rather than accepting an
        // unrecoverable persistent refresh token.
        if (staySignedIn && !IsRefreshToken(result.RefreshToken) ||
            !staySignedIn && result.RefreshToken is not null)
        {
            throw new InvalidDataException("The UCP returned an invalid remembered sign-in.");
        }
        // The refresh token, if any, is kept on the Session so the caller can store it and later
        // renew or revoke with it.
        return OpenSession(result, result.RefreshToken);
    }

    /// <summary>
    /// Exchanges a stored refresh token for a new access token. The same refresh token is placed on
    /// the new Session, because the renewal reply must not carry one.
    /// </summary>
    internal async Task<Session> RenewSignInAsync(string refreshToken, CancellationToken token)
    {
        var result = await SendAsync(
            HttpMethod.Post, "renew", null, RefreshForm(refreshToken),
            LauncherAccountJson.Default.AccountToken, token).ConfigureAwait(false);
        // A renewal response reveals nothing about whether the credential was
        // ever remembered. Only the explicit sign-in response returns one.
        if (result.RefreshToken is not null)
        {
            throw new InvalidDataException("The UCP returned an unexpected remembered sign-in.");
        }
        return OpenSession(result, refreshToken);
    }

    /// <summary>
    /// Unlike Session.SignOutAsync, which posts the bearer token and returns the reply unchecked,
    /// this posts the refresh token and throws unless SignedOut is true.
    /// </summary>
    internal async Task RevokeSignInAsync(string refreshToken, CancellationToken token)
    {
        var result = await SendAsync(
            HttpMethod.Post, "sign-out", null, RefreshForm(refreshToken),
            LauncherAccountJson.Default.AccountSignOut, token).ConfigureAwait(false);
        if (!result.SignedOut)
        {
            throw new InvalidDataException("The UCP could not confirm sign-out.");
        }
    }

    /// <summary>
    /// The token is checked before any request is built, so a malformed stored token throws without
    /// contacting the server.
    /// </summary>
    private static FormUrlEncodedContent RefreshForm(string refreshToken)
    {
        if (!IsRefreshToken(refreshToken))
        {
            throw new InvalidDataException("The remembered launcher sign-in is invalid.");
        }
        return new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["refresh_token"] = refreshToken
        });
    }

    /// <summary>
    /// Returns null if the token fails IsToken, has already expired, or expires more than two hours
    /// from now. Example: an expiry at now+7200 passes and now+7201 fails. The restored session has
    /// no refresh token, so ShouldRenew is false for it.
    /// </summary>
    internal Session? Restore(LauncherSavedSession saved)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return IsToken(saved.Token, 4096) && saved.Expires > now &&
            saved.Expires <= now + MaximumSessionLifetimeSeconds
            ? new Session(this, saved.Token, DateTimeOffset.FromUnixTimeSeconds(saved.Expires))
            : null;
    }

    /// <summary>
    /// Requires an access token of 1 to 4096 token characters, a Bearer type in any letter case,
    /// and a lifetime of 1 to 7200 seconds. A display name, if present, must pass IsDisplayName.
    /// Expiry is counted from the local clock when the reply arrives.
    /// </summary>
    private Session OpenSession(AccountToken token, string? refreshToken)
    {
        if (!IsToken(token.AccessToken, 4096) ||
            !string.Equals(token.TokenType, "Bearer", StringComparison.OrdinalIgnoreCase) ||
            token.ExpiresIn is < 1 or > MaximumSessionLifetimeSeconds ||
            token.DisplayName is not null && !IsDisplayName(token.DisplayName))
        {
            throw new InvalidDataException("The UCP returned an invalid launcher session.");
        }
        return new Session(
            this, token.AccessToken, DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn),
            token.DisplayName, refreshToken);
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws HttpRequestException carrying StatusCode, which the
    /// profile-state and catalog calls catch for 404. A missing or non-JSON content type throws
    /// InvalidDataException, and so does a JSON null body.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method, string path, string? token, HttpContent? body,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonType, CancellationToken cancellationToken,
        HttpClient? connection = null)
    {
        // Disposing the request also disposes its content, so each form passed in as body is
        // released here.
        using var request = new HttpRequestMessage(method, new Uri(api, path)) { Content = body };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        // The connection argument overrides the instance transport for the join and direct-play
        // calls.
        using var response = await (connection ?? transport).SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
        {
            throw new InvalidDataException("The UCP sent an unsupported response.");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var value = await JsonSerializer.DeserializeAsync(stream, jsonType, cancellationToken).ConfigureAwait(false);
        return value ?? throw new InvalidDataException("The UCP sent an empty response.");
    }

    /// <summary>
    /// Allows 1 to maxLength characters, each a letter, digit, or one of + - . / = _ ~. Example: a
    /// 4097-character token fails the 4096 limit used by OpenSession and Restore.
    /// </summary>
    private static bool IsToken(string? value, int maxLength) =>
        value is { Length: > 0 } &&
        value.Length <= maxLength &&
        value.All(c => char.IsAsciiLetterOrDigit(c) ||
            c is '+' or '-' or '.' or '/' or '=' or '_' or '~');

    internal static bool IsRefreshToken(string? value)
    {
        // Exactly 64 lowercase hex characters. Null fails because null?.Length compares unequal to
        // 64.
        return value?.Length == 64 && value.All(char.IsAsciiHexDigitLower);
    }

    internal static bool IsDirectNickname(string? value)
    {
        // Exactly 24 characters: the 9-character prefix, matched case-sensitively, plus 15 ASCII
        // letters, digits or square brackets.
        return value is { Length: 24 } &&
            value.StartsWith("FENVATOR_", StringComparison.Ordinal) &&
            value.Skip("FENVATOR_".Length).All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '[' or ']');
    }

    private static bool IsDisplayName(string value)
    {
        // Not blank, at most 80 characters and free of control characters. It is shared by account
        // names and character names.
        return !string.IsNullOrWhiteSpace(value) && value.Length <= 80 &&
            !value.Any(char.IsControl);
    }

    /// <summary>
    /// Holds the bearer token and its absolute expiry. Every request method except SignOutAsync
    /// checks expiry first through RequireSession. The fields are only set in the constructor, so
    /// renewal yields a new Session rather than updating this one.
    /// </summary>
    internal sealed class Session
    {
        private readonly LauncherAccountClient client;
        private string token;
        private DateTimeOffset expires;

        public Session(
            LauncherAccountClient client, string accessToken, DateTimeOffset expires,
            string? displayName = null, string? refreshToken = null)
        {
            this.client = client;
            token = accessToken;
            this.expires = expires;
            DisplayName = displayName;
            RefreshToken = refreshToken;
        }

        internal string? DisplayName { get; }
        internal string? RefreshToken { get; }
        internal bool HasExpired => DateTimeOffset.UtcNow >= expires;
        /// <summary>
        /// True within one minute of expiry, and also after expiry, but only for sessions that
        /// carry a refresh token.
        /// </summary>
        internal bool ShouldRenew =>
            RefreshToken is not null &&
            expires - DateTimeOffset.UtcNow <= TimeSpan.FromMinutes(1);

        /// <summary>
        /// Saves only the access token and its expiry in Unix seconds. The display name and refresh
        /// token are not included, and Restore builds its Session without them.
        /// </summary>
        internal LauncherSavedSession Capture() => new(token, expires.ToUnixTimeSeconds());

        internal Task<ServerProfile[]> GetPlayableProfilesAsync(CancellationToken token)
        {
            RequireSession();
            return client.CheckAvailableAsync(token, this.token);
        }

        internal Task<AccountSignOut> SignOutAsync(CancellationToken token)
        {
            // Best-effort endpoint: account-service outages still remove the
            // selected server's remembered local secret after launch.
            return client.SendAsync(
                HttpMethod.Post, "sign-out", this.token, null,
                LauncherAccountJson.Default.AccountSignOut, token);
        }

        internal async Task<string?> GetDisplayNameAsync(CancellationToken token)
        {
            RequireSession();
            var account = await client.SendAsync(
                HttpMethod.Get, "account", this.token, null,
                LauncherAccountJson.Default.AccountDisplay, token).ConfigureAwait(false);
            if (!IsDisplayName(account.DisplayName))
            {
                throw new InvalidDataException("The UCP returned an invalid forum name.");
            }
            return account.DisplayName;
        }

        internal async Task<ServerProfile[]> GetProfilesAsync(CancellationToken token)
        {
            RequireSession();
            var values = await client.SendAsync(
                HttpMethod.Get, "profiles", this.token, null,
                LauncherAccountJson.Default.StringArray, token).ConfigureAwait(false);
            // Only ["live"] or ["live", "test"] are accepted. A test-only list, a reversed order
            // or an empty list throws, whereas CheckAvailableAsync maps ["test"] to Test and any
            // other list to an empty array.
            return values is ["live"] ? [ServerProfile.Live]
                : values is ["live", "test"] ? [ServerProfile.Live, ServerProfile.Test]
                : throw new InvalidDataException("The UCP returned invalid server profiles.");
        }

        internal async Task<LauncherCharacter[]> GetCharactersAsync(ServerProfile profile, CancellationToken token)
        {
            RequireSession(profile);
            var characters = await client.SendAsync(
                HttpMethod.Get, "characters?profile=" + profile.Key, this.token, null,
                LauncherAccountJson.Default.LauncherCharacterArray, token).ConfigureAwait(false);
            // Rejects null entries, non-positive ids, bad names and duplicate ids. Example: ids 5,
            // 7, 5 give 2 distinct values against a length of 3, so the list throws.
            if (characters.Any(c => c is null || c.Id <= 0 || !IsDisplayName(c.Name)) ||
                characters.Select(c => c.Id).Distinct().Count() != characters.Length)
            {
                throw new InvalidDataException("The UCP returned an invalid character list.");
            }
            return characters;
        }

        internal async Task<LauncherProfileState?> GetProfileStateAsync(ServerProfile profile, CancellationToken token)
        {
            RequireSession(profile);
            try
            {
                var state = await client.SendAsync(
                    HttpMethod.Get, "profile-state?profile=" + profile.Key, this.token, null,
                    LauncherAccountJson.Default.LauncherProfileState, token).ConfigureAwait(false);
                // A null message passes. A message over 240 characters or with control characters
                // throws.
                if (state.Message is { } message && (message.Length > 240 || message.Any(char.IsControl)))
                {
                    throw new InvalidDataException("The UCP returned an invalid maintenance message.");
                }
                return state;
            }
            catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// A 404 gives null. The returned envelope is not validated here.
        /// </summary>
        internal async Task<ReleaseEnvelope?> GetModCatalogAsync(ServerProfile profile, CancellationToken token)
        {
            RequireSession(profile);
            try
            {
                return await client.SendAsync(
                    HttpMethod.Get, "mods/catalog?profile=" + profile.Key, this.token, null,
                    LauncherModsJson.Default.ReleaseEnvelope, token).ConfigureAwait(false);
            }
            catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>
        /// Streams the asset named by its SHA-256 into destination chunk by chunk, reading only the
        /// headers first so the body is not buffered. Size is enforced three ways: a declared
        /// Content-Length must equal file.Bytes, the running total may not pass it, and the final
        /// total must equal it. Bytes already written stay in destination when it throws.
        /// </summary>
        internal async Task CopyModAssetAsync(
            ServerProfile profile, LauncherModFile file, Stream destination,
            CancellationToken cancellationToken)
        {
            RequireSession(profile);
            using var request = new HttpRequestMessage(
                HttpMethod.Get, new Uri(client.api,
                    "mods/assets/" + file.Sha256 + "?profile=" + profile.Key));
            // Set by hand because this request bypasses SendAsync. For the same reason it carries
            // no Accept or no-store header.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await client.transport.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is { } length && length != file.Bytes)
            {
                throw new InvalidDataException("A FENVATOR mod download has the wrong size.");
            }
            using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var buffer = new byte[ResponseLimit];
            long total = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                // Example: with file.Bytes at 100000, a longer body throws as soon as the running
                // total passes 100000, before that chunk is written.
                if (total > file.Bytes)
                {
                    throw new InvalidDataException("A FENVATOR mod download was too large.");
                }
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            if (total != file.Bytes)
            {
                throw new InvalidDataException("A FENVATOR mod download did not finish.");
            }
        }

        /// <summary>
        /// Sends the profile and character over the IPv4 game client. The reply must echo both,
        /// expire in 1 to 60 seconds, and hold a 64-character lowercase hex ticket, which
        /// ConnectToGameAsync later hands to the relay.
        /// </summary>
        internal async Task<JoinTicket> RequestJoinAsync(ServerProfile profile, long characterId, CancellationToken token)
        {
            RequireSession(profile);
            if (characterId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(characterId));
            }

            var result = await client.SendAsync(
                HttpMethod.Post, "join-tickets", this.token, new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["profile"] = profile.Key,
                    ["character_id"] = characterId.ToString(CultureInfo.InvariantCulture)
                }), LauncherAccountJson.Default.JoinTicket, token, client.gameTransport).ConfigureAwait(false);
            if (result.Profile != profile.Key || result.CharacterId != characterId ||
                result.ExpiresIn is < 1 or > 60 || result.Ticket?.Length != 64 ||
                !result.Ticket.All(c => char.IsAsciiHexDigitLower(c)))
            {
                throw new InvalidDataException("The UCP returned an invalid join ticket.");
            }
            return result;
        }

        /// <summary>
        /// Creates a disposable nickname on a trusted named host. Local servers
        /// and unavailable authenticators fall back to game discovery.
        /// </summary>
        internal async Task<DirectJoinTicket?> TryRequestDirectJoinAsync(
            ServerProfile profile, long characterId, CancellationToken token)
        {
            RequireSession(profile);
            // Only the live profile can use direct play. The test profile returns null without
            // contacting the server.
            if (profile != ServerProfile.Live)
            {
                return null;
            }
            if (characterId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(characterId));
            }

            // Availability is checked again with the bearer token on each attempt, so once
            // DirectPlay is off this returns null and the caller uses its other path.
            var availability = await client.SendAsync(
                HttpMethod.Get, "availability", token: this.token, body: null,
                LauncherAccountJson.Default.AccountAvailability, token).ConfigureAwait(false);
            if (availability.Protocol is not 1 || !availability.DirectPlay)
            {
                return null;
            }

            var result = await client.SendAsync(
                HttpMethod.Post, "direct-join", this.token, new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["character_id"] = characterId.ToString(CultureInfo.InvariantCulture)
                }), LauncherAccountJson.Default.DirectJoinTicket, token,
                client.directGameTransport).ConfigureAwait(false);
            // The reply must echo the character, expire in 1 to 60 seconds, and carry a nickname
            // that passes IsDirectNickname.
            if (result.CharacterId != characterId || result.ExpiresIn is < 1 or > 60 ||
                !IsDirectNickname(result.Nickname))
            {
                throw new InvalidDataException("The UCP returned an invalid direct join.");
            }
            return result;
        }

        /// <summary>
        /// Polls direct-status every two seconds until the state is "spawned". "pending" and
        /// "claimed" keep waiting, and any other state throws. There is no attempt limit. Session
        /// expiry is checked only on entry, so the loop ends early only through cancellation, a
        /// failed request or an unknown state.
        /// </summary>
        internal async Task WaitForDirectSpawnAsync(DirectJoinTicket ticket, CancellationToken token)
        {
            RequireSession(ServerProfile.Live);
            if (!IsDirectNickname(ticket.Nickname))
            {
                throw new InvalidDataException("The direct join is invalid.");
            }
            while (true)
            {
                var state = await client.SendAsync(
                    HttpMethod.Post, "direct-status", this.token,
                    new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["nickname"] = ticket.Nickname
                    }), LauncherAccountJson.Default.DirectJoinState,
                    token, client.directGameTransport).ConfigureAwait(false);
                if (state.State == "spawned")
                {
                    return;
                }
                if (state.State is not ("pending" or "claimed"))
                {
                    throw new InvalidDataException("The UCP returned an invalid game connection state.");
                }
                await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
            }
        }

        internal Task<GameRelay> ConnectToGameAsync(
            ServerProfile profile, JoinTicket ticket, string gameFolder, CancellationToken token)
        {
            RequireSession(profile);
            if (ticket.Profile != profile.Key)
            {
                throw new InvalidDataException("The join ticket is for a different server.");
            }
            return GameRelay.ConnectAsync(
                new UriBuilder(new Uri(client.api, "play"))
                {
                    Scheme = "wss",
                    Port = client.api.Port
                }.Uri, ticket.Ticket, profile.Port, gameFolder, client.gameTransport, token);
        }

        /// <summary>
        /// Accepts only the two known profile values, compared by equality, after the expiry check.
        /// </summary>
        private void RequireSession(ServerProfile profile)
        {
            RequireSession();
            if (profile != ServerProfile.Live && profile != ServerProfile.Test)
            {
                throw new ArgumentException("Choose a FENVATOR server profile.", nameof(profile));
            }
        }

        private void RequireSession()
        {
            // Expiry is compared with the local UTC clock. An expired session throws before any
            // request is sent.
            if (HasExpired)
            {
                throw new InvalidOperationException("Sign in again to continue.");
            }
        }
    }

}
