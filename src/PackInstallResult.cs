using System.Collections.Generic;
using System.Text.Json;

namespace MidgardPlusLauncher.Core;

/// <summary>Result of folder commit-configs (copy/replace + backups).</summary>
public sealed record PackConfigResult(
    int Copied,
    int Replaced,
    int Unchanged,
    string? BackupFolder,
    IReadOnlyList<string> KeptMidgardPlus);

/// <summary>Result of installing one or more mod packages (and auto-committing configs).</summary>
public sealed record PackInstallResult(
    IReadOnlyList<string> Installed,
    PackConfigResult? Configs);
