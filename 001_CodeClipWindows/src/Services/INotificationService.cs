/*
 * Shows plain or code toasts, with optional copy button and high priority, plays a sound and
 * raises CopyRequested.
 */
using System;

namespace CodeClipWindows.Services
{
    public interface INotificationService
    {
        void ShowToast(string title, string message);
        void ShowCodeToast(string code, bool showCopyButton, bool highPriority);
        void PlayNotificationSound();
        event Action<string> CopyRequested;
    }
}
