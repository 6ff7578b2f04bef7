/*
 * Checks a chosen GTA San Andreas folder, builds a private copy of it under the launcher's storage
 * folder, and keeps that copy's mod files, vehicle paint jobs and pause-menu artwork in step with
 * a list of verified mod files. PrepareFenvatorGameAsync runs PreparePrivateCopy on a worker
 * thread while a DNS lookup runs alongside it. PreparePrivateCopy stages and validates the copy,
 * then calls SyncPrivateMods, which restores, deletes or replaces files and records the installed
 * paths in a manifest file inside the copy. Before a game file is read or replaced, the code
 * refuses reparse points and checks SHA-256 digests. Each file write goes to a temporary name in
 * the same folder and is then moved over the destination.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fenvator.Launcher;

static class GtaInstallation
{
    /// <summary>
    /// Uppercase hex SHA-256 digest that gta_sa.exe must match, in both the original folder and the
    /// private copy; it is compared with == against HashFile output, so letter case matters.
    /// </summary>
    const string SupportedGta = "25ACC5FBF4873D2E0406AF898CAD9ADAB6903CF5535A103FE65FB5C0E00F6BD2";
    /// <summary>
    /// Uppercase hex digest of samp.dll that SupportsConnectionLabel accepts.
    /// </summary>
    const string SupportedChatClient = "BCCDB297464BD382625635BE25585DF07A8FA6668BC0015650708E3EB4FFCD4B";
    /// <summary>
    /// Manifest resource that is written into the private copy as d3d9.dll.
    /// </summary>
    const string RendererResource = "Fenvator.Splash.Renderer";
    /// <summary>
    /// Every manifest resource whose name starts with this prefix is a splash image candidate, and
    /// exactly nine are required.
    /// </summary>
    const string ArtResourcePrefix = "Fenvator.Splash.Art.";
    /// <summary>
    /// Manifest inside a modded copy that lists installed mod paths, one relative path per line and
    /// separated by '\n'.
    /// </summary>
    const string ModPathsFile = "fenvator-mod-paths.txt";
    /// <summary>
    /// Upper bound on the number of selected mods, which is also used to size the manifest limit.
    /// </summary>
    const int MaximumModPaths = 512;
    /// <summary>
    /// Texture dictionary that ApplyPauseMenuTrim patches and that is then recorded as an installed
    /// path.
    /// </summary>
    const string PauseArtworkPath = "models/fronten2.txd";
    /// <summary>
    /// Vehicle archive whose slots receive paint jobs; selecting this path as a mod rules out paint
    /// jobs.
    /// </summary>
    const string VehicleArchivePath = "models/gta3.img";
    /// <summary>
    /// Mod paths under this prefix are not copied as files; their textures are written into the
    /// vehicle archive instead.
    /// </summary>
    const string VehicleLiveryPrefix = "models/fenvator-liveries/";
    /// <summary>
    /// Each pair names a file entry in the vehicle archive and the 256x256 DXT1 texture inside it
    /// that a paint job replaces.
    /// </summary>
    static readonly (string FileName, string TextureName)[] VehicleLiveries =
    [
        ("sultan1.txd", "sultan1body"),
        ("elegy1.txd", "elegy1body256")
    ];
    /// <summary>
    /// Lowercase hex digest that the pause-menu trim file must have, both in its mod metadata and
    /// when its bytes are hashed.
    /// </summary>
    const string ApprovedTestTrimHash =
        "c17fe593ffecc185252bc78b22b7e122480a460c116b1199ec1536f1cfe9484c";

    /// <summary>
    /// Top-level folders copied recursively into the staging copy; a folder missing from the
    /// original is skipped.
    /// </summary>
    static readonly string[] GameFolders =
    [
        "anim", "audio", "data", "models", "movies", "SAMP", "text"
    ];

    /// <summary>
    /// Root files copied into the staging copy when they exist in the original.
    /// </summary>
    static readonly string[] GameFiles =
    [
        "gta_sa.exe", "bass.dll", "eax.dll", "ogg.dll", "vorbis.dll", "vorbisFile.dll",
        "samp.dll", "samp.saa", "sampgui.png", "sampaux3.ttf", "gtaweap3.ttf", "mouse.png", "stream.ini"
    ];

    /// <summary>
    /// Returns (false, reason) on the first failed step: blank path, relative or missing folder, no
    /// gta_sa.exe, missing data files, or an executable that is not a 32-bit PE32 x86 image. It is
    /// also reused on the staging folder and the private copy.
    /// </summary>
    internal static (bool Valid, string Message) Check(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return (false, "Choose the folder where classic GTA San Andreas is installed.");

        try
        {
            // IsPathFullyQualified rejects relative paths such as "Games\\GTA", so a stored value
            // is never resolved against the current directory.
            if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
                return (false, "The saved folder is unavailable. Browse for the installation again.");

            string executable = Path.Combine(folder, "gta_sa.exe");
            if (!File.Exists(executable))
                return (false, "The folder must contain gta_sa.exe from the classic PC release.");

            if (!File.Exists(Path.Combine(folder, "data", "gta.dat"))
                || !File.Exists(Path.Combine(folder, "models", "gta3.img")))
                return (false, "GTA data files are missing. Choose the root of a complete installation.");

            using FileStream stream = File.OpenRead(executable);
            using PEReader image = new(stream);
            // Only the PE headers are inspected here; content is compared with SupportedGta later,
            // during preparation.
            var headers = image.PEHeaders;
            if (headers.CoffHeader.Machine != Machine.I386 || !headers.IsExe
                || headers.PEHeader is not { Magic: PEMagic.PE32 })
                return (false, "This executable does not match the classic 32-bit GTA installation.");

            return (true, "Classic GTA files found. Multiplayer compatibility will be checked when launching.");
        }
        catch (BadImageFormatException)
        {
            // PEReader throws BadImageFormatException for a file that is not a valid PE image.
            return (false, "gta_sa.exe is not a readable Windows executable.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only I/O, permission and argument errors become a message; any other exception still
            // reaches the caller.
            return (false, "The launcher could not read this folder. Choose a readable GTA installation.");
        }
    }

    /// <summary>
    /// Returns the private copy folder, or null with a message, plus an optional path that is set
    /// only when the file exists. A failed or unapproved DNS lookup yields a null directory even if
    /// the copy was prepared.
    /// </summary>
    internal static async Task<(string? Directory, string Message, string? DemoPath)> PrepareFenvatorGameAsync(
        string original, string storage, ServerProfile profile, CancellationToken cancellationToken,
        VerifiedModFile[]? mods = null)
    {
        // A null mod list is treated as empty, which still syncs an existing modded copy, removing
        // its previously installed mods.
        mods ??= [];
        IPAddress connectionAddress = ConnectionAddress.Endpoints[profile].Address;
        // The lookup starts before the copy so both run together; when the endpoint address is
        // IPAddress.None, the name from ConnectionAddress.UnresolvedName is resolved instead.
        Task<IPAddress[]> resolution = Dns.GetHostAddressesAsync(
            connectionAddress == IPAddress.None ? ConnectionAddress.UnresolvedName : connectionAddress.ToString(), cancellationToken);
        string? directory = await Task.Run(() => PreparePrivateCopy(original, storage, profile, mods, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        // The copy is awaited first, so an exception from it surfaces before any DNS failure.
        IPAddress[] addresses = await resolution.ConfigureAwait(false);
        // An empty result is rejected outright; otherwise loopback and IPAddress.Any entries are
        // filtered out before ConnectionAddress.TrustedResolution judges the rest.
        if (addresses.Length == 0 || !ConnectionAddress.TrustedResolution(connectionAddress,
                addresses.Where(address => !IPAddress.IsLoopback(address) && !address.Equals(IPAddress.Any))))
            return (null, "The FENVATOR server address resolved to an untrusted destination.", null);
        string message = directory == null
            ? "The launcher could not prepare a safe private GTA copy for the native FENVATOR overlay."
            : $"GTA multiplayer files are protected. Local files are prepared in a {(mods.Length > 0 ? "verified mod" : "compatibility")} copy.";
        // Looks next to the application for the file named by Launcher.Items.Mta and returns its
        // path only when it exists.
        string demoPath = Path.Combine(AppContext.BaseDirectory, Launcher.Items.Mta);
        return (directory, message, File.Exists(demoPath) ? demoPath : null);
    }

    /// <summary>
    /// Returns the private copy path, or null when a resource, digest, validation or image-size
    /// check fails, or when OpenMpClient.IsGtaRunning reports true. I/O exceptions,
    /// InvalidDataException and cancellation propagate to the caller.
    /// </summary>
    static string? PreparePrivateCopy(
        string original, string storage, ServerProfile profile, VerifiedModFile[] mods,
        CancellationToken cancellationToken)
    {
        Assembly assembly = typeof(GtaInstallation).Assembly;
        using Stream? renderer = assembly.GetManifestResourceStream(RendererResource);
        string[] artworks = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(ArtResourcePrefix, StringComparison.Ordinal))
            .ToArray();
        // All preconditions are checked before anything is created on disk.
        if (renderer == null || artworks.Length != 9
            || HashFile(Path.Combine(original, "gta_sa.exe")) != SupportedGta)
            return null;

        string storageRoot = Path.Combine(storage, "Game");
        // CheckLocalDirectory requires existing paths, so storageRoot is created before it is
        // checked.
        CheckLocalDirectory(storage);
        Directory.CreateDirectory(storageRoot);
        CheckLocalDirectory(storageRoot);
        CheckLocalDirectory(original);

        // Uppercasing makes "C:\\Games\\GTA\\" and "c:\\games\\gta" give the same identity and
        // therefore the same copy folder.
        string originalPath = Path.TrimEndingDirectorySeparator(original).ToUpperInvariant();
        string originalFingerprint = HashFile(Path.Combine(original, "samp.dll"));
        // The plain identity ties the copy to the install path and its samp.dll digest; the modded
        // identity also includes the server profile key, so each profile gets its own modded copy.
        string identity = $"{originalPath}|{originalFingerprint}", modIdentity = identity + "|" + profile.Key;
        string moddedTarget = Path.Combine(storageRoot, "s2-" + GameFingerprint(modIdentity));
        // Once an s2- copy exists it keeps being used even with no mods selected, so
        // SyncPrivateMods can restore originals over files from earlier mods.
        bool moddedGame = mods.Length > 0 || Directory.Exists(moddedTarget);
        string target = moddedGame ? moddedTarget : Path.Combine(storageRoot, "s1-" + GameFingerprint(identity));
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(target))
        {
            // The copy is built under a random staging name and moved into place only after
            // validation, so a partly copied folder never appears under an s1- or s2- name.
            string staging = Path.Combine(storageRoot, $"staging-{Guid.NewGuid():N}");
            Directory.CreateDirectory(staging);
            try
            {
                foreach (string file in GameFiles)
                {
                    string source = Path.Combine(original, file);
                    if (File.Exists(source)) CopyRegularFile(source, Path.Combine(staging, file), cancellationToken);
                }
                foreach (string folder in GameFolders)
                {
                    string source = Path.Combine(original, folder);
                    if (Directory.Exists(source)) CopyGameFolder(source, Path.Combine(staging, folder), cancellationToken);
                }
                // Recomputing both digests on the staged files catches a source that changed while
                // it was being copied.
                if (!Check(staging).Valid
                    || HashFile(Path.Combine(staging, "gta_sa.exe")) != SupportedGta
                    || HashFile(Path.Combine(staging, "samp.dll")) != originalFingerprint)
                    return null;
                if (moddedGame)
                    WritePrivateAsset(staging, ModPathsFile, Stream.Null, true);
                cancellationToken.ThrowIfCancellationRequested();
                Directory.Move(staging, target);
            }
            finally
            {
                // After a successful move the staging folder no longer exists; on any failure or
                // early return the partial copy is removed.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }

        CheckLocalDirectory(target);
        // An existing copy is validated again on every launch, because it may have been altered
        // since it was created.
        if (!Check(target).Valid || OpenMpClient.IsGtaRunning()
            || HashFile(Path.Combine(target, "gta_sa.exe")) != SupportedGta
            || HashFile(Path.Combine(target, "samp.dll")) != originalFingerprint)
            return null;
        cancellationToken.ThrowIfCancellationRequested();
        if (moddedGame) SyncPrivateMods(original, target, profile, mods, cancellationToken);
        using Stream artwork = assembly.GetManifestResourceStream(artworks[Random.Shared.Next(artworks.Length)])!;
        BitmapFrame frame = BitmapDecoder.Create(artwork, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        // The overlay buffer has a fixed size, so any other resolution aborts preparation.
        if (frame.PixelWidth != 1920 || frame.PixelHeight != 1080) return null;
        FormatConvertedBitmap converted = new(frame, PixelFormats.Bgra32, null, 0);
        // BGRA32 uses 4 bytes per pixel: a stride of 1920 × 4 = 7680 bytes, times 1080 rows, gives
        // 8,294,400 bytes.
        byte[] overlay = new byte[1920 * 4 * 1080];
        converted.CopyPixels(overlay, 1920 * 4, 0);
        using MemoryStream overlayStream = new(overlay, false);
        // The splash and renderer are rewritten on every launch, replacing whatever the copy held.
        WritePrivateAsset(target, "fenvator-splash.bgra", overlayStream);
        WritePrivateAsset(target, "d3d9.dll", renderer);
        return target;
    }

    /// <summary>
    /// Takes the first 24 hex characters, which is 96 bits, of the SHA-256 of the UTF-8 identity as
    /// a short folder-name suffix.
    /// </summary>
    static string GameFingerprint(string identity) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..24];

    /// <summary>
    /// Moves a modded copy from the paths listed in its manifest to the selected mods. It restores
    /// or deletes dropped files, rebuilds vehicle paint jobs, rewrites the manifest, copies new
    /// files, and writes the trimmed pause artwork. Invalid lists throw InvalidDataException before
    /// any file changes.
    /// </summary>
    static void SyncPrivateMods(
        string original, string target, ServerProfile profile, VerifiedModFile[] mods, CancellationToken token)
    {
        string manifest = Path.Combine(target, ModPathsFile);
        // Room for every mod, the pause artwork path added below, and each livery: 512 + 1 + 2 =
        // 515 paths.
        int totalModPaths = MaximumModPaths + 1 + VehicleLiveries.Length;
        LauncherMods.RequireOrdinaryPath(manifest);
        string[] previous;
        using (FileStream stream = File.OpenRead(manifest))
        using (StreamReader reader = new(stream))
        {
            // Byte limit before reading: 515 × 171 = 88,065 bytes.
            if (stream.Length > totalModPaths * 171)
                throw new InvalidDataException("The private GTA mod file list is too large.");
            previous = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
        HashSet<string> selected = mods.Select(mod => mod.File.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> installed = previous.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Duplicates are detected by comparing set size with array length; paths are compared
        // case-insensitively, so "a.txd" and "A.TXD" count as a duplicate.
        if (previous.Length > totalModPaths || installed.Count != previous.Length
            || previous.Any(path => !LauncherMods.AllowedDestination(path))
            || mods.Length > MaximumModPaths || selected.Count != mods.Length
            || selected.Any(path => !LauncherMods.AllowedDestination(path)))
            throw new InvalidDataException("The private GTA mod file list is invalid.");
        VerifiedModFile[] selectedLiveries = mods.Where(mod => IsVehicleLiveryPath(mod.File.Path)).ToArray();
        bool installedLiveries = installed.Any(IsVehicleLiveryPath);
        // Each livery mod must name exactly one known slot file, and liveries need the Test
        // profile with the vehicle archive itself left unmodded.
        if (selectedLiveries.Any(mod => !VehicleLiveries.Any(
                livery => mod.File.Path == VehicleLiveryPrefix + livery.FileName))
            || (selectedLiveries.Length > 0 && (profile != ServerProfile.Test || selected.Contains(VehicleArchivePath))))
            throw new InvalidDataException("The FENVATOR vehicle paint jobs require the Test profile and the original GTA vehicle archive.");
        byte[]? updatedArtwork = null;
        // The trim applies only on the Test profile, and only when the pause artwork is not itself
        // a selected mod; its patched bytes are computed now but written last.
        if (profile == ServerProfile.Test && !selected.Contains(PauseArtworkPath))
        {
            VerifiedModFile? pauseMenu = mods.FirstOrDefault(mod => mod.File is
                { Path: "models/fronten3.txd", Sha256: ApprovedTestTrimHash });
            if (pauseMenu != null)
            {
                token.ThrowIfCancellationRequested();
                updatedArtwork = ApplyPauseMenuTrim(Path.Combine(original, PauseArtworkPath), pauseMenu.CachedPath);
                // Adding the artwork path marks it as installed in the manifest, so a later run
                // without the trim restores the original.
                selected.Add(PauseArtworkPath);
            }
        }
        // Paths dropped since the last run go back to the original file, copied and checked
        // against that file's own digest, or are deleted when the original has none. Liveries are
        // skipped because they live inside the archive.
        foreach (string path in installed.Except(selected, StringComparer.OrdinalIgnoreCase))
        {
            if (IsVehicleLiveryPath(path)) continue;
            token.ThrowIfCancellationRequested();
            string source = Path.Combine(original, path), destination = Path.Combine(target, path);
            if (HasModFile(source)) ReplaceModFile(destination, source, HashFile(source), token);
            else
            {
                if (HasModFile(destination)) File.Delete(destination);
                RemoveEmptyModDirectories(original, target, path);
            }
        }
        if (installedLiveries || selectedLiveries.Length > 0)
        {
            // Before the archive is rewritten, the manifest lists both old and new livery paths,
            // so an interrupted rewrite still leaves every affected livery recorded for the next
            // run.
            IEnumerable<string> desired = selected.Union(installed.Where(IsVehicleLiveryPath), StringComparer.OrdinalIgnoreCase);
            if (!installed.SetEquals(desired)) WritePrivateModPaths(target, desired);
            SyncVehicleLiveries(original, target, selectedLiveries, token);
        }
        // The manifest is updated before the mod files are copied, so an interrupted copy leaves
        // every new path listed for restoration.
        if (!installed.SetEquals(selected))
        {
            token.ThrowIfCancellationRequested();
            WritePrivateModPaths(target, selected);
        }
        foreach (VerifiedModFile mod in mods.Where(mod => !IsVehicleLiveryPath(mod.File.Path)))
            ReplaceModFile(Path.Combine(target, mod.File.Path), mod.CachedPath, mod.File.Sha256, token);
        if (updatedArtwork != null)
        {
            token.ThrowIfCancellationRequested();
            string artworkPath = Path.Combine(target, PauseArtworkPath);
            // HashFile returns uppercase hex, matching the uppercase digest of the patched bytes,
            // so the artwork is rewritten only when missing or different.
            if (!HasModFile(artworkPath) || HashFile(artworkPath) != Convert.ToHexString(SHA256.HashData(updatedArtwork)))
            {
                using MemoryStream stream = new(updatedArtwork, false);
                WritePrivateAsset(Path.GetDirectoryName(artworkPath)!, Path.GetFileName(artworkPath), stream);
            }
        }
    }

    static bool IsVehicleLiveryPath(string path) =>
        path.StartsWith(VehicleLiveryPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sorting with an ordinal comparer gives the same file content for the same set of paths.
    /// </summary>
    static void WritePrivateModPaths(string target, IEnumerable<string> paths)
    {
        using MemoryStream content = new(Encoding.UTF8.GetBytes(
            string.Join('\n', paths.Order(StringComparer.Ordinal))));
        WritePrivateAsset(target, ModPathsFile, content, true);
    }

    /// <summary>
    /// Rebuilds the copy's vehicle archive from the original by overwriting each livery slot with
    /// either the original record or a record patched with the selected texture. Unselected
    /// liveries are therefore reverted too. The file is rewritten only when the archive lengths
    /// differ or a record differs from what is installed.
    /// </summary>
    static void SyncVehicleLiveries(
        string original, string target, VerifiedModFile[] selected, CancellationToken token)
    {
        string source = Path.Combine(original, VehicleArchivePath), destination = Path.Combine(target, VehicleArchivePath);
        if (!HasModFile(source) || !HasModFile(destination))
            throw new InvalidDataException("The GTA vehicle archive is missing.");
        List<(long Offset, byte[] Record)> patches = [];
        bool changed;
        using (FileStream current = File.OpenRead(source))
        using (FileStream patched = File.OpenRead(destination))
        {
            byte[] header = new byte[8];
            current.ReadExactly(header);
            // The header is a 4-byte tag followed by a little-endian entry count; each directory
            // entry is 32 bytes.
            int entries = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            const int entrySize = 32;
            if (!header.AsSpan(0, 4).SequenceEqual("VER2"u8) || entries is < 1 or > 32768)
                throw new InvalidDataException("The GTA vehicle archive format is unsupported.");
            byte[] directory = new byte[entries * entrySize];
            current.ReadExactly(directory);
            changed = current.Length != patched.Length;
            foreach ((string fileName, string textureName) in VehicleLiveries)
            {
                token.ThrowIfCancellationRequested();
                byte[] name = Encoding.ASCII.GetBytes(fileName);
                long offset = -1;
                for (int index = 0; index < directory.Length; index += entrySize)
                {
                    Span<byte> entry = directory.AsSpan(index, entrySize);
                    // The slot name starts at entry byte 8 and must be followed by a zero byte, so
                    // "sultan1.txd" does not match a longer name with the same prefix.
                    if (!entry.Slice(8, name.Length).SequenceEqual(name) || entry[8 + name.Length] != 0) continue;
                    // A second match, or a size other than 17 in the uint16 at entry byte 4, is
                    // rejected; the uint32 at byte 0 is multiplied by 2048 to give the byte
                    // offset, and 17 × 2048 = 34,816 bytes is the record read below.
                    if (offset >= 0 || BinaryPrimitives.ReadUInt16LittleEndian(entry[4..]) != 17)
                        throw new InvalidDataException("The GTA vehicle paint job slot is unsupported.");
                    offset = (long)BinaryPrimitives.ReadUInt32LittleEndian(entry) * 2048;
                }
                // The record must lie after the directory, end within the file, and not overlap a
                // record already found.
                if (offset < directory.Length + header.Length || offset > current.Length - 34816
                    || patches.Any(patch => Math.Abs(patch.Offset - offset) < 34816))
                    throw new InvalidDataException("The GTA vehicle paint job slot is missing or invalid.");
                byte[] record = new byte[34816];
                current.Position = offset;
                current.ReadExactly(record);
                VerifiedModFile? mod = selected.FirstOrDefault(mod => mod.File.Path == VehicleLiveryPrefix + fileName);
                if (mod != null)
                {
                    byte[] dictionary = ReadTextureDictionary(mod.CachedPath);
                    // The signed dictionary must be exactly 32,936 bytes, and its digest is
                    // compared case-insensitively with the mod's SHA-256.
                    if (dictionary.Length != 32936 || !Convert.ToHexString(SHA256.HashData(dictionary))
                            .Equals(mod.File.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("A FENVATOR vehicle paint job did not match its signed file.");
                    byte[] textureBytes = Encoding.ASCII.GetBytes(textureName);
                    // The first 32,936 bytes of the slot must parse as a whole dictionary; the
                    // returned span aliases the record, so copying into it patches the record.
                    // Pixel data for 256x256 DXT1 is 256 × 256 / 2 = 32,768 bytes.
                    Span<byte> textureData = ReadDxt1Texture(record.AsSpan(0, 32936), textureBytes, 256, 256);
                    ReadDxt1Texture(dictionary, textureBytes, 256, 256).CopyTo(textureData);
                }
                // Once one difference is found, the remaining records are not compared.
                if (!changed)
                {
                    byte[] installed = new byte[34816];
                    patched.Position = offset;
                    patched.ReadExactly(installed);
                    changed = !record.AsSpan().SequenceEqual(installed);
                }
                patches.Add((offset, record));
            }
        }
        if (!changed) return;
        string temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".fenvator-vehicle-{Guid.NewGuid():N}");
        try
        {
            // The temporary archive starts as a fresh copy of the original, then each record is
            // written at its offset and flushed to disk before it replaces the destination.
            CopyRegularFile(source, temporary, token);
            using (FileStream file = new(temporary, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                foreach ((long offset, byte[] record) in patches)
                {
                    token.ThrowIfCancellationRequested();
                    file.Position = offset;
                    file.Write(record);
                }
                file.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            File.Move(temporary, destination, true);
        }
        finally
        {
            // File.Delete does nothing when the file is gone, as it is after a successful move.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns the original pause artwork dictionary with trim pixels copied into its 512x256 DXT1
    /// texture "back8"; the spans alias the artwork array, so the returned bytes carry the changes.
    /// DXT1 stores 4x4-pixel blocks in 8 bytes, so a block row of "back8" is 128 × 8 = 1024 bytes.
    /// </summary>
    static byte[] ApplyPauseMenuTrim(string originalArtwork, string signedTrim)
    {
        byte[] artwork = ReadTextureDictionary(originalArtwork), trim = ReadTextureDictionary(signedTrim);
        string digest = Convert.ToHexStringLower(SHA256.HashData(trim));
        if (digest != ApprovedTestTrimHash)
            throw new InvalidDataException("The FENVATOR pause-menu trim did not match its signed SHA-256 digest.");
        Span<byte> back = ReadDxt1Texture(artwork, "back8"u8, 512, 256);
        Span<byte> top = ReadDxt1Texture(trim, "back8_top"u8, 512, 32);
        Span<byte> right = ReadDxt1Texture(trim, "back8_right"u8, 32, 64);
        // The first 4096 bytes of "back8_top" are four block rows, 16 pixel rows, placed at block
        // rows 2 to 5 of "back8".
        top[..4096].CopyTo(back[2048..]);
        // "back8_right" is 32 pixels wide, which is 8 blocks or 64 bytes per block row, and has 16
        // block rows; row % 16 repeats it down block rows 6 to 63. Each step copies bytes 32 to
        // 63, the right four blocks, to byte 984 of the row, which is block 123, pixels 492 to
        // 507.
        for (int row = 6; row < 64; row++)
        {
            const int source = 64 - 32, destination = 1024 - 32 - 8;
            right.Slice(row % 16 * 64 + source, 32)
                .CopyTo(back.Slice(row * 1024 + destination, 32));
        }
        return artwork;
    }

    static byte[] ReadTextureDictionary(string path)
    {
        LauncherMods.RequireOrdinaryPath(path);
        using FileStream file = File.OpenRead(path);
        // Files under 12 bytes or over 8 MiB are rejected before a buffer of the file's length is
        // allocated.
        if (file.Length is < 12 or > 8 * 1024 * 1024)
            throw new InvalidDataException("The GTA texture dictionary is an unexpected size.");
        byte[] bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Returns the pixel data of the named DXT1 texture as a slice of the dictionary, so writes
    /// change the caller's buffer. The dictionary must be a single chunk of type 0x16 filling the
    /// whole buffer; items of type 0x15 are searched for the name. If a texture has the right name
    /// but the wrong format, size or level count, the search stops and throws.
    /// </summary>
    static Span<byte> ReadDxt1Texture(Span<byte> dictionary, ReadOnlySpan<byte> name, int width, int height)
    {
        int dictionaryOffset = 0;
        Span<byte> contents = ReadTextureChunk(dictionary, ref dictionaryOffset, out uint type);
        if (type != 0x16 || dictionaryOffset != dictionary.Length)
            throw new InvalidDataException("Invalid GTA texture dictionary.");
        for (int contentOffset = 0; contentOffset < contents.Length;)
        {
            Span<byte> item = ReadTextureChunk(contents, ref contentOffset, out uint itemType);
            if (itemType != 0x15) continue;
            int structOffset = 0;
            Span<byte> texture = ReadTextureChunk(item, ref structOffset, out uint textureType);
            if (textureType != 1 || texture.Length < 92)
                throw new InvalidDataException("Invalid GTA texture record.");
            Span<byte> encoded = texture.Slice(8, 32);
            // The name sits in 32 zero-terminated bytes at offset 8; with no terminator IndexOf
            // returns -1, which never equals a name length, so the item is skipped.
            int nameLength = encoded.IndexOf((byte)0);
            if (nameLength != name.Length || !encoded[..nameLength].SequenceEqual(name)) continue;
            // DXT1 uses half a byte per pixel; for 512x256 that is 65,536 bytes, and the record
            // must be exactly 92 header bytes plus that.
            int expected = width * height / 2;
            if (BinaryPrimitives.ReadInt32LittleEndian(texture) != 9
                || !texture.Slice(76, 4).SequenceEqual("DXT1"u8)
                || BinaryPrimitives.ReadUInt16LittleEndian(texture[80..]) != width
                || BinaryPrimitives.ReadUInt16LittleEndian(texture[82..]) != height
                || texture[85] != 1 || BinaryPrimitives.ReadInt32LittleEndian(texture[88..]) != expected
                || texture.Length != 92 + expected) break;
            return texture[92..];
        }
        throw new InvalidDataException("The GTA texture format is unsupported.");
    }

    /// <summary>
    /// Reads a 12-byte chunk header at offset: a uint32 type, an int32 length, and four bytes that
    /// are not used. It advances offset past the chunk and returns its body, which lies wholly
    /// inside bytes.
    /// </summary>
    static Span<byte> ReadTextureChunk(Span<byte> bytes, scoped ref int offset, out uint type)
    {
        Span<byte> header = bytes[offset..];
        if (header.Length < 12) throw new InvalidDataException("Incomplete GTA texture chunk.");
        type = BinaryPrimitives.ReadUInt32LittleEndian(header);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        if (length < 0 || length > header.Length - 12)
            throw new InvalidDataException("Invalid GTA texture chunk size.");
        offset += 12 + length;
        return header.Slice(12, length);
    }

    /// <summary>
    /// Walks up from the file's folder, deleting each empty folder in the copy, and stops at
    /// "models" or "audio", at a folder that also exists in the original, or at a non-empty folder.
    /// For "models/a/b/c.txd" it tries "models\\a\\b", then "models\\a". A file with no folder
    /// yields "", which combines to the original root, which exists, so the loop returns.
    /// </summary>
    static void RemoveEmptyModDirectories(string original, string target, string path)
    {
        string? directory = Path.GetDirectoryName(path);
        while (directory is not ("models" or "audio"))
        {
            if (Directory.Exists(Path.Combine(original, directory!))) return;
            string installed = Path.Combine(target, directory!);
            if (Directory.Exists(installed))
            {
                if (Directory.EnumerateFileSystemEntries(installed).Any()) return;
                Directory.Delete(installed);
            }
            directory = Path.GetDirectoryName(directory);
        }
    }

    /// <summary>
    /// True for an existing file, false when the file or its folder is missing; a folder at the
    /// path throws instead of being treated as absent.
    /// </summary>
    static bool HasModFile(string path)
    {
        LauncherMods.RequireOrdinaryPath(path);
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
                throw new IOException("A GTA mod path is occupied by a folder.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Puts a file with the given digest at destination, doing nothing when one is already there.
    /// The copy is checked before it replaces the destination, so a mismatched source never
    /// overwrites it.
    /// </summary>
    static void ReplaceModFile(string destination, string source, string hash, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (HasModFile(destination) && HashFile(destination).Equals(hash, StringComparison.OrdinalIgnoreCase)) return;
        string? parent = Path.GetDirectoryName(destination);
        Directory.CreateDirectory(parent!);
        CheckLocalDirectory(parent!);
        string temporary = Path.Combine(parent!, $".fenvator-mod-{Guid.NewGuid():N}");
        try
        {
            CopyRegularFile(source, temporary, token);
            if (!HashFile(temporary).Equals(hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A GTA mod file did not match the expected SHA-256 digest.");
            File.Move(temporary, destination, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// FileShare.None makes this an exclusive lock: another open while the returned stream is held
    /// throws IOException, and the caller releases it by disposing the stream.
    /// </summary>
    internal static FileStream LockLaunch(string storage)
    {
        Directory.CreateDirectory(storage);
        CheckLocalDirectory(storage);
        return new FileStream(Path.Combine(storage, "launch.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    internal static bool SupportsConnectionLabel(string folder)
    {
        // A missing samp.dll raises FileNotFoundException, an IOException, so it counts as
        // unsupported instead of failing.
        try { return HashFile(Path.Combine(folder, "samp.dll")) == SupportedChatClient; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    // ASI, DLL and EXE files are skipped so a copied plugin cannot become a code injection path.
    static void CopyGameFolder(string source, string destination, CancellationToken cancellationToken)
    {
        CheckLocalDirectory(source);
        Directory.CreateDirectory(destination);
        // AttributesToSkip leaves linked files and folders out of the enumeration entirely.
        EnumerationOptions options = new() { AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (string file in Directory.EnumerateFiles(source, "*", options))
        {
            string extension = Path.GetExtension(file);
            if (!extension.Equals(".asi", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
                CopyRegularFile(file, Path.Combine(destination, Path.GetFileName(file)), cancellationToken);
        }
        foreach (string directory in Directory.EnumerateDirectories(source, "*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            CopyGameFolder(directory, Path.Combine(destination, Path.GetFileName(directory)), cancellationToken);
        }
    }

    // Never read through a linked source or overwrite an existing destination.
    static void CopyRegularFile(string source, string destination, CancellationToken cancellationToken)
    {
        RejectLink(source);
        using FileStream input = File.OpenRead(source);
        using FileStream output = new(destination, FileMode.CreateNew);
        // The async copy is waited on synchronously so the token can still interrupt a large file;
        // callers run on a worker thread.
        input.CopyToAsync(output, cancellationToken).GetAwaiter().GetResult();
    }

    static void CheckLocalDirectory(string path)
    {
        // Checks the path and every parent up to the root; the path must exist, or
        // File.GetAttributes throws.
        for (DirectoryInfo? current = new(path); current != null; current = current.Parent) RejectLink(current.FullName);
    }

    static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("GTA artwork paths must use local files and directories.");
    }

    static string HashFile(string path)
    {
        RejectLink(path);
        using FileStream stream = File.OpenRead(path);
        // Convert.ToHexString returns uppercase hex, so only case-insensitive or uppercase
        // comparisons match.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Writes content under a random dot-prefixed name in the same folder, then moves it over the
    /// destination, replacing an existing file. The durable flag also forces the bytes to disk
    /// before the move.
    /// </summary>
    static void WritePrivateAsset(string folder, string name, Stream content, bool durable = false)
    {
        string destination = Path.Combine(folder, name);
        string temporary = Path.Combine(folder, $".asset-{Guid.NewGuid():N}");
        try
        {
            using (FileStream temporaryFile = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                content.CopyTo(temporaryFile);
                if (durable) temporaryFile.Flush(true);
            }
            File.Move(temporary, destination, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only clears a
            // failed write.
            File.Delete(temporary);
        }
    }
}
