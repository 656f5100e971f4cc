/*
 * Seeds per-user registry values under one base key for a client that later reads them: broker
 * connection settings, three DPAPI-protected secrets and eight default settings. Main runs four
 * write steps in a fixed order, each preceded by a console message and a short pause. Every value
 * is written only when it is absent, so re-running never overwrites edited values. Each check
 * bumps either _writtenCount or _skippedCount, so a complete run accounts for all fourteen values.
 * Passing --clear instead removes the whole base key tree.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace installCC
{
    class Program
    {
        /// <summary>
        /// Written as the Config key's defaults; the port is stored as a DWORD and the TLS flag as
        /// 1 or 0.
        /// </summary>
        private const string BrokerHost = "mqtt.broker.example";
        private const int BrokerPort = 8883;
        private const bool UseTls = true;

        // Credentials (stored in Secrets key)
        private const string MqttUsername = "<MQTT_USERNAME>";
        private const string MqttPassword = "<MQTT_PASSWORD>";

        // Metrics ingest token (stored in Secrets key)
        private const string MetricsIngestToken = "<METRICS_INGEST_TOKEN>";

        // Default settings (stored in Settings key)
        private const bool DefaultCopyToClipboard = true;
        private const bool DefaultAutoPaste = false;
        private const bool DefaultShowToast = true;
        private const bool DefaultShowCopyButtonOnToast = false;
        private const bool DefaultHighPriorityToast = false;
        private const bool DefaultPlaySound = true;
        private const int DefaultClearClipboardSeconds = 0;
        private const bool DefaultLoggingEnabled = false;

        /// <summary>
        /// Secrets, Config and Settings are subkeys of this path, so deleting it in ClearAllValues
        /// removes all three together.
        /// </summary>
        private const string BaseKeyPath = @"Software\Ralsavia\CodeClip";
        private const string SecretsKeyPath = @"Software\Ralsavia\CodeClip\Secrets";
        private const string ConfigKeyPath = @"Software\Ralsavia\CodeClip\Config";
        private const string SettingsKeyPath = @"Software\Ralsavia\CodeClip\Settings";

        private static readonly Random _random = new();
        /// <summary>
        /// Shared tallies that only the install path prints; each existence check increments
        /// exactly one of them.
        /// </summary>
        private static int _skippedCount = 0;
        private static int _writtenCount = 0;

        static int Main(string[] args)
        {
            try
            {
                // Any argument matching --clear in any letter case switches to removal; all other
                // arguments are ignored.
                var isClean = args.Any(a => a.Equals("--clear", StringComparison.OrdinalIgnoreCase));
                if (isClean)
                {
                    Console.WriteLine("Cleaning CodeClip Face");
                    Console.WriteLine("================================");
                    Console.WriteLine();

                    AnimateWork("Erasing the memory of a goldfish. It won't remember anyway");
                    ClearAllValues();

                    Console.WriteLine();
                    Console.WriteLine("The cleaning is complete!");
                    Console.WriteLine("Don't try this at home. Done by a professional.");
                }
                else
                {
                    Console.WriteLine("Loading the Thing That Does the Stuff");
                    Console.WriteLine("=====================================");
                    Console.WriteLine();

                    AnimateWork("Counting backwards from purple. Lost track at Tuesday");
                    WriteBrokerConfig();

                    AnimateWork("Asking the keyboard for permission. It said 'non' in French");
                    WriteCredentials();

                    AnimateWork("Deploying ducks into production. They seem qualified");
                    WriteMetricsToken();

                    AnimateWork("Rearranging the universe alphabetically. Almost done");
                    WriteDefaultSettings();

                    Console.WriteLine();
                    Console.WriteLine("Finished!");
                    Console.WriteLine($"Written: {_writtenCount} | Skipped (already existed): {_skippedCount}");
                    Console.WriteLine("Nothing makes sense and that's working as intended.");
                }

                return 0;
            }
            catch (Exception ex)
            {
                // A failure in any step skips the later steps and the summary. Values already
                // written stay in place, and the next run counts them as skipped.
                Console.Error.WriteLine("Error: " + ex.Message);
                // Keeps the error on screen for three seconds before exiting with code 1.
                Thread.Sleep(3000);
                return 1;
            }
        }

        /// <summary>
        /// Prints the message, then dots, then " Done!", using only sleeps; it touches no registry
        /// state.
        /// </summary>
        private static void AnimateWork(string message)
        {
            Console.Write(message);

            const int totalDurationMs = 100;
            const int dotDelayMs = 400;

            // With 100 and 400 the loop runs once: elapsed 0 is below 100, then 400 is not. That
            // gives one dot after a 400 ms pause.
            for (int elapsed = 0; elapsed < totalDurationMs; elapsed += dotDelayMs)
            {
                Thread.Sleep(dotDelayMs);
                Console.Write(".");
            }

            Console.WriteLine(" Done!");
        }

        private static void ClearAllValues()
        {
            try
            {
                // Passing false for throwOnMissingSubKey makes a missing tree a no-op. The catch
                // below also swallows any other failure, so --clear always reports completion.
                Registry.CurrentUser.DeleteSubKeyTree(BaseKeyPath, throwOnMissingSubKey: false);
            }
            catch
            {
                // Registry key might not exist, that's fine
            }
        }

        private static bool ValueExists(string keyPath, string valueName)
        {
            using var key = Registry.CurrentUser.OpenSubKey(keyPath);
            // A missing subkey yields a null key and so false. An existing value of any kind, even
            // an empty string, counts as present.
            return key?.GetValue(valueName) != null;
        }

        private static void WriteBrokerConfig()
        {
            // The Config key is created before the checks, so ValueExists opens an existing key.
            // The checks read through a second handle, while the writes go through this one.
            using var key = Registry.CurrentUser.CreateSubKey(ConfigKeyPath);

            // Check if BrokerHost already exists
            if (ValueExists(ConfigKeyPath, "BrokerHost"))
            {
                _skippedCount++;
            }
            else
            {
                key.SetValue("BrokerHost", BrokerHost, RegistryValueKind.String);
                _writtenCount++;
            }

            // Check if BrokerPort already exists
            if (ValueExists(ConfigKeyPath, "BrokerPort"))
            {
                _skippedCount++;
            }
            else
            {
                key.SetValue("BrokerPort", BrokerPort, RegistryValueKind.DWord);
                _writtenCount++;
            }

            // Check if UseTls already exists
            if (ValueExists(ConfigKeyPath, "UseTls"))
            {
                _skippedCount++;
            }
            else
            {
                // The bool is stored as DWORD 1 or 0, matching how WriteDefaultSettings stores its
                // flags.
                key.SetValue("UseTls", UseTls ? 1 : 0, RegistryValueKind.DWord);
                _writtenCount++;
            }
        }

        /// <summary>
        /// Each secret is checked and stored on its own. If a run stopped between the two values,
        /// the next run writes only the missing one.
        /// </summary>
        private static void WriteCredentials()
        {
            // Write MQTT username if not already exists
            if (ValueExists(SecretsKeyPath, "MqttUsername"))
            {
                _skippedCount++;
            }
            else
            {
                ProtectAndStore("MqttUsername", MqttUsername);
                _writtenCount++;
            }

            // Write MQTT password if not already exists
            if (ValueExists(SecretsKeyPath, "MqttPassword"))
            {
                _skippedCount++;
            }
            else
            {
                ProtectAndStore("MqttPassword", MqttPassword);
                _writtenCount++;
            }
        }

        private static void WriteMetricsToken()
        {
            // Write metrics ingest token if not already exists
            if (ValueExists(SecretsKeyPath, "MetricsIngestToken"))
            {
                _skippedCount++;
            }
            else
            {
                ProtectAndStore("MetricsIngestToken", MetricsIngestToken);
                _writtenCount++;
            }
        }

        /// <summary>
        /// All eight settings share one open key. A value that already exists keeps the user's
        /// choice, even if its type differs from DWORD.
        /// </summary>
        private static void WriteDefaultSettings()
        {
            using var key = Registry.CurrentUser.CreateSubKey(SettingsKeyPath);
            WriteSettingIfNotExists(key, "CopyToClipboard", DefaultCopyToClipboard ? 1 : 0);
            WriteSettingIfNotExists(key, "AutoPaste", DefaultAutoPaste ? 1 : 0);
            WriteSettingIfNotExists(key, "ShowToast", DefaultShowToast ? 1 : 0);
            WriteSettingIfNotExists(key, "ShowCopyButtonOnToast", DefaultShowCopyButtonOnToast ? 1 : 0);
            WriteSettingIfNotExists(key, "HighPriorityToast", DefaultHighPriorityToast ? 1 : 0);
            WriteSettingIfNotExists(key, "PlaySound", DefaultPlaySound ? 1 : 0);
            // This is the only setting that is a count rather than a flag, and it is passed
            // through unchanged. It is 0 by default.
            WriteSettingIfNotExists(key, "ClearClipboardSeconds", DefaultClearClipboardSeconds);
            WriteSettingIfNotExists(key, "LoggingEnabled", DefaultLoggingEnabled ? 1 : 0);
        }

        private static void WriteSettingIfNotExists(RegistryKey key, string name, int value)
        {
            // Check if setting already exists
            if (key.GetValue(name) != null)
            {
                _skippedCount++;
            }
            else
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
                _writtenCount++;
            }
        }

        private static void ProtectAndStore(string name, string value)
        {
            // The secret is encoded as UTF-8 before encryption, so a reader must decode the
            // unprotected bytes as UTF-8.
            var bytes = Encoding.UTF8.GetBytes(value);
            // CurrentUser scope ties the value to the Windows user account.
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);

            // Opens or creates the Secrets key on each call, so the first secret written also
            // creates the subkey. Values are stored as REG_BINARY holding the DPAPI blob. They can
            // only be read back with ProtectedData.Unprotect under the same user, with no extra
            // entropy.
            using var key = Registry.CurrentUser.CreateSubKey(SecretsKeyPath);
            key.SetValue(name, protectedBytes, RegistryValueKind.Binary);
        }
    }
}
