/*
 * Adds or removes a per-user Windows login entry for this app by writing or deleting the KeyPulse
 * value under the current user's Run key.
 */
using Microsoft.Win32;

namespace KeyPulse.App.TrayIntegration;

public static class StartupService
{
    public static void Apply(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run", true)!;
        if (enabled)
        {
            string exe = Environment.ProcessPath ?? throw new InvalidOperationException("Executable path unavailable");
            var file = Path.GetFileNameWithoutExtension(exe);
            string command = "\"" + exe + "\"";
            // Under the dotnet host, the process path is the host itself, so the app's assembly
            // path is appended as its quoted argument.
            if (file.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                    command += " \"" + typeof(App).Assembly.Location + "\"";
            key.SetValue("KeyPulse", command);
        }
        else key.DeleteValue("KeyPulse", false);
    }
}
