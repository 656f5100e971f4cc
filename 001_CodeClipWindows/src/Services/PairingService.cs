/*
 * Keeps one current pairing record, persists every change through the config service, renders QR
 * codes describing a pairing, and derives an MQTT topic from its token. The constructor loads any
 * saved pairing, so state survives restarts. CreatePendingPairing replaces the pairing with fresh
 * random values, MarkAsPaired completes it, and ClearPairing drops it. Both QR methods throw
 * InvalidOperationException unless broker config exists with a non-empty host. On success they
 * return a frozen WPF bitmap.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using CodeClipWindows.Models;
using QRCoder;

namespace CodeClipWindows.Services;

public class PairingService : IPairingService
{
    private const string TopicPrefix = "codeclip/";
    private readonly IConfigService _configService;
    private readonly ICryptoService _cryptoService;
    /// <summary>
    /// Null when nothing was saved or after ClearPairing; MarkAsPaired and IsPaired read this
    /// cached copy, not the config store.
    /// </summary>
    private PairingData? _currentPairing;

    public PairingService(IConfigService configService, ICryptoService cryptoService)
    {
        _configService = configService;
        _cryptoService = cryptoService;
        _currentPairing = _configService.GetPairingData();
    }

    public string GeneratePairingId()
    {
        // Saved through SavePairingId only; _currentPairing is left unchanged.
        var id = Guid.NewGuid().ToString();
        _configService.SavePairingId(id);
        return id;
    }

    public PairingData CreatePendingPairing(string deviceName)
    {
        // The new record starts unpaired with PairedAt 0 and overwrites any earlier pairing both
        // in memory and in config.
        _currentPairing = new PairingData
        {
            PairingId = Guid.NewGuid().ToString(),
            TopicToken = _cryptoService.GenerateTopicToken(),
            EncryptionKey = _cryptoService.GenerateEncryptionKey(),
            DeviceName = deviceName,
            IsPaired = false,
            PairedAt = 0
        };
        _configService.SavePairingData(_currentPairing);
        return _currentPairing;
    }

    public PairingData? GetCurrentPairing() => _currentPairing;

    public BitmapImage GenerateQrCode(PairingData pairingData, string appVersion)
    {
        var brokerConfig = _configService.GetBrokerConfig();
        // This check runs before any encoding, so a missing broker setup fails fast.
        if (brokerConfig == null || string.IsNullOrEmpty(brokerConfig.BrokerHost))
        {
            throw new InvalidOperationException(
                "Broker configuration is not set or host is empty.");
        }

        // Anonymous-type property names become the JSON keys as written, so renaming one changes
        // what the scanning device receives; the encryption key travels inside the QR code.
        var payload = JsonSerializer.Serialize(new
        {
            v = 1,
            pairing_id = pairingData.PairingId,
            topic_token = pairingData.TopicToken,
            encryption_key = pairingData.EncryptionKey,
            device_name = pairingData.DeviceName,
            app_version = appVersion,
        });

        using var qrGenerator = new QRCodeGenerator();
        // Error correction level Q tolerates roughly a quarter of the code being damaged;
        // GetGraphic(20) draws 20 pixels per module.
        using var qrCodeData = qrGenerator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrCodeData);
        var pngBytes = qrCode.GetGraphic(20);

        // Creating the MemoryStream and converting to BitmapSource
        var bitmapImage = new BitmapImage();
        using (var stream = new System.IO.MemoryStream(pngBytes))
        {
            stream.Position = 0;
            bitmapImage.BeginInit();
            bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            // OnLoad decodes the whole stream during EndInit, which keeps the image valid after
            // the using block disposes the stream.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.UriSource = null;
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
        }
        // Freezing makes the bitmap immutable so it can be used from threads other than the one
        // that built it.
        bitmapImage.Freeze();

        return bitmapImage;
    }

    public BitmapImage GenerateQrCode(string pairingId)
    {
        var brokerConfig = _configService.GetBrokerConfig();
        if (brokerConfig == null || string.IsNullOrEmpty(brokerConfig.BrokerHost))
        {
            throw new InvalidOperationException("Broker configuration is not set or host is empty.");
        }

        string machineName = Environment.MachineName;
        // For example, id "abc" on machine "PC1" gives
        // "codeclipversion=1&pairing_id=abc&devicename=PC1".
        string payload =
            $"codeclipversion=1&" +
            $"pairing_id={pairingId}&" +
            $"devicename={machineName}";

        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrCodeData);
        var pngBytes = qrCode.GetGraphic(20);

        // Creating the MemoryStream and converting to BitmapSource
        var bitmapImage = new BitmapImage();
        using (var stream = new System.IO.MemoryStream(pngBytes))
        {
            stream.Position = 0;
            bitmapImage.BeginInit();
            bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.UriSource = null;
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
        }
        bitmapImage.Freeze();

        return bitmapImage;
    }

    public void MarkAsPaired()
    {
        // Does nothing when no pairing is current.
        if (_currentPairing != null)
        {
            _currentPairing.IsPaired = true;
            // PairedAt is stored as UTC Unix seconds.
            _currentPairing.PairedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _configService.SavePairingData(_currentPairing);
        }
    }

    /// <summary>
    /// Returns false when no pairing exists.
    /// </summary>
    public bool IsPaired() => _currentPairing?.IsPaired == true;

    public void ClearPairing()
    {
        _currentPairing = null;
        _configService.ClearPairingData();
    }

    public string GetMqttTopic(PairingData pairingData)
    {
        // For example, token "t1" yields topic "codeclip/t1".
        return TopicPrefix + pairingData.TopicToken;
    }
}
