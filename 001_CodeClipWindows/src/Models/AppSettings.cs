/*
 * Plain settings model whose mutable properties carry defaults: clipboard copy, toast and sound
 * on, auto-paste and logging off, ClearClipboardSeconds 30.
 */
namespace CodeClipWindows.Models;

public class AppSettings
{
    public bool AutoPaste { get; set; } = false;
    public bool CopyToClipboard { get; set; } = true;
    public bool ShowToast { get; set; } = true;
    public bool PlaySound { get; set; } = true;
    public int ClearClipboardSeconds { get; set; } = 30;
    public bool HighPriorityToast { get; set; } = true;
    public bool LoggingEnabled { get; set; } = false;
    public bool ShowCopyButtonOnToast { get; set; } = false;
}
