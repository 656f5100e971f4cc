using System.Windows;

namespace CodeClipWindows.Services;

/// <summary>
/// The WPF clipboard belongs to the UI thread, so each call runs there, whichever thread makes it.
/// </summary>
public class ClipboardService : IClipboardService
{
    private string? _lastText;

    public void SetText(string text)
    {
        Application.Current.Dispatcher.Invoke(() => Clipboard.SetText(text));
        _lastText = text;
    }

    /// <summary>
    /// Clears the text set last once the delay has passed, unless something else was copied since.
    /// </summary>
    public void ScheduleClear(TimeSpan delay)
    {
        var text = _lastText;
        _ = Task.Delay(delay).ContinueWith(_ => Application.Current?.Dispatcher.Invoke(() =>
        {
            if (Clipboard.ContainsText() && Clipboard.GetText() == text)
                Clipboard.Clear();
        }));
    }
}
