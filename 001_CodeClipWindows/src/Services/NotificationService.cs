using System.Media;
using Microsoft.Toolkit.Uwp.Notifications;

namespace CodeClipWindows.Services;

/// <summary>
/// Windows toasts through the toast toolkit. A code toast is silent, since PlayNotificationSound
/// plays the sound when the settings ask for it.
/// </summary>
public class NotificationService : INotificationService
{
    public event Action<string>? CopyRequested;

    public NotificationService()
    {
        // The Copy button activates the running app in the background with its arguments.
        ToastNotificationManagerCompat.OnActivated += e =>
        {
            var args = ToastArguments.Parse(e.Argument);
            if (args.TryGetValue("action", out var action) && action == "copy" && args.TryGetValue("code", out var code))
                CopyRequested?.Invoke(code);
        };
    }

    public void ShowToast(string title, string message) =>
        new ToastContentBuilder().AddText(title).AddText(message).Show();

    public void ShowCodeToast(string code, bool showCopyButton, bool highPriority)
    {
        var builder = new ToastContentBuilder()
            .AddText("Verification code")
            .AddText(code)
            .AddAudio(new ToastAudio { Silent = true });
        if (showCopyButton)
        {
            builder.AddButton(new ToastButton()
                .SetContent("Copy")
                .AddArgument("action", "copy")
                .AddArgument("code", code)
                .SetBackgroundActivation());
        }
        if (highPriority)
            builder.SetToastScenario(ToastScenario.Reminder);
        builder.Show();
    }

    public void PlayNotificationSound() => SystemSounds.Asterisk.Play();
}
