/*
 * Runs the WPF application's lifetime and its handling of incoming phone messages. Startup builds
 * a dependency-injection container, resolves the services, emits a launch metric, warns when
 * broker settings or credentials are absent, opens the pairing window unless a completed pairing
 * exists, and connects to MQTT in the background if any pairing record exists. Each MQTT payload
 * is parsed as a JSON envelope, checked for version 1 and a matching pairing ID, decrypted with
 * data bound to its header, then parsed again and routed by type to pairing completion or code
 * delivery. Code delivery shows a toast, plays a sound, copies and auto-pastes, each according to
 * settings. Exit stops metrics, disconnects MQTT and disposes the tray icon, in that order.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CodeClipWindows.Services;
using CodeClipWindows.Models;
using Microsoft.Extensions.DependencyInjection;
using MahApps.Metro.Controls.Dialogs;

namespace CodeClipWindows;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Assigned in OnStartup. Every handler below resolves services through it, so none of them may
    /// run before startup has built the container.
    /// </summary>
    internal IServiceProvider _serviceProvider = null!;

    private TrayIconHost? _trayIconHost;
    private IMqttClientService? _mqttClientService;
    private IConfigService? _configService;
    private ILoggingService? _loggingService;
    private IPairingService? _pairingService;
    private ICryptoService? _cryptoService;
    private IMetricsService? _metricsService;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Initialize services
        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // Logging is resolved first so that SafeLog writes from here on. Earlier calls are no-ops
        // because the field is still null.
        _loggingService = _serviceProvider.GetRequiredService<ILoggingService>();
        SafeLog("App: ServiceProvider built.");

        _configService = _serviceProvider.GetRequiredService<IConfigService>();
        _pairingService = _serviceProvider.GetRequiredService<IPairingService>();
        _cryptoService = _serviceProvider.GetRequiredService<ICryptoService>();
        _metricsService = _serviceProvider.GetRequiredService<IMetricsService>();
        // The metrics service is started before its first Emit call.
        _metricsService.Start();
        _metricsService.Emit(MetricEventNames.WinLaunch, new MetricEventProps
        {
            Network = GetNetworkType()
        });

        var settings = _configService.GetSettings();
        SafeLog("App: settings loaded.");
        if (settings.LoggingEnabled)
        {
            SafeLog("Application starting up.");
        }

        var brokerConfig = _configService.GetBrokerConfig();
        var mqttCredentials = _configService.GetMqttCredentials();

        // Missing configuration only triggers a message box. Startup continues, and the MQTT
        // client is still resolved and subscribed below.
        if (brokerConfig == null || mqttCredentials == null)
        {
            SafeLog("App: MQTT configuration missing. Application may not have been installed correctly.");
            MessageBox.Show("MQTT configuration is missing. Please reinstall the application.",
                           "Configuration Error",
                           MessageBoxButton.OK,
                           MessageBoxImage.Error);
        }

        // Initialize Tray Icon. This is a critical component, so we let any exceptions here
        // propagate to let the user know.
        SafeLog("App: Resolving TrayIconHost...");
        try
        {
            // The exception is logged and then rethrown, so a failure here ends OnStartup. The
            // pairing and MQTT steps that follow never run.
            _trayIconHost = _serviceProvider.GetRequiredService<TrayIconHost>();
            SafeLog("App: TrayIconHost resolved.");
        }
        catch (Exception ex)
        {
            SafeLog($"App: Failed to resolve TrayIconHost. {ex.GetType().Name}: {ex.Message}");
            throw;
        }

        // Always require explicit pairing. This avoids stale local pairing state after
        // reinstall/upgrade from causing "Paired" while iPhone side is not paired.
        var existingPairing = _pairingService.GetCurrentPairing();
        // A record that exists but is not marked paired also opens the pairing window. Only a
        // fully completed pairing skips it.
        if (existingPairing == null || !existingPairing.IsPaired)
        {
            SafeLog("App: No completed pairing found. Opening pairing window...");
            _trayIconHost.OpenPairingWindow();
        }

        // Connect to MQTT
        SafeLog("App: Resolving MQTT client and connecting...");
        _mqttClientService = _serviceProvider.GetRequiredService<IMqttClientService>();

        _mqttClientService.MessageReceived += OnMqttMessageReceived;

        // This test needs only a pairing record, not IsPaired. A half-finished pairing still
        // connects, which lets a PAIRING_OK message arrive. With no record at all, this method
        // makes no connection.
        if (existingPairing != null)
        {
            string topic = _pairingService.GetMqttTopic(existingPairing);
            SafeLog("App: Connecting to MQTT topic: " + topic);
            // Runs on the thread pool without being awaited, so startup finishes without waiting
            // for the broker.
            _ = Task.Run(() => _mqttClientService.ConnectAsync(topic));
        }

        SafeLog("App: Startup complete.");
    }

    /// <summary>
    /// Returns the type of the first operational interface, in enumeration order, that is Wi-Fi or
    /// Ethernet. Interfaces that are up but of another type are skipped. With no match, or if
    /// enumeration throws, the result is "unknown".
    /// </summary>
    private string GetNetworkType()
    {
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                    {
                        return "wifi";
                    }

                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                    {
                        return "ethernet";
                    }
                }
            }
        }
        catch
        {
            // Ignore and fallback to unknown
        }

        return "unknown";
    }

    /// <summary>
    /// Safe logging wrapper.
    /// </summary>
    private void SafeLog(string message)
    {
        try
        {
            _loggingService?.Log(message);
        }
        catch
        {
            // Ignore logging failures
        }
    }

    /// <summary>
    /// Checks run in a fixed order: envelope JSON, version, pairing presence, pairing ID,
    /// decryption, inner JSON, then type. Each failing step logs and returns, so a rejected message
    /// changes nothing.
    /// </summary>
    private void OnMqttMessageReceived(string payload)
    {
        SafeLog($"OnMqttMessageReceived triggered with payload: '{payload}'");

        try
        {
            var message = JsonSerializer.Deserialize<MqttPayload>(payload);
            if (message == null)
            {
                SafeLog("Failed to parse MQTT payload as JSON.");
                return;
            }

            // Only version 1 is accepted. Any other value is dropped before decryption is
            // attempted.
            if (message.Version != 1)
            {
                SafeLog($"Unsupported message version: {message.Version}. Ignoring.");
                return;
            }

            var pairing = _pairingService!.GetCurrentPairing();
            if (pairing == null)
            {
                SafeLog("No pairing data available. Ignoring message.");
                return;
            }

            if (message.PairingId != pairing.PairingId)
            {
                SafeLog($"Pairing ID mismatch. Expected: {pairing.PairingId}, Got: {message.PairingId}. Ignoring.");
                return;
            }

            // Decrypt new protocol
            var aad = $"{message.Version}|{message.PairingId}|{message.Timestamp}";
            SafeLog("Built AAD: " + aad);

            string plaintextJson;
            // The measured latency covers key conversion as well as decryption, in both the
            // success and the failure metric.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var keyBytes = _cryptoService!.KeyToBytes(pairing.EncryptionKey);
                plaintextJson = _cryptoService.Decrypt(message.Ciphertext, message.Tag, message.Nonce, aad, keyBytes);
                sw.Stop();
                SafeLog("Decryption successful.");
                _metricsService?.Emit(MetricEventNames.DecryptSuccess, new MetricEventProps
                {
                    LatencyMs = sw.ElapsedMilliseconds
                });
            }
            catch (Exception ex)
            {
                sw.Stop();
                SafeLog($"Decryption failed: {ex.GetType().Name}: {ex.Message}. Discarding message.");
                _metricsService?.Emit(MetricEventNames.DecryptFail, new MetricEventProps
                {
                    Reason = ex.Message,
                    ErrorCode = ex.GetType().Name,
                    LatencyMs = sw.ElapsedMilliseconds
                });
                return;
            }

            DecryptedPayload? decryptedPayload;
            try
            {
                // A JsonException from the decrypted text is handled here. Any other exception
                // falls through to the outer catch.
                decryptedPayload = JsonSerializer.Deserialize<DecryptedPayload>(plaintextJson);
                if (decryptedPayload == null)
                {
                    SafeLog("Failed to parse decrypted payload as JSON.");
                    return;
                }
            }
            catch (JsonException jsonEx)
            {
                SafeLog($"Failed to parse decrypted JSON: {jsonEx.Message}");
                return;
            }

            SafeLog($"Decrypted message type: {decryptedPayload.Type}");

            // The type is upper-cased before matching, so "code" and "Code" both route to
            // HandleCode.
            switch (decryptedPayload.Type.ToUpperInvariant())
            {
                case "PAIRING_OK":
                    HandlePairingOk(decryptedPayload);
                    break;
                case "CODE":
                    HandleCode(decryptedPayload);
                    break;
                default:
                    SafeLog($"Unknown message type: {decryptedPayload.Type}. Ignoring.");
                    break;
            }
        }
        catch (JsonException jsonEx)
        {
            SafeLog($"JSON parsing error: {jsonEx.Message}. Payload may be in legacy format or invalid.");
        }
        catch (Exception ex)
        {
            SafeLog($"Error processing MQTT message: {ex.GetType().Name}: {ex.Message}");
        }
    }


    /// <summary>
    /// As an async void method it returns to OnMqttMessageReceived at its first await. Its
    /// remaining UI work therefore finishes after the message handler has already returned.
    /// MarkAsPaired runs first, on the calling thread.
    /// </summary>
    private async void HandlePairingOk(DecryptedPayload decryptedPayload)
    {
        SafeLog($"Handling PAIRING_OK. Message: {decryptedPayload.Message}");

        // Mark as paired - Phase 2 of two-phase handshake
        _pairingService!.MarkAsPaired();

        // Dispatch notification and pairing window close to UI thread
        var notificationService = _serviceProvider.GetRequiredService<INotificationService>();

        // Toast, window search, dialog and close run on the UI dispatcher, because the Windows
        // collection and the windows themselves belong to that thread.
        await Dispatcher.InvokeAsync(async () =>
        {
            notificationService.ShowToast("iPhone paired", "Ready to receive codes.");

            // Close pairing window if it's open
            PairingWindow? pairingWindow = null;
            // Only the first PairingWindow found is used, so at most one pairing window is closed.
            foreach (Window win in Application.Current.Windows)
            {
                if (win is PairingWindow pw)
                {
                    pairingWindow = pw;
                    break;
                }
            }

            if (pairingWindow != null)
            {
                // The dialog is awaited before Close, so the window stays open until the user
                // dismisses the message.
                await DialogManager.ShowMessageAsync(pairingWindow, "Pairing Successful", "Your device is now paired!");
                pairingWindow.Close();
            }
        });
    }

    private void HandleCode(DecryptedPayload decryptedPayload)
    {
        var code = decryptedPayload.Code ?? string.Empty;
        SafeLog("Handling CODE.");

        // Validate code format: 2-8 digits
        if (string.IsNullOrEmpty(code) || !System.Text.RegularExpressions.Regex.IsMatch(code, @"^\d{2,8}$"))
        {
            SafeLog($"Invalid code format: '{code}'. Must be 2-8 digits. Ignoring.");
            return;
        }

        var settings = _configService!.GetSettings();
        var notificationService = _serviceProvider.GetRequiredService<INotificationService>();

        // The notification service is a singleton, so unsubscribing before subscribing leaves
        // exactly one handler however many codes arrive.
        notificationService.CopyRequested -= OnToastCopyRequested;
        notificationService.CopyRequested += OnToastCopyRequested;

        if (settings.ShowToast)
        {
            // The copy button appears when automatic copying is off, or when it is on but the
            // button is explicitly enabled. With CopyToClipboard true and ShowCopyButtonOnToast
            // false, no button is shown.
            bool showButton = !settings.CopyToClipboard || settings.ShowCopyButtonOnToast;
            notificationService.ShowCodeToast(code, showButton, settings.HighPriorityToast);
        }

        if (settings.PlaySound)
        {
            notificationService.PlayNotificationSound();
        }

        if (settings.CopyToClipboard)
        {
            // This string is only the metric label: "both" when the toast also offers a button,
            // otherwise "auto".
            string method = settings.ShowCopyButtonOnToast ? "both" : "auto";
            CopyCodeToClipboard(code, settings, copyMethod: method);
        }

        // Auto-paste is triggered whether or not the copy step above ran.
        if (settings.AutoPaste)
        {
            var autoPasteService = _serviceProvider.GetRequiredService<IAutoPasteService>();
            autoPasteService.SimulatePaste();
        }
    }

    /// <summary>
    /// Settings are read again at click time, so changes made after the toast appeared still apply.
    /// Dispatcher.Invoke blocks the caller until the copy has finished on the UI thread.
    /// </summary>
    private void OnToastCopyRequested(string code)
    {
        SafeLog("Toast copy button clicked.");
        var settings = _configService!.GetSettings();

        // Dispatch back to UI thread and copy
        Dispatcher.Invoke(() =>
        {
            // Labelled "both" when the code was already copied automatically, otherwise "button".
            string method = settings.CopyToClipboard ? "both" : "button";
            CopyCodeToClipboard(code, settings, method);
        });
    }

    /// <summary>
    /// A failed copy is logged and reported as a metric but never rethrown. Because SetText comes
    /// first, a failure also skips scheduling the clear.
    /// </summary>
    private void CopyCodeToClipboard(string code, AppSettings settings, string copyMethod = "auto")
    {
        var clipboardService = _serviceProvider.GetRequiredService<IClipboardService>();
        try
        {
            clipboardService.SetText(code);
            _metricsService?.Emit(MetricEventNames.ClipboardCopySuccess, new MetricEventProps
            {
                CopyMethod = copyMethod
            });

            // Clearing is scheduled only for a positive number of seconds. Zero or a negative
            // value leaves the code on the clipboard.
            if (settings.ClearClipboardSeconds > 0)
            {
                clipboardService.ScheduleClear(TimeSpan.FromSeconds(settings.ClearClipboardSeconds));
            }
        }
        catch (Exception ex)
        {
            SafeLog($"Clipboard copy failed: {ex.Message}");
            _metricsService?.Emit(MetricEventNames.ClipboardCopyFail, new MetricEventProps
            {
                Reason = ex.Message,
                ErrorCode = ex.GetType().Name,
                CopyMethod = copyMethod
            });
        }
    }

    /// <summary>
    /// Each singleton is created once per container and shared by every resolve, which the event
    /// handling in HandleCode relies on. The windows are transient, so every resolve builds a new
    /// window.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<ILoggingService, FileLoggingService>();
        services.AddSingleton<IConfigService, ConfigService>();
        services.AddSingleton<ICryptoService, CryptoService>();
        services.AddSingleton<IMetricsService, MetricsService>();
        services.AddSingleton<IPairingService, PairingService>();
        services.AddSingleton<IMqttClientService, MqttClientService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IAutoPasteService, AutoPasteService>();
        services.AddSingleton<TrayIconHost>();
        services.AddSingleton<IDialogCoordinator, DialogCoordinator>();

        // Register windows
        services.AddTransient<PairingWindow>();
        services.AddTransient<SettingsWindow>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Waited on, not awaited: the dispatcher shuts down once OnExit returns, so a continuation
        // would never run.
        _metricsService?.StopAsync().Wait();

        // Blocks until disconnect completes, then the tray icon is disposed, and the base exit
        // runs last.
        _mqttClientService?.DisconnectAsync().Wait();
        _trayIconHost?.Dispose();
        base.OnExit(e);
    }
}
