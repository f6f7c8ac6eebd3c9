namespace MidgardPlusLauncher.Core;

/// <summary>A process as it was seen when listed.</summary>
public sealed record ProcessSnapshot(
    int Id,
    string Name,
    string? Path,
    string? CommandLine);

/// <summary>A running Valheim — the game, or a server of it. <paramref name="Path"/>
/// may be null.</summary>
public sealed record ValheimProcess(
    int Id,
    ValheimProcessKind Kind,
    string Name,
    string? Path,
    string? CommandLine,
    bool ForServer = false)
{
    /// <summary>The folder the executable runs from. Null when the path is unknown.</summary>
    public string? Folder => Path is null ? null : System.IO.Path.GetDirectoryName(Path);

    /// <summary>The world a server process was started with.</summary>
    public string? World => Kind == ValheimProcessKind.Server && CommandLine is not null
        ? ValheimProcesses.ParseServerArgs(CommandLine).World ?? ValheimProcesses.DefaultWorld
        : null;
}
