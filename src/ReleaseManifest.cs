/*
 * Checks signed launcher release metadata and then checks the downloaded update executable against
 * it. A JSON envelope holds a base64 payload and a DER ECDSA signature. The payload is verified
 * with a PEM public key embedded for the channel, then parsed, and its fields are checked against
 * this build's channel, platform and time window. Channel, installed revision and feed root come
 * from assembly metadata when the type is initialized, so a bad or unknown value throws on first
 * use. A verified release then offers CheckVersion for the running executable and CheckPackage for
 * the downloaded file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenvator.Launcher;

internal sealed record ReleaseEnvelope(string Payload, string Signature);

internal sealed record LauncherRelease(
    int Protocol,
    string Channel,
    string Platform,
    long Revision,
    string Version,
    string Sha256,
    long Bytes,
    long Published,
    long Expires,
    bool Required,
    bool Rollback)
{
    internal const int ManifestLimit = 64 * 1024;
    /// <summary>
    /// 350 shifted left by 20 is 350 MiB, which is 367,001,600 bytes.
    /// </summary>
    internal const long PackageLimit = 350L << 20;
    internal const string PointerName = "release.json";
    internal static readonly string ChannelName =
        Metadata("FenvatorUpdateChannel") switch
        {
            "Live" => "live",
            "Test" => "test",
            _ => throw new InvalidOperationException("Invalid launcher release channel.")
        };
    /// <summary>
    /// NumberStyles.None accepts only digits, so a sign, whitespace or an empty value throws.
    /// </summary>
    internal static readonly long InstalledRevision =
        long.Parse(Metadata("FenvatorUpdateRevision"), NumberStyles.None, CultureInfo.InvariantCulture);
    internal static readonly string FeedRoot = Metadata("FenvatorUpdateFeed");

    internal string PackageName => Sha256 + ".exe";

    internal static LauncherRelease Verify(byte[] manifest, DateTimeOffset now,
        bool allowExpired = false) => Verify(manifest, now, ChannelName, allowExpired);

    /// <summary>
    /// On a live build, a manifest that fails live verification is tried again with the test key
    /// and channel. It is accepted only as a non-rollback release whose revision equals the
    /// installed one. A FormatException from bad base64 is not caught here, so it is not retried.
    /// </summary>
    internal static LauncherRelease VerifyStartup(byte[] manifest, DateTimeOffset now)
    {
        try { return Verify(manifest, now, false); }
        catch (InvalidDataException) when (ChannelName == "live")
        {
            var release = Verify(manifest, now, "test", false);
            if (release.Rollback || release.Revision != InstalledRevision)
                throw new InvalidDataException(
                    "This release cannot move the launcher to the shared update feed.");
            return release;
        }
    }

    private static LauncherRelease Verify(byte[] manifest, DateTimeOffset now,
        string channel, bool allowExpired)
    {
        // Rejects both an empty manifest and one over 65,536 bytes before any parsing.
        if (manifest.Length is > ManifestLimit or 0)
            throw new InvalidDataException("Invalid release metadata length.");
        var envelope = JsonSerializer.Deserialize(manifest,
                LauncherReleaseJson.Default.ReleaseEnvelope)
            ?? throw new InvalidDataException("Missing release signature.");
        if (string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
            throw new InvalidDataException("Missing signed release data.");
        var payload = Convert.FromBase64String(envelope.Payload);
        var signature = Convert.FromBase64String(envelope.Signature);
        using var key = ECDsa.Create();
        // Only "live" selects the Live key, and every other channel uses the Test resource.
        key.ImportFromPem(ReadVerificationKey(channel == "live" ? "Live" : "Test").AsSpan());
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("Release metadata signature did not match.");
        var value = JsonSerializer.Deserialize(payload,
                LauncherReleaseJson.Default.LauncherRelease)
            ?? throw new InvalidDataException("Invalid signed release data.");
        var seconds = now.ToUnixTimeSeconds();
        // Lower bound in Unix seconds for Published.
        var oldest = 1_546_300_800;
        // Sha256 must be exactly 64 lowercase hex digits. Published may be up to 300 seconds ahead
        // of now to allow for clock skew. allowExpired skips only the check against now, so
        // Expires must still fall after Published and within 31 days (2,678,400 seconds).
        var invalid = value.Protocol != 1 || value.Channel != channel
                      || value.Platform != "win-x64" || value.Revision <= 0
                      || !IsVersion(value.Version)
                      || value.Sha256?.Length != 64
                      || value.Sha256.Any(c => !Uri.IsHexDigit(c) || char.IsUpper(c))
                      || value.Bytes is <= 0 or > PackageLimit
                      || value.Published < oldest || value.Published > seconds + 300
                      || (!allowExpired && value.Expires <= seconds)
                      || value.Expires <= value.Published
                      || value.Expires - value.Published >
                          TimeSpan.FromDays(31).TotalSeconds;
        if (invalid)
            throw new InvalidDataException("Signed release is expired, malformed, or for a different launcher.");
        return value;
    }

    /// <summary>
    /// A lower signed version than the executable's is allowed only with Rollback; for example,
    /// 2.4.0 against 2.5.1 throws unless Rollback is set.
    /// </summary>
    internal void CheckVersion(string executable)
    {
        var current = ProductVersion(executable);
        if (System.Version.Parse(Version) < System.Version.Parse(current)
            && !Rollback) throw new InvalidDataException(
                "This release would downgrade the launcher without rollback approval.");
    }

    internal void CheckPackage(string package)
    {
        using var stream = File.OpenRead(package);
        // The hash reads the whole stream, and the product version is then read from the file
        // path.
        if (stream.Length != Bytes || !Hash(stream).Equals(Sha256, StringComparison.Ordinal)
            || ProductVersion(package) != Version)
            throw new InvalidDataException("The update executable did not match the signed release.");
    }

    internal static string Hash(Stream stream) => Convert.ToHexStringLower(
        System.Security.Cryptography.SHA256.HashData(stream));

    private static bool IsVersion(string? text) =>
        System.Version.TryParse(text, out var version) && version.Build >= 0
        && version.Revision < 0 && version.ToString(3) == text;

    private static string ProductVersion(string file)
    {
        // Drops anything after the first '+', so "1.2.3+abc" becomes "1.2.3".
        var text = FileVersionInfo.GetVersionInfo(file).ProductVersion?.Split('+', 2)[0];
        if (!IsVersion(text)) throw new InvalidDataException("The executable has an invalid product version.");
        return text!;
    }

    /// <summary>
    /// Single throws if the key is missing or appears twice, and a null value becomes an empty
    /// string.
    /// </summary>
    private static string Metadata(string key) => typeof(LauncherRelease).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == key)
        .Value ?? "";

    internal static string ReadVerificationKey(string channel)
    {
        using var stream = typeof(LauncherRelease).Assembly.GetManifestResourceStream(
                "Fenvator.Release." + channel + ".PublicKey")
            ?? throw new InvalidOperationException("Missing launcher update verification key.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

internal sealed record UpdateReceipt(long Applied, long Failed, long Required);
