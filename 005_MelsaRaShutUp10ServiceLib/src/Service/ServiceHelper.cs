using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.ShutUp10.Service.Lib.Service;

/// <summary>
/// Service installation details kept by the service itself.
/// </summary>
public static class ServiceHelper
{
    private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services\";
    private const int AutomaticStart = 2;

    /// <summary>
    /// Makes an automatically started service start delayed (the SCM then starts it about
    /// delayMs after boot instead of with the boot-critical services). A service set to manual
    /// or disabled is left alone. True when the service is now set to delayed auto-start.
    /// </summary>
    public static bool TryEnsureAutoStartDelay(string serviceName, int delayMs)
    {
        using var key = Registry.LocalMachine.OpenSubKey(ServicesKeyPath + serviceName, true);
        if (key == null || key.GetValue("Start") is not int start || start != AutomaticStart)
        {
            Internals.Log?.Debug("ServiceHelper: {0} is not installed for automatic start - delayed start not set", serviceName);
            return false;
        }

        if (key.GetValue("DelayedAutostart") is int delayed && delayed == 1)
            return true;

        key.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
        Internals.Log?.Debug("ServiceHelper: {0} set to delayed automatic start (about {1} ms after boot)", serviceName, delayMs);
        return true;
    }
}
