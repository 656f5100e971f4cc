/*
 * Sets clipboard text and schedules a later clear after a delay.
 */
using System;

namespace CodeClipWindows.Services
{
    public interface IClipboardService
    {
        void SetText(string text);
        void ScheduleClear(TimeSpan delay);
    }
}
