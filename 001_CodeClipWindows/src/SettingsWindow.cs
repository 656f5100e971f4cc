using System.Windows;
using CodeClipWindows.Models;
using CodeClipWindows.Services;
using MahApps.Metro.Controls;

namespace CodeClipWindows
{
    public partial class SettingsWindow : MetroWindow
    {
        private readonly IConfigService _configService;

        public SettingsWindow(IConfigService configService)
        {
            InitializeComponent();
            _configService = configService;

            var settings = _configService.GetSettings();
            CopyToClipboardBox.IsChecked = settings.CopyToClipboard;
            AutoPasteBox.IsChecked = settings.AutoPaste;
            ShowToastBox.IsChecked = settings.ShowToast;
            ShowCopyButtonOnToastBox.IsChecked = settings.ShowCopyButtonOnToast;
            HighPriorityToastBox.IsChecked = settings.HighPriorityToast;
            PlaySoundBox.IsChecked = settings.PlaySound;
            LoggingEnabledBox.IsChecked = settings.LoggingEnabled;
            ClearClipboardSecondsBox.Text = settings.ClearClipboardSeconds.ToString();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(ClearClipboardSecondsBox.Text, out var clearClipboardSeconds))
            {
                MessageBox.Show("Enter the seconds as a whole number.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _configService.SaveSettings(new AppSettings
            {
                CopyToClipboard = CopyToClipboardBox.IsChecked == true,
                AutoPaste = AutoPasteBox.IsChecked == true,
                ShowToast = ShowToastBox.IsChecked == true,
                ShowCopyButtonOnToast = ShowCopyButtonOnToastBox.IsChecked == true,
                HighPriorityToast = HighPriorityToastBox.IsChecked == true,
                PlaySound = PlaySoundBox.IsChecked == true,
                LoggingEnabled = LoggingEnabledBox.IsChecked == true,
                ClearClipboardSeconds = clearClipboardSeconds
            });
            Close();
        }
    }
}
