/*
 * Points the current user's WinINet proxy at a local HTTP port and later puts the user's own
 * settings back. Enable saves the original registry values to a JSON backup file only if none
 * exists yet, then writes its own server and bypass list. RestoreIfApplied writes the saved values
 * back and deletes the backup. Both methods lock on one object and end by notifying WinINet. The
 * backup file, not the in-memory flag, decides whether a restore is due, so settings left by a
 * crashed session can still be restored after a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using App.Services;
using Microsoft.Win32;
using Resources;
using tabletka.Models;

namespace tabletka.Services;

/// <summary>
/// Временная настройка системного прокси Windows (WinINet) на локальный HTTP-порт
/// с сохранением и последующим восстановлением исходных пользовательских настроек.
/// </summary>
public static class WindowsSystemProxyService
{
    /// <summary>
    /// Serializes Enable and RestoreIfApplied so a backup is never written while another call is
    /// restoring it.
    /// </summary>
    private static readonly object _sync = new();

    private static readonly string _vpnDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        UiStrings.ProgramFolder(),
        UiStrings.VpnSubFolder());

    /// <summary>
    /// The presence of this file means "our proxy may be active"; both public methods branch on
    /// File.Exists rather than on IsAppliedByTabletka.
    /// </summary>
    private static readonly string _backupFile = Path.Combine(_vpnDir, UiStrings.ProxyBackupFileName());

    /// <summary>
    /// Serialized snapshot of the three registry values as they were before the first Enable, plus
    /// the server address that Enable wrote.
    /// </summary>
    private sealed class ProxyBackupState
    {
        public string AppliedServer { get; set; } = string.Empty;

        public int ProxyEnable { get; set; }
        /// <summary>
        /// Null when the registry value was missing or not a string; RestoreIfApplied then deletes
        /// the value instead of writing it.
        /// </summary>
        public string? ProxyServer { get; set; }
        public string? ProxyOverride { get; set; }
    }

    private const string InternetSettingsPath =
        @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(
        IntPtr hInternet,
        int dwOption,
        IntPtr lpBuffer,
        int dwBufferLength);

    private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
    private const int INTERNET_OPTION_REFRESH = 37;

    /// <summary>
    /// In-memory only: after a process restart it is false even if the backup file and our registry
    /// values remain.
    /// </summary>
    public static bool IsAppliedByTabletka { get; private set; }

    /// <summary>
    /// Returns false if the Internet Settings key cannot be opened or any step throws; the error is
    /// logged, not rethrown.
    /// </summary>
    public static bool Enable(
        int httpPort,
        VpnRoutingMode routingMode,
        IEnumerable<string>? customDirectDomains = null,
        IEnumerable<string>? customProxyDomains = null,
        IEnumerable<string>? customBlockDomains = null)
    {
        lock (_sync)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, writable: true);
                if (key == null) return false;

                string mixedServer = $"{UiStrings.ProxyLoopbackPrefix()}{httpPort}";

                // The backup is taken only once, so a second Enable with another port keeps the
                // user's original settings, not the first call's values.
                if (!File.Exists(_backupFile))
                {
                    // A missing ProxyEnable value is saved as 0.
                    int backupEnable = Convert.ToInt32(key.GetValue(UiStrings.ProxyEnableValueName()) ?? 0);
                    string? backupServer = key.GetValue(UiStrings.ProxyServerValueName()) as string;
                    string? backupOverride = key.GetValue(UiStrings.ProxyOverrideValueName()) as string;

                    // Если предыдущий запуск приложения завершился аварийно, в реестре могут остаться
                    // наши же значения. Не принимаем наш локальный адрес за исходный пользовательский
                    // прокси: это сохранило бы нерабочий backup.
                    if (string.Equals(backupServer?.Trim(), mixedServer, StringComparison.OrdinalIgnoreCase))
                    {
                        backupEnable = 0;
                        backupServer = UiStrings.DefaultProxyServer();
                    }

                    // The backup folder may not exist on first use.
                    Directory.CreateDirectory(_vpnDir);
                    var backup = new ProxyBackupState
                    {
                        ProxyEnable = backupEnable,
                        ProxyServer = backupServer,
                        ProxyOverride = backupOverride,
                        AppliedServer = mixedServer
                    };
                    JsonFileStore.Save(_backupFile, backup, null);
                }

                // The bypass list is rebuilt on every call, even when the backup already exists.
                string proxyOverride = BuildBypassList(routingMode, customDirectDomains, customProxyDomains, customBlockDomains);

                key.SetValue(UiStrings.ProxyEnableValueName(), 1, RegistryValueKind.DWord);
                key.SetValue(UiStrings.ProxyServerValueName(), mixedServer, RegistryValueKind.String);
                key.SetValue(UiStrings.ProxyOverrideValueName(), proxyOverride, RegistryValueKind.String);

                // Registry writes alone do not reach running WinINet clients until they are
                // notified.
                NotifyWinINet();
                IsAppliedByTabletka = true;
                return true;
            }
            catch (Exception ex)
            {
                UpdateHelper.LogMessage(UiStrings.ProxyLogSource(), "Ошибка прокси: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Errors are logged and swallowed; on an exception before the cleanup step, the backup file
    /// and the flag are left as they were, so a later call can try again.
    /// </summary>
    public static void RestoreIfApplied()
    {
        lock (_sync)
        {
            try
            {
                if (!File.Exists(_backupFile))
                {
                    IsAppliedByTabletka = false;
                    return;
                }

                // If the file cannot be parsed into a state, the registry is left untouched, but
                // the backup is still deleted below.
                var state = JsonFileStore.Load<ProxyBackupState>(_backupFile, null);

                using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, writable: true);
                if (key != null && state != null)
                {
                    key.SetValue(UiStrings.ProxyEnableValueName(), state.ProxyEnable, RegistryValueKind.DWord);

                    if (state.ProxyServer != null)
                        key.SetValue(UiStrings.ProxyServerValueName(), state.ProxyServer, RegistryValueKind.String);
                    else
                        key.DeleteValue(UiStrings.ProxyServerValueName(), throwOnMissingValue: false);

                    if (state.ProxyOverride != null)
                        key.SetValue(UiStrings.ProxyOverrideValueName(), state.ProxyOverride, RegistryValueKind.String);
                    else
                        key.DeleteValue(UiStrings.ProxyOverrideValueName(), throwOnMissingValue: false);

                    NotifyWinINet();
                }

                // Each deletion is attempted separately and its failure ignored, so a locked file
                // does not keep the flag set.
                try { File.Delete(_backupFile); } catch { }
                // Also removes the backup path with the temp suffix appended, if present.
                try { File.Delete(_backupFile + UiStrings.TempFileSuffix()); } catch { }
                IsAppliedByTabletka = false;
            }
            catch (Exception ex)
            {
                UpdateHelper.LogMessage(UiStrings.ProxyLogSource(), "Ошибка восстановления прокси: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Produces the ProxyOverride string: fixed base patterns, optional full-VPN extras, user
    /// direct domains, and the local token, joined by the bypass separator.
    /// </summary>
    private static string BuildBypassList(
        VpnRoutingMode routingMode,
        IEnumerable<string>? customDirectDomains,
        IEnumerable<string>? customProxyDomains = null,
        IEnumerable<string>? customBlockDomains = null)
    {
        var patterns = new List<string>
        {
            UiStrings.BypassPattern01(), UiStrings.BypassPattern02(), UiStrings.BypassPattern03(), UiStrings.BypassPattern04(),
            UiStrings.BypassPattern05(), UiStrings.BypassPattern06(), UiStrings.BypassPattern07(), UiStrings.BypassPattern08(),
            UiStrings.BypassPattern09(), UiStrings.BypassPattern10(), UiStrings.BypassPattern11(), UiStrings.BypassPattern12(),
            UiStrings.BypassPattern13(), UiStrings.BypassPattern14(), UiStrings.BypassPattern15(), UiStrings.BypassPattern16(),
            UiStrings.BypassPattern17(), UiStrings.BypassPattern18(), UiStrings.BypassPattern19(), UiStrings.BypassPattern20(),
            UiStrings.BypassPattern21(), UiStrings.BypassPattern22(), UiStrings.BypassPattern23()
        };

        // Hosts the user wants proxied or blocked, compared case-insensitively; a direct domain
        // that also appears here is not bypassed.
        var customProxySet = new HashSet<string>(
            SubscriptionParser.ExtractHosts(customProxyDomains)
                .Concat(SubscriptionParser.ExtractHosts(customBlockDomains)),
            StringComparer.OrdinalIgnoreCase);

        // True if any such host matches one of the broad suffixes or exact domains; in that case
        // the full-VPN extra bypass entries are withheld.
        bool broadCustomProxyProfile = customProxySet.Any(domain =>
            domain.EndsWith(UiStrings.BroadDomainSuffix1(), StringComparison.OrdinalIgnoreCase) ||
            domain.EndsWith(UiStrings.BroadDomainSuffix2(), StringComparison.OrdinalIgnoreCase) ||
            domain.EndsWith(UiStrings.BroadDomainSuffix3(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(domain, UiStrings.BroadDomain1(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(domain, UiStrings.BroadDomain2(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(domain, UiStrings.BroadDomain3(), StringComparison.OrdinalIgnoreCase));

        // Example: FullVpn with no custom proxy domains adds the three extras; FullVpn with a
        // proxy host matching a broad suffix adds none.
        if (routingMode == VpnRoutingMode.FullVpn && !broadCustomProxyProfile)
        {
            patterns.Add(UiStrings.FullVpnBypass1());
            patterns.Add(UiStrings.FullVpnBypass2());
            patterns.Add(UiStrings.FullVpnBypass3());
        }

        foreach (var host in SubscriptionParser.ExtractHosts(customDirectDomains))
        {
            if (customProxySet.Contains(host))
                continue;

            patterns.Add(host);
            // For a host without the wildcard prefix, both the bare host and the prefixed form are
            // added, so subdomains bypass too.
            if (!host.StartsWith(UiStrings.WildcardPrefix(), StringComparison.Ordinal))
                patterns.Add(UiStrings.WildcardPrefix() + host);
        }

        patterns.Add(UiStrings.LocalBypassToken());

        // Distinct keeps the first occurrence of each pattern in insertion order, ignoring case,
        // so repeats from the user lists disappear.
        return string.Join(UiStrings.BypassSeparator(), patterns.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    private static void NotifyWinINet()
    {
        try
        {
            // A null handle applies to the whole process; SETTINGS_CHANGED marks the settings as
            // stale and REFRESH makes WinINet reread them, in that order.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
        catch
        {
        }
    }
}
