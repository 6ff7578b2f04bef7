namespace Fenvator.Launcher;

/// <summary>Names of the files that ship beside the launcher executable.</summary>
internal static class Items
{
    internal const string Mta = "fenvator-demo.mta";
}
