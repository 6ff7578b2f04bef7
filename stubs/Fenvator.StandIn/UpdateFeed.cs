// Stands in for the launcher's update feed under /launcher/: release.json signed with the
// development key of the chosen channel for a package it is given, and the package by its SHA-256.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Fenvator.StandIn;

public sealed class UpdateFeed
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<string, string> signingKeys;
    private volatile Release? current;

    internal UpdateFeed(Dictionary<string, string> signingKeys) => this.signingKeys = signingKeys;

    /// <summary>From now on the feed offers this package, published now and valid for seven days.</summary>
    public void Publish(string packagePath, long revision, string channel = "live", bool required = false, bool rollback = false)
    {
        var package = File.ReadAllBytes(packagePath);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(package));
        // The version the launcher compares with the package's own product version, build metadata dropped.
        var version = FileVersionInfo.GetVersionInfo(packagePath).ProductVersion?.Split('+', 2)[0]
            ?? throw new InvalidDataException("The package has no product version.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Protocol = 1, Channel = channel, Platform = "win-x64", Revision = revision, Version = version,
            Sha256 = sha256, Bytes = package.LongLength, Published = now,
            Expires = now + (long)TimeSpan.FromDays(7).TotalSeconds, Required = required, Rollback = rollback
        }, Json);
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Payload = Convert.ToBase64String(payload),
            Signature = ModCatalogs.Sign(signingKeys[channel], payload)
        }, Json);
        current = new Release(envelope, sha256, package);
    }

    internal void Map(WebApplication app)
    {
        app.MapGet("/launcher/release.json", () => current is { } release
            ? Results.Bytes(release.Envelope, "application/json") : Results.NotFound());
        app.MapGet("/launcher/{sha256}.exe", (string sha256) => current is { } release && release.Sha256 == sha256
            ? Results.Bytes(release.Package, "application/octet-stream") : Results.NotFound());
    }

    private sealed record Release(byte[] Envelope, string Sha256, byte[] Package);
}
