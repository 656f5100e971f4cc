/*
 * Returns an application icon for tray notifications by trying three sources in turn: a WPF pack
 * resource, a Resource\icon.ico file beside the executable, and an embedded manifest resource. If
 * all of them fail, it falls back to the system's generic application icon, so it never returns
 * null. Each failed attempt is logged through the ILoggingService taken from the running App's
 * service provider. Every logging call is wrapped in its own try so that a missing App or service
 * cannot stop the remaining fallbacks.
 */
using MahApps.Metro.Controls;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CodeClipWindows.Models;
using H.NotifyIcon;
using Microsoft.Win32;
using MQTTnet;
using MQTTnet.Diagnostics;
using CodeClipWindows.Services;
using System.Drawing;

namespace CodeClipWindows
{
    /// <summary>
    /// Provides the application icon as a <see cref="System.Drawing.Icon"/>.
    /// Multiple fallbacks ensure the icon is always available for tray notifications.
    /// </summary>
    public static class IconHelper
    {
        public static System.Drawing.Icon GetIcon()
        {
            // Approach 1: Load icon.ico from WPF pack URI resource (preferred — 'Resource' folder with capital R)
            try
            {
                // A missing pack resource can surface as an exception rather than null; the catch
                // below logs it and moves on to the next source.
                var resourceStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resource/icon.ico"))?.Stream;
                if (resourceStream != null)
                    return new System.Drawing.Icon(resourceStream);
            }
            catch (Exception ex)
            {
                // This nested try keeps a logging failure, such as Application.Current not being
                // an App, from escaping the catch and skipping approaches 2 and 3.
                try
                {
                    var app = System.Windows.Application.Current as App;
                    (app?._serviceProvider.GetService(typeof(ILoggingService)) as ILoggingService)?.Log($"IconHelper: WPF resource load failed: {ex.GetType().Name}: {ex.Message}");
                }
                catch { }
            }

            // Approach 2: Load Resource\icon.ico from output directory as fallback
            try
            {
                // The path is built from AppContext.BaseDirectory rather than the working
                // directory, so the file is found no matter where the process was launched from.
                var iconPath = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Resource", "icon.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    using var stream = System.IO.File.OpenRead(iconPath);
                    return new System.Drawing.Icon(stream);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    var app = System.Windows.Application.Current as App;
                    (app?._serviceProvider.GetService(typeof(ILoggingService)) as ILoggingService)?.Log($"IconHelper: output dir load failed: {ex.GetType().Name}: {ex.Message}");
                }
                catch { }
            }

            // Approach 3: Load icon.ico from assembly manifest resource
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // This name only matches if icon.ico is embedded under the
                // CodeClipWindows.Resource namespace path; if it isn't, the stream is null and the
                // code falls through.
                var resourceName = "CodeClipWindows.Resource.icon.ico";
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                    return new System.Drawing.Icon(stream);
            }
            catch (Exception ex)
            {
                try
                {
                    var app = System.Windows.Application.Current as App;
                    (app?._serviceProvider.GetService(typeof(ILoggingService)) as ILoggingService)?.Log($"IconHelper: manifest resource load failed: {ex.GetType().Name}: {ex.Message}");
                }
                catch { }
            }
            // Final fallback: the built-in Application icon so the system doesn't crash on Shell_NotifyIcon.
            try
            {
                // Reaching this point means none of the three sources produced an icon.
                var app = System.Windows.Application.Current as App;
                (app?._serviceProvider.GetService(typeof(ILoggingService)) as ILoggingService)?.Log("IconHelper: falling back to SystemIcons.Application");
            }
            catch { }
            return System.Drawing.SystemIcons.Application;
        }
    }
}
