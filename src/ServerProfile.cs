namespace LauncherUi;

/// <summary>
/// One of the two FENVATOR game servers. Key is the name the account service and the mod catalogs
/// use, Name is the short UI name (also the verification key's resource name), and Port is the
/// game port on the server, which the relay also listens on locally.
/// </summary>
internal sealed class ServerProfile
{
    internal static readonly ServerProfile Live = new("live", "Live", "FENVATOR Live", 7777);
    internal static readonly ServerProfile Test = new("test", "Test", "FENVATOR Test", 7778);

    private ServerProfile(string key, string name, string displayName, int port)
    {
        Key = key;
        Name = name;
        DisplayName = displayName;
        Port = port;
    }

    public string Key { get; }
    public string Name { get; }
    /// <summary>Public, because the profile picker binds to it.</summary>
    public string DisplayName { get; }
    public int Port { get; }

    public override string ToString() => DisplayName;
}
