// Stand-in for MahApps.Metro's dialogs (the package is not served here): the message shows as a
// modal box owned by the window, and the task completes once it is dismissed.
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        public static Task ShowMessageAsync(this MetroWindow window, string title, string message)
        {
            MessageBox.Show(window, message, title);
            return Task.CompletedTask;
        }
    }

    public interface IDialogCoordinator
    {
    }

    public class DialogCoordinator : IDialogCoordinator
    {
    }
}
