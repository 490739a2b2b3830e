using Microsoft.Win32;

namespace GlanceSwitch.Platform;

/// <summary>Launch at sign-in through the user's Run key, starting this exe with --autostart.</summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "Glance Switch";

    private static string Command => $"\"{Environment.ProcessPath}\" --autostart";

    /// <summary>Reads back what is really set: true only while the Run key starts this exe.</summary>
    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is string command && string.Equals(command, Command, StringComparison.OrdinalIgnoreCase);
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                if (value) key.SetValue(Name, Command);
                else key.DeleteValue(Name, throwOnMissingValue: false);
            }
            catch (Exception error) when (error is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                AppLog.Write("autostart: " + error.Message);
            }
        }
    }
}
