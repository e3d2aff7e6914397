using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace MelsaRa.ShutUp10.Lib.Engine.Features
{
    /// <summary>
    /// Reads whether Microsoft Defender Tamper Protection is on. The state is cached until
    /// Invalidate is called.
    /// </summary>
    public class DefenderTamperProtection
    {
        public enum TamperProtectionState
        {
            Unknown,
            Off,
            On
        }

        private const string FeaturesKey = @"SOFTWARE\Microsoft\Windows Defender\Features";
        private const string TamperProtectionValue = "TamperProtection";

        private readonly object _lock = new();
        private TamperProtectionState? _state;

        public TamperProtectionState GetState()
        {
            lock (_lock)
            {
                _state ??= ReadState();
                return _state.Value;
            }
        }

        public void Invalidate()
        {
            lock (_lock)
                _state = null;
        }

        /// <summary>True unless Tamper Protection is known to be off.</summary>
        public bool MayBeOn() => GetState() != TamperProtectionState.Off;

        public string Describe() => GetState() switch
        {
            TamperProtectionState.On => "on",
            TamperProtectionState.Off => "off",
            _ => "in an unknown state",
        };

        /// <summary>
        /// Defender keeps the state in the TamperProtection value: bit 0 set (1 or 5) means on,
        /// 0 or 4 means off.
        /// </summary>
        private static TamperProtectionState ReadState()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(FeaturesKey, false);
                if (key?.GetValue(TamperProtectionValue) is int value)
                    return (value & 1) != 0 ? TamperProtectionState.On : TamperProtectionState.Off;
                return TamperProtectionState.Unknown;
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
                return TamperProtectionState.Unknown;
            }
        }
    }

    /// <summary>An installed application found by InstalledApplicationChecker.</summary>
    public class InstalledApplication
    {
        public InstalledApplication(string name, string? version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }

        public string? Version { get; }
    }

    /// <summary>
    /// Finds installed copies of this product's app, which keep their own user-context settings
    /// and may change the same registry values as the service.
    /// </summary>
    public static class InstalledApplicationChecker
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string ProductMarker = "ShutUp10";

        public static IReadOnlyList<InstalledApplication> GetInstalledApplications()
        {
            var found = new List<InstalledApplication>();
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using var uninstall = hive.OpenSubKey(UninstallKey, false);
                    if (uninstall == null)
                        continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using var app = uninstall.OpenSubKey(name, false);
                        if (app?.GetValue("DisplayName") is string displayName
                            && displayName.IndexOf(ProductMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            found.Add(new InstalledApplication(displayName, app.GetValue("DisplayVersion") as string));
                        }
                    }
                }
                catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
                {
                    // An unreadable hive lists nothing.
                }
            }
            return found;
        }
    }
}
