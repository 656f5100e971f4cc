namespace CodeClipWindows.Services
{
    /// <summary>
    /// v1.8.4 - Windows 自动粘贴服务接口
    /// </summary>
    public interface IAutoPasteService
    {
        /// <summary>
        /// Sends a paste to whatever window has focus.
        /// </summary>
        void SimulatePaste();
    }
}
