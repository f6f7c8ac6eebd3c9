/*
 * Holds a link's path, its target, whether the target exists, and the target's version.
 */
using System.IO;

namespace MidgardPlusLauncher.Core
{
    public sealed record LinkInfo(
        string Path,
        string Target,
        bool TargetExists,
        string TargetVersion);
}
