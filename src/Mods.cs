/*
 * Models a mod catalog as records read from JSON, and selects the files to fetch: those of
 * required mods plus mods the user opted into. Each mod can be wrapped in an option object whose
 * Enabled toggle raises change notifications.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenvator.Launcher;

internal sealed record LauncherModFile(string Path, string Sha256, long Bytes);

internal sealed record LauncherMod(
  string Id,
  string Name,
  string Description,
  [property: JsonRequired] bool Required,
  LauncherModFile[] Files);

internal sealed record LauncherModCatalog(
  int Protocol,
  string Kind,
  string Profile,
  long Revision,
  string Version,
  long Published,
  long Expires,
  LauncherMod[] Mods)
{
  /// <summary>
  /// Files are flattened in catalog order; a file listed by two selected mods appears twice.
  /// </summary>
  internal LauncherModFile[] SelectedFiles(IReadOnlySet<string> optional)
    => [.. Mods
      .Where(mod => mod.Required || optional.Contains(mod.Id))
      .SelectMany(mod => mod.Files)];
}

internal sealed record VerifiedModFile(LauncherModFile File, string CachedPath);

internal sealed class LauncherModOption(LauncherMod mod, bool enabled)
  : INotifyPropertyChanged
{
  private bool enabled = enabled;

  public LauncherMod Mod { get; } = mod;

  public string Name => Mod.Name;
  public string Description => Mod.Description;
  public string Size
    => LauncherMods.DescribeSize(Mod.Files.Sum(file => file.Bytes));

  public bool Enabled
  {
    get => enabled;
    set
    {
      // Returning early stops PropertyChanged firing when nothing changed.
      if (value == enabled) return;
      enabled = value;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled)));
    }
  }

  public event PropertyChangedEventHandler? PropertyChanged;
}
