/*
 * Covers the launcher's local settings and its game folder check. LauncherPreferences must
 * round-trip through Save and Read with optional mods kept per server profile, and missing or bad
 * files must read as defaults. GtaInstallation.Check must report the first missing piece of a
 * folder. A hand-built executable header lets the check read a real PE image. Each test gets its
 * own temporary folder, which Dispose deletes.
 */
using System.Reflection.PortableExecutable;
using Fenvator.Launcher;

namespace Fenvator.Launcher.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("fenvator-settings-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void PreferencesAreSavedAndReadBackWithOptionalModsPerProfile()
    {
        // The nested folders don't exist yet, so Save has to create them.
        var path = Path.Combine(folder, "FENVATOR", "Launcher", "settings.json");
        var saved = new LauncherPreferences
        {
            GtaFolder = @"C:\Games\GTA San Andreas",
            OpenMpPath = @"C:\open.mp\omp-launcher.exe",
            Nickname = "Maya_Reed",
            RememberedForumName = "maya",
            LightAppearance = true,
        };
        // Each profile gets a different mod, so the read-back shows the two lists stay separate.
        saved.OptionalMods(ServerProfile.Live).Add("night-lighting");
        saved.OptionalMods(ServerProfile.Test).Add("ambient-audio");
        saved.Save(path);

        var read = LauncherPreferences.Read(path);

        Assert.Equal(saved.GtaFolder, read.GtaFolder);
        Assert.Equal(saved.OpenMpPath, read.OpenMpPath);
        Assert.Equal("Maya_Reed", read.Nickname);
        Assert.Equal("maya", read.RememberedForumName);
        Assert.True(read.LightAppearance);
        Assert.Equal(["night-lighting"], read.OptionalMods(ServerProfile.Live));
        Assert.Equal(["ambient-audio"], read.OptionalMods(ServerProfile.Test));
        // No *.tmp file may be left in the settings folder once saving is done.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("{\"LiveOptionalMods\":null}")]
    public void MissingMalformedOrNullSettingsGiveDefaults(string? content)
    {
        var path = Path.Combine(folder, "settings.json");
        // The null case writes nothing, so Read meets a missing file. The others are broken JSON,
        // a JSON null and a null mod list, and each must still give empty lists, not null.
        if (content is not null) File.WriteAllText(path, content);

        var read = LauncherPreferences.Read(path);

        Assert.Null(read.GtaFolder);
        Assert.False(read.LightAppearance);
        Assert.Empty(read.OptionalMods(ServerProfile.Live));
        Assert.Empty(read.OptionalMods(ServerProfile.Test));
    }

    [Fact]
    public void GtaFolderCheckTellsWhatIsMissing()
    {
        // Both an empty path and a relative path are refused.
        Assert.False(GtaInstallation.Check("").Valid);
        Assert.False(GtaInstallation.Check("relative/gta").Valid);
        // The checks report in order: a missing folder is unavailable, an existing empty one lacks
        // the executable, and once the executable is written the data files come next.
        Assert.Contains("unavailable", GtaInstallation.Check(Path.Combine(folder, "missing")).Message);
        Assert.Contains("gta_sa.exe", GtaInstallation.Check(folder).Message);

        // 0x10B is the PE32 optional header magic; with an I386 machine this is the image the
        // check accepts.
        File.WriteAllBytes(Path.Combine(folder, "gta_sa.exe"), PortableExecutable(Machine.I386, 0x10B));
        Assert.Contains("data files are missing", GtaInstallation.Check(folder).Message);

        // Once these two files exist the folder passes, so they are the data files the check looks
        // for.
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        Directory.CreateDirectory(Path.Combine(folder, "models"));
        File.WriteAllText(Path.Combine(folder, "data", "gta.dat"), "");
        File.WriteAllText(Path.Combine(folder, "models", "gta3.img"), "");
        Assert.True(GtaInstallation.Check(folder).Valid);
    }

    [Theory]
    [InlineData(Machine.Amd64, 0x10B)]
    [InlineData(Machine.I386, 0x20B)]
    public void OnlyA32BitX86ImagePasses(Machine machine, ushort magic)
    {
        // The data files come first, so the executable's image type is the only thing left to
        // fail.
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        Directory.CreateDirectory(Path.Combine(folder, "models"));
        File.WriteAllText(Path.Combine(folder, "data", "gta.dat"), "");
        File.WriteAllText(Path.Combine(folder, "models", "gta3.img"), "");
        // One case pairs a 64-bit machine with the PE32 magic, the other a 32-bit machine with the
        // PE32+ magic. Both must fail, so the check tests machine and magic each on its own.
        File.WriteAllBytes(Path.Combine(folder, "gta_sa.exe"), PortableExecutable(machine, magic));

        var result = GtaInstallation.Check(folder);

        Assert.False(result.Valid);
        Assert.Contains("32-bit", result.Message);

        // Text in place of an image can't be read as PE headers, which the check reports as not
        // readable.
        File.WriteAllText(Path.Combine(folder, "gta_sa.exe"), "not an image");
        Assert.Contains("not a readable", GtaInstallation.Check(folder).Message);
    }

    /// <summary>The headers of an executable image with no sections: enough for PEReader.</summary>
    private static byte[] PortableExecutable(Machine machine, ushort magic)
    {
        // 224 and 240 are the PE32 and PE32+ optional header sizes, so the array ends exactly
        // where a section table would begin.
        var optionalSize = magic == 0x10B ? 224 : 240;
        // The DOS header (0x40 bytes), the four-byte PE signature, the 20-byte COFF header, then
        // the optional header.
        var image = new byte[0x40 + 4 + 20 + optionalSize];
        var writer = new BinaryWriter(new MemoryStream(image));
        writer.Write("MZ"u8);
        // Offset 0x3C of the DOS header holds where the PE signature starts, here right after the
        // DOS header at 0x40.
        writer.Seek(0x3C, SeekOrigin.Begin);
        writer.Write(0x40);
        writer.Write("PE\0\0"u8);
        writer.Write((ushort)machine);
        // Zero sections, then 8 zero bytes for timestamp and symbol table pointer, and 4 more for
        // the symbol count.
        writer.Write((ushort)0);
        writer.Write(0L);
        writer.Write(0);
        writer.Write((ushort)optionalSize);
        writer.Write((ushort)(Characteristics.ExecutableImage | Characteristics.Bit32Machine));
        // The magic is the first field of the optional header and decides whether PEReader reads
        // it as PE32 or PE32+.
        writer.Write(magic);
        // The data directory count sits at the end of the fixed part, before the 16 directories.
        writer.Seek(0x40 + 4 + 20 + optionalSize - 16 * 8 - 4, SeekOrigin.Begin);
        // For PE32 this lands at byte 92 of the 224-byte optional header (224 - 128 - 4), and at
        // 108 for PE32+, with the 16 eight-byte directories filling the last 128 bytes.
        writer.Write(16);
        return image;
    }
}
