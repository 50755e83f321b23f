/*
 * Opens a folder or a web address through the shell, and logs a warning instead of throwing when
 * that fails.
 */
using System.Diagnostics;
using System.IO;
using MicPen.Core;

namespace MicPen.UI;

internal static class UiHelpers
{
    public static void OpenFolder(string path)
    {
        try
        {
            // The folder is created first so Explorer is not pointed at a missing path, and the
            // quotes keep a path with spaces as one argument.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn($"フォルダを開けませんでした: {path}", ex);
        }
    }

    public static bool OpenUrl(Uri uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"ブラウザで開けませんでした: {uri}", ex);
            return false;
        }
    }
}
