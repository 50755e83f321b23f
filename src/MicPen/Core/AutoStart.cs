/*
 * Turns start-at-login on or off through the current user's Run registry key. The value stores the
 * quoted path of the running executable under a fixed name.
 */
namespace MicPen.Core;

public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MicPen";

    private static string Command => "\"" + Environment.ProcessPath + "\"";

    public static bool IsEnabled
    {
        get
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // Counts as on only when the stored command matches this executable's quoted path,
            // ignoring case, so an entry pointing at a copy elsewhere reads as off.
            return key?.GetValue(ValueName) is string value && string.Equals(value, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void Set(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            key.SetValue(ValueName, Command);
        }
        else if (key.GetValue(ValueName) != null)
        {
            // The value is deleted only when present, because deleting a missing value throws.
            key.DeleteValue(ValueName);
        }
        Log.Info("自動起動: " + (enabled ? "オン" : "オフ"));
    }
}
