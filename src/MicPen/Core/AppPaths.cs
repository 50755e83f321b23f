/*
 * Fixed per-user folders: settings sit under the roaming ApplicationData folder, while logs and
 * models stay under the local application data folder. LogsDir can be reassigned from inside the
 * assembly; the other paths are built from the two base folders.
 */
using System.IO;

namespace MicPen.Core;

public static class AppPaths
{
    public static string RoamingDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MicPen");
    public static string LocalDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MicPen");

    public static string LogsDir { get; internal set; } = Path.Combine(LocalDir, "logs");
    public static string ModelsDir => Path.Combine(LocalDir, "models");
    public static string SettingsFile => Path.Combine(RoamingDir, "settings.json");
}
