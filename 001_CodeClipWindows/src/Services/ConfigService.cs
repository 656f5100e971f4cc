using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CodeClipWindows.Models;
using Microsoft.Win32;

namespace CodeClipWindows.Services;

/// <summary>
/// Reads and writes what installCC puts under HKCU\Software\Ralsavia\CodeClip: the broker in
/// Config, DPAPI-protected UTF-8 secrets in Secrets and the settings as DWords in Settings. The
/// pairing keeps its bare id in Config and its whole record, which holds the key, in Secrets.
/// </summary>
public class ConfigService : IConfigService
{
    private const string ConfigKeyPath = @"Software\Ralsavia\CodeClip\Config";
    private const string SecretsKeyPath = @"Software\Ralsavia\CodeClip\Secrets";
    private const string SettingsKeyPath = @"Software\Ralsavia\CodeClip\Settings";

    public AppSettings GetSettings()
    {
        // A missing value keeps the default that AppSettings gives it.
        var settings = new AppSettings();
        using var key = Registry.CurrentUser.OpenSubKey(SettingsKeyPath);
        if (key == null)
            return settings;

        settings.CopyToClipboard = ReadFlag(key, "CopyToClipboard", settings.CopyToClipboard);
        settings.AutoPaste = ReadFlag(key, "AutoPaste", settings.AutoPaste);
        settings.ShowToast = ReadFlag(key, "ShowToast", settings.ShowToast);
        settings.ShowCopyButtonOnToast = ReadFlag(key, "ShowCopyButtonOnToast", settings.ShowCopyButtonOnToast);
        settings.HighPriorityToast = ReadFlag(key, "HighPriorityToast", settings.HighPriorityToast);
        settings.PlaySound = ReadFlag(key, "PlaySound", settings.PlaySound);
        settings.ClearClipboardSeconds = (int)key.GetValue("ClearClipboardSeconds", settings.ClearClipboardSeconds);
        settings.LoggingEnabled = ReadFlag(key, "LoggingEnabled", settings.LoggingEnabled);
        return settings;
    }

    public void SaveSettings(AppSettings settings)
    {
        using var key = Registry.CurrentUser.CreateSubKey(SettingsKeyPath);
        key.SetValue("CopyToClipboard", settings.CopyToClipboard ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("AutoPaste", settings.AutoPaste ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("ShowToast", settings.ShowToast ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("ShowCopyButtonOnToast", settings.ShowCopyButtonOnToast ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("HighPriorityToast", settings.HighPriorityToast ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("PlaySound", settings.PlaySound ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("ClearClipboardSeconds", settings.ClearClipboardSeconds, RegistryValueKind.DWord);
        key.SetValue("LoggingEnabled", settings.LoggingEnabled ? 1 : 0, RegistryValueKind.DWord);
    }

    public string? GetPairingId() => ReadString(ConfigKeyPath, "PairingId");

    public void SavePairingId(string pairingId)
    {
        WriteValue(ConfigKeyPath, "PairingId", pairingId, RegistryValueKind.String);
        // A record of another pairing no longer matches the id, so it goes.
        if (GetPairingData()?.PairingId != pairingId)
            DeleteValue(SecretsKeyPath, "PairingData");
    }

    public PairingData? GetPairingData()
    {
        var json = ReadSecret("PairingData");
        return json == null ? null : JsonSerializer.Deserialize<PairingData>(json);
    }

    public void SavePairingData(PairingData pairingData)
    {
        WriteSecret("PairingData", JsonSerializer.Serialize(pairingData));
        WriteValue(ConfigKeyPath, "PairingId", pairingData.PairingId, RegistryValueKind.String);
    }

    public void ClearPairingData()
    {
        DeleteValue(SecretsKeyPath, "PairingData");
        DeleteValue(ConfigKeyPath, "PairingId");
    }

    public MqttCredentials? GetMqttCredentials()
    {
        var username = ReadSecret("MqttUsername");
        var password = ReadSecret("MqttPassword");
        if (username == null || password == null)
            return null;
        return new MqttCredentials { Username = username, Password = password };
    }

    public void SaveMqttCredentials(MqttCredentials credentials)
    {
        WriteSecret("MqttUsername", credentials.Username);
        WriteSecret("MqttPassword", credentials.Password);
    }

    public MqttBrokerConfig? GetBrokerConfig()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ConfigKeyPath);
        if (key?.GetValue("BrokerHost") is not string host)
            return null;
        return new MqttBrokerConfig
        {
            BrokerHost = host,
            BrokerPort = (int)key.GetValue("BrokerPort", 0),
            UseTls = ReadFlag(key, "UseTls", false)
        };
    }

    public void SaveBrokerConfig(MqttBrokerConfig config)
    {
        using var key = Registry.CurrentUser.CreateSubKey(ConfigKeyPath);
        key.SetValue("BrokerHost", config.BrokerHost, RegistryValueKind.String);
        key.SetValue("BrokerPort", config.BrokerPort, RegistryValueKind.DWord);
        key.SetValue("UseTls", config.UseTls ? 1 : 0, RegistryValueKind.DWord);
    }

    public string? GetInstallId() => ReadString(ConfigKeyPath, "InstallId");

    public void SaveInstallId(string installId) =>
        WriteValue(ConfigKeyPath, "InstallId", installId, RegistryValueKind.String);

    public string? GetMetricsIngestToken() => ReadSecret("MetricsIngestToken");

    public void SaveMetricsIngestToken(string token) => WriteSecret("MetricsIngestToken", token);

    private static bool ReadFlag(RegistryKey key, string name, bool fallback) =>
        (int)key.GetValue(name, fallback ? 1 : 0) != 0;

    private static string? ReadString(string keyPath, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath);
        return key?.GetValue(name) as string;
    }

    private static void WriteValue(string keyPath, string name, object value, RegistryValueKind kind)
    {
        using var key = Registry.CurrentUser.CreateSubKey(keyPath);
        key.SetValue(name, value, kind);
    }

    private static void DeleteValue(string keyPath, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    // The installer's encoding: UTF-8 bytes wrapped by DPAPI for the current user.
    private static string? ReadSecret(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(SecretsKeyPath);
        if (key?.GetValue(name) is not byte[] protectedBytes)
            return null;
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser));
    }

    private static void WriteSecret(string name, string value)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        WriteValue(SecretsKeyPath, name, protectedBytes, RegistryValueKind.Binary);
    }
}
