// Stands in for the account service (UCP) under /api/launcher/: forum sign-in, sessions and
// remembered sign-ins, profiles, characters and portraits, maintenance notices, join tickets, direct
// joins and the play socket that carries the relay's datagrams to the game server.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Fenvator.Shared.Protocol;

namespace Fenvator.StandIn;

internal sealed record CharacterData(long Id, string Name, bool Eligible, int? Skin);
internal sealed record AccountData(string ForumName, string DisplayName, string Password,
    Dictionary<string, CharacterData[]> Characters);
internal sealed record ProfileData(string Hostname, string Gamemode, string Language, int MaximumPlayers,
    bool Maintenance, string? Message);
internal sealed record StandInData(bool DirectPlay, Dictionary<string, ProfileData> Profiles, AccountData[] Accounts);

public sealed class AccountService
{
    internal static readonly string[] ProfileKeys = ["live", "test"];
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip
    };
    private const int SessionSeconds = 3600;

    private readonly string skins;
    private readonly IPAddress gameAddress;
    private readonly ConcurrentDictionary<string, (bool On, string? Message)> maintenance = new();
    private readonly ConcurrentDictionary<string, (AccountData Account, DateTimeOffset Expires)> sessions = new();
    private readonly ConcurrentDictionary<string, AccountData> refreshTokens = new();
    private readonly ConcurrentDictionary<string, (AccountData Account, string Profile, DateTimeOffset Expires)> tickets = new();
    private readonly ConcurrentDictionary<string, DirectJoin> directJoins = new();

    internal AccountService(string dataFolder, IPAddress gameAddress)
    {
        Data = JsonSerializer.Deserialize<StandInData>(
            File.ReadAllText(Path.Combine(dataFolder, "accounts.json")), Json)!;
        skins = Path.Combine(dataFolder, "skins");
        this.gameAddress = gameAddress;
        DirectPlay = Data.DirectPlay;
        foreach (var (key, profile) in Data.Profiles) maintenance[key] = (profile.Maintenance, profile.Message);
    }

    internal StandInData Data { get; }

    /// <summary>Whether availability offers direct play (and direct-join is served).</summary>
    public bool DirectPlay { get; set; }

    public void SetMaintenance(string profile, bool on, string? message) => maintenance[profile] = (on, message);

    internal AccountData? Caller(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) &&
            sessions.TryGetValue(header[7..], out var session) && session.Expires > DateTimeOffset.UtcNow
            ? session.Account : null;
    }

    internal static string[] Profiles(AccountData account) =>
        [.. ProfileKeys.Where(account.Characters.ContainsKey)];

    /// <summary>Moves a direct join on by the game server's datagrams: pending to claimed to spawned.</summary>
    internal void AdvanceDirectJoin(string nickname, string from, string to)
    {
        if (directJoins.TryGetValue(nickname, out var join) && join.State == from &&
            (from != "pending" || join.Expires > DateTimeOffset.UtcNow))
            join.State = to;
    }

    internal void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/launcher");
        api.MapGet("/availability", (HttpContext context) =>
        {
            var caller = Caller(context);
            if (caller is null && context.Request.Headers.Authorization.Count > 0) return Results.Unauthorized();
            return Results.Json(new
            {
                Protocol = 1,
                NativeSignIn = true,
                PlayProfiles = caller is null ? ProfileKeys : Profiles(caller),
                StaySignedIn = true,
                DirectPlay
            }, Json);
        });
        api.MapPost("/sign-in", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            var account = Data.Accounts.FirstOrDefault(account =>
                account.ForumName.Equals(form["username"], StringComparison.OrdinalIgnoreCase));
            if (account is null || account.Password != form["password"]) return Results.Unauthorized();
            // Version 3 is the remembered (stay signed in) session and must be asked for as such.
            var stay = form["session_version"] == "3" && form["stay_signed_in"] == "1";
            if (!stay && form["session_version"] != "2") return Results.BadRequest();
            string? refresh = null;
            if (stay) refreshTokens[refresh = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32))] = account;
            return Results.Json(OpenSession(account, refresh), Json);
        });
        api.MapPost("/renew", async (HttpContext context) =>
        {
            var form = await context.Request.ReadFormAsync();
            return refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var account)
                ? Results.Json(OpenSession(account, null), Json) : Results.Unauthorized();
        });
        api.MapPost("/sign-out", async (HttpContext context) =>
        {
            // A refresh token revokes the remembered sign-in; a bearer token ends that session.
            var ended = context.Request.HasFormContentType
                ? refreshTokens.TryRemove((await context.Request.ReadFormAsync())["refresh_token"].ToString(), out _)
                : Caller(context) is not null && sessions.TryRemove(context.Request.Headers.Authorization.ToString()[7..], out _);
            return ended ? Results.Json(new { SignedOut = true }, Json) : Results.Unauthorized();
        });
        api.MapGet("/account", (HttpContext context) => Caller(context) is { } caller
            ? Results.Json(new { caller.DisplayName }, Json) : Results.Unauthorized());
        api.MapGet("/profiles", (HttpContext context) => Caller(context) is { } caller
            ? Results.Json(Profiles(caller), Json) : Results.Unauthorized());
        api.MapGet("/characters", (HttpContext context, string profile) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            if (!caller.Characters.TryGetValue(profile, out var characters)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            return Results.Json(characters.Select(character => new
            {
                character.Id, character.Name, character.Eligible, character.Skin,
                PortraitPath = PortraitPath(character.Skin)
            }), Json);
        });
        api.MapGet("/profile-state", (HttpContext context, string profile) =>
        {
            if (Caller(context) is null) return Results.Unauthorized();
            return maintenance.TryGetValue(profile, out var state)
                ? Results.Json(new { Maintenance = state.On, state.Message }, Json) : Results.NotFound();
        });
        api.MapPost("/join-tickets", async (HttpContext context) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            var form = await context.Request.ReadFormAsync();
            var profile = form["profile"].ToString();
            if (FindCharacter(caller, profile, form["character_id"]) is not { } character) return Results.NotFound();
            if (!character.Eligible) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var ticket = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            tickets[ticket] = (caller, profile, DateTimeOffset.UtcNow.AddSeconds(30));
            return Results.Json(new { Ticket = ticket, Profile = profile, CharacterId = character.Id, ExpiresIn = 30 }, Json);
        });
        api.MapPost("/direct-join", async (HttpContext context) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            if (!DirectPlay) return Results.NotFound();
            var form = await context.Request.ReadFormAsync();
            if (FindCharacter(caller, "live", form["character_id"]) is not { } character) return Results.NotFound();
            if (!character.Eligible) return Results.StatusCode(StatusCodes.Status403Forbidden);
            const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var nickname = "FENVATOR_" + RandomNumberGenerator.GetString(Letters, 15);
            directJoins[nickname] = new DirectJoin(caller, DateTimeOffset.UtcNow.AddSeconds(60));
            return Results.Json(new { Nickname = nickname, CharacterId = character.Id, ExpiresIn = 60 }, Json);
        });
        api.MapPost("/direct-status", async (HttpContext context) =>
        {
            if (Caller(context) is not { } caller) return Results.Unauthorized();
            var form = await context.Request.ReadFormAsync();
            if (!directJoins.TryGetValue(form["nickname"].ToString(), out var join) || join.Account != caller)
                return Results.NotFound();
            var state = join.State == "pending" && join.Expires <= DateTimeOffset.UtcNow ? "expired" : join.State;
            return Results.Json(new { State = state }, Json);
        });
        api.MapGet("/play", Play);
        app.MapGet("/static/theme/images/skins/{skin:int}.png", (int skin) =>
            File.Exists(Path.Combine(skins, $"{skin}.png"))
                ? Results.File(Path.Combine(skins, $"{skin}.png"), "image/png") : Results.NotFound());
    }

    private object OpenSession(AccountData account, string? refreshToken)
    {
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        sessions[token] = (account, DateTimeOffset.UtcNow.AddSeconds(SessionSeconds));
        return new
        {
            AccessToken = token, TokenType = "Bearer", ExpiresIn = SessionSeconds,
            account.DisplayName, RefreshToken = refreshToken
        };
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static CharacterData? FindCharacter(AccountData account, string profile, string? id) =>
        account.Characters.TryGetValue(profile, out var characters) && long.TryParse(id, out var number)
            ? characters.FirstOrDefault(character => character.Id == number) : null;

    /// <summary>The path form the launcher accepts, versioned by the image's own digest.</summary>
    private string? PortraitPath(int? skin)
    {
        var file = Path.Combine(skins, $"{skin}.png");
        return skin is null || !File.Exists(file) ? null
            : $"/static/theme/images/skins/{skin}.png?v={Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))[..16]}";
    }

    /// <summary>
    /// One WebSocket per single-use ticket: each binary message goes as one datagram from a UDP
    /// socket to the ticket's profile game server, and each datagram back as one message.
    /// </summary>
    private async Task Play(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest ||
            !context.WebSockets.WebSocketRequestedProtocols.Contains(PlayProtocol.SubProtocol))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        if (!tickets.TryRemove(context.Request.Headers[PlayProtocol.TicketHeader].ToString(), out var ticket) ||
            ticket.Expires <= DateTimeOffset.UtcNow)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync(PlayProtocol.SubProtocol);
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        udp.Connect(gameAddress, GameServer.Ports[ticket.Profile]);
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        var answers = Task.Run(async () =>
        {
            var buffer = new byte[65_536];
            while (!ended.IsCancellationRequested)
            {
                int read;
                // A refused datagram (nothing listening) shows up here; the next one may still pass.
                try { read = await udp.ReceiveAsync(buffer, ended.Token); }
                catch (SocketException) { continue; }
                await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, ended.Token);
            }
        });
        var message = new byte[PlayProtocol.MaximumDatagram];
        var close = WebSocketCloseStatus.NormalClosure;
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(message.AsMemory(), ended.Token);
                if (received.MessageType == WebSocketMessageType.Close) break;
                if (!received.EndOfMessage) { close = WebSocketCloseStatus.MessageTooBig; break; }
                if (received.MessageType != WebSocketMessageType.Binary || received.Count == 0)
                {
                    close = WebSocketCloseStatus.InvalidMessageType;
                    break;
                }
                await udp.SendAsync(message.AsMemory(0, received.Count), ended.Token);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
        ended.Cancel();
        try { await answers; } catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(close, null, CancellationToken.None);
    }

    private sealed class DirectJoin(AccountData account, DateTimeOffset expires)
    {
        internal AccountData Account { get; } = account;
        internal DateTimeOffset Expires { get; } = expires;
        internal volatile string State = "pending";
    }
}
