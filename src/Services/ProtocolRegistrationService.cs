using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;

namespace JalraVo.Services;

/// <summary>
/// Регистрирует vortex:// в HKCU — запуск браузером без UAC.
/// </summary>
public static class ProtocolRegistrationService
{
    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                return;

            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\vortex");
            if (key is null)
                return;

            key.SetValue("", "URL:Vortex In-Game Protocol");
            // The empty "URL Protocol" value is what marks this class key as a URL scheme handler.
            key.SetValue("URL Protocol", "");

            using var icon = key.CreateSubKey("DefaultIcon");
            icon?.SetValue("", $"\"{exe}\",0");

            using var command = key.CreateSubKey(@"shell\open\command");
            // Windows substitutes the whole link for %1, and the quotes keep paths with spaces as
            // single arguments.
            command?.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch
        {
        }
    }
}
