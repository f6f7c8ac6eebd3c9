namespace MidgardPlusLauncher.Core;

/// One settings file's raw text — as read from its machine, or as fetched from
/// a server before anything has been written to this one.
public sealed record RemoteSettingsText(string Folder, string ModVersion, string Text, SettingsFile.Loaded List);
