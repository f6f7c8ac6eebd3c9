using System.Collections.Generic;
using FluentFTP;
using Renci.SshNet;

namespace MidgardPlusLauncher.Core;

/// <summary>Where the folder lives and how to get in (FTP/FTPS or SFTP/SSH).</summary>
public sealed record HostedTarget(string Protocol, string Host, int Port, string User, string Password, string Folder);

/// <summary>What the opening probe found in the folder: platform, BepInEx, installed mod version.</summary>
public sealed record HostedProbe(string Folder, string Platform, bool HasBepInEx, string InstalledVersion);

/// <summary>What an install or update changed: which files were removed and what stayed.</summary>
public sealed record HostedResult(int Uploaded, int KeptConfig, bool KeptHostBepInEx,
                                  IReadOnlyList<string> Removed,
                                  string? Platform, string StartScript, string Folder, string? ModVersion);
