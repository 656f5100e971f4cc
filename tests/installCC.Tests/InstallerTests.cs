/*
 * Runs the built installer executable as a child process and checks, through ConfigService, that
 * what it writes to the current user's registry is what the app reads back. The constructor
 * deletes the app's registry tree, so each test starts from an empty store. Parallel runs are
 * turned off, so no test deletes the tree while another is using it. One test covers the written
 * defaults and that a second run skips existing values, and one covers the clear switch. A third
 * checks that settings and pairing data round-trip through ConfigService and that the pairing id
 * and record stay consistent.
 */
using System;
using System.Diagnostics;
using System.IO;
using CodeClipWindows.Models;
using CodeClipWindows.Services;
using Microsoft.Win32;
using Xunit;

// Every test works on the one CodeClip tree in the user's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace installCC.Tests;

public class InstallerTests
{
    private readonly ConfigService _config = new();

    /// <summary>
    /// xUnit creates a new instance for each test, so this deletion runs before every test; a
    /// missing tree is not an error.
    /// </summary>
    public InstallerTests() =>
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Ralsavia\CodeClip", throwOnMissingSubKey: false);

    // Runs installCC.exe as a user does; under Mono the runtime starts a managed exe itself.
    private static (int ExitCode, string Output) RunInstaller(string arguments = "")
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installCC.exe");
        using var process = Process.Start(new ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Standard output is read to the end before waiting, so a full pipe buffer cannot stall
        // the child while the test waits for it to exit.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void Install_WritesWhatConfigServiceReads_AndSkipsOnSecondRun()
    {
        var (exitCode, output) = RunInstaller();

        Assert.Equal(0, exitCode);
        Assert.Contains("Written: 14 | Skipped (already existed): 0", output);
        var broker = _config.GetBrokerConfig()!;
        Assert.Equal("mqtt.broker.example", broker.BrokerHost);
        Assert.Equal(8883, broker.BrokerPort);
        Assert.True(broker.UseTls);
        var credentials = _config.GetMqttCredentials()!;
        Assert.Equal("<MQTT_USERNAME>", credentials.Username);
        Assert.Equal("<MQTT_PASSWORD>", credentials.Password);
        Assert.Equal("<METRICS_INGEST_TOKEN>", _config.GetMetricsIngestToken());
        var settings = _config.GetSettings();
        Assert.Equal(
            (true, false, true, false, false, true, 0, false),
            (settings.CopyToClipboard, settings.AutoPaste, settings.ShowToast, settings.ShowCopyButtonOnToast,
             settings.HighPriorityToast, settings.PlaySound, settings.ClearClipboardSeconds, settings.LoggingEnabled));

        // The second run finds each of the fourteen values already present and writes none, so
        // values that already exist are not overwritten.
        var (secondExitCode, secondOutput) = RunInstaller();

        Assert.Equal(0, secondExitCode);
        Assert.Contains("Written: 0 | Skipped (already existed): 14", secondOutput);
    }

    [Fact]
    public void Clear_InAnyCaseAmongOtherArguments_RemovesTheStore()
    {
        RunInstaller();

        // The switch comes in upper case between other arguments, so this passes only if the
        // installer finds it in any case and at any position.
        var (exitCode, _) = RunInstaller("first --CLEAR last");

        Assert.Equal(0, exitCode);
        Assert.Null(_config.GetBrokerConfig());
        Assert.Null(_config.GetMqttCredentials());
    }

    [Fact]
    public void SettingsAndPairing_ReadBackAsSaved_AndPairingClears()
    {
        _config.SaveSettings(new AppSettings
        {
            AutoPaste = true, CopyToClipboard = false, ShowToast = false, PlaySound = false,
            ClearClipboardSeconds = 45, HighPriorityToast = false, LoggingEnabled = true, ShowCopyButtonOnToast = true
        });
        var settings = _config.GetSettings();
        Assert.Equal(
            (true, false, false, false, 45, false, true, true),
            (settings.AutoPaste, settings.CopyToClipboard, settings.ShowToast, settings.PlaySound,
             settings.ClearClipboardSeconds, settings.HighPriorityToast, settings.LoggingEnabled, settings.ShowCopyButtonOnToast));

        var pairing = new PairingData
        {
            PairingId = "pairing-1", TopicToken = "token", EncryptionKey = "key", DeviceName = "PC", IsPaired = true, PairedAt = 1700000000
        };
        _config.SavePairingData(pairing);
        var stored = _config.GetPairingData()!;
        Assert.Equal(
            (pairing.PairingId, pairing.TopicToken, pairing.EncryptionKey, pairing.DeviceName, pairing.IsPaired, pairing.PairedAt),
            (stored.PairingId, stored.TopicToken, stored.EncryptionKey, stored.DeviceName, stored.IsPaired, stored.PairedAt));
        Assert.Equal("pairing-1", _config.GetPairingId());

        _config.ClearPairingData();

        Assert.Null(_config.GetPairingData());
        Assert.Null(_config.GetPairingId());

        // A bare id of another pairing leaves no record that disagrees with it.
        _config.SavePairingData(pairing);
        // Saving a bare id for a different pairing drops the stored record, so GetPairingData
        // returns null rather than the data for pairing-1.
        _config.SavePairingId("pairing-2");

        Assert.Equal("pairing-2", _config.GetPairingId());
        Assert.Null(_config.GetPairingData());
    }
}
